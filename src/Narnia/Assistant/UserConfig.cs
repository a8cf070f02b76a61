/*
 * Serves the admin-only settings page. Initialize loads the stored user configs and may rewrite
 * the balance mode first. It then puts the configs, the province, city and section lists, and
 * product-dependent feature flags into the page context. SaveUserConfig stores the edited configs
 * and can clear the saved audit grid layout for every login user of the profile. GetSource returns
 * the child areas of an area id, both for Initialize and as a web method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Narnia.Common;
using Carpa.Web.Ajax;
using System.Data;
using Carpa.Web.Script.UI;
using Narnia.EShop2;
namespace Narnia.Assistant
{
    [NeedLogin]
    public class UserConfig : Page
    {
        /// <summary>
        /// Value written as balanceMode when the product cannot balance by bill, and added as
        /// balanceModeG3 when that key is absent.
        /// </summary>
        private const int G3BalanceMode = 1;
        public override void Initialize()
        {
            base.Initialize();
            AppUtils.CheckLoginUserIsAdmin();
            
            

            IDictionary<string, object> userconfigs = UserConfigHelper.LoadUserConfigs();
            // SetEndBillMode may save balanceMode 1 to system params, but the userconfigs
            // dictionary already loaded is not updated, so this request still shows the loaded
            // value.
            SetEndBillMode(userconfigs["balanceMode"].ToString());
            if (!userconfigs.ContainsKey("balanceModeG3"))
            {
                userconfigs.Add("balanceModeG3", G3BalanceMode);
            }

            Context["userconfigs"] = userconfigs;
            // The verify-send-quantity option shows unless simplifyProcess reads "true" in any
            // letter case; for example "True" hides it and "False" shows it.
            Context["showverfiysendqty"] = !userconfigs["simplifyProcess"].ToString().ToLower().Equals("true");
            string province = string.Empty;
            string city = string.Empty;
            if(userconfigs.ContainsKey("province"))
                province = userconfigs["province"].ToString();
            if(userconfigs.ContainsKey("city"))
                city = userconfigs["city"].ToString();
            Context["sourceprovince"] = AreaData.GetProvinces();
            // The city list holds the children of the stored province, and the section list the
            // children of the stored city; a missing key leaves an empty string, so GetSource
            // returns an empty table.
            Context["sourcecity"] = GetSource(province);
            Context["sourcesection"] = GetSource(city);
            Context["isT5"] = ProductController.Product == Product.G3;
            Context["xcodeRelationMode"] = AppUtils.IsXcodeRelationMode;


            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                Context["op_eshopfhyh"] = true;
                Context["op_eshopyjfhlc"] = true;
                Context["op_eshopwlfypljs"] = true;
                Context["op_orderskfs"] = true;
            }
            else
            {
                // Without EShopOp, xcodeRelationMode is forced to true, overriding the AppUtils
                // value set just above.
                Context["xcodeRelationMode"] = true;

                Context["op_eshopfhyh"] = false;
                Context["op_eshopyjfhlc"] = false;
                Context["op_eshopwlfypljs"] = false;
                Context["op_orderskfs"] = false;
            }
        }

        /// <summary>
        /// G3余额调整
        /// </summary>
        /// <param name="mode"></param>
        private void SetEndBillMode(string mode)
        {
            // When bill-based balancing is unsupported, mode 1 is persisted unless the stored text
            // is already "1", and the page is flagged as G3 end-account billing.
            if (!ProductController.SupportOp(ProductOp.BanlanceByBill))
            {
                if (mode != "1")
                    UserConfigHelper.SaveSystemParam(new KeyValuePair<string, object>("balanceMode", G3BalanceMode));
                Context["isG3EndAccountBill"] = true;
            }
            else
            {
                Context["isG3EndAccountBill"] = false;
            }
        }
        /// <summary>
        /// 保存配置
        /// </summary>
        /// <param name="configurations"></param>
        [WebMethod]
        public void SaveUserConfig(Dictionary<string,object> configurations)
        {
            // Only the exact text "True" maps to "1"; anything else, such as "true", becomes "0";
            // on a Dictionary a missing "ssl" key throws KeyNotFoundException.
            configurations["ssl"] = configurations["ssl"].ToString() == "True" ? "1" : "0";
            UserConfigHelper.SaveUserConfigs(configurations);

            // The unboxing cast needs a boxed bool; a missing key throws on the Dictionary
            // indexer.
            if (configurations["updateGridCfg"] != null && (bool)configurations["updateGridCfg"])
            {
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {

                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // Every non-deleted login user of the current profile loses the saved
                    // c_grid_Audit layout of OrderTransact.
                    IHashObjectList loginUsers = dbHelper.Select("SELECT etypeid FROM loginuser WHERE deleted=0 AND profileid=@profileid");
                    foreach (var item in loginUsers)
                    {
                        GridConfig.RemoveGridConfig<OrderTransact>(item.GetValue<string>("etypeid"), "c_grid_Audit");
                    }
                }
            }
        }

        /// <summary>
        /// 获取省市数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [WebMethod]
        public DataTable GetSource(string id)
        {
            // Null or empty id returns an empty table without querying AreaData.
            if(string.IsNullOrEmpty(id))
                return new DataTable();
            return AreaData.GetChidrenById(id);
        }
    }
}
