/*
 * Builds the sale-order picker window. Initialize copies the caller's page parameters into a
 * SaleOrderSelectorParam, publishes isBtypeEnable, and hands the parameters to
 * SaleOrderSelectorPagerSource as the page's data source. When the pager queries, it wraps its
 * DbHelper in a SaleOrderSelectorPageHelper, whose DoQuery picks one of two SQL statements. A
 * nonzero vchcode returns the lines of that one order; otherwise it lists order headers that still
 * have unfilled quantity, narrowed by the optional filters that GetParams appends. GetParams and
 * DoQuery add their parameters to the same DbHelper before it runs the SQL, so they must share one
 * instance.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Bill {
    /// <summary>
    /// 选择销售订单的附窗口
    /// </summary>
    [NeedLogin]
    public class SaleOrderSelector : Page {
        public override void Initialize() {
            base.Initialize();
            SaleOrderSelectorParam queryParams = new SaleOrderSelectorParam();
            // Each field takes whatever FetchValue yields for its key. The query helper treats 0
            // ids and null or empty strings as no filter, so a parameter the caller leaves out
            // drops its condition.
            queryParams.vchcode = AppUtils.FetchValue<ulong>(pageParams, "vchcode");
            queryParams.btypeid = AppUtils.FetchValue<ulong>(pageParams, "btypeid");
            queryParams.etypeid = AppUtils.FetchValue<ulong>(pageParams, "etypeid");
            queryParams.ktypeid = AppUtils.FetchValue<ulong>(pageParams, "ktypeid");
            queryParams.ptypeid = AppUtils.FetchValue<ulong>(pageParams, "ptypeid");
            queryParams.summary = AppUtils.FetchValue<string>(pageParams, "summary");
            queryParams.number = AppUtils.FetchValue<string>(pageParams, "number");
            queryParams.vcomment = AppUtils.FetchValue<string>(pageParams, "vcomment");
            queryParams.pcomment = AppUtils.FetchValue<string>(pageParams, "pcomment");
            // Dates stay as object because the date filter applies only when both values are
            // non-null. They are bound to the query without conversion.
            queryParams.beginDate = AppUtils.FetchValue<object>(pageParams, "beginDate");
            queryParams.endDate = AppUtils.FetchValue<object>(pageParams, "endDate");
            queryParams.isBtypeEnable = AppUtils.FetchValue<bool>(pageParams, "isBtypeEnable");
            Context["isBtypeEnable"] = queryParams.isBtypeEnable;
            // No query runs here. The pager source keeps the connection string and parameters, and
            // the SQL runs when the pager calls DoQuery.
            Context["datasource"] = new SaleOrderSelectorPagerSource(AppUtils.ConnectionString, queryParams);
        }
    }

    /// <summary>
    /// 具体用到的参数，由使用者内部定义
    /// </summary>
    [Serializable]
    public class SaleOrderSelectorParam {
        /// <summary>
        /// A nonzero vchcode switches DoQuery to the single-order line query, where none of the
        /// other filters below are applied.
        /// </summary>
        public ulong vchcode;
        public string number;
        public ulong btypeid;
        public ulong etypeid;
        public ulong ktypeid;
        public ulong ptypeid;
        public string summary;
        public string vcomment;                                                                                                                                                                 
        public string pcomment;
        public object beginDate; 
        public object endDate;
        public bool isBtypeEnable;
    }
    
    /// <summary>
    /// 选择销售订单的附窗口的数据源
    /// </summary>
    [Serializable]
    public class SaleOrderSelectorPagerSource : DbPagerDataSource<SaleOrderSelectorParam> {
        public SaleOrderSelectorPagerSource(string connectionString, SaleOrderSelectorParam queryParams)
            : base(connectionString) {
                // Stored in the inherited queryParams field, which DoQuery reads.
                this.queryParams = queryParams;
            }

        protected override DataTable DoQuery(DbHelper dbHelper) {
            // A new helper wraps the DbHelper the base class supplies, so every parameter the
            // helper adds goes to that DbHelper's command.
            SaleOrderSelectorPageHelper helper = new SaleOrderSelectorPageHelper(dbHelper);
            return helper.DoQuery(this.queryParams);
        }
    }


    public class SaleOrderSelectorPageHelper {
        private DbHelper dbHelper;

        public SaleOrderSelectorPageHelper(DbHelper dbHelper) {
            this.dbHelper = dbHelper;
        }

        public DataTable DoQuery(SaleOrderSelectorParam queryParams) {
            // Header mode (vchcode 0) lists distinct orders with at least one line where Qty minus
            // toQty is above 0 and userover is 0. The per-line joins to bakdlyorder and ptype let
            // the ptypeid and pcomment filters match an order through any of its open lines.
            // DISTINCT then folds the repeated headers back to one row per order.
            string sql = string.Empty; 
            // Line mode returns every line of the given order, with qty computed as qty minus
            // toqty (e.g. qty 10 and toqty 4 give 6). Lines with nothing left are not excluded
            // here.
            if (queryParams.vchcode != 0) {
                dbHelper.AddParameter("@vchcode", queryParams.vchcode);
                sql = @"select  b.vchcode as ordercode,b.dlyorder as orderdlycode, ptypeid,usercode as ptypecode,
                                     fullname as pfullname,(qty-toqty) as qty,unit1 as ptypeunit,discount,b.price,b.total,
                                     b.dpprice,b.dptotal, pstatus
                            from ptype p inner join bakdlyorder b on p.id=b.ptypeid and b.profileid=@profileid 
                            where b.vchcode=@vchcode and p.profileid=@profileid";
            
            } else  sql = @"SELECT DISTINCT d.vchcode,d.number,d.DATE,b.fullname AS bfullname,b.id as btypeid,d.todate,e.id as etypeid,e.fullname AS efullname,
                            k.id as ktypeid,k.fullname AS kfullname,d.comment,d.summary 
                            from dlyndxorder d 
                            left join bakdlyorder bak on d.vchcode = bak.vchcode and bak.profileid=@profileid
                            left join ptype p on bak.ptypeid = p.id and p.profileid=@profileid
                            left join btype b on d.btypeid = b.id and b.profileid=@profileid
                            left join employee e on d.etypeid = e.id and e.profileid=@profileid
                            left join stock k on d.ktypeid = k.id and k.profileid=@profileid where d.profileid=@profileid 
                            and bak.Qty-bak.toQty>0 and userover=0 " + GetParams(queryParams, dbHelper);
            // @profileid is added after the SQL text is chosen because both statements use it. In
            // header mode, GetParams has already added its own parameters while the string was
            // being built.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dt = dbHelper.ExecuteSQL(sql);
            return dt;
        }

        /// <summary>
        /// Appends one AND clause for each filter that is set and adds the matching parameter to
        /// the same DbHelper, keeping the SQL text and the parameter list in step. With no filter
        /// set it returns an empty string, and only the base conditions apply.
        /// </summary>
        private string GetParams(SaleOrderSelectorParam queryParams, DbHelper dbHelper) {
            string exSql = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.number))
            {
                // Text filters are bound as parameters after AppUtils.GetLikeStr; the text itself
                // never becomes part of the SQL string.
                exSql += " and d.number like  @number";
                dbHelper.AddParameter("@number", AppUtils.GetLikeStr(queryParams.number));
            }
            if (queryParams.btypeid != 0)
            {
                exSql += " and d.btypeid=@btypeid ";
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            }
            if (queryParams.etypeid != 0)
            {
                exSql += " and d.etypeid=@etypeid ";
                dbHelper.AddParameter("@etypeid", queryParams.etypeid);
            }
            if (queryParams.ktypeid != 0)
            {
                exSql += " and d.ktypeid=@ktypeid ";
                dbHelper.AddParameter("@ktypeid", queryParams.ktypeid);
            }
            if (queryParams.ptypeid != 0)
            {
                // ptypeid and pcomment test the joined line and product rows (bak and p). An order
                // therefore matches if any one of its open lines matches.
                exSql += " and bak.ptypeid=@ptypeid ";
                dbHelper.AddParameter("@ptypeid", queryParams.ptypeid);
            }
            if (!string.IsNullOrEmpty(queryParams.summary))
            {
                exSql += " and d.summary like @summary ";
                dbHelper.AddParameter("@summary", AppUtils.GetLikeStr(queryParams.summary));
            }
            if (!string.IsNullOrEmpty(queryParams.vcomment))
            {
                exSql += " and d.comment like @vcomment ";
                dbHelper.AddParameter("@vcomment", AppUtils.GetLikeStr(queryParams.vcomment));
            }
            if (!string.IsNullOrEmpty(queryParams.pcomment))
            {
                exSql += " and p.comment like @pcomment ";
                dbHelper.AddParameter("@pcomment", AppUtils.GetLikeStr(queryParams.pcomment));
            }
            // The range applies only when both ends are given, so a single bound is ignored. SQL
            // between includes both ends.
            if (queryParams.beginDate != null && queryParams.endDate != null)
            {
                dbHelper.AddParameter("@begindate", queryParams.beginDate);
                dbHelper.AddParameter("@enddate", queryParams.endDate);
                exSql += " and d.date between @begindate and @enddate ";
            }
            return exSql;
        }
    }
}
