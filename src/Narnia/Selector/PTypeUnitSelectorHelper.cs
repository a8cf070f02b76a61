/*
 * Reads the units a product can be entered in, with prices and stock for each unit. ReadUnits
 * selects the base unit from ptype as unit code 1 with rate 1, adds the extra units from
 * unitprice, and left-joins the customer's last price row for each unit. ReadStock then writes
 * stock quantity and cost price into those same rows, scaled by each unit's rate, before they are
 * returned.
 */
using System.Linq;
using Carpa.Web.Script;
namespace Narnia.Selector
{
    public class PTypeUnitSelectorHelper
    {
        private DbHelper dbHelper;
        public PTypeUnitSelectorHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public IHashObjectList ReadUnits(ulong ptypeid, ulong btypeid, ulong ktypeid)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("ptypeid", ptypeid);
            dbHelper.AddParameter("btypeid", btypeid);
            // When there is no price row for this customer and unit, the last prices read as 0 and
            // the last discounts as 1.
            IHashObjectList rows = dbHelper.Select(@"
                  select u.ucode, u.uname as ptypeunit, u.urate, u.recprice,u.preprice ,
                         ifnull(p.costprice, 0) as lastbuyprice, 
                         ifnull(p.saleprice, 0) as lastsaleprice,
                         ifnull(p.buydiscount, 1) as lastbuydiscount,
                         ifnull(p.salediscount, 1) as lastsalediscount
                  from 
                     (select 1 ucode,unit1 as uname, 1 as urate,recprice1 as recprice,preprice
                            from ptype where id=@ptypeid and profileid=@profileid
                      union all
                      select ucode,uname,urate,recprice1 as recprice ,preprice
                            from unitprice where ptypeid=@ptypeid and profileid=@profileid 
                            order by ucode) u
                  left join 
                      (select * from price where ptypeid=@ptypeid and 
                             profileid=@profileid and btypeid=@btypeid) p
                      on u.ucode = p.ucode 
                 ");
            // This must run after the select, because it fills qty and costprice into the rows
            // just read.
            ReadStock(rows, ptypeid, ktypeid);
            return rows;
        }
        /// <summary>
        /// 得到库存
        /// </summary>
        private void ReadStock(IHashObjectList units, ulong ptypeid, ulong ktypeid)
        {
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ktypeid", ktypeid);
            string sql=null;
            // A nonzero ktypeid reads that warehouse's stock row; 0 sums quantity and total over
            // all warehouses for the product.
            if (ktypeid != 0)
            {
                sql = @" select qty, total from goodsstocks 
                         where profileid=@profileid and ptypeid=@ptypeid and ktypeid=@ktypeid";
            }
            else
            {
                sql = @" select sum(qty) qty, sum(total) total from goodsstocks 
                         where profileid=@profileid and ptypeid=@ptypeid ";
            }
            IHashObject stock = dbHelper.SelectFirstRow(sql);
            decimal qty = 0;
            decimal total = 0;
            decimal price = 0;
            // With no stock row or a zero quantity, price stays 0, so there is no division by
            // zero.
            if (stock != null)
            {
                qty = AppUtils.FetchValue<decimal>(stock, "qty");
                total = AppUtils.FetchValue<decimal>(stock, "total");
                if (qty == 0) price = 0;
                else price = AppUtils.Round(total / qty);
            }
            // Example: stock qty 24 and total 120 give a price of 5. A unit with urate 12 then
            // gets qty 2 and costprice 60, while the base unit gets 24 and 5.
            foreach (IHashObject unit in units)
            {
                decimal urate =  AppUtils.FetchValue<decimal>(unit, "urate");
                unit["qty"] = AppUtils.Round(qty / urate);
                unit["costprice"] = AppUtils.Round(price * urate);
            }
        }

    }
}
