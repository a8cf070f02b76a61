/*
 * Sets up the sales-return bill page. Initialize checks the user's view right, then either creates
 * a blank bill (after an input-right check) or loads an existing one by its vchcode. It then
 * places the bill, its display mode and a set of user-config, permission and product-feature flags
 * in Context for the page to read. CreateBillHelper supplies the SaleBackBillHelper that creates
 * and loads the bill. Two Ajax web methods look up VIP card data, and each opens and disposes its
 * own DbHelper.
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
    public class SaleBackBill : GoodsBill
    {
        #region "请求事件"

        public override void Initialize()
        {
            base.Initialize();

            // The view check runs before the query string is read, so a user without it never
            // reaches the bill lookup; a new bill also needs the input right checked below.
            UserLimitPower.CheckLoginUserPower(LimitName.SaleBackBill, LimitAction.View);

            var vchcodeStr = Request.QueryString["Vchcode"];
            IHashObject bill;
            var mode = Request.QueryString["Mode"];
            var billHelper = CreateBillHelper(DbHelper);
            // No Vchcode means a new bill, and mode is forced to New whatever the query string
            // said. With a Vchcode, the query-string mode is kept only while the bill is a draft;
            // a non-draft bill always opens as Read, so Mode=Modify on a non-draft bill becomes
            // Read.
            if (string.IsNullOrEmpty(vchcodeStr))
            {
                UserLimitPower.CheckLoginUserPower(LimitName.SaleBackBill, LimitAction.Input);
                bill = billHelper.New();
                mode = "New";
                Context["isNewBill"] = true;
            }
            else
            {
                Context["isNewBill"] = false;
                var vchcode = DbHelper.ParseCuid(vchcodeStr);
                bill = billHelper.Load(vchcode);
                if (!bill.FetchValue<bool>("draft")) mode = "Read";
            }

            var discountEnabled = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.SaleDiscountEnabled);
            var taxEnabled = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.SaleTaxEnabled);

            Context["bill"] = bill;
            Context["mode"] = mode;

            Context["readPreprice"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.ReadPrePriceWhenSale);
            Context["customerPriceTrack"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.CustomerPriceTrack);
            Context["mustInputEType"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.MustInputEType);
            Context["customerDiscountTrack"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.CustomerDiscountTrack);
            Context["discountEnabled"] = discountEnabled;
            // Unlike discountEnabled, which is the config switch alone, visibility is computed
            // from the loaded bill together with the switch; taxVisible below follows the same
            // pattern.
            Context["discountVisible"] = BillUtils.GetBillDiscountVisible(bill, discountEnabled);
            Context["taxEnabled"] = taxEnabled;
            Context["taxVisible"] = BillUtils.GetBillTaxVisible(bill, taxEnabled);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleBackBill, LimitAction.Print);
            Context["canF9Gift"] = UserLimitPower.GetLoginUserPower(LimitName.F9Gift, LimitAction.ViewOrExecute);
            Context["billBalance"] = SysData.BalanceMode == BalanceMode.Bill;
            Context["Op_vipcard"] = ProductController.SupportOp(ProductOp.VipCard);
            Context["Op_IsShowBillType"] = ProductController.SupportOp(ProductOp.BillChange);
            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
            Context["Op_IsShowPreference"] = ProductController.SupportOp(ProductOp.SalePreferential);
            Context["Op_SalePreferential"] = ProductController.SupportOp(ProductOp.SalePreferential);
            Context["Op_G3Version"] = ProductController.Product == Product.G3 ? true : false;
            Context["Op_T5Version"] = ProductController.Product == Product.T5 ? true : false;
            Context["discountmodify"] = UserLimitPower.GetLoginUserPower(LimitName.DiscountModify, LimitAction.ModifyOrDelete);
        }

        #endregion

        #region "方法过程"

        protected override IGoodsBillHelper CreateBillHelper(DbHelper dbHelper)
        {
            return new SaleBackBillHelper(dbHelper);
        }


        [Carpa.Web.Ajax.WebMethod]
        public IHashObject QueryVIPCardInfo(string cardstr)
        {
            // Opens a fresh DbHelper that is disposed when the lookup returns, separate from the
            // page's DbHelper used in Initialize.
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                var vipManageHelper = new Narnia.Assistant.VIPCard.VIPManageHelper(dbHelper);

                return vipManageHelper.QueryVIPCardInfo(cardstr, 45);
            }
        }

        [Carpa.Web.Ajax.WebMethod]
        public IHashObject GetVIPCardInfo(ulong cardid)
        {
            // Same pattern as QueryVIPCardInfo, but the card is looked up by its numeric id
            // instead of by the entered card string.
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                var vipManageHelper = new Narnia.Assistant.VIPCard.VIPManageHelper(dbHelper);

                return vipManageHelper.GetVIPCardInfo(cardid, 45);
            }
        }
        #endregion
    }
}
