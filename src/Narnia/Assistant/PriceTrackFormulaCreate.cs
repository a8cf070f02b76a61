/*
 * Prepares the option lists for a price-tracking formula editor and saves the editor's settings.
 * Initialize fills the page Context with two price-source maps and one operator map. Their entries
 * depend on the product edition and on the user's cost-price permission. SaveConfig joins the
 * submitted values into one pipe-separated string and stores it as system data.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
   [NeedLogin]
    public class PriceTrackFormulaCreate : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            // Without the cost-price permission, the two cost-based sources are left out of the
            // lists, and the page gets costPriceEnabled as false.
            bool costPriceEnabled = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            Context["costPriceEnabled"] = costPriceEnabled;
            Context["strConfig"] = "";

			HashObject priceList = new HashObject();
			// The empty key is the no-formula choice, so a blank selection maps to it.
			priceList.Add("","（无公式）");
            if (ProductController.Product != Product.G3)
            {
                priceList.Add("@preprice4","零售价");
            }
            if (costPriceEnabled)
            {
                priceList.Add("costprice","最近进价");
                priceList.Add("@pcostprice", "库存均价");
            }
            if (ProductController.Product == Product.G3)
            {
                priceList.Add("@preprice1","预设售价");
            }
            else
            {
                priceList.Add("@preprice1","预设售价1");
                priceList.Add("@preprice2","预设售价2");
                priceList.Add("@preprice3","预设售价3");
            }

			Context["priceList1"] = priceList;

			// The second list starts from the first, drops the costprice key and adds a saleprice
			// key.
			IHashObject priceList2 = priceList.Clone();
			priceList2.Remove("costprice");
			priceList2.Add("saleprice","最近售价");
			Context["priceList2"] = priceList2;

			priceList = new HashObject();
			priceList.Add("+", "加");
			priceList.Add("-", "减");
			priceList.Add("*", "乘");
			priceList.Add("/", "除");
			Context["signList"] = priceList;
        }

        [WebMethod]
        public void SaveConfig(IHashObject data)
        {
            string strConfig = "";
            foreach (var item in data)
            {
                // Each value is prefixed with a pipe, and a null becomes an empty field. So values
                // a, null, b give "|a||b", and cutting the first character below gives "a||b".
                // Field order follows the enumeration order of data.
                strConfig = strConfig + "|" + ((item.Value == null) ? "" : item.Value.ToString());
            }

            if (data.Count > 0)
                strConfig = strConfig.Remove(0, 1);
        
            AppUtils.SetSysData(DbHelper, "PriceTrackCreatorConfig", strConfig);
        }
    }

   

}
