/*
 * Opening-balance setup page. Initialize sets the adjustment flag to true for every logged-in
 * user, and SetNavFinished writes fresherguide_finished as "1" to system data.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Utils = Carpa.Web.Script.Utils;

namespace Narnia.Other.NavigatorNewUser2
{
    [NeedLogin]
    public class IniPeriodNav : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            //期初导航控制初始化和期初调整的权限.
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
