/*
 * Opens a commission price-change bill for entry or viewing. The query string Vchcode decides
 * whether a new bill is created, which needs Input power, or a stored one is loaded through
 * CommissionChangePriceHelper. The page always needs View power, and a missing Mode defaults to
 * "Modify". In "Read" mode the cost and price columns are formatted before display. The mode, the
 * employee-input setting and the print right are placed in Context for the page.
 */
using Carpa.Web.Script;
using Top4Net.Entity;

namespace Narnia.Bill
{
    /// <summary>
    /// 受托要价 要价 
    /// </summary>
    [NeedLogin]
    public class CommissionChangePrice : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.CommissionChangePriceBill, LimitAction.View);
            string mode = Request.QueryString["Mode"];
            // A Vchcode that is absent or parses to zero gives zero and selects the new-bill
            // branch.
            ulong vchcode = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                IHashObject bill;
                IGoodsBillHelper helper = CreateBillHelper(dbHelper);
                if (vchcode == 0)
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.CommissionChangePriceBill, LimitAction.Input);
                    bill = helper.New();
                    Context["bill"] = bill;
                    mode = "New";
                }
                else
                {
                    if (string.IsNullOrEmpty(mode))
                    {
                        mode = "Modify";
                    }
                    bill = helper.Load(vchcode);


                    // Cost and price columns are formatted for display only when the bill is
                    // opened read-only.
                    if (mode == "Read") AppUtils.FormatCostPrice((IHashObjectList)bill["details"], new string[] { "assprice", "costprice", "total", "costtotal", "dpprice", "dptotal" });
                    Context["bill"] = bill;

                }
                Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionChangePriceBill, LimitAction.Print);
            }
            // Set after the branch, so a new bill always reports "New" whatever the query said.
            Context["mode"] = mode;
        }

        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new CommissionChangePriceHelper(dbHelper);
        }




    }
}
