/*
 * Loads and saves a promotion price expression kept as one comma-separated sysdata value
 * "prePrice,sign,discount" under PromoPriceExpress. Initialize fetches the three parts and passes
 * them to the page as params, and SavePromoPriceExpress joins its arguments back into that string.
 */
using System;
using System.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
namespace Narnia.Assistant.Promotion
{
    [NeedLogin]
    public class PromotionPriceExpress : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            HttpCookie oDiscountCookie = Request.Cookies["PromoPriceExpress"];
            HashObject oHashObj = new HashObject();
            // Each call opens its own connection and re-runs the query, and index 0, 1 or 2 picks
            // prePrice, sign or discount.
            oHashObj["prepricevalue"] = Convert.ToInt16(GetPromoPriceExpress(0));
            oHashObj["signvalue"] = Convert.ToInt16(GetPromoPriceExpress(1));
            oHashObj["discountvalue"] = Convert.ToDecimal( GetPromoPriceExpress(2));
            Context["params"] = oHashObj;
        }
        [WebMethod]
        public void SavePromoPriceExpress(int prePriceValue, int signValue, decimal discount)
        {
            // For example, the arguments 1, 2 and 0.85 are stored as "1,2,0.85", the layout that
            // the query in GetPromoPriceExpress splits apart.
            string strPriceExpress = prePriceValue.ToString() + "," + signValue.ToString() + "," + discount.ToString();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                AppUtils.SetSysData(dbHelper, "PromoPriceExpress", strPriceExpress);
            }
        }
        private object GetPromoPriceExpress(int value)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // The middle part is the first piece of the last two pieces, so "1,2,0.85" yields
                // 1, 2 and 0.85, which holds only for exactly three parts.
                HashObject oHashObj = (HashObject)dbHelper.SelectFirstRow(
                    @"select SUBSTRING_INDEX(subvalue,',',1) as prepricevalue,
                                                               SUBSTRING_INDEX(SUBSTRING_INDEX(subvalue,',',-2),',',1) as signvalue,
                                                                SUBSTRING_INDEX(subvalue,',',-1) as discount 
                                                                                      from sysdata where subname ='PromoPriceExpress' and  profileid = @profileid ");
                object prevalue = 0;
                object signvalue = 0;
                object discountvalue = 0;
                // With no row for this profile, every part falls back to 0.
                if (oHashObj != null)
                {
                   prevalue = oHashObj["prepricevalue"];
                   signvalue = oHashObj["signvalue"];
                   discountvalue = oHashObj["discount"];
                }
                if (value == 0)
                {
                    return prevalue;
                }else if (value == 1)
                {
                    return signvalue;
                }else{
                    return discountvalue;
                }
            }
        }
    }
}
