/*
 * Builds the order-execution page for either a stock order or a sale order. The vchtype
 * query-string value picks the branch. Each branch checks the matching order-query view right,
 * then stores print and bill-view rights, a title and an OrderExecutePagerSource for the order's
 * vchcode in Context.
 */
using System;
using Carpa.Web.Script;
using Narnia.Report;
using Narnia.Bill;

namespace Narnia.Report
{
    [NeedLogin()]
    public class OrderExecInfo : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // The comparison is exact, so any other value, including a missing vchtype, takes the
            // sale-order branch.
            if (Request.QueryString["vchtype"] == "stockorder")
            {
                // 成本价替换为
                string costPriceReplaceText = string.Empty;
                // Users with the cost-price right get an empty replacement text; all others get
                // "***".
                bool viewCostPrice = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
                if (!viewCostPrice)
                {
                    costPriceReplaceText = "***";
                }
                this.Context["costPriceReplaceText"] = costPriceReplaceText;
                UserLimitPower.CheckLoginUserPower(LimitName.StockOrderQuery, LimitAction.View);
                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockOrderQuery, LimitAction.Print);
                this.Context["canView"] = UserLimitPower.GetLoginUserPower(LimitName.StockBill, LimitAction.View);
                // The voucher type passed here decides whether OrderExecutePagerSource reads
                // purchase bill details or sale bill details.
                this.Context["datasource"] = new OrderExecutePagerSource(AppUtils.ConnectionString, Convert.ToUInt64(pageParams["vchcode"]), (int)VchType.StockOrder);
                this.Context["title"] = "进货订单执行情况";
            }
            else
            {
                // The sale branch stores null rather than a replacement text.
                this.Context["costPriceReplaceText"] = null;
                UserLimitPower.CheckLoginUserPower(LimitName.SaleOrderQuery, LimitAction.View);
                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleOrderQuery, LimitAction.Print);
                this.Context["canView"] = UserLimitPower.GetLoginUserPower(LimitName.SaleBill, LimitAction.View);
                this.Context["datasource"] = new OrderExecutePagerSource(AppUtils.ConnectionString, Convert.ToUInt64(pageParams["vchcode"]), (int)VchType.SaleOrder);
                this.Context["title"] = "销售订单执行情况";
            }
        }


    }
}
