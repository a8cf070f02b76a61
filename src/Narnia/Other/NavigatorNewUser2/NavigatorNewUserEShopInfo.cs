/*
 * Supplies a pager-backed shop list page with two ajax actions. One deletes a shop inside its own
 * transaction and then drops that row from the cached pager data. The other passes an account name
 * to EShopUtils.SendRegisterInfo.
 */
using System.Web;
using Carpa.Web.Script;
using System.Web.WebPages;
using Top4Net.Api;
using Top4Net.Api.Entity;
using Carpa.Web.Extensions.Script;
using Narnia.EShop;

namespace Narnia.Other.NavigatorNewUser2
{
	public class NavigatorNewUserEShopInfo : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["dataSource"] = new EshopListPagerSource(AppUtils.ConnectionString);
        }

        [Carpa.Web.Ajax.WebMethod]
        public void DeleteEShop(string pagerId, ulong id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {

                    EshopListPageHelper helper = new EshopListPageHelper(dbHelper, AppUtils.GetProfileId());
                    helper.DeleteEShop(id);
                    // The commit comes before the cache update, so the cached row is removed only
                    // after the delete is stored. If anything throws, the rollback runs and the
                    // cache keeps the row.
                    dbHelper.CommitTransaction();
                    //update cache source
                    base.DeleteRowInPagerDataSourceCache(pagerId, "id", id);

                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;

                }
            }
        }

        [Carpa.Web.Ajax.WebMethod]
        public void Subscibe(string taobaoAccount)
        {
            EShopUtils.SendRegisterInfo(taobaoAccount);
        }
       
    }
}
