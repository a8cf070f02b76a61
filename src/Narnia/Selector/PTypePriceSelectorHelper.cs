/*
 * Builds the list of selectable prices for a product in a given unit. One row of preset prices,
 * recent purchase price and unit rate is read and turned into pricetype, name and price rows in
 * display order. The cost price is added only for users allowed to see costs, converted to the
 * chosen unit.
 */
using System;
using Carpa.Web.Script;
using NarniaUtils;
using Narnia.Assistant;
using Narnia.Bill;

namespace Narnia.Selector
{
    public class PTypePriceSelectorHelper : Common.DbHelperConsumer
    {
        public IHashObjectList ReadPrices(ulong ptypeid, int ucode, ulong ktypeid)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@ucode", ucode);

            // {0} table, {1} key column, {2} extra filter and {3} rate column are filled below;
            // the base unit reads ptype with a literal rate of 1, any other unit reads unitprice
            // for that ucode.
            string sql =
               @"select 
                           ifnull(preprice,  0) preprice,
                           ifnull(preprice2, 0) preprice2,
                           ifnull(preprice3, 0) preprice3,
                           ifnull(preprice4, 0) preprice4,
                           ifnull(recprice1, 0) recprice1,
                           {3}                      
                        from {0} where profileid=@profileid and {1}=@ptypeid {2}";
            if (ucode == 1) //基本计量单位
                sql = string.Format(sql, "ptype", "id", "", "1 urate");
            else
                sql = string.Format(sql, "unitprice", "ptypeid", " and ucode=@ucode ", "urate");

            IHashObject row = dbHelper.SelectSingleRow(sql);

            IHashObjectList list = new HashObjectList();
			// G3 shows a single preset price; other products show three presets and the retail
			// price.
			if (ProductController.Product != Product.G3)
            {
				AddPrice(list, "preprice", "预设售价1", row["preprice"]);
				AddPrice(list, "preprice2", "预设售价2", row["preprice2"]);
				AddPrice(list, "preprice3", "预设售价3", row["preprice3"]);
				AddPrice(list, "preprice4", "零售价", row["preprice4"]);
            }
            else
            {
                AddPrice(list, "preprice", "预设售价", row["preprice"]);
            }
            if (UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute))
            {
                AddPrice(list, "recprice", "最近进价", row["recprice1"]);
                AddPrice(list, "costprice", "库存均价", ReadCostPrice(ptypeid, ucode, ktypeid, row));
            }
            return list;
        }

        private void AddPrice(IHashObjectList list, string pricetype, string pricetypename, object oPrice)
        {
            // The query's ifnull keeps these values from being NULL, so the conversion gets a
            // number.
            decimal price = Convert.ToDecimal(oPrice);

            IHashObject row = new HashObject();
            row["pricetype"] = pricetype;
            row["pricetypename"] = pricetypename;
            row["price"] = price;
            list.Add(row);
        }

        private decimal ReadCostPrice(ulong ptypeid, int ucode, ulong ktypeid, IHashObject prices)
        {
            decimal cost = 0;
				if (ktypeid != 0)
					cost = BillUtils.LoadCostPriceOnly(dbHelper, ptypeid, ktypeid);
				else
					cost = BillUtils.LoadCostPrice(dbHelper, ptypeid);

            if (ucode == 1) //基本计量单位
                return cost;
            else
            {
                // Cost is per base unit, so it is scaled by the unit rate and rounded: a cost of
                // 2.5 with a rate of 12 gives 30.
                decimal urate = prices.GetValue<decimal>("urate");
                return AppUtils.Round(cost * urate);
            }
        }
    }
}
