/*
 * Tracks how much of each stock item, keyed by warehouse, product and three property ids, is
 * reserved for shop orders, in the eshoporder_assignedstocks table. AssignStocks compares on-hand
 * quantity in goodsstocks_detail with the amount already reserved and adds to the reservation only
 * when enough is free, unless forceAssign is set. UnAssignStocks subtracts from it. Both read
 * through GetPtypeQty, whose "for update" locks the rows until the caller's transaction ends, and
 * then write through ModifyAssignedStocks. Every query filters by the profile id chosen in the
 * constructor.
 */
using Carpa.Web.Script;
using System.Data;

namespace Narnia.EShop2
{
    public class EShopOrderAssignedStocksHelper
    {
        Carpa.Web.Script.DbHelper dbHelper;
        /// <summary>
        /// When true, AssignStocks skips the availability check and always reserves the quantity.
        /// </summary>
        bool forceAssign = false;
        ulong profileid;
        public EShopOrderAssignedStocksHelper(Carpa.Web.Script.DbHelper dbHelper)
            : this(dbHelper, false)
        {
        }

        //新添以保证在异步线程里能做正确的货品分配,loadEShopOrders
        public EShopOrderAssignedStocksHelper(Carpa.Web.Script.DbHelper dbHelper, bool forceAssign)
        {
            this.dbHelper = dbHelper;
            this.forceAssign = forceAssign;
            // The profile id is read once, when the object is built; the third constructor takes
            // it as an argument instead.
            profileid = AppUtils.GetProfileId();
        }

        public EShopOrderAssignedStocksHelper(Carpa.Web.Script.DbHelper dbHelper, bool forceAssign, ulong profileid)
        {
            this.dbHelper = dbHelper;
            this.forceAssign = forceAssign;
            this.profileid = profileid;
        }
        /// <summary>
        /// 货品分配，返回值表示是否分配成功。
        /// </summary>
        /// <param name="ktypeid"></param>
        /// <param name="ptypeid"></param>
        /// <param name="prop1"></param>
        /// <param name="prop2"></param>
        /// <param name="prop3"></param>
        /// <param name="qty"></param>
        /// <returns></returns>
        public bool AssignStocks(ulong ktypeid, ulong ptypeid, ulong prop1, ulong prop2, ulong prop3, decimal qty)
        {
            // Example: 10 on hand and 7 already reserved leaves 3 free. A request for 4 then
            // returns false unless forceAssign is set, while a request for 3 raises the
            // reservation to 10.
            decimal stockQty = GetPtypeQty("goodsstocks_detail", ktypeid, ptypeid, prop1, prop2, prop3, true);
            decimal assignedStockQty = GetPtypeQty("eshoporder_assignedstocks", ktypeid, ptypeid, prop1, prop2, prop3, true);
            decimal avaliableStockQty = stockQty - assignedStockQty;

            if (!forceAssign && qty > avaliableStockQty) return false;

            // The current reserved amount is passed on so ModifyAssignedStocks can choose between
            // insert and update without querying again.
            ModifyAssignedStocks(ktypeid, ptypeid, prop1, prop2, prop3, qty, assignedStockQty);
            return true;
        }

        public void UnAssignStocks(ulong ktypeid, ulong ptypeid, ulong prop1, ulong prop2, ulong prop3, decimal qty)
        {
            decimal assignedStockQty = GetPtypeQty("eshoporder_assignedstocks", ktypeid, ptypeid, prop1, prop2, prop3, true);
            // The quantity is negated, so the update path subtracts it from the current
            // reservation.
            ModifyAssignedStocks(ktypeid, ptypeid, prop1, prop2, prop3, -qty, assignedStockQty);
        }

        private void ModifyAssignedStocks(ulong ktypeid, ulong ptypeid, ulong prop1, ulong prop2, ulong prop3, decimal qty, decimal stockQty)
        {
            // stockQty here is the current reserved amount. Zero means no row exists, because rows
            // reaching zero are deleted below, so a new row is inserted.
            if (stockQty == 0)
            {
                dbHelper.AddParameter("@prop1", prop1);
                dbHelper.AddParameter("@prop2", prop2);
                dbHelper.AddParameter("@prop3", prop3);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@qty", qty);
                dbHelper.AddParameter("@profileid", profileid);

                dbHelper.ExecuteNonQuerySQL(
                      @"insert into eshoporder_assignedstocks (ptypeid,ktypeid,prop1, prop2, prop3, qty, profileid)
                      values (@ptypeid, @ktypeid, @prop1, @prop2, @prop3, @qty, @profileid) ");
            }
            else
            {
                // The stored value becomes the new total, not a delta. For example 7 reserved plus
                // 3 gives 10, and 7 reserved minus 7 gives 0, after which the second statement
                // deletes the row.
                qty = qty + stockQty;
                dbHelper.AddParameter("@prop1", prop1);
                dbHelper.AddParameter("@prop2", prop2);
                dbHelper.AddParameter("@prop3", prop3);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@qty", qty);
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.ExecuteNonQuerySQL(
                      @"update eshoporder_assignedstocks set qty=@qty where profileid=@profileid and ptypeid=@ptypeid and ktypeid=@ktypeid and
                           prop1=@prop1 and prop2=@prop2 and prop3=@prop3;
                      delete from eshoporder_assignedstocks where profileid=@profileid and ptypeid=@ptypeid and ktypeid=@ktypeid and
                           prop1=@prop1 and prop2=@prop2 and prop3=@prop3 and qty=0");
            }
        }

        //有lock
        private decimal GetPtypeQty(string tableName, ulong ktypeid, ulong ptypeid, ulong prop1, ulong prop2, ulong prop3, bool forUpdate)
        {
            IHashObject goodsStocks = GetPtypeStocks(tableName, ktypeid, ptypeid, prop1, prop2, prop3, forUpdate);
            // A missing row counts as 0, which for the reservation table sends
            // ModifyAssignedStocks down the insert path.
            if (goodsStocks == null) return 0;
            return goodsStocks.GetValue<decimal>("qty");
        }

        private IHashObject GetPtypeStocks(string tableName, ulong ktypeid, ulong ptypeid, ulong prop1, ulong prop2, ulong prop3, bool forUpdate)
        {
            // The table name is formatted into the text, while the key values go in as parameters;
            // callers pass only the two fixed table names.
            string sql = string.Format(
                @"select * from {0} 
                                    where profileid=@profileid and ktypeid=@ktypeid and ptypeid=@ptypeid and 
                                                 prop1=@prop1 and prop2=@prop2 and prop3=@prop3 ", tableName);
            // Locking both the stock row and the reservation row keeps the availability check and
            // the write consistent within one transaction.
            if (forUpdate) sql += " for update";
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ktypeid", ktypeid);
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@prop1", prop1);
            dbHelper.AddParameter("@prop2", prop2);
            dbHelper.AddParameter("@prop3", prop3);
            
            return dbHelper.SelectFirstRow(sql);
        }
    }
}
