/*
 * Builds the view data for one product's stock breakdown report. `Initialize` reads the query
 * string, checks permissions and sets `canPrint`, then loads the stock rows for `pid` from the
 * chosen stock table. It also gets the recent price from a `GoodsEachStockPageHelper` built from
 * `pid` and `sonnum`, and masks that price unless the user may view cost prices.
 */
using System;


using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    [NeedLogin]
    public class GoodsEachStockState : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            string pid = Request.QueryString["pid"];
            string sonnum = Request.QueryString["sonnum"];
            string tableName;
            // `Convert.ToBoolean` returns false for a missing `ini` key, so a missing key selects
            // `goodsstocks`. Any value other than true or false (case-insensitive) throws
            // `FormatException`.
            if (Convert.ToBoolean(Request.QueryString["ini"])) tableName = "inigoodsstocks"; else tableName = "goodsstocks";
            // This tests whether `ini` is present, not its value, so `ini=false` still requires
            // the initial-stock right even though it reads `goodsstocks`.
            if (Request.QueryString["ini"] != null)
            {
                UserLimitPower.CheckLoginUserPower(LimitName.IniStockStateReport, LimitAction.ViewOrExecute);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.IniStockStateReport, LimitAction.Print);

            }
            if (Request.QueryString["alarmtype"] != null)
            {
                if (Request.QueryString["alarmtype"] == "warnup")
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.StockAlarmUpReport, LimitAction.View);
                    Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockAlarmUpReport, LimitAction.Print);
                }
                else if (Request.QueryString["alarmtype"] == "warndown")
                {
                    UserLimitPower.CheckLoginUserPower(LimitName.StockAlarmDownReport, LimitAction.View);
                    Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockAlarmDownReport, LimitAction.Print);
                }
            }
            // Each permission block assigns `canPrint`, so when several keys are present the last
            // matching block wins.
            if (Request["page"] != null)
            {
                //库存状况表权限
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockStateReport, LimitAction.Print);
            }
            Context["datasource"] = GoodsEachStockPageHelper.GetEachStockState(tableName,pid);
            Context["goodsname"] = Request.QueryString["goodsname"];
            GoodsEachStockPageHelper eachHelper = new GoodsEachStockPageHelper (pid, sonnum);
            // Without the cost-price right the literal `***` is shown in place of the price.
            if (UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute))
                Context["recentprice"] = AppUtils.DecimalToStr(eachHelper.recentPrice);
            else
                Context["recentprice"] = "***";
            Context["preprice"] = Request.QueryString["preprice"];
        }
    }
}
