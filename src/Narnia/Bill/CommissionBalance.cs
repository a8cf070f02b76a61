/*
 * Opens a commission balance bill for entry or viewing and puts the bill and its page settings
 * into Context. A query string Vchcode that parses to zero means a new bill, and then Input power
 * is required; any other value loads the stored bill. The page always needs View power. Loading
 * and saving go through CommissionBalanceHelper, which CreateBillHelper returns.
 */
using Carpa.Web.Script;
using Top4Net.Entity;

namespace Narnia.Bill
{
    /// <summary>
    /// 受托结算

    /// </summary>
    [NeedLogin]
    public class CommissionBalance : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.CommissionBalanceBill, LimitAction.View);
            string mode = Request.QueryString["Mode"];
            // DbHelper.ParseCuid turns the query string into a ulong, and zero selects the
            // new-bill branch below.
            ulong vchcode = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                IHashObject bill;
                IGoodsBillHelper helper = CreateBillHelper(dbHelper);
                if (vchcode == 0)
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.CommissionBalanceBill, LimitAction.Input);
                    bill = helper.New();
                    Context["bill"] = bill;
                    mode = "New";
                }
                else
                {
                    // An existing bill opened without a Mode defaults to "Modify".
                    if (string.IsNullOrEmpty(mode))
                    {
                        mode = "Modify";
                    }
                    bill = helper.Load(vchcode);


                    // Only in "Read" mode are the cost and price columns of the details passed
                    // through FormatCostPrice before display.
                    if (mode == "Read") AppUtils.FormatCostPrice((IHashObjectList)bill["details"], new string[] { "assprice", "costprice", "total", "costtotal", "dpprice", "dptotal" });
                    Context["bill"] = bill;

                }

                Context["readRecprice"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.ReadRecentPriceWhenBuy);
                Context["customerPriceTrack"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerPriceTrack);


                Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionBalanceBill, LimitAction.Print);
            }
            // Mode is written after the branch, so it holds the forced "New" or the "Modify"
            // default and not only the raw query value.
            Context["mode"] = mode;
            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new CommissionBalanceHelper(dbHelper);
        }

    }
}
