/*
 * Builds the sales gross-profit report: per-voucher sales total, cost total and gain, filtered by
 * unit, employee, stock, product, date range, red-old state and voucher type. The page's
 * Initialize checks permissions, turns page parameters into ids and display names, and hands the
 * ids to a serializable pager source. The pager source keeps them in a params object and on each
 * DoQuery adds the current order clause and passes them to the helper. The helper builds
 * parameterised SQL on the shared DbHelper and formats the cost columns of the result.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    /// <summary>
    /// 销售毛利统计
    /// </summary>
    [NeedLogin()]
    public class ProductsSaleCostQuery : Page
    {
        public override void Initialize()
        {
            // View permission is checked before base.Initialize; print and cost-price rights are
            // only exposed to the page through Context.
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsSaleCostQuery, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsSaleCostQuery, LimitAction.Print);
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);

            base.Initialize();
            String bTypeID = null;
            String eTypeID = null;
            String kTypeID = null;
            String pTypeID = null;
            // redOld -1 and vchtype 0 are the no-filter values that BuildFilterParam skips.
            short redOld = -1;
            int vchtype = 0;           

            // A missing id stays null, which later adds no filter, and an all-units label is
            // shown; otherwise the name passed with the id is displayed.
            if (pageParams["btypeid"] == null)
                Context["bfullname"] = "全部单位";
            else
            {
                bTypeID = pageParams["btypeid"].ToString();
                Context["bfullname"] = pageParams["bfullname"];
            }

            if (pageParams["etypeid"] == null)
                Context["efullname"] = "全部职员";
            else
            {
                eTypeID = pageParams["etypeid"].ToString();
                Context["efullname"] = pageParams["efullname"];
            }

            if (pageParams["ktypeid"] == null)
                Context["kfullname"] = "全部仓库";
            else
            {
                kTypeID = pageParams["ktypeid"].ToString();
                Context["kfullname"] = pageParams["kfullname"];
            }

            if (pageParams["ptypeid"] == null)
                Context["pfullname"] = "全部商品";
            else
            {
                pTypeID = pageParams["ptypeid"].ToString();
                Context["pfullname"] = pageParams["pfullname"];
            }
            // Both dates come straight from the page parameters and are inclusive ends of the SQL
            // BETWEEN.
            DateTime startDate = Convert.ToDateTime(pageParams["begin"]);
            DateTime endDate = Convert.ToDateTime(pageParams["end"]);

            // These keys are read only when present, so the no-filter defaults above remain
            // otherwise.
            if (pageParams.ContainsKey("redold"))
                redOld = AppUtils.FetchValue<short>(pageParams, "redold");
            if (pageParams.ContainsKey("vchtype"))
                vchtype = AppUtils.FetchValue<int>(pageParams, "vchtype");

            Context["begin"] = startDate.ToShortDateString();
            Context["end"] = endDate.ToShortDateString();
            Context["btypeid"] = bTypeID;
            Context["etypeid"] = eTypeID;
            Context["ktypeid"] = kTypeID;
            Context["ptypeid"] = pTypeID;
            // No query runs here; the pager source runs it in DoQuery.
            Context["datasource"] = new ProductsSaleCostQueryPagerSource(AppUtils.ConnectionString, bTypeID, eTypeID, kTypeID, pTypeID, startDate, endDate, redOld, vchtype);
        }
    }
    [Serializable()]
    public class ProductsSaleCostQueryQueryParams
    {
        public string btypeid;
        public string etypeid;
        public string ktypeid;
        public string ptypeid;
        public DateTime begin;
        public DateTime end;
        public short redold;
        public int vchtype;
        public string orderClause;
    }
    [Serializable()]
    public class ProductsSaleCostQueryPagerSource : DbPagerDataSource<ProductsSaleCostQueryQueryParams>
    {

        public ProductsSaleCostQueryPagerSource(string connectionString, string btypeid, string etypeid, string ktypeid,
                                                string ptypeid, DateTime begin, DateTime end,
            short redold,
            int vchtype)
            : base(connectionString)
        {
            this.queryParams = new ProductsSaleCostQueryQueryParams();
            this.queryParams.btypeid = btypeid;
            this.queryParams.etypeid = etypeid;
            this.queryParams.ktypeid = ktypeid;
            this.queryParams.ptypeid = ptypeid;
            this.queryParams.begin = begin;
            this.queryParams.end = end;
            this.queryParams.redold = redold;
            this.queryParams.vchtype = vchtype;

        }
        /// <summary>
        /// Registers total, costtotal and gain as summary columns.
        /// </summary>
        public override void AddSummaryItems(Carpa.Web.Script.SummaryItemCollection items)
        {
            items.Add("total");
            items.Add("costtotal");
            items.Add("gain");
        }

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsSaleCostQueryHelper helper = new ProductsSaleCostQueryHelper(dbHelper);
            // The order clause is refreshed on every query so a changed sort takes effect; Query
            // appends it to the SQL as is.
            this.queryParams.orderClause = this.GetOrderClause();
            return helper.Query(queryParams);
        }
    }
    public class ProductsSaleCostQueryHelper
    {

        private DbHelper dbHelper;

        public ProductsSaleCostQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public System.Data.DataTable Query(ProductsSaleCostQueryQueryParams queryParams)
        {
            string filterClause = BuildFilterParam(queryParams);
            string queryClause = BuildParam(queryParams);
            // The inner subquery groups dlysale lines by vchcode, applying the date range,
            // non-zero qty and the id filters; the outer query joins voucher header data and
            // applies the red-old and voucher-type filters. costtotal and total are negated sums
            // and gain is sum(costtotal)-sum(tptotal), which equals total minus costtotal: stored
            // sums of -80 cost and -100 price give costtotal 80, total 100, gain 20. Stock id 2
            // shows a fixed label instead of its name.
            String sql = @"select  ndx.vchcode,ndx.vchcode,ndx.date,ndx.number,ndx.summary,sale.total,sale.costtotal,sale.gain,b.fullname as bfullname,ifnull(e.fullname,'') as efullname,
                                    ifnull(dep.fullname,'') as DeptName , 
                                    (case sale.ktypeid when 2 then CAST( '委托仓库' AS CHAR CHARACTER SET utf8)
                                        else CAST(sale.kfullname AS CHAR CHARACTER SET utf8) end) as kfullname,
                                    ndx.VchType,  ndx.RedOld,vch.name as VchName
                                from dlyndx ndx 
                                left  join (select * from employee where profileid=@profileid) e on ndx.etypeid=e.id
                                left  join (select * from vchtype where profileid=@profileid)vch on ndx.VchType=vch.vchtype
                                left  join (select * from Department where profileid=@profileid) dep on ndx.DeptID = dep.id
                                left join (select *from btype where profileid=@profileid) b on ndx.btypeid=b.id
                                inner join 
                                    (
                                    select vchcode,ktypeid, k.fullname as kfullname,
                                    -sum(costtotal) as costtotal,-sum(tptotal) as total,sum(costtotal)-sum(tptotal) as gain
                                    from dlysale sale
                                    left join (select * from stock where profileid=@profileid)k on sale.ktypeid=k.id 
                                    where sale.profileid=@profileid and date BETWEEN @begin and @end and qty<>0 " + queryClause + @"
                                    group by vchcode
                                    )sale on ndx.vchcode=sale.vchcode
                                where ndx.profileid=@profileid " + filterClause;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Dates go in as short date strings, so time of day is dropped and the text follows
            // the current culture's format.
            dbHelper.AddParameter("@begin", queryParams.begin.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.end.ToShortDateString());
            System.Data.DataTable dt = dbHelper.ExecuteSQL(sql + queryParams.orderClause);
            // Only costtotal and gain pass through FormatCostPrice; total is returned as queried.
            return AppUtils.FormatCostPrice(dt, new string[] { "costtotal", "gain" });
        }

        /// <summary>
        /// Returns conditions for the outer dlyndx WHERE and, as a side effect, adds their
        /// parameters to dbHelper.
        /// </summary>
        private string BuildFilterParam(ProductsSaleCostQueryQueryParams queryParams)
        {
            string condition = string.Empty;
            // redold -1 means no filter; any other value, including 0, filters on it.
            if (!short.Equals(queryParams.redold, (short)-1))
            {
                condition += " and ndx.redold=@redold ";
                dbHelper.AddParameter("@redold", queryParams.redold);
            }
            // vchtype 0 means all voucher types.
            if (queryParams.vchtype != 0)
            {
                condition += " and ndx.vchtype=@vchtype ";
                dbHelper.AddParameter("@vchtype", queryParams.vchtype);
            }
            return condition;
        }

        /// <summary>
        /// Returns conditions placed inside the dlysale subquery; each non-null id is passed
        /// through GetLeftLikeStr and matched with LIKE against the typeid of its table within the
        /// current profile, and a null id adds nothing.
        /// </summary>
        private string BuildParam(ProductsSaleCostQueryQueryParams queryParams)
        {
            string condition = string.Empty;
            if (queryParams.btypeid != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.btypeid));
                condition += " and  btypeid in (select id from btype where typeid like @btypeid and profileid=@profileid) ";
            }
            if (queryParams.etypeid != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.etypeid));
                condition += " and  etypeid in (select id from employee where typeid like @etypeid and profileid=@profileid) ";
            }
            if (queryParams.ktypeid != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.ktypeid));
                condition += " and  sale.ktypeid in (select id from stock where typeid like @ktypeid and profileid=@profileid) ";
            }
            if (queryParams.ptypeid != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.ptypeid));
                condition += " and  ptypeid in (select id from ptype where typeid like @ptypeid and profileid=@profileid) ";
            }

            return condition;
        }
    }
}
