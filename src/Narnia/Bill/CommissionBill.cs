/*
 * Sets up the commission bill page. After the base setup it checks the view right. It then uses
 * the Mode and Vchcode query values to decide whether a new bill is being entered or an existing
 * one opened. The bill, the mode, user settings and the print right are placed in Context for the
 * page. The bill is created or loaded through the helper from CreateBillHelper, which shares one
 * DbHelper that is disposed once the settings are read.
 */
using System.Web;
using System.Web.Security;
using Carpa.Data;
using Carpa.Data.Table;
using Carpa.Data.Schema;
using Carpa.Data.Command;
using Carpa.Web.Script;
using RalvaRix.WMI;
using Top4Net.ExpressPrint;


namespace Narnia.Bill
{
    [NeedLogin]
    public class CommissionBill : GoodsBill
    {

        public override void Initialize()
        {
            base.Initialize();

            UserLimitPower.CheckLoginUserPower(LimitName.CommissionBill, LimitAction.View);

            string mode = Request.QueryString["Mode"];

            ulong id = DbHelper.ParseCuid(Request.QueryString["Vchcode"]);

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {

                IHashObject bill = null;

                IGoodsBillHelper billHelper = CreateBillHelper(dbHelper);

                // A Vchcode that parses to 0 means no existing bill, so entering one also needs
                // the input right, and any Mode from the query is replaced by New.
                if (id == 0)
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.CommissionBill, LimitAction.Input);
                    bill = billHelper.New();
                    Context["bill"] = bill;
                    mode = "New";
                }
                else
                {
                    // An existing bill opened without a Mode defaults to Modify; any other value,
                    // such as Read, is kept as given.
                    if (string.IsNullOrEmpty(mode))
                    {
                        mode = "Modify";
                    }

                    bill = billHelper.Load(id);

                    // Only in Read mode are the listed price and total columns of the detail rows
                    // passed through FormatCostPrice before the bill reaches Context.
                    if (mode == "Read")
                        AppUtils.FormatCostPrice((IHashObjectList)bill["details"], new string[] { "assprice", "costprice", "total", "costtotal", "dpprice", "dptotal" });
                    Context["bill"] = bill;
                }

                Context["readRecprice"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.ReadRecentPriceWhenBuy);
                Context["customerPriceTrack"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerPriceTrack);
                Context["mustInputEType"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionBill, LimitAction.Print);
            }

            Context["mode"] = mode;
            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        /// <summary>
        /// 创建单据对象
        /// </summary>
        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new CommissionBillHelper(dbHelper);
        }

    }


}
