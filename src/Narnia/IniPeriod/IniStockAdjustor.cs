/*
 * Resets the opening stock of one product in one warehouse to a counted quantity and price, inside
 * a single transaction. Ajust records the new cost price, loads current stock, removes the old
 * opening amounts to get the movement since the opening, and passes that to StockAdjust.
 * StockAdjust writes the opening tables (inigoodsstocks and inigoodsstocks_detail) so that opening
 * plus movement equals the count, then writes the current tables (goodsstocks and
 * goodsstocks_detail) with the count itself. Finally the difference between the new and old
 * opening totals is added to two account rows, across every elapsed period column. Stocks carries
 * the inputs and the computed values between these steps.
 */
using System;
using System.Linq;
using System.Text;

namespace Narnia.IniPeriod
{
    class IniStockAdjustor
    {
        private Carpa.Web.Script.DbHelper dbHelper;
        public IniStockAdjustor(Carpa.Web.Script.DbHelper _dbHelper)
        {
            this.dbHelper = _dbHelper;
        }

        public void Ajust(Stocks data)
        {
            // The price log, both stock tables and the account rows are written in one
            // transaction, so any failure rolls all of them back.
            dbHelper.BeginTransaction();
            try
            {
                //重新修改此商品的价格变化日志
                WritePTypeRecprice(data.InventoryPrice, data.Ptypeid, dbHelper);

                //先调出原商品库存
                Carpa.Web.Script.IHashObject stock = Narnia.Bill.BillUtils.LoadGoodsStocks(dbHelper, data.Ptypeid, data.Ktypeid, true);
                // Without a stock row, movement starts from zero, which makes it the negative of
                // the old opening amounts.
                decimal qty = 0;
                decimal total = 0;
                if (stock != null)
                {
                    qty = Convert.ToDecimal(stock["qty"]);
                    total = Convert.ToDecimal(stock["total"]);
                }
                //调出原库存后剩余的库存
                qty = qty - data.OldQty00;
                // Example: stock of 12 worth 120, with an old opening of 5 worth 50, leaves a
                // movement of 7 worth 70.
                total = total - data.OldTotal00;
                //库存调整，参数：当前库存对象，商品原库存(qty,total)
                StockAdjust(dbHelper, data, qty, total);
                //调整科目期初
                WriteAType(100001, data.Total00 - data.OldTotal00, dbHelper);//调整库存商品科目
                // Both accounts receive the same change, Total00 minus OldTotal00. With the
                // numbers traced in StockAdjust that is 40 - 50 = -10.
                WriteAType(500001, data.Total00 - data.OldTotal00, dbHelper);//调整资本科目

                //调整完毕

                data = null;
                dbHelper.CommitTransaction();
            }
            catch (Exception ex)
            {
                dbHelper.RollbackTransaction();
                // StockAdjust signals an oversized total with the text "errorTotal", which is
                // turned into the 10-digit message here; every other failure becomes a general
                // message. Either way the original exception is not kept.
                if (ex.Message == "errorTotal") throw new Exception(string.Format("提示：商品【{0}】期初调整金额超过10位！请检查", data.Fullname));
                else throw new Exception(string.Format("商品【{0}】及大于此商品行号的商品库存调整不成功! 请重试！", data.Fullname));
            }
        }

