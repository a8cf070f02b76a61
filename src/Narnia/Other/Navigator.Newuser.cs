/*
 * Fills the page Context with the login user's permission flags and the product feature switches
 * that decide which navigator menu entries appear, and offers a web method that reports whether
 * the current profile has shop rows. Initialize runs base.Initialize first, then stores the Other
 * and Bill permissions, then calls SetMenuShowVersion, which asks ProductController.SupportOp
 * about one product operation after another and stores each answer under a Context key. The only
 * state shared between the steps is Context; CheckTaobaoEShops opens its own DbHelper for each
 * call and reads nothing from Context.
 */
using Carpa.Common;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data;
using Narnia.Footstone;

namespace Narnia.Other
{
    public class NewNavigatorNewUser : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["isXcodeRelationMode"] = AppUtils.IsXcodeRelationMode;
            Context["power_OtherViewExec"] = UserLimitPower.GetLoginUserPower(LimitType.Other, LimitAction.ViewOrExecute);
            // One Bill view-permission lookup feeds four Context entries below, read by key from
            // the returned hash.
            IHashObject billViewPower = UserLimitPower.GetLoginUserPower(LimitType.Bill, LimitAction.View);
            Context["power_EShopSale"] = billViewPower["EShopSale"];
            Context["power_EShopGathering"] = billViewPower["EShopGathering"];
            Context["power_ShopFreightFeeSettle"] = billViewPower["EShopFreightFeeSettle"];
            // The send menu shows if any one of the four send-step permissions is granted. Each
            // entry must be a boxed bool, because a null or non-bool value makes the cast throw.
            // The || stops at the first true value, so later entries are not read after a grant.
            Context["power_EShopSend"] = (bool)billViewPower["EShopGoodsSend_FetchGoods"]
                || (bool)billViewPower["EShopGoodsSend_CheckGoods"]
                || (bool)billViewPower["EShopGoodsSend_PackWeigh"]
                || (bool)billViewPower["EShopGoodsSend_SendGoods"];     

