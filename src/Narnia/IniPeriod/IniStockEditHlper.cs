/*
 * Saves one opening-stock figure for a product in a warehouse, after confirming that the opening
 * period is still editable and both records are valid. ModifyInit locks any existing
 * inigoodsstocks row for the pair. It then inserts, updates or deletes that row, depending on
 * whether the row exists and whether the new quantity is zero, so a zero quantity leaves no row
 * stored. The DbHelper given to the constructor is kept in a field, but ModifyInit opens and
 * disposes its own connection.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.Caching;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Common;
using Narnia.Inventory;
using Narnia.Bill;

namespace Narnia.IniPeriod
{
    public class IniStockEditHlper
    {
        private DbHelper dbHelper;
        
        public IniStockEditHlper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public void ModifyInit(HashObject data)
        {
            // Checked before any database work: once AppUtils.Iniover() reports true, the method
            // throws and nothing is written.
            if (AppUtils.Iniover())
                throw new Exception("已经开账，不能再修改期初！");
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BillUtils.CheckPType(dbHelper, DbHelper.ParseCuid(data["id"]), (string)data["fullname"]);
                BillUtils.CheckKType(dbHelper, DbHelper.ParseCuid(data["ktypeid"]), (string)data["kfullname"]);
                IniStockStateHelper helper = new IniStockStateHelper(dbHelper);
                ulong ktypeid = DbHelper.ParseCuid(data["ktypeid"]);
                ulong ptypeid = DbHelper.ParseCuid(data["id"]);
                decimal qty = Convert.ToDecimal(data["qty"]);
                decimal price = Convert.ToDecimal(data["price"]);
                decimal total = Convert.ToDecimal(data["total"]);
                ulong profileid = AppUtils.GetProfileId();
                BaseInfoUseChecker biuc = new BaseInfoUseChecker(dbHelper);
                // BaseInfoUseChecker gets a message saying that quantity and price cannot be
                // modified, for the case where it finds the product already in use.
                biuc.PTypeCheckUsed(ptypeid, "不能修改数量与单价");
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                // FOR UPDATE asks the database to lock the matching row before it is changed; only
                // the row's existence matters, so the select returns a constant.
                IHashObject qtyStock = dbHelper.SelectFirstRow(@"select 1 as xx from inigoodsstocks 
                where ptypeid=@ptypeid and ktypeid=@ktypeid and profileid=@profileid limit 1 for update");
                // The write statement is given its own full set of parameters, now including qty,
                // price and total.
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@qty", qty);
                dbHelper.AddParameter("@price", price);
                dbHelper.AddParameter("@total", total);
                // There are four cases. With no row and qty 5, a row is inserted. With no row and
                // qty 0, nothing is written. With a row and qty 0, the row is deleted. With a row
                // and qty 5, qty, price and total are overwritten.
                if (qtyStock == null)
                {
                    if (qty != 0)
                        dbHelper.ExecuteNonQuerySQL("insert into inigoodsstocks (ktypeid, ptypeid, qty, price, total, profileid)  values (@ktypeid, @ptypeid, @qty, @price, @total, @profileid)");
                }
                else
                {
                    if (qty == 0)
                        dbHelper.ExecuteNonQuerySQL("delete from inigoodsstocks where ktypeid=@ktypeid and ptypeid=@ptypeid and profileid=@profileid");
                    else
                        dbHelper.ExecuteNonQuerySQL("update inigoodsstocks  set qty=@qty, price=@price, total=@total  where ktypeid=@ktypeid and ptypeid=@ptypeid and profileid=@profileid ");
                }
            }
        }
    }
}