        /// <summary>
        /// 库存调整
        /// </summary>
        /// <param name="outInStockQty">出入库数</param>
        /// <param name="outInStockTotal">出入库总额</param>
        private void StockAdjust(Carpa.Web.Script.DbHelper dbHelper, Stocks data,
            decimal outInStockQty, decimal outInStockTotal)
        {
            //调整库存

            data.Qty = data.InventoryQty - outInStockQty;   //库存数量=盘点数量-出入库数量
            //以盘点后库存总金额-调整前出入库总金额
            data.Total = AppUtils.Round(data.InventoryQty * data.InventoryPrice, 2) - outInStockTotal;
            // The total is divided by 10^10, so only a ratio above 1 fails. For example
            // 20,000,000,000 fails, while exactly 10,000,000,000 passes.
            if (data.Total / 10000000000 > 1) throw new Exception("errorTotal");

            // Total00 captures the opening total before Total is overwritten below for the current
            // stock; Ajust reads it for the account adjustment.
            data.Total00 = data.Total;
            // Example: a count of 10 at 11 with a movement of 7 worth 70 gives an opening of qty
            // 3, total 110 - 70 = 40, and price round(40/3, 4) = 13.3333. A zero quantity gives
            // price 0 and avoids dividing by zero.
            data.Price = data.Qty == 0 ? 0 : AppUtils.Round(data.Total / data.Qty, 4);

            //库存明细按照正常逻辑调整即可
            decimal qty = StockInWriteDb(data, dbHelper, "inigoodsstocks");  //写库存
            // Each Stocks object is built with all three property ids at 0, so the detail row is
            // written with zero properties.
            StockInDetailWriteDb(data, dbHelper, "inigoodsstocks_detail");        //写库存明细

            //调整正常库存
            data.Qty = data.InventoryQty;
            // Current stock is simply the counted quantity at the counted price, for example 10 ×
            // 11 = 110.
            data.Total = AppUtils.Round(data.InventoryQty * data.InventoryPrice, 2);
            data.Price = data.InventoryPrice;

            qty = StockInWriteDb(data, dbHelper, "goodsstocks");  //写库存
            StockInDetailWriteDb(data, dbHelper, "goodsstocks_detail");        //写库存明细
        }

        //重新修改此商品的价格变化日志
        private static void WritePTypeRecprice(decimal inventoryPrice, ulong ptypeid, Carpa.Web.Script.DbHelper dbHelper)
        {

            // The same counted price is passed as both price arguments, with record type 1 and a
            // unit rate of 1.
            int recordType = 1; //登记类型 1-修改成本价
            decimal rate = 1; 	//单位率
            Narnia.Bill.BillUtils.WritePTypeRecprice(dbHelper, ptypeid, inventoryPrice, inventoryPrice, recordType, rate);
        }

        //调整科目期初
        public void WriteAType(ulong id, decimal total, Carpa.Web.Script.DbHelper dbHelper)
        {
            System.Text.StringBuilder sql = new System.Text.StringBuilder("update atype set total=total+@total,total00 = total00 + @total");
            //根据账本期数修改期初信息
            int period = Convert.ToInt32(AppUtils.GetSysData(dbHelper, "period", "1"));
            // One column is updated for each elapsed period, padded to two digits. Example: period
            // 3 adds TTL01 and TTL02; period 12 adds TTL01 to TTL11. Period 1 adds none.
            if (period > 1)
            {
                for (int i = 0; i < period - 1; i++)//如果只有一期这段代码可以跳过去
                {
                    string str = (i + 1).ToString();
                    if (i + 1 < 10)
                    {
                        str = "0" + str;
                    }
                    sql.AppendFormat(",TTL{0} = TTL{0} + @total", str);
                }
            }
            sql.Append(" where typeid=@id and profileid=@profileid");
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@total", total);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(sql.ToString());
        }


