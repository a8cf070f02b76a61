/*
 * Builds a per-period summary for a year report page, one row per period with HKTotal, XSTotal,
 * CBTotal, FYTotal, FKTotal, GainTotal and GainRate. Initialize gathers permissions and the
 * btypeid, etypeid, ktypeid and eshopid filters, then wraps them in a
 * SaleYearReportQueryPagerSource. Each query goes through SaleYearReporHelper.Query. That method
 * composes one SQL statement over dlya and dlySale, can pad missing months with zero rows, passes
 * the cost columns through AppUtils.FormatCostPrice, and applies the grid's sort to the table's
 * default view. Summary totals for six of the columns are registered on the pager source.
 */
using System;
using Carpa.Web.Script;
using Carpa.Utility;
using System.Data;

namespace Narnia.Report
{
    [NeedLogin]
    public class SaleYearReport : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.SaleYearMonthDayReport,LimitAction.View);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleYearMonthDayReport,LimitAction.Print);
            this.Context["monthCompareChart"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);
            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            base.Initialize();
            // Each filter is tested by its id key but displayed by its matching fullname key, and
            // a missing id shows a fixed all-items caption.
            if (this.pageParams["btypeid"] == null)
                this.Context["bTypeName"] = "全部单位";
            else
                this.Context["bTypeName"] = this.pageParams["bfullname"];
            if (this.pageParams["etypeid"] == null)
                this.Context["eTypeName"] = "全部职员";
            else
                this.Context["eTypeName"] = this.pageParams["efullname"];
            if (this.pageParams["ktypeid"] == null)
                this.Context["kTypeName"] = "全部仓库";
            else
                this.Context["kTypeName"] = this.pageParams["kfullname"];
            if (this.pageParams["eshopid"] == null)
                this.Context["eshopfullname"] = "全部网店";
            else
                this.Context["eshopfullname"] = this.pageParams["eshopfullname"];
            this.Context["pTypeName"] = "全部商品";
            // Convert.ToBoolean turns a missing monthZero value into false, so padding is off
            // unless it is asked for.
            this.Context["datasource"] = new SaleYearReportQueryPagerSource(AppUtils.ConnectionString, this.pageParams["btypeid"],
                   this.pageParams["etypeid"], pageParams["ktypeid"], Convert.ToBoolean(pageParams["monthZero"]), pageParams["eshopid"]);

            // This lets the page show the shop-related report parts only when the product supports
            // the EShop operation.
            this.Context["isShowReport_Eshop"] = ProductController.SupportOp(ProductOp.EShopOp);
        }
    }
    [Serializable]
    public class SaleYearReportQueryParams
    {
        /// <summary>
        /// This holds a DataView sort expression, not SQL, and is applied to the result table after
        /// the query.
        /// </summary>
        public string sortClause;
        /// <summary>
        /// The filters are kept as raw pageParams objects, and null means no filter on that column.
        /// </summary>
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        /// <summary>
        /// When true, Query adds zero rows so every month from 1 to 12 appears.
        /// </summary>
        public bool monthZero;
        public object eshopid; //网店

    }
    [Serializable]
    public class SaleYearReportQueryPagerSource : DbPagerDataSource<SaleYearReportQueryParams>
    {
        public SaleYearReportQueryPagerSource(string connectionString, object bTypeId,
            object eTypeId,object kTypeId, bool monthZero, object eShopID)
            : base(connectionString)
        {
            this.queryParams = new SaleYearReportQueryParams();
            this.queryParams.bTypeId = bTypeId;
            this.queryParams.eTypeId = eTypeId;
            this.queryParams.kTypeId = kTypeId;
            this.queryParams.eshopid = eShopID;
            this.queryParams.monthZero = monthZero;
        }

        /// <summary>
        /// These six columns get a summary total, and GainRate is not among them.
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
            SaleYearReporHelper helper = new SaleYearReporHelper(dbHelper);
            // The sort is taken at query time and applied after any padding, so padded months sort
            // together with the real ones.
            queryParams.sortClause = GetDataViewSort();
            return helper.Query(this.queryParams);
        }
    }
    public class SaleYearReporHelper
    {
        private DbHelper dbHelper;
        public SaleYearReporHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public DataTable Query(SaleYearReportQueryParams queryParams)
        {
            SaleDayReporHelper saleDayReporHelper = new SaleDayReporHelper(this.dbHelper);                       
            // The two id lists from this object, bankcondition and moneycondition, are written
            // into the IN (...) lists of the SQL as format slots {0} and {1}.
            IHashObject atypeidObject = saleDayReporHelper.GetAtypeIds(AppUtils.GetProfileId());
            string selectthiswhere = string.Empty;
            string orderWhere = string.Empty;
            // Each filter matches the referenced table's typeid against the pattern from
            // AppUtils.GetLeftLikeStr. The condition goes into selectthiswhere, which is reused in
            // the FK subquery, the CB subquery and the outer query.
            if (queryParams.bTypeId != null)
            {
                this.dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                selectthiswhere += " and btypeid in ( select id from btype where profileid=@profileid and typeid like @btypeid)  ";
            }
            if (queryParams.eTypeId != null)
            {
                this.dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                selectthiswhere += " and etypeid in ( select id from employee where profileid=@profileid and typeid like @etypeid) ";
            }
            if (queryParams.kTypeId!=null)
            {
                this.dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                selectthiswhere += " and ktypeid in ( select id from stock where profileid=@profileid and typeid like @ktypeid) ";
            }
            // The shop condition goes into orderWhere, which is appended only to the dlySale
            // subquery. So it narrows CB rows but not the dlya rows or the FK sums.
            if (queryParams.eshopid != null)
            {
                this.dbHelper.AddParameter("@eshopid", queryParams.eshopid);
                orderWhere += " and eshopid in ( select id from eshop where profileid=@profileid and id=@eshopid) ";
            }
            // Each fragment starts with " and" and ends with a space, which lets it follow a WHERE
            // condition and come right before GROUP BY or ORDER BY. @profileid can be added after
            // the fragments that use it because the parameters only need to exist when ExecuteSQL
            // runs.
            selectthiswhere += " and profileid=@profileid ";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // Periods come from dlya with DISTINCT, and FK and CB are left-joined by period, so a
            // period with no sales still shows zeros. GainRate is ((XSTotal-CBTotal)/XSTotal)*100
            // rounded to 2 places, for example XSTotal 200 and CBTotal 150 give GainTotal 50 and
            // GainRate 25.00. A zero XSTotal gives NULL from the division, which IFNULL turns into
            // 0.
            string sql = string.Format(@"SELECT distinct a.period AS Month1, round(IFNULL(HKTotal, 0),4) AS HKTotal,
                             round(IFNULL(XSTotal, 0),4) AS XSTotal, round(IFNULL(CBTotal, 0),4) AS CBTotal,
                             round(IFNULL(FYTotal, 0),4) AS FYTotal, round(IFNULL(-FKTotal, 0),4) AS FKTotal, 
                             round(IFNULL(XSTotal-CBTotal, 0),4) AS GainTotal,round(IFNULL(((XSTotal-CBTotal)/XSTotal)*100, 0),2) AS GainRate 
                             FROM dlya a LEFT OUTER JOIN 
                             ( 
	                         SELECT da.Period,
	                         IFNULL(SUM(case when ((da.atypeid in({0}))
                              AND (da.VchType IN (34, 6, 66, 73, 28,143)))
                              then da.total else 0 end), 0) AS FKTotal,
				              IFNULL(SUM(case when (da.atypeid in ({1})) 
                              then da.total else 0 end), 0) AS FYTotal	,
				              IFNULL(SUM(case when ((da.atypeid in ({0})) 
                              AND (da.VchType IN (11, 45, 4, 89, 26,142))) 
                              then da.total else 0 end), 0) AS HKTotal 
                             FROM dlya da 
                             WHERE 1=1 and vchtype IN (34, 6, 66, 73, 28,143,11, 45, 4, 89, 26,142,35,36) "
                             + selectthiswhere + @"GROUP BY  da.Period) FK ON a.period = FK.Period 
                             LEFT OUTER JOIN 
                             (SELECT  da.Period, - SUM(IFNULL(da.CostTotal, 0)) AS CBTotal,   
	                         - SUM(IFNULL(da.tpTotal,0)) AS XSTotal 
                             FROM dlySale da 
                             WHERE (da.VchType IN (11, 45, 89, 26,142))"
                             + selectthiswhere + orderWhere +
                             @"GROUP BY  da.Period) CB ON a.period = CB.Period 
                             WHERE (a.vchtype IN (11, 45, 4, 89, 26, 34, 6, 66, 73, 28,35,36,142,143)) "
                             + selectthiswhere + "ORDER BY  a.period",
                             atypeidObject["bankcondition"].ToString(), atypeidObject["moneycondition"].ToString());

            DataTable dataTable = dbHelper.ExecuteSQL(sql);

            // Padding runs only when fewer than 12 rows came back. Month1=i is checked for i from
            // 1 to 12, and each missing month is inserted at index i-1. With only months 3 and 7
            // present and sorted by period, months 1 and 2 go in at indexes 0 and 1 and later gaps
            // fill around the rest, which leaves twelve rows in month order.
            if (queryParams.monthZero)
            {
                if (dataTable.Rows.Count < 12)
                {
                    //有的月份没有数据必须绑零
                    for (int i = 1; i <= 12; i++)
                    {
                        DataRow[] colResult = dataTable.Select(string.Format("Month1={0}", i));
                        if (colResult.Length == 0)
                        {
                            //生成一条默认数据
                            DataRow newRow = dataTable.NewRow();
                            newRow["Month1"] = i;
                            newRow["HKTotal"] = 0.0;
                            newRow["XSTotal"] = 0.0;
                            newRow["CBTotal"] = 0.0;
                            newRow["FYTotal"] = 0.0;
                            newRow["FKTotal"] = 0.0;
                            newRow["GainTotal"] = 0.0;
                            newRow["GainRate"] = 0;
                            dataTable.Rows.InsertAt(newRow, i-1);
                        }
                    }
                }
            }
            // Formatting comes after padding, so the added zero rows go through the same
            // cost-column handling.
            dataTable = AppUtils.FormatCostPrice(dataTable, "cbtotal", "gaintotal", "gainrate");
            // Only the DefaultView is sorted, so code that reads dataTable.Rows directly still
            // sees the SQL order with the padded rows.
            dataTable.DefaultView.Sort = queryParams.sortClause;
            return dataTable;
        }
    }
}