            SetMenuShowVersion();
        }

        /// <summary>
        /// Most keys hold one SupportOp result as it is. A few are derived from two results or use
        /// a fixed value, and one key holds a number instead of a flag.
        /// </summary>
        private void SetMenuShowVersion()
        {
            Context["Op_EShopBusinessReport"] = ProductController.SupportOp(ProductOp.EShopOp);
            bool hasCommission = ProductController.SupportOp(ProductOp.Commission);
            Context["Op_CommissionReport"] = hasCommission;
            bool hasConsign = ProductController.SupportOp(ProductOp.Consign);
            Context["Op_ConsignReport"] = hasConsign;
            // Needs both features. With Commission true and Consign false the key is false, while
            // Op_CommissionReport alone is true.
            Context["OP_ConsignmentReport"] = hasCommission && hasConsign;
            // Op_AccountLayoutReport, Op_DepartmentReceivableReport and Op_DepartmentSaleReport
            // all follow DepartmentInfo, so that one operation switches all three together.
            Context["Op_AccountLayoutReport"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
            Context["Op_ProductsInSaleStockDayReport"] = ProductController.SupportOp(ProductOp.ProductsInSaleStockDay);
            Context["Op_BTypeInReport"] = ProductController.SupportOp(ProductOp.BTypeIn);
            Context["Op_ProductsInAndOutReport"] = ProductController.SupportOp(ProductOp.ProductsInAndOut);
            Context["Op_ProductsBuyInvoiceReport"] = ProductController.SupportOp(ProductOp.ProductsBuyInvoice);
            Context["Op_BTypeSaleReport"] = ProductController.SupportOp(ProductOp.BTypeSale);
            Context["Op_ProductsSaleAndOutReport"] = ProductController.SupportOp(ProductOp.ProductsSaleAndOut);
            Context["Op_SalePreferentialReport"] = ProductController.SupportOp(ProductOp.SalePreferential);
            Context["Op_ProductsSaleInvoiceReport"] = ProductController.SupportOp(ProductOp.ProductsSaleInvoice);
            Context["Op_ProductsSaleCostReport"] = ProductController.SupportOp(ProductOp.ProductsSaleCost);
            Context["Op_AccountReceivableReport"] = ProductController.SupportOp(ProductOp.AccountReceivable);
            Context["Op_DepartmentReceivableReport"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
            Context["Op_EmployeeBackMoneyReport"] = ProductController.SupportOp(ProductOp.EmployeeBackMoney);
            Context["Op_BillerBackMoneyReport"] = ProductController.SupportOp(ProductOp.BillerBackMoney);
            Context["Op_DepartmentSaleReport"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
            Context["Op_ProductsOrderSearch"] = ProductController.SupportOp(ProductOp.ProductsOrderSearch);
            Context["Op_ProductsOrderStatistics"] = ProductController.SupportOp(ProductOp.ProductsOrderStatistics);
            Context["isShowEshopManager"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["isShowInputBill"] = ProductController.SupportOp(ProductOp.OrderBill);
            Context["isShowOutputBill"] = ProductController.SupportOp(ProductOp.OrderBill);
            // The stock loss and stock overflow entries are shown for every product, with no
            // SupportOp check.
            Context["isShowStockLoss"] = true;
            Context["isShowStockOverflow"] = true;
            Context["isShowCommission"] = ProductController.SupportOp(ProductOp.Commission);
            Context["isShowConsign"] = ProductController.SupportOp(ProductOp.Consign);
            Context["isShowPDinfo"] = ProductController.SupportOp(ProductOp.EShopOp);
            bool hasVip = ProductController.SupportOp(ProductOp.VipCard);
            Context["Op_vipmanage"] = hasVip;
            bool hasPromotion = ProductController.SupportOp(ProductOp.Promotion);
            Context["Op_promotion"] = hasPromotion;
            // The group shows if either member is supported. With VipCard false and Promotion true
            // it is still shown.
            Context["isShowAssistantGroup"] = hasVip || hasPromotion;
            Context["isShowBarCode"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["isShowProductMeal"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["isShowProductDiscountPoint"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["isShowProductRelation"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["isShowTaoBaoProductDownLoad"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["isShowBillChange"] = ProductController.SupportOp(ProductOp.BillChange);
            Context["isShowPriceManage"] = ProductController.SupportOp(ProductOp.PriceManage);
            Context["isShowTaobaoClassSet"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["isShowT5Version"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["isG3EndAccountBill"] = ProductController.SupportOp(ProductOp.BanlanceByBill);
            Context["Op_isShowT5"] = ProductController.SupportOp(ProductOp.EShopOp);

            bool hasArea = ProductController.SupportOp(ProductOp.AreaInfo);
            Context["Op_AreaInfo"] = hasArea;
            bool hasDepartment = ProductController.SupportOp(ProductOp.DepartmentInfo);
            Context["Op_DeptInfo"] = hasDepartment;

            Context["Op_BusinessReprot"] = ProductController.SupportOp(ProductOp.BusinessReprot);

            // True when at least one of AreaInfo or DepartmentInfo is supported.
            Context["Op_OtherInfo"] = hasArea || hasDepartment;

            // Op_mHeight is set to 240 when EShopOp is supported and to 200 when it is not.
            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                Context["Op_mHeight"] = 240;
            }
            else
            {
                Context["Op_mHeight"] = 200;
            }
        }

        /// <summary>
        /// Returns true when the eshop table has at least one row for the current profile id with
        /// deleted=0 and shoptype=0. The profile id is passed as a parameter rather than joined
        /// into the SQL text.
        /// </summary>
        [WebMethod]
        public bool CheckTaobaoEShops()
        {
            using (var db = AppUtils.CreateDbHelper())
            {
                string sql = "select * from eshop where profileid=@profileid and deleted=0 and shoptype=0";
                db.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObjectList rows = db.Select(sql);
                // A null result and an empty list are both treated as having no shops.
                if (rows == null || rows.Count == 0)
                    return false;

                return true;
            }
        }
    }
}
