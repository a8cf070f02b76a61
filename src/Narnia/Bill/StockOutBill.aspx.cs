/*
 * Opens a stock-out bill page. Without a Vchcode query parameter it checks the input-bill power
 * and creates a new bill; otherwise it parses the id, loads that bill and defaults the mode to
 * Modify. The bill, the mode and the negative-stock and required-employee user settings go into
 * the page context. The base class gets its helper through CreateBillHelper, which returns a
 * StockOutBillHelper here.
 */
using System.Web;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    [NeedLogin]
    public class StockOutBill : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string vchcode = Request.QueryString["Vchcode"];
                IHashObject bill;
                string mode = Request.QueryString["Mode"];
                IGoodsBillHelper helper = CreateBillHelper(dbHelper);

                if (string.IsNullOrEmpty(vchcode))
                {
                    AppUtils.CheckLoginUserPower(UserPowers.InputBill);
                    bill = helper.New();
                    // Any Mode given in the query string is overridden for a new bill.
                    mode = "New";
                }
                else
                {
                    if (string.IsNullOrEmpty(mode))
                        mode = "Modify";
                    // Vchcode is converted to the numeric id with DbHelper.ParseCuid before
                    // loading.
                    ulong id = DbHelper.ParseCuid(vchcode);
                    bill = helper.Load(id);
                    // Only Modify mode applies the owned-bill restriction; any other explicit Mode
                    // value loads the bill without that check.
                    if (mode == "Modify")
                        BillUtils.CheckUserConfig_ModifyOwnedBillOnly(dbHelper, bill);
                }

                //允许负库存
                bool allowNegativeStock = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AllowNegativeStock);

                Context["bill"] = bill;
                Context["mode"] = mode;
                Context["allowNegStock"] = allowNegativeStock;
                Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
            }
        }

        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new StockOutBillHelper(dbHelper);
        }
    }
}
