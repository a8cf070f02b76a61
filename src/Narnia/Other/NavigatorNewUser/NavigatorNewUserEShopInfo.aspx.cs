/*
 * Backs a shop-list page: Initialize puts a pager data source into Context, DeleteEShop deletes
 * one shop in a transaction and then drops its row from that pager's cache, and Subscibe forwards
 * a shop account.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Common;
using Narnia.TaoBaoApis;
using Narnia.Common.ERP;
using Narnia.EShop;



namespace Narnia.Other.NavigatorNewUser
{
    public class NavigatorNewUserEShopInfo : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            // The source is built from the connection string, not from the page's DbHelper.
            this.Context["dataSource"] = new EshopListPagerSource(AppUtils.ConnectionString);
        }

        [WebMethod]
        public void DeleteEShop(string pagerId,ulong id)
        {
            // The delete gets its own DbHelper, which is disposed when the call ends.
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                db.BeginTransaction();
                try
                {
                    // The helper shares the transaction's DbHelper and is given the current
                    // profile id.
                    EshopListPageHelper editor = new EshopListPageHelper(db, AppUtils.GetProfileId());
                    editor.DeleteEShop(id);
                    db.CommitTransaction();
                    // The pager cache row is removed only after the commit succeeds. Any failure
                    // rolls back the delete and rethrows.
                    DeleteRowInPagerDataSourceCache(pagerId, "id", id);

                }
                catch
                {
                    db.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public void Subscibe(string taobaoAccount)
        {
            // This only forwards the shop account to EShopUtils.SendRegisterInfo.
            EShopUtils.SendRegisterInfo(taobaoAccount);
        }

       
    }
}
