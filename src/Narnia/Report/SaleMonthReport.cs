/*
 * Month sales report page. Initialize checks view rights, exposes print, chart and cost-price
 * rights, fills the filter labels and builds a pager data source from the page parameters. The
 * data source keeps those filters in a serializable params object. On each query, it adds the
 * current sort before handing that object to the report helper.
 */
using System;
using Carpa.Web.Script;
using Narnia.Selector;
using System.Data;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    [NeedLogin]
    public class SaleMonthReport : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.SaleYearMonthDayReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleYearMonthDayReport, LimitAction.Print);

            Context["monthCompareChart"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            base.Initialize();
            // A missing id shows the matching "all" label; otherwise the name passed alongside the
            // id is shown.
            if (pageParams["btypeid"] == null) Context["bTypeName"] = "全部单位";
            else Context["bTypeName"] = pageParams["bfullname"];
            if (pageParams["etypeid"] == null) Context["eTypeName"] = "全部职员";
            else Context["eTypeName"] = pageParams["efullname"];
            if (pageParams["ktypeid"] == null) Context["kTypeName"] = "全部仓库";
            else Context["kTypeName"] = pageParams["kfullname"];
            if (pageParams["eshopid"] == null) Context["eshopfullname"] = "全部网店";
            else Context["eshopfullname"] = pageParams["eshopfullname"];
            Context["pTypeName"] = "全部商品";

            // monthName and dayZero are converted from page parameters and become the month and
            // dayZero filters.
            Context["datasource"] = new SaleMonthReportQueryPagerSource(AppUtils.ConnectionString, pageParams["btypeid"], pageParams["etypeid"], pageParams["ktypeid"], Convert.ToInt32(pageParams["monthName"]), Convert.ToBoolean(pageParams["dayZero"]), pageParams["eshopid"]);
            Context["isShowReport_Eshop"] = ProductController.SupportOp(ProductOp.EShopOp);
        }
    }
    /// <summary>
    /// Filter set carried with the serializable data source. sortClause is set on each query rather
    /// than in the constructor.
    /// </summary>
    [Serializable]
    public class SaleMonthReportQueryParams
    {
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public object eshopid;
        public int month;
        public bool dayZero;
        public string sortClause;
    }
    [Serializable]
    public class SaleMonthReportQueryPagerSource : DbPagerDataSource<SaleMonthReportQueryParams>
    {

        public SaleMonthReportQueryPagerSource(
            string connectionString
            , object bTypeId
            , object eTypeId
            , object kTypeId
            , int month
            , bool dayZero
            , object eShopID
            )
            : base(connectionString)
        {
            queryParams = new SaleMonthReportQueryParams();
            queryParams.bTypeId = bTypeId;
            queryParams.eTypeId = eTypeId;
            queryParams.kTypeId = kTypeId;
            queryParams.eshopid = eShopID;
            queryParams.month = month;
            queryParams.dayZero = dayZero;

        }

        /// <summary>
        /// These six columns get summary totals.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("HKTotal");

            items.Add("XSTotal");
            items.Add("CBTotal");
            items.Add("FYTotal");

            items.Add("FKTotal");
            items.Add("GainTotal");

        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            SaleMonthReporHelper helper = new SaleMonthReporHelper(dbHelper);
            // Reads the current view sort before every query and stores it on the shared params
            // object.
            queryParams.sortClause = GetDataViewSort();

            return helper.Query(queryParams);
        }
    }
}
