/*
 * Initializes the login-only sale day report page. It checks view rights and exposes print, chart
 * and cost-price rights. It fills display captions for each filter and hands the filter ids and
 * report date to SaleDayReportQueryPagerSource as the page's data source.
 */
namespace Narnia.Report
{
    using Carpa.Web.Script;

    [NeedLogin]
    public class SaleDayReport : Page
    {
        public override void Initialize()
        {
            // The view-right check runs before base.Initialize and before any data-source setup.
            UserLimitPower.CheckLoginUserPower(LimitName.SaleYearMonthDayReport, LimitAction.View);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleYearMonthDayReport, LimitAction.Print);
            this.Context["monthCompareChart"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);
            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            base.Initialize();

            // Each filter caption falls back to a fixed "all" label when its id is absent. The
            // product caption is always the "all" label because no product filter is read.
            Context["bTypeName"] = pageParams["btypeid"] == null ? "全部单位" : pageParams["bfullname"];
            if (pageParams["etypeid"] == null)
                Context["eTypeName"] = "全部职员";
            else
                Context["eTypeName"] = pageParams["efullname"];
            if (pageParams["ktypeid"] == null)
                Context["kTypeName"] = "全部仓库";
            else
                Context["kTypeName"] = pageParams["kfullname"];
            if (pageParams["eshopid"] == null)
                Context["eshopfullname"] = "全部网店";
            else
                Context["eshopfullname"] = pageParams["eshopfullname"];
            Context["pTypeName"] = "全部商品";

            // pageParams["date"] goes through Convert.ToDateTime, so the page expects a date
            // parameter that parses as a date.
            Context["datasource"] = new SaleDayReportQueryPagerSource(
                AppUtils.ConnectionString,
                pageParams["btypeid"],
                pageParams["etypeid"],
                pageParams["ktypeid"],
                System.Convert.ToDateTime(pageParams["date"]), pageParams["eshopid"]);

            // The shop parts of the report are shown only when the product supports the EShopOp
            // operation.
            Context["isShowReport_Eshop"] = ProductController.SupportOp(ProductOp.EShopOp);
        }
    }
}
