/*
 * Lock-screen page. Initialize picks the hint text from the AutoLock request flag, and UnLock
 * verifies the entered password through SystemLockHelper, which throws on a mismatch.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Other
{
    [NeedLogin]
    public class SystemLock : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // A missing AutoLock value gives false; any value other than true or false in any case
            // makes Convert.ToBoolean throw FormatException.
            bool autoLock = Convert.ToBoolean(Request["AutoLock"]);
            string hint="系统目前已经锁定";
            if (autoLock)  hint="由于您长时间没有进行任何操作，<br/>系统已经自动锁定。";
            Context["hintTitle"] = hint;
        }
        [WebMethod]
        public void UnLock(string password)
        {
            using (DbHelper dbHelper=AppUtils.CreateDbHelper())
            {
                SystemLockHelper helper = new SystemLockHelper(dbHelper);
                helper.UnLock(password);
            }
        }               
    }
}
