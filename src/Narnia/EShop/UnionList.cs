/*
 * Login-gated page that prepares product property info, today's date and the print permission.
 * ShowUnion updates the syscon row with order 47 for this profile, writing "0" when showunion is
 * true and "1" when it is false.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa;

namespace Narnia.EShop
{
    [NeedLogin]
    public class UnionList : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            AppUtils.PreparePTypePropInfosContext(base.Context);
            base.Context["sendDate"] = DateTime.Today;
            base.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_FetchGoods, LimitAction.Print);
        }

        [WebMethod]
        public void ShowUnion(bool showunion)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string sql = "update syscon set stats = @showunion where `order` = 47 and profileid = @profileid";
                dbHelper.AddParameter("@showunion", showunion ? "0" : "1");
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL(sql);
            }
        }
    }
}
