/*
 * Sets up the sales-order page. Initialize opens its own DbHelper and creates a new order or loads
 * an existing one through the SaleOrderBillHelper that CreateBillHelper returns. It stores the
 * bill, its mode and the tax, discount, price-tracking and permission flags in Context for the
 * page.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Carpa.Web.Script;
using Carpa.Data.Linq;
using Narnia.Common;

namespace Narnia.Bill
{
    [NeedLogin]
    public class SaleOrderBill : GoodsBill
    {
        #region "请求事件"

        public override void Initialize()
        {
            base.Initialize();
            // Every read happens inside this using block, so the bill and all config values are
            // fetched before the DbHelper is disposed.
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                //取参数与初始化数据
                var vchcodeStr = Request.QueryString["Vchcode"];
                IHashObject bill;
                var mode = Request.QueryString["Mode"];
                var billHelper = CreateBillHelper(dbHelper);
                // A missing Vchcode means a new order, which requires the input right and forces
                // mode to New.
                if (string.IsNullOrEmpty(vchcodeStr))
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.SaleOrderBill, LimitAction.Input);
                    bill = billHelper.New();
                    mode = "New";
                }
                else
                {
                    // For an existing order, an empty Mode defaults to Modify, while an explicit
                    // Mode such as Read is kept.
                    if (string.IsNullOrEmpty(mode)) mode = "Modify";
                    var vchcode = DbHelper.ParseCuid(vchcodeStr);
                    bill = billHelper.Load(vchcode);
                }

                var discountEnabled = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.SaleDiscountEnabled);
                var taxEnabled = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.SaleTaxEnabled);

                Context["bill"] = bill;
                Context["mode"] = mode;
                Context["taxVisible"] = BillUtils.GetBillTaxVisible(bill, taxEnabled);
                Context["taxEnabled"] = taxEnabled;
                Context["readPreprice"] = AppUtils.GetUserConfig(dbHelper,UserConfigTypes.ReadPrePriceWhenSale);
                Context["customerPriceTrack"] = AppUtils.GetUserConfig(dbHelper,UserConfigTypes.CustomerPriceTrack);
                Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper,UserConfigTypes.MustInputEType);
                Context["customerDiscountTrack"] = AppUtils.GetUserConfig(dbHelper,UserConfigTypes.CustomerDiscountTrack);
                Context["discountEnabled"] = discountEnabled;
                // The discount column shows when the switch is on or the loaded order already
                // carries a discount, so an existing discount stays visible after the switch is
                // turned off.
                Context["discountVisible"] = discountEnabled || BillUtils.BillHaveDiscount(bill);

                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleOrderBill, LimitAction.Print);
                Context["canF9Gift"] = UserLimitPower.GetLoginUserPower(LimitName.F9Gift, LimitAction.ViewOrExecute);
            }
        }

        #endregion

        #region "方法过程"

        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new SaleOrderBillHelper(dbHelper);
        }

        #endregion
    }
}
