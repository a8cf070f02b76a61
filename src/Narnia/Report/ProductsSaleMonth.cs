/*
 * Provides two report pages and the paged data source they share. Both pages check view and print
 * rights and replace each missing unit, employee, warehouse or product id with an "all" label.
 * Both then hand their page parameters to ProductsQueryPagerSource. The source copies the filters
 * into serializable ProductsQueryParams. reportType then drives two things: which columns
 * AddSummaryItems totals, and which ProductsQueryHelper query DoQuery runs.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using System.Web.UI;
using Narnia.Report;
using Page = Carpa.Web.Script.Page;

namespace Narnia.Report
{
    [NeedLogin()]
    public class ProductsSaleMonth : Page
    {
        public override void Initialize()
        {
            // Rights are read before base.Initialize here, whereas OrderExecInfo initializes the
            // base first.
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsSaleMonth, LimitAction.View);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsSaleMonth, LimitAction.Print);
            this.Context["monthCompareChart"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);
            base.Initialize();
            IHashObject _params = new HashObject();
            // These values are stored in Context for the page; the data source below is built from
            // pageParams directly, not from this object.
            _params.Add("dlytype", pageParams["dlytype"]);
            _params.Add("pTypeid", pageParams["pTypeid"]);
            _params.Add("eTypeid", pageParams["eTypeid"]);
            _params.Add("kTypeid", pageParams["kTypeid"]);
            _params.Add("bTypeid", pageParams["bTypeid"]);
            _params.Add("StartDate", pageParams["StartDate"]);
            _params.Add("EndDate", pageParams["EndDate"]);
            _params.Add("filter", 1);
            _params.Add("leveal", pageParams["leveal"]);
            _params.Add("querytype", pageParams["querytype"]);
            _params.Add("reporttype", pageParams["reporttype"]);
            // A null id means no filter on that dimension, so a fixed label is shown instead of
            // the passed full name; the same rule repeats for employee, warehouse and product.
            if (pageParams["bTypeid"] == null)
                _params.Add("bfullname", "全部单位");
            else
                _params.Add("bfullname", pageParams["bfullname"]);
            if (pageParams["eTypeid"] == null)
                _params.Add("efullname", "全部职员");
            else
                _params.Add("efullname", pageParams["efullname"]);
            if (pageParams["kTypeid"] == null)
                _params.Add("kfullname", "全部仓库");
            else
                _params.Add("kfullname", pageParams["kfullname"]);
            if (pageParams["pTypeid"] == null)
                _params.Add("pfullname", "全部商品");
            else
                _params.Add("pfullname", pageParams["pfullname"]);

            this.Context["params"] = _params;
            string mode = pageParams["mode"].ToString();

            // Stored under this key exactly as SupportOp returns it for the multiple-units option.
            this.Context["Op_IsNotG3"] = ProductController.SupportOp(ProductOp.MultUnits);
            this.Context["title"] = "商品销售月分析";
            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // queryType 1 and reportType 5 select the monthly cross-table: twelve month column
            // pairs in AddSummaryItems and ProductsQueryMonth in DoQuery. eshopId is 0.
            this.Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), Convert.ToInt16(pageParams["filter"]), Convert.ToInt16(pageParams["leveal"]), 1, 5, 0UL);
        }
    }

    /// <summary>
    /// Sale-and-out list page that shows filter labels and a short-date range, and supplies a
    /// list-type data source.
    /// </summary>
    [NeedLogin()]
    public class ProductsSaleAndOutList : Page
    {
        public override void Initialize()
        {
            // The view check throws before any data is read; the print right is read after it.
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsSaleAndOutReport, LimitAction.View);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsSaleAndOutReport, LimitAction.Print);

            base.Initialize();
            // Null ids fall back to the same fixed "all" labels used by ProductsSaleMonth, stored
            // here as separate Context keys.
            if (pageParams["bTypeid"] == null)
                this.Context["bTypeName"] = "全部单位";
            else
                this.Context["bTypeName"] = pageParams["bfullname"];
            if (pageParams["eTypeid"] == null)
                this.Context["eTypeName"] = "全部职员";
            else
                this.Context["eTypeName"] = pageParams["efullname"];
            if (pageParams["kTypeid"] == null)
                this.Context["kTypeName"] = "全部仓库";
            else
                this.Context["kTypeName"] = pageParams["kfullname"];
            if (pageParams["pTypeid"] == null)
                this.Context["pTypeName"] = "全部商品";
            else
                this.Context["pTypeName"] = pageParams["pfullname"];

            // ToShortDateString formats with the current culture, so the shown range follows the
            // server's date settings.
            this.Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            this.Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();
            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // filter and leveal are fixed at 0; reportType 1 sums the eleven quantity and total
            // columns and runs ProductsQueryList.
            this.Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), 0, 0, 1, 1, 0UL);
        }
    }

    /// <summary>
    /// Filter state held by ProductsQueryPagerSource; it is marked serializable along with the
    /// source.
    /// </summary>
    [Serializable]
    public class ProductsQueryParams
    {
        public object pTypeId;
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        /// <summary>
        /// The constructor casts the dlytype argument to object[]; null stays null, and any
        /// non-array value throws InvalidCastException.
        /// </summary>
        public object[] dlyType;
        public DateTime startDate;
        public DateTime endDate;
        public int filter;
        public int leveal;
        public int queryType;
        public int reportType;
        public ulong eshopId;
        /// <summary>
        /// Filled on every DoQuery call from the pager's order clause or a default, so any earlier
        /// value is overwritten.
        /// </summary>
        public string orderstr;
    }

    [Serializable]
    public class ProductsQueryPagerSource : DbPagerDataSource<ProductsQueryParams>
    {
        public ProductsQueryPagerSource(string connectionString, object pTypeId, object bTypeId, object eTypeId, object kTypeId, object dlyType, DateTime startDate, DateTime endDate, int filter, int leveal, int queryType, int reportType, ulong eshopId)
            : base(connectionString)
        {
            queryParams = new ProductsQueryParams();
            queryParams.pTypeId = pTypeId;
            queryParams.bTypeId = bTypeId;
            queryParams.eTypeId = eTypeId;
            queryParams.kTypeId = kTypeId;
            queryParams.dlyType = (object[])dlyType;
            queryParams.startDate = startDate;
            queryParams.endDate = endDate;
            queryParams.filter = filter;
            queryParams.leveal = leveal;
            queryParams.queryType = queryType;
            queryParams.reportType = reportType;
            queryParams.eshopId = eshopId;
        }

        /// <summary>
        /// Chooses the summed columns by reportType. Type 2 sums three columns. Types 5 and 6 sum
        /// sumqty and sumtotal plus qty1..qty12 and total1..total12, one pair per month. Types 0, 1
        /// and 4 sum eleven columns. Type 3 and any other value add none.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            if (queryParams.reportType == 2)
            {
                items.Add("backqty");
                items.Add("alloutqty");
                items.Add("tptotal");
            }
            // 月交叉表
            else if (queryParams.reportType == 5 || queryParams.reportType == 6)
            {
                items.Add("sumqty");
                items.Add("sumtotal");
                items.Add("qty1");
                items.Add("total1");
                items.Add("qty2");
                items.Add("total2");
                items.Add("qty3");
                items.Add("total3");
                items.Add("qty4");
                items.Add("total4");
                items.Add("qty5");
                items.Add("total5");
                items.Add("qty6");
                items.Add("total6");
                items.Add("qty7");
                items.Add("total7");
                items.Add("qty8");
                items.Add("total8");
                items.Add("qty9");
                items.Add("total9");
                items.Add("qty10");
                items.Add("total10");
                items.Add("qty11");
                items.Add("total11");
                items.Add("qty12");
                items.Add("total12");
            }
            else if (queryParams.reportType == 0 || queryParams.reportType == 1 || queryParams.reportType == 4)
            {
                items.Add("qty");
                items.Add("total");
                items.Add("tptotal");
                items.Add("taxtotal");
                items.Add("outqty");
                items.Add("outtotal");
                items.Add("inqty");
                items.Add("intotal");
                items.Add("backqty");
                items.Add("backtotal");
                items.Add("presentqty");
            }
        }

        /// <summary>
        /// Dispatches on reportType to one ProductsQueryHelper method, passing the filled
        /// ProductsQueryParams. Types 0 and 4 share ProductsQuery. An unknown type returns null
        /// rather than a table.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsQueryHelper helper = new ProductsQueryHelper(dbHelper);
            queryParams.orderstr = GetOrderClause();
            if (string.IsNullOrEmpty(queryParams.orderstr))
            {
                // Without a user sort, rows fall back to product row order through the p alias.
                queryParams.orderstr = " order by p.rowindex ";
            }
            switch (queryParams.reportType)
            {
                case 0:
                    return helper.ProductsQuery(queryParams);
                case 1:
                    return helper.ProductsQueryList(queryParams);
                case 2:
                    return helper.ProductsQueryDetail(queryParams);
                case 3:
                    return helper.ProductsQueryCompare(queryParams);
                case 4:
                    return helper.ProductsQuery(queryParams);
                case 5:
                    return helper.ProductsQueryMonth(queryParams);
                case 6:
                    // Type 6 ignores the order clause set above and uses GetDataViewSort, or
                    // rowindex without the p alias when that returns null.
                    queryParams.orderstr = GetDataViewSort() ?? " order by rowindex ";
                    return helper.ProductsQueryMonthList(queryParams);
                default:
                    return null;
            }
        }
    }
}
