/*
 * Serves the sales order list for logged-in users. Initialize binds a pager source for sale order
 * vouchers with no code, date or completion filter. Three client methods delete, force-complete or
 * copy an order by vchcode, each on its own DbHelper.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Bill;
namespace Narnia.Report
{
    [NeedLogin]
    public class SaleOrderQuery : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["datasource"] = new SaleOrderQueryPagerSource(AppUtils.ConnectionString, (int)VchType.SaleOrder, "", null, null, 0);
        }

        [WebMethod]
        public void DelSaleOrder(ulong vchcode, int recCount)
        {
            // Checks the sale bill modify-or-delete permission before any database work.
            UserLimitPower.CheckLoginUserPower(LimitName.SaleBillModify, LimitAction.ModifyOrDelete);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Both delete statements run in one transaction, so header and detail rows go
                // together; on failure it rolls back and rethrows to the client.
                dbHelper.BeginTransaction();
                try
                {
                    SaleOrderQueryHelper saleOrderQuery = new SaleOrderQueryHelper(dbHelper);
                    saleOrderQuery.DelSaleOrder(vchcode);

                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public void UpdateUserOver(ulong vchcode)
        {
            using(DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SaleOrderQueryHelper saleOrderQuery = new SaleOrderQueryHelper(dbHelper);
                saleOrderQuery.UpdateUserOver(vchcode);
            }
        }

        [WebMethod]
        public ulong CopySaleOrder(ulong vchcode) 
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                CopySaleOrderHelper copySaleOrderHelper = new CopySaleOrderHelper(dbHelper);
                return copySaleOrderHelper.DoCopySaleOrder(vchcode);
            }
        }
    }
}