        //写库存
        private decimal StockInWriteDb(Stocks data, Carpa.Web.Script.DbHelper dbHelper, string table)
        {
            // A zero total with a positive quantity and price means rounding pushed the value to
            // 0. For example qty 1 at price 0.004 rounds to 0.00, and the adjustment is rejected.
            if (data.Total == 0)
            {
                if (data.Qty > 0 && data.Price > 0)
                    throw new Exception("商品如库成本金额太小，超出系统允许范围！");
            }
            dbHelper.AddParameter("@qty", data.Qty);
            dbHelper.AddParameter("@price", data.Price);
            dbHelper.AddParameter("@total", data.Total);
            dbHelper.AddParameter("@ptypeid", data.Ptypeid);
            dbHelper.AddParameter("@ktypeid", data.Ktypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // Any rows for this product and warehouse are deleted and one new row is inserted; the
            // final delete removes that row again when qty, price and total are all zero.
            dbHelper.ExecuteNonQuerySQL(string.Format(
                 @" delete from {0} where  ptypeid=@ptypeid and ktypeid=@ktypeid;
                                  insert into {0} (ptypeid,ktypeid,qty,price,total, profileid) values (@ptypeid, @ktypeid, @qty, @price, @total, @profileid);
                                  delete from {0} where  ptypeid=@ptypeid and ktypeid=@ktypeid and qty=0 and total=0 and price=0", table));
            return data.Qty;

        }

        //写库存明细
        public void StockInDetailWriteDb(Stocks data, Carpa.Web.Script.DbHelper dbHelper, string table)
        {

            dbHelper.AddParameter("@prop1", data.Prop1);
            dbHelper.AddParameter("@prop2", data.Prop2);
            dbHelper.AddParameter("@prop3", data.Prop3);
            dbHelper.AddParameter("@ptypeid", data.Ptypeid);
            dbHelper.AddParameter("@ktypeid", data.Ktypeid);
            dbHelper.AddParameter("@qty", data.Qty);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());


            // The first delete clears every property combination for the product in this warehouse
            // before the single row is inserted, and a zero-quantity row is removed afterwards.
            dbHelper.ExecuteNonQuerySQL(string.Format(
                @"  delete from {0} where ptypeid=@ptypeid and ktypeid=@ktypeid;
                                  insert into {0} (ptypeid,ktypeid,prop1, prop2, prop3, qty, profileid)values (@ptypeid, @ktypeid, @prop1, @prop2, @prop3, @qty, @profileid);
                                  delete from {0} where ptypeid=@ptypeid and ktypeid=@ktypeid and  prop1=@prop1 and prop2=@prop2 and prop3=@prop3 and qty=0", table));
        }
    }

    /// <summary>
    /// 用于存库存信息的对象
    /// </summary>
    public class Stocks
    {
        string fullname;
        decimal qty;
        decimal total;
        decimal oldQty00;
        decimal oldTotal00;
        /// <summary>
        /// Set in StockAdjust to the new opening total; Ajust compares it with oldTotal00 to get
        /// the account change.
        /// </summary>
        decimal total00;    //如库库存总额
        decimal price;      //如库成本单价（由库存的总额/库存数量得出）
        ulong ptypeid;
        ulong ktypeid;
        ulong prop1;
        ulong prop2;
        ulong prop3;
        decimal inventoryPrice; //商品盘点的价格
        decimal inventoryQty;   //商品盘点的数量

        /// <summary>
        /// Only Qty, Total, Total00 and Price change after construction; the property ids always
        /// start at 0 and have no setters.
        /// </summary>
        public Stocks(string _fullname, ulong ptype_id, ulong ktype_id, decimal inventory_Price, decimal inventory_Qty, decimal old_total00, decimal old_qty00)
        {
            ptypeid = ptype_id;
            ktypeid = ktype_id;
            inventoryQty = inventory_Qty;
            inventoryPrice = inventory_Price;
            oldTotal00 = old_total00;
            oldQty00 = old_qty00;
            fullname = _fullname;
            prop1 = 0;
            prop2 = 0;
            prop3 = 0;
        }

        #region Properties
        public string Fullname
        {
            get { return fullname; }
        }
        public decimal Qty
        {
            get { return qty; }
            set { qty = value; }
        }
        public decimal Total
        {
            get { return total; }
            set { total = value; }
        }
        public decimal OldQty00
        {
            get { return oldQty00; }
        }
        public decimal OldTotal00
        {
            get { return oldTotal00; }
        }
        public decimal Total00
        {
            get { return total00; }
            set { total00 = value; }
        }
        public decimal Price
        {
            get { return price; }
            set { price = value; }
        }
        public ulong Ptypeid
        {
            get { return ptypeid; }
        }
        public ulong Ktypeid
        {
            get { return ktypeid; }
        }
        public ulong Prop1
        {
            get { return prop1; }
        }
        public ulong Prop2
        {
            get { return prop2; }
        }

        public ulong Prop3
        {
            get { return prop3; }
        }
        public decimal InventoryPrice
        {
            get { return inventoryPrice; }
        }
        public decimal InventoryQty
        {
            get { return inventoryQty; }
        }
        #endregion
    }
}
