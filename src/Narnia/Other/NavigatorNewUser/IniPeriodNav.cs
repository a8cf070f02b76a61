/*
 * New-user guide page for opening balances. Initialize always sets the opening-balance permission
 * flag to true, and SetNavFinished stores "1" under the fresherguide_finished system setting.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Web.Mvc.Controls;
using Narnia.BaseInfo;
using Carpa.Web.Mvc;

namespace Narnia.Other.NavigatorNewUser
{
    [NeedLogin]
    public class IniPeriodNav : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // 总是允许期初余额
            Context["power_IniPeriodManage"] = true;
        }

        [WebMethod]
        public void SetNavFinished()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                AppUtils.SetSysData(dbHelper, "fresherguide_finished", "1");
            }
        }
    }
}
