/*
 * Sets up the purchase order page. It opens its own DbHelper for the duration of Initialize,
 * builds a new bill or loads an existing one, and puts the bill, its mode, and purchase settings
 * for tax, discount, price and discount tracking, required employee, and print and gift rights
 * into Context.
 */
namespace Narnia.Bill
{
    using Carpa.Web.Script;

    [NeedLogin]
    public class StockOrderBill : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();
            // This page uses a locally created DbHelper, disposed at the end of the using block,
            // instead of the page's DbHelper. Every read, including the helper's Load, happens
            // inside it.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string queryString = base.Request.QueryString["Vchcode"];
                IHashObject bill;
                string mode = base.Request.QueryString["Mode"];
                IGoodsBillHelper billHelper = this.CreateBillHelper(dbHelper);
                // A missing or empty Vchcode means a new bill and requires Input permission.
                if (string.IsNullOrEmpty(queryString))
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.StockOrderBill, LimitAction.Input);
                    bill = billHelper.New();
                    mode = "New";
                }
                else
                {
                    // For an existing bill, an explicit Mode from the query string is kept. Only a
                    // missing one defaults to "Modify".
                    if (string.IsNullOrEmpty(mode))
                        mode = "Modify";
                    ulong vchcode = DbHelper.ParseCuid(queryString);
                    bill = billHelper.Load(vchcode);
                }
                bool discountEnable = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.BuyDiscountEnabled);
                bool taxEnabled = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.BuyTaxEnabled);

                this.Context["bill"] = bill;
                this.Context["mode"] = mode;
                this.Context["taxVisible"] = BillUtils.GetBillTaxVisible(bill, taxEnabled);
                this.Context["taxEnabled"] = taxEnabled;
                this.Context["readRecprice"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.ReadRecentPriceWhenBuy);
                this.Context["customerPriceTrack"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerPriceTrack);
                this.Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
                this.Context["customerDiscountTrack"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerDiscountTrack);
                this.Context["discountEnabled"] = discountEnable;
                // Discount columns stay visible when the bill already has discounts, even if the
                // discount setting is now off.
                this.Context["discountVisible"] = discountEnable || BillUtils.BillHaveDiscount(bill);

                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockOrderBill, LimitAction.Print);
                this.Context["canF9Gift"] = UserLimitPower.GetLoginUserPower(LimitName.F9Gift, LimitAction.ViewOrExecute);
            }
        }
        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new StockOrderBillHelper(dbHelper);
        }
    }
}
