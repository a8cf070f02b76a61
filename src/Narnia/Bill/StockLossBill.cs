/*
 * Prepares the stock loss bill page after checking the view permission. With no voucher code it
 * creates a new bill; otherwise it loads the voucher by its parsed id and switches to read mode
 * when the bill is not a draft. The bill, mode, user setting, print permission and product feature
 * flags are then placed in Context for the page.
 */
using Carpa.Web.Script;
using Narnia.Common;
using Carpa.Web.Ajax;
namespace Narnia.Bill
{
    [NeedLogin]
    public class StockLossBill : GoodsBill
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.StockLossBill, LimitAction.View);
            string vcarg = Request.QueryString["Vchcode"];
            IHashObject bill;
            string mode = Request.QueryString["Mode"];
            IGoodsBillHelper billHelper = CreateBillHelper(this.DbHelper);

            // Creating a new bill needs the input permission on top of view, while loading an
            // existing one needs only view.
            if (string.IsNullOrEmpty(vcarg))
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockLossBill, LimitAction.Input);
                bill = billHelper.New();
                mode = "New";
            }
            else
            {
                ulong vchCode = DbHelper.ParseCuid(vcarg);
                bill = billHelper.Load(vchCode);
                // Drafts keep whatever Mode came from the query string; only non-draft bills are
                // forced to "Read".
                if (!bill.FetchValue<bool>("draft"))
                    mode = "Read";
            }
            this.Context["bill"] = bill;
            this.Context["mode"] = mode;
            this.Context["mustInputEType"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.MustInputEType);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockLossBill, LimitAction.Print);
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
            // True only when the running product is G3.
            this.Context["Op_G3Version"] = (ProductController.Product == Product.G3);
        }
        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new StockLossBillHelper(dbHelper);
        }
    }
}
