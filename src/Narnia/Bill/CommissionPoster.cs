/*
 * Keeps per-profile stock in two tables, keyed by type, product and partner. The commission table
 * holds quantity, cost total and tax total. commission_detail holds only quantity, with three
 * property ids added to the key. StockIn adds to an existing commission row or inserts one.
 * StockOut subtracts from it, deletes it when the whole quantity leaves, and refuses when there is
 * no row or when the full quantity goes out while the tax total differs. The PropDetails pair do
 * the same for commission_detail, reject non-positive quantities, and write the new quantity they
 * compute. Every statement adds its own parameters through the shared dbHelper just before
 * running.
 */
using System;
using Carpa.Web.Script;
using Top4Net.Nop;

namespace Narnia.Bill {
    public class CommissionPoster {
        private DbHelper dbHelper;

        public CommissionPoster(DbHelper dbHelper) {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Example: an existing row with qty 5 and costtotal 50, given qty 3 and costtotal 30,
        /// becomes qty 8 and costtotal 80. With no matching row, the seven fields built below are
        /// inserted as a new row.
        /// </summary>
        public void StockIn(int type, ulong ptypeid, ulong btypeid, decimal qty, decimal costtotal, decimal taxtotal) {
            IHashObject newStock = new HashObject();
            newStock["ptypeid"] = ptypeid;
            newStock["btypeid"] = btypeid;
            newStock["qty"] = qty;
            newStock["costtotal"] = costtotal;
            newStock["type"] = type;
            newStock["taxtotal"] = taxtotal;
            // The profile comes from AppUtils, so rows are always written for the current profile.
            newStock["profileid"] = AppUtils.GetProfileId();

            string sql = "select * from commission where ptypeid=@pid and btypeid=@bid and profileid=@profileid and type=@type";
            dbHelper.AddParameter("@pid", ptypeid);
            dbHelper.AddParameter("@bid", btypeid);
            dbHelper.AddParameter("@type", type);
            dbHelper.AddParameter("@profileid", newStock["profileid"]);
            IHashObject curStock = dbHelper.SelectFirstRow(sql);

            if (curStock != null) {
                // Parameters are added again for the update statement after the select has run.
                dbHelper.AddParameter("@pid", newStock["ptypeid"]);
                dbHelper.AddParameter("@bid", newStock["btypeid"]);
                dbHelper.AddParameter("@profileid", newStock["profileid"]);
                dbHelper.AddParameter("@qty", newStock["qty"]);
                dbHelper.AddParameter("@costtotal", newStock["costtotal"]);
                dbHelper.AddParameter("@taxtotal", newStock["taxtotal"]);
                dbHelper.AddParameter("@type", type);

                dbHelper.ExecuteNonQuerySQL(@"update commission set 
                            qty=qty+@qty,costtotal=costtotal+@costtotal,
                            taxtotal=taxtotal+@taxtotal 
                         where  ptypeid=@pid and btypeid=@bid and type=@type and 
                            profileid=@profileid");
            } else {
                dbHelper.Insert("commission", newStock);
            }
        }

        /// <summary>
        /// Reads the current detail quantity and writes the sum instead of adding in SQL. Example:
        /// an existing qty of 4 plus an incoming 3 writes 7. A qty of zero or below is rejected
        /// first.
        /// </summary>
        public void PropDetailsStockIn(int type, ulong ptypeid, ulong btypeid, ulong prop1, ulong prop2, ulong prop3, decimal qty) {
            AppUtils.CheckError(qty <= 0, "错误的数量！");

            IHashObject curStock = LoadCommissionPropStocks(type, ptypeid, btypeid, prop1, prop2, prop3);
            if (curStock == null) {
                BuildPropParameters(type, ptypeid, btypeid, prop1, prop2, prop3, qty);
                dbHelper.ExecuteNonQuerySQL(@"insert into commission_detail (ptypeid,btypeid,type,prop1, prop2, prop3, qty, profileid)
                      values (@ptypeid, @btypeid, @type, @prop1, @prop2, @prop3, @qty, @profileid) ");
            } else {
                qty += (decimal)curStock["qty"];
                BuildPropParameters(type, ptypeid, btypeid, prop1, prop2, prop3, qty);
                dbHelper.ExecuteNonQuerySQL(@"update commission_detail set qty=@qty where ptypeid=@ptypeid and btypeid=@btypeid and profileid=@profileid and type=@type and
                           prop1=@prop1 and prop2=@prop2 and prop3=@prop3");
            }
        }

        private IHashObject LoadCommissionPropStocks(int type, ulong ptypeid, ulong btypeid, ulong prop1, ulong prop2, ulong prop3) {
            string sql = @"select * from commission_detail
                 where ptypeid=@ptypeid and btypeid=@btypeid and profileid=@profileid and type=@type and
                       prop1=@prop1 and prop2=@prop2 and prop3=@prop3 ";
            // @qty is passed as 0 because the select does not use it, while BuildPropParameters
            // always adds all eight parameters.
            this.BuildPropParameters(type, ptypeid, btypeid, prop1, prop2, prop3, 0);
            return dbHelper.SelectFirstRow(sql);
        }

        /// <summary>
        /// Adds every parameter used by the commission_detail statements, with the profile taken
        /// from AppUtils.
        /// </summary>
        private void BuildPropParameters(int type, ulong ptypeid, ulong btypeid, ulong prop1, ulong prop2, ulong prop3, decimal qty) {
            this.dbHelper.AddParameter("@prop1", prop1);
            this.dbHelper.AddParameter("@prop2", prop2);
            this.dbHelper.AddParameter("@prop3", prop3);
            this.dbHelper.AddParameter("@ptypeid", ptypeid);
            this.dbHelper.AddParameter("@btypeid", btypeid);
            this.dbHelper.AddParameter("@type", type);
            this.dbHelper.AddParameter("@qty", qty);
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
        }

        /// <summary>
        /// Locks the matching commission row with for update, then subtracts the outgoing quantity
        /// and amounts or deletes the row. It throws with the product code and name when no row
        /// exists.
        /// </summary>
        public void StockOut(int type, ulong ptypeid, ulong btypeid, decimal qty, decimal costtotal, decimal taxtotal, string ptypecode, string pfullname) {
            IHashObject curStock = new HashObject();

            string sql = "select * from commission where ptypeid=@pid and btypeid=@bid and profileid=@profileid and type=@type for update";
            dbHelper.AddParameter("@pid", ptypeid);
            dbHelper.AddParameter("@bid", btypeid);
            dbHelper.AddParameter("@type", type);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            curStock = dbHelper.SelectFirstRow(sql);

            if (curStock != null) {
                decimal curStockQty = AppUtils.FetchValue<decimal>(curStock, "qty");
                decimal curStockTaxtotal = AppUtils.FetchValue<decimal>(curStock, "taxtotal");

                // The sign is dropped, so -3 and 3 remove the same quantity.
                qty = Math.Abs(qty);
                // When the whole quantity leaves but the tax total does not match, posting is
                // refused. Example: stock qty 10 and taxtotal 100 with an outgoing qty 10 and
                // taxtotal 95 throws, asking for a price adjustment first.
                if (curStockQty == qty && curStockTaxtotal != taxtotal) {
                    string msg = string.Format(@"在过账时发生下列错误,不能过账.
错误类型:数量全部结算而金额未全部结算,不能过账.请先进行调价处理!
商品编号:{0}
商品全名:{1}", ptypecode, pfullname);
                    throw new Exception(msg);
                }

                dbHelper.AddParameter("@pid", ptypeid);
                dbHelper.AddParameter("@bid", btypeid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@qty", qty);
                dbHelper.AddParameter("@taxtotal", taxtotal);
                dbHelper.AddParameter("@costtotal", costtotal);
                dbHelper.AddParameter("@type", type);
                // Only an exact quantity match deletes the row. Any other quantity is subtracted
                // along with its cost and tax totals.
                if (curStockQty != qty) {
                    dbHelper.ExecuteNonQuerySQL(@"update commission set 
                              qty=qty-@qty,costtotal=costtotal-@costtotal,taxtotal=taxtotal-@taxtotal 
                           where  ptypeid=@pid and btypeid=@bid and profileid=@profileid and type=@type");
                } else {
                    dbHelper.ExecuteNonQuerySQL(@"delete from commission  
                              where  ptypeid=@pid and btypeid=@bid and profileid=@profileid and type=@type");
                }
            } else {
                string msg = string.Format(@"在过账时发生下列错误,不能过账.
错误类型:库存数量不够
商品编号:{0}
商品全名:{1}", ptypecode, pfullname);
                throw new Exception(msg);
            }
        }


        /// <summary>
        /// Example: current qty 5. An outgoing 2 writes 3, an outgoing 5 deletes the detail row,
        /// and an outgoing 6 gives -1 and is refused with the shortfall message.
        /// </summary>
        public void PropDetailsStockOut(int type, ulong ptypeid, ulong btypeid, ulong prop1, ulong prop2, ulong prop3,
            string prop1name, string prop2name, string prop3name, string pfullname, decimal qty) {
            AppUtils.CheckError(qty <= 0, "错误的数量！");

            IHashObject curStock = LoadCommissionPropStocks(type, ptypeid, btypeid, prop1, prop2, prop3);

            // The message is built once and shared by the missing-row check and the shortfall
            // check, naming the product together with its property names.
            string msg = string.Format(@"在过账时发生下列错误,不能过账.
错误类型:【{0}】库存数量不够",
                AppUtils.GetPTypeDisplayName(pfullname, prop1name, prop2name, prop3name));

            AppUtils.CheckError(curStock == null, msg);
            // The qty parameter now holds the remaining quantity, which is what the update writes.
            qty = (decimal)curStock["qty"] - qty;
            AppUtils.CheckError(qty < 0, msg);

            BuildPropParameters(type, ptypeid, btypeid, prop1, prop2, prop3, qty);
            if (qty == 0)
                dbHelper.ExecuteNonQuerySQL(@"delete from commission_detail where ptypeid=@ptypeid and btypeid=@btypeid and profileid=@profileid and type=@type and
                                      prop1=@prop1 and prop2=@prop2 and prop3=@prop3");
            else
                dbHelper.ExecuteNonQuerySQL(@"update commission_detail set qty=@qty where ptypeid=@ptypeid and btypeid=@btypeid and profileid=@profileid and type=@type and
                           prop1=@prop1 and prop2=@prop2 and prop3=@prop3");
        }


    }
}
