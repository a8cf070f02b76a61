/*
 * Per-product report of purchases, sales and stock for one date range. The page checks view
 * rights, reads the dates, filter and optional stock id from page parameters, and builds a pager
 * source. For each page query, the source passes those values plus the current sort clause to
 * ProductsInSaleStockDayHelper. Query builds a single SQL statement that left-joins leaf products
 * to purchase sums, sale sums and the stock balance at the end date. It then applies the chosen
 * row filter and sort, and passes the cost columns through FormatCostPrice.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.BaseInfo;
using Narnia.Assistant;


namespace Narnia.Report
{
    [NeedLogin]
    public class ProductsInSaleStockDay : Page
    {
        public override void Initialize()
        {

            // Checks view rights for this report before anything else runs.
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsInSaleStockDayReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsInSaleStockDayReport, LimitAction.Print);

            // Tells the page whether this user may see cost prices.
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);

            base.Initialize();
            Context["startdate"] = Convert.ToDateTime(pageParams["startdate"]).ToShortDateString();
            Context["enddate"] = Convert.ToDateTime(pageParams["enddate"]).ToShortDateString();
            string fullname = pageParams["fullname"].ToString();
            Context["stockName"] = fullname;
            // A missing kId becomes an empty string, which Query treats as all permitted stocks.
            string kId = pageParams["kId"] as string ?? string.Empty;
            // Dates and filter are converted again from the raw page parameters; filter is a short
            // here and becomes an int in the params object.
            Context["datasource"] = new ProductsInSaleStockDayQueryPagerSource(AppUtils.ConnectionString, Convert.ToDateTime(pageParams["startdate"]), Convert.ToDateTime(pageParams["enddate"]), Convert.ToInt16(pageParams["filter"]), kId);
        }
    }

    /// <summary>
    /// 查询参数
    /// </summary>
    [Serializable]
    public class ProductsInSaleStockDayParams
    {
        /// <summary>
        /// Query criteria carried to the helper; orderstr is filled only when a page is queried.
        /// </summary>
        public DateTime startDate;
        public DateTime endDate;
        public string kId;
        public int filter;
        public string orderstr;
    }

    /// <summary>
    /// 分页对象
    /// </summary>
    [Serializable]
    public class ProductsInSaleStockDayQueryPagerSource : DbPagerDataSource<ProductsInSaleStockDayParams>
    {
        /// <summary>
        /// orderstr is left unset here and filled from GetOrderClause in DoQuery.
        /// </summary>
        public ProductsInSaleStockDayQueryPagerSource(string connectionString, DateTime startDate, DateTime endDate, int filter, string kid)
            : base(connectionString)
        {
            queryParams = new ProductsInSaleStockDayParams();
            queryParams.startDate = startDate;
            queryParams.endDate = endDate;
            queryParams.filter = filter;
            queryParams.kId = kid;

        }
        /// <summary>
        /// Totals are summed over these columns, and the names must match aliases in Query's select
        /// list.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("buyqty");
            items.Add("buytotal");
            items.Add("saletotal");
            items.Add("saleqty");
            items.Add("salecosttotal");
            items.Add("saleprofit");
            items.Add("stockqty");
            items.Add("stocktotal");
        }

        /// <summary>
        /// Refreshes the sort clause on every query, so the current column order reaches the SQL.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsInSaleStockDayHelper helper = new ProductsInSaleStockDayHelper(dbHelper);
            queryParams.orderstr = this.GetOrderClause();
            return helper.Query(queryParams);
        }
    }
    /// <summary>
    /// 查询分析类
    /// </summary>
    public class ProductsInSaleStockDayHelper
    {
        private DbHelper dbHelper;

        public ProductsInSaleStockDayHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(ProductsInSaleStockDayParams queryParams)
        {

            // Filter 1 keeps rows with any purchase, sale or stock quantity. Filters 2 to 4 keep
            // rows with purchase, sale or stock quantity only. Filter 5 needs both purchase and
            // sale quantities. Any other value, such as 0, applies no filter.
            string filterSql = string.Empty;

            if (queryParams.filter == 1)
            {
                filterSql = " where buyqty<>0 or saleqty<>0 or stockqty<>0 ";
            }
            if (queryParams.filter == 2)
            {
                filterSql = " where buyqty<>0  ";
            }
            if (queryParams.filter == 3)
            {
                filterSql = " where  saleqty<>0  ";
            }
            if (queryParams.filter == 4)
            {
                // Uses += where the other branches assign, but filterSql is still empty here, so
                // the result is the same.
                filterSql += " where stockqty<>0 ";
            }
            if (queryParams.filter == 5)
            {
                filterSql = " where buyqty<>0 and saleqty<>0  ";
            }

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Both bounds are passed as short date strings for the date between comparisons.
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());
            // The ktypeid filter is always limited to the id list the user is
            // allowed to see.
            string power = new BaseInfoLimitPower().GetAllowIds(BaseInfoType.Stock);
            string exeWherestring = string.Empty;
            // The same stock condition is spliced into every subquery, including the goodsstocks
            // balance. A chosen stock must also be in the permitted list, or no rows match.
            if (!string.IsNullOrEmpty(queryParams.kId))
            {
                exeWherestring = " and ktypeid = @ktypeid and ktypeid in ( " + power + " ) ";
                dbHelper.AddParameter("@ktypeid", queryParams.kId);
            }
            else
            {
                exeWherestring = " and ktypeid in ( " + power + " ) ";
            }

            // Starts from leaf products (sonnum 0) that are not deleted and not typeid '00000'.
            // Left joins keep products with no movement, and ifnull turns their missing sums into
            // 0. Purchase rows of voucher type 28 count negative. Sale quantity, total, cost and
            // profit are sign-flipped, so a sale row with qty -5 adds 5 to saleqty. Stock at the
            // end date is the goodsstocks total with later movements backed out. For example, a
            // balance of 100 with 30 bought afterwards (-30) and a later sale row of qty -10 (+10)
            // gives 80. A zero stockqty makes the division NULL in MySQL, and ifnull then gives a
            // stockprice of 0.
            var sql = @" select * from (
                                                                select p.usercode as pusercode, p.fullname as pfullname,p.standard as pstandard,p.type as ptype,p.area as parea,p.unit1 as punit,
                                                                        ifnull(buyqty,0) as buyqty,ifnull(buytotal,0) as buytotal,ifnull(buyprice,0) as buyprice,
                                                                        ifnull(saleqty,0) as saleqty,ifnull(saletotal,0) as saletotal,ifnull(salecosttotal,0) as salecosttotal,
                                                                        ifnull(saleprofit,0) as saleprofit,ifnull(saleprice,0)as saleprice,
                                                                        ifnull(stockqty,0) as stockqty,ifnull(stocktotal,0) as stocktotal,
                                                                        ifnull(stocktotal/stockqty,0) as stockprice
                                                               from (
                                                                        select * from  ptype where profileid = @profileid and sonnum = 0 and deleted = 0 and typeid <>'00000' 
                                                                        ) p 
                                                                left join (
                                                                        select profileid,ptypeid,
                                                                                sum(case vchtype when 28 then -qty else qty end) as buyqty,
                                                                                sum(case vchtype when 28 then -tptotal else tptotal end) as buytotal, 
                                                                                sum(case vchtype when 28 then -tptotal else tptotal end)/sum(case vchtype when 28 then -qty else qty end) as buyprice
                                                                         from dlybuy force index(IX_profileid_date) where profileid = @profileid  and date between @startdate and @enddate " + exeWherestring + @" group by ptypeid
                                                                       )a  on p.profileid = a.profileid and p.id = a.ptypeid
                                                                left join
                                                                ( 
                                                                        select profileid,ptypeid,-sum(qty) as saleqty,-sum(tptotal) as saletotal,
                                                                                sum(tptotal)/sum(qty) as saleprice,
                                                                                -sum(costtotal) as salecosttotal,
                                                                                -(sum(tptotal)-sum(costtotal)) as saleprofit 
                                                                         from dlysale  force index(IX_profileid_date)
                                                                         where profileid = @profileid  and date between @startdate and @enddate " + exeWherestring + @" group by ptypeid
                                                                ) b on p.profileid = b.profileid and p.id = b.ptypeid
                                                                left join
                                                                (
                                                                     select profileid,ptypeid,sum(qty) as stockqty,sum(total) as stocktotal from(
                                                                              select profileid,ptypeid, -sum(qty) as qty,-sum(costtotal) as total
                                                                              from dlybuy force index(IX_profileid_date)
                                                                              where  profileid = @profileid and date > @enddate and Vchtype<>28 " + exeWherestring + @" group by ptypeid 
                                                                              union all 
                                                                              select profileid,ptypeid , -sum(qty) as qty, -sum(costtotal) as total
                                                                              from dlysale force index(IX_profileid_date)
                                                                              where  profileid = @profileid and date > @enddate and Vchtype<>26 " + exeWherestring + @" group by ptypeid 
                                                                              union all 
                                                                              select profileid,ptypeid,-sum(qty) as qty,-sum( costtotal) as total
                                                                              from dlyother force index(IX_profileid_date)
                                                                              where  profileid = @profileid and date > @enddate 
                                                                              and Vchtype in(25,26,27,28,30,31,50,51,9,21,14,16,57) and ktypeid not in(2,3) " + exeWherestring + @" group by ptypeid 
                                                                              union all
                                                                              select profileid,ptypeid, sum(qty) as qty,sum(total) as total
                                                                              from goodsstocks 
                                                                              where  profileid = @profileid  " + exeWherestring + @" group by ptypeid 
                                                                      )a group by ptypeid
                                                                ) c  on p.profileid = c.profileid and p.id = c.ptypeid
                                                                )a "+filterSql;
            // The sort clause is appended after the filter, at the very end of the statement.
            var result = dbHelper.ExecuteSQL(sql + queryParams.orderstr);
            // The listed cost-related columns go through FormatCostPrice before the table is
            // returned.
            return AppUtils.FormatCostPrice(result, "buytotal", "buyprice", "salecosttotal", "stocktotal", "saleprofit", "stockprice");
        }
    }
}
