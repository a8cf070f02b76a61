/*
 * Keeps one quantity row per stock, product and three props in goodsstocks_detail. StockIn adds to
 * an existing row or inserts one. StockOut subtracts, and inserts a negative row when none exists.
 * Both reject a zero or negative quantity, and a row whose result reaches zero is deleted.
 */
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public class GoodsStocksDetailPoster
    {
        private DbHelper dbHelper;

        public GoodsStocksDetailPoster(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Example: an existing 5 plus 3 is updated to 8. An existing -3 plus 3 gives 0, which the
        /// follow-up delete removes.
        /// </summary>
        public void StockIn(ulong ktypeid, ulong ptypeid, ulong prop1, ulong prop2, ulong prop3, decimal qty)
        {
            AppUtils.CheckError(qty <= 0, "错误的数量！");
            IHashObject detail = BillUtils.LoadGoodsStocksDetail(dbHelper,
                ptypeid, ktypeid, prop1, prop2, prop3, true);
            if (detail == null)
            {
                dbHelper.AddParameter("@prop1", prop1);
                dbHelper.AddParameter("@prop2", prop2);
                dbHelper.AddParameter("@prop3", prop3);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@qty", qty);
                // profileid is set only on insert; the update and delete statements match on
                // product, stock and props alone.
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL(
                    @"insert into goodsstocks_detail (ptypeid,ktypeid,prop1, prop2, prop3, qty, profileid)
                      values (@ptypeid, @ktypeid, @prop1, @prop2, @prop3, @qty, @profileid) ");
            }
            else
            {
                qty += (decimal)detail["qty"];

                dbHelper.AddParameter("@prop1", prop1);
                dbHelper.AddParameter("@prop2", prop2);
                dbHelper.AddParameter("@prop3", prop3);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@qty", qty);
                dbHelper.ExecuteNonQuerySQL(
                    @"update goodsstocks_detail set qty=@qty where ptypeid=@ptypeid and ktypeid=@ktypeid and
                           prop1=@prop1 and prop2=@prop2 and prop3=@prop3;
                      delete from goodsstocks_detail where ptypeid=@ptypeid and ktypeid=@ktypeid and
                           prop1=@prop1 and prop2=@prop2 and prop3=@prop3 and qty=0");
            }
        }
        /// <summary>
        /// Example: an existing 5 minus 2 leaves 3, and minus 5 deletes the row. An existing 2
        /// minus 5 leaves -3. With no row, taking 4 inserts -4.
        /// </summary>
        public void StockOut(ulong ktypeid, ulong ptypeid,
            ulong prop1, ulong prop2, ulong prop3, decimal qty)
        {
            AppUtils.CheckError(qty <= 0, "错误的数量！");
            IHashObject detail = BillUtils.LoadGoodsStocksDetail(dbHelper,
                ptypeid, ktypeid, prop1, prop2, prop3, true);
            if (detail == null)
            {
                //库存不足照样可以做负记录，用于反冲使用
                dbHelper.AddParameter("@prop1", prop1);
                dbHelper.AddParameter("@prop2", prop2);
                dbHelper.AddParameter("@prop3", prop3);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@qty", qty);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL(
                    @"insert into goodsstocks_detail (ptypeid,ktypeid,prop1, prop2, prop3, qty, profileid)
                      values (@ptypeid, @ktypeid, @prop1, @prop2, @prop3, -@qty, @profileid) ");
            }
            else
            {
                qty = (decimal)detail["qty"] - qty;
                //当新的库存结存为0时，应删除掉
                if (qty == 0)
                {
                    dbHelper.AddParameter("@prop1", prop1);
                    dbHelper.AddParameter("@prop2", prop2);
                    dbHelper.AddParameter("@prop3", prop3);
                    dbHelper.AddParameter("@ptypeid", ptypeid);
                    dbHelper.AddParameter("@ktypeid", ktypeid);
                    dbHelper.ExecuteNonQuerySQL(
                        @"delete from goodsstocks_detail where ptypeid=@ptypeid and ktypeid=@ktypeid and
                           prop1=@prop1 and prop2=@prop2 and prop3=@prop3");
                }
                else
                {
                    dbHelper.AddParameter("@prop1", prop1);
                    dbHelper.AddParameter("@prop2", prop2);
                    dbHelper.AddParameter("@prop3", prop3);
                    dbHelper.AddParameter("@ptypeid", ptypeid);
                    dbHelper.AddParameter("@ktypeid", ktypeid);
                    dbHelper.AddParameter("@qty", qty);
                    dbHelper.ExecuteNonQuerySQL(
                        @"update goodsstocks_detail set qty=@qty where ptypeid=@ptypeid and ktypeid=@ktypeid and
                           prop1=@prop1 and prop2=@prop2 and prop3=@prop3");
                }
            }
        }
    }
}
