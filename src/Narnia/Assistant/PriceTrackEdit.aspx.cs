/*
 * Prepares a price-tracking edit page. It requires the price-track query power and passes the
 * request's cost and sale prices into the page context. It also decides whether the page shows
 * cost prices or masks them.
 */
using RalrarixWeb.UI;
using RalrarixWeb.UI.Controls;
using Narnia.Report;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class PriceTrackEdit : Carpa.Web.Script.Page
    {       
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PriceTrackQuery, LimitAction.ViewOrExecute);
            Context["costprice"] = Request["costprice"];
            Context["saleprice"] = Request["saleprice"];

            string costPriceReplaceText = string.Empty;
            bool costPriceEnabled = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // Without the cost-price power the page gets "***" as the replacement text. With the
            // power, the text stays empty and costPriceEnabled is true.
            if (!costPriceEnabled)
                costPriceReplaceText = "***";
            Context["costPriceReplaceText"] = costPriceReplaceText;
            Context["costPriceEnabled"] = costPriceEnabled;
            
            base.Initialize();
        }    

    }//Page;PriceTrackEdit    
}
