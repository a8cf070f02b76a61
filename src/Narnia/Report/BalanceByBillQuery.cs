/*
 * Serves a per-bill balance report for a date range, optionally narrowed to one unit and one
 * employee category. Initialize checks view permission, publishes the filter labels and ids to
 * Context and creates a BalanceByBillQueryDataSource. CheckUserPower is a separate web method that
 * gates viewing or red-reversing a listed bill. On each query the data source turns the unit and
 * employee ids into SQL fragments and loads bills with their settled amounts. It then appends
 * opening receivable and payable rows per unit and filters the combined rows in memory by voucher
 * type, bill type and settled state.
 */
using System;
using System.Data;
using Carpa.Data;
using Carpa.Web.Script;
using Carpa.Web;
using System.Web;
using System.Xml.Serialization;
using Carpa.Web.Ajax;
using Carpa.Data.Common;
using Carpa.VisualTree;
using Narnia.Bill;

 
namespace Narnia.Report
{
    /// <summary>
    /// Initialize fills Context with the labels, the date range, the ids and the data source the
    /// page works with.
    /// </summary>
    [NeedLogin]
    public class BalanceByBillQuery : Page
    {
        // 绑定数据
        public override void Initialize()
        {
            // The view check runs first; print permission is only looked up and stored as
            // canPrint, not enforced here.
            UserLimitPower.CheckLoginUserPower(LimitName.BalanceByBillQuery, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BalanceByBillQuery, LimitAction.Print);

            base.Initialize();
            // begin and end are taken from the query string as text and later compared with bill
            // dates as SQL parameters; they are also echoed back in Context.
            string begin = base.Request.QueryString["begin"].ToString();
            string end = base.Request.QueryString["end"].ToString();
            var bfullname = (string)pageParams["bfullname"];
            var efullname = (string)pageParams["efullname"];
            var etypeid = (string)pageParams["etypeid"];
            var btypeid = (string)pageParams["btypeid"];
            // An empty name is shown as 全部单位 or 全部职员. The ids go to the data source unchanged, and
            // GetSonStr adds no condition for a null or empty id.
            Context["bfullname"] = bfullname == "" ? "全部单位" : bfullname;
            Context["efullname"] = efullname == "" ? "全部职员" : efullname;
            Context["begin"] = begin;
            Context["end"] = end;
            // Null ids become empty strings in Context only; the data source still receives the
            // raw values.
            Context["btypeid"] = btypeid ?? "";
            Context["etypeid"] = etypeid ?? "";
            Context["datasource"] = new BalanceByBillQueryDataSource(begin, end, btypeid, etypeid);
        }


        //查看单据权限验证
        [WebMethod]
        public void CheckUserPower(IHashObject data, string opType)
        {
            //单据类型
            var vchtypeid = AppUtils.FetchValue<int>(data, "vchtypeid");

            // For "view", the bill-type view right is checked first, and viewing someone else's
            // bill also needs LookOthersBill. "redword" needs only RedwordBill, and any other
            // opType passes with no check.
            if (opType == "view")
            {
                //检查查看单据权限
                BillUtils.CheckBillViewPower(vchtypeid);
                //制单人
                var etypeId = AppUtils.FetchValue<ulong>(data, "etypeid");
                //操作人
                var inputno = AppUtils.FetchValue<ulong>(data, "inputno");

                //不是单据本人操作，这里检查查看他人经营历程单单据权限
                if (etypeId != AppUtils.GetLoginUserId() && inputno != AppUtils.GetLoginUserId())
                {
                    // A bill counts as the user's own when the login id equals either its etypeid
                    // or its inputno; e.g. etypeid 7, inputno 9 and login 9 skip this check.
                    UserLimitPower.CheckLoginUserPower(LimitName.LookOthersBill, LimitAction.ViewOrExecute, "您没有【查看他人经营历程单据】的权限！");
                }
            }
            else if (opType == "redword")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.RedwordBill, LimitAction.ViewOrExecute, "您没有【单据红冲】的权限！");
            }
        }
    }

    #region 查询数据库

    /// <summary>
    /// Query state held by the data source. begin, end, btypeid and etypeid come from the
    /// constructor, vchtype, billtype and filter drive GetCondiStr, and orderstr is overwritten on
    /// each DoQuery.
    /// </summary>
    [Serializable]
    public class Param
    {
        public string begin = string.Empty;
        public string end = string.Empty;
        public string btypeid = string.Empty;
        public string etypeid = string.Empty;
        public string vchtype = string.Empty;
        public string billtype = string.Empty;
        /// <summary>
        /// "1" keeps only settled rows (BalanceTotal zero) and "2" only open ones; any other value,
        /// including empty, keeps both.
        /// </summary>
        public string filter = string.Empty;
        public string orderstr = "";
        public string filterid = "";
    }

    /// <summary>
    /// DoQuery builds its result table in memory from two SQL queries run on the DbHelper it is
    /// given.
    /// </summary>
    [Serializable]
    public class BalanceByBillQueryDataSource : DbPagerDataSource<Param>
    {
        public BalanceByBillQueryDataSource(string begin, string end, string btypeid, string etypeid)
            : base(AppUtils.ConnectionString)
        {
            queryParams.begin = begin;
            queryParams.end = end;
            queryParams.btypeid = btypeid;
            queryParams.etypeid = etypeid;
        }

        /// <summary>
        /// Rebuilt at the start of every DoQuery: btypecon and etypecon are the GetSonStr fragments
        /// for unit and employee, and filter is their concatenation appended to the bill SQL.
        /// </summary>
        string filter = string.Empty;
        string btypecon = string.Empty;
        string etypecon = string.Empty;

        public string GetSonStr(string typeid, string table, string column)
        {
            // A null or empty id means no condition on that column.
            if (string.IsNullOrEmpty(typeid))
                return "";
            string sql = string.Format(@" SELECT 1 FROM {0} WHERE typeid = @typeid AND sonnum = 0 AND deleted = 0 and profileid=@profileid", table);
            // Uses its own DbHelper, so @profileid and @typeid added here do not land on the
            // query's helper.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@typeid", typeid);
                if (dbHelper.SelectFirstRow(sql) != null)
                {
                    return string.Format(" and {0} = @{0}typeid", column);
                }
                else
                {
                    return string.Format(" and {0} like  CONCAT(@{0}typeid, '%')", column);
                }
            }
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            // On top of the base record count, totals of vchtotal and balancetotal are requested.
            base.AddSummaryItems(items); // add totalrecord
            items.Add("vchtotal");
            items.Add("balancetotal");
        }

        /// <summary>
        /// Bill rows and then opening-balance rows go into one table, which is filtered by
        /// GetCondiStr and copied into the returned table.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            queryParams.orderstr = base.GetOrderClause();
            DataTable result = new DataTable();
            result.Columns.Add("vchname", typeof(string));
            result.Columns.Add("number", typeof(string));
            result.Columns.Add("date", typeof(DateTime));
            result.Columns.Add("summary", typeof(string));
            result.Columns.Add("vchtotal", typeof(decimal));
            result.Columns.Add("balancetotal", typeof(decimal));
            result.Columns.Add("billtype", typeof(string));
            result.Columns.Add("vchtype", typeof(int));
            result.Columns.Add("vchcode", typeof(System.UInt64));
            result.Columns.Add("bfullname", typeof(string));
            result.Columns.Add("btypeid", typeof(System.UInt64));


            // mallfee is filled only for bill rows; opening-balance rows leave it DBNull.
            result.Columns.Add("mallfee", typeof(decimal));

            // Must run before SetBillData, which reads filter. Column bid and eid make the
            // fragments use @bidtypeid and @eidtypeid; e.g. a unit with no employee yields only
            // the bid fragment.
            btypecon = GetSonStr(queryParams.btypeid, "btype", "bid");
            etypecon = GetSonStr(queryParams.etypeid, "employee", "eid");
            filter = btypecon + etypecon;
            //得到特殊单据数据（其他类、应收、应付单据）
            SetBillData(result, dbHelper);
            //得到期初应收、应付数据
            SetIniData(result, dbHelper);
            //得到筛选条件
            string condistr = GetCondiStr();
            // An empty filter returns every row; otherwise the DataTable expression from
            // GetCondiStr is evaluated against the combined rows.
            DataRow[] rows = (DataRow[])result.Select(condistr).Clone();

            // Clone copies only the schema, and the matching rows are then copied into it field by
            // field.
            DataTable tbl = result.Clone();
            foreach (DataRow row in rows)
            {
                DataRow dr = tbl.NewRow();
                dr["vchname"] = row["vchname"];
                dr["number"] = row["number"];
                dr["date"] = row["date"];
                dr["summary"] = row["summary"];
                dr["vchtotal"] = row["vchtotal"];
                dr["balancetotal"] = row["balancetotal"];
                dr["billtype"] = row["billtype"];
                dr["vchtype"] = row["vchtype"];
                dr["vchcode"] = row["vchcode"];
                dr["bfullname"] = row["bfullname"];
                dr["btypeid"] = row["btypeid"];
                dr["mallfee"] = row["mallfee"]; //商城费用
                tbl.Rows.Add(dr);
            }
            // The sort is set on DefaultView, not on the rows, and defaults to vchtype ascending.
            // Opening rows (vchtype 1 and 2) therefore come before every bill type in the query,
            // all of which are numbered higher.
            tbl.DefaultView.Sort = string.IsNullOrEmpty(GetDataViewSort()) ? " vchtype asc" : GetDataViewSort();
            return tbl;
        }

        /// <summary>
        /// Builds a DataTable.Select expression, joining each set criterion with " and ". For
        /// example, vchtype "11", billtype "2" and filter "1" give vchtype='11' and billtype='2'
        /// and BalanceTotal='0.0000'. With nothing set it returns an empty string.
        /// </summary>
        private string GetCondiStr()
        {
            string condiStr = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.vchtype))
                condiStr = string.Format("vchtype='{0}'", queryParams.vchtype);
            //  筛选条件
            if (!string.IsNullOrEmpty(queryParams.billtype))
                condiStr += string.Format("{0}", condiStr == "" ? string.Format("billtype='{0}'", queryParams.billtype) : string.Format(" and billtype='{0}'", queryParams.billtype));
            //单据状态
            if (queryParams.filter == "1")
                condiStr += string.Format("{0}", condiStr == "" ? " BalanceTotal='0.0000'" : " and BalanceTotal='0.0000'");
            else if (queryParams.filter == "2")
                condiStr += string.Format("{0}", condiStr == "" ? " BalanceTotal<>'0.0000'" : " and BalanceTotal<>'0.0000'");
            return condiStr;
        }
        /// <summary>
        /// Copies each bill row with mallfee deducted from both vchtotal and balancetotal,
        /// converting through the string form to decimal; e.g. vchtotal 120, balancetotal 80 and
        /// mallfee 5 give 115 and 75.
        /// </summary>
        private void SetBillData(DataTable result, DbHelper dbHelper)
        {
            DataTable billTbl = GetBillData(dbHelper);
            foreach (DataRow row in billTbl.Rows)
            {
                DataRow dr = result.NewRow();
                dr["vchname"] = row["vchname"];
                dr["number"] = row["number"];
                dr["date"] = row["date"];
                dr["summary"] = row["summary"];
                dr["vchtotal"] = Convert.ToDecimal(row["vchtotal"].ToString()) - Convert.ToDecimal(row["mallfee"].ToString());
                dr["balancetotal"] = Convert.ToDecimal(row["balancetotal"].ToString()) - Convert.ToDecimal(row["mallfee"].ToString());
                dr["billtype"] = row["billtype"];
                dr["vchtype"] = row["vchtype"];
                dr["vchcode"] = row["vchcode"];
                dr["bfullname"] = row["bfullname"];
                dr["btypeid"] = row["btypeid"];
                dr["mallfee"] = row["mallfee"]; //商城费用
                result.Rows.Add(dr);
            }
        }

        /// <summary>
        /// Appends the opening rows as they are; mallfee is not copied, so it stays DBNull.
        /// </summary>
        private void SetIniData(DataTable result, DbHelper dbHelper)
        {
            DataTable iniTable = getIniData(dbHelper);
            foreach (DataRow row in iniTable.Rows)
            {
                DataRow dr = result.NewRow();
                dr["vchname"] = row["vchname"];
                dr["number"] = row["number"];
                dr["date"] = row["date"];
                dr["summary"] = row["summary"];
                dr["vchtotal"] = row["vchtotal"];
                dr["balancetotal"] = row["balancetotal"];
                dr["billtype"] = row["billtype"];
                dr["vchtype"] = row["vchtype"];
                dr["vchcode"] = row["vchcode"];
                dr["bfullname"] = row["bfullname"];
                dr["btypeid"] = row["btypeid"];
                result.Rows.Add(dr);
            }
        }

        /// <summary>
        /// Loads bills of the listed voucher types that are not drafts, have redold = 0 and are
        /// dated between begin and end inclusive, with voucher name, unit and employee.
        /// BalanceTotal is total plus customerfreightfee minus the settled sum. That sum is
        /// gathering rows for the bill with paymentType other than 2, plus dlya rows on the
        /// GetATypeId account with usedtype 0 outside vchtypes 115, 36 and 128. For types in the
        /// CASE list the sum is added instead; e.g. total 100, freight 10, gathered 30 and dlya 20
        /// give 60, or 160 for vchtype 34.
        /// </summary>
        private DataTable GetBillData(DbHelper dbHelper)
        {
            string sql = string.Format(@"SELECT * FROM (
                                    SELECT n.vchcode ,n.date , n.number , n.summary , n.vchname ,n.bfullname,n.btypeid,n.etypeid,n.bid,n.eid,n.billtype,n.mallfee,
                                          (n.total+n.customerfreightfee)  vchtotal, n.vchtype, 
                                         (n.total+n.customerfreightfee  - 
       CASE WHEN (n.VchType IN (34,115,45, 73,128,143,84,36,28))
           THEN -1 ELSE 1 END * (SUM(IFNULL(d.total, 0))
                                      +SUM(IFNULL(da.Total, 0)))) AS BalanceTotal
     /* SUM(IFNULL(case when n.vchtype in (11,45,142,93,115,116,85,26) then d.total else -d.total end, 0)) - 
        SUM(IFNULL(case when n.vchtype in (11,45,142,93,115,116,85,26) then da.total else -da.total end,0))) BalanceTotal */
                                    FROM ( 
                                         SELECT d.*,IFNULL(v.Name, '') VchName,b.fullname bfullname,b.typeId AS bid,e.typeid AS eid FROM (
                                          SELECT vchcode,DATE,number,summary, total, vchtype,btypeid,etypeid,billtype,customerfreightfee,mallfee FROM dlyndx n 
                                            WHERE n.vchtype IN (45,142,93,115,116,85,26,34,143,6,36,128,129,84,28,11)  AND n.draft=0 AND n.profileid=@profileid 
                                            AND n.redold=0 AND  n.date >=@begin AND n.date <=@end  ) d
                                         LEFT JOIN VchType v
                                            ON d.VchType  = v.VchType 
                                          LEFT JOIN btype b
                                            ON d.BTypeid  = b.id 
                                          LEFT JOIN ( SELECT * FROM employee WHERE profileid=@profileid) e 
                                            ON d.etypeid = e.id   
                                          WHERE b.profileid=@profileid AND v.profileid=@profileid 
                                    ) n 
                                    LEFT JOIN ( 
                                         SELECT vchcode, SUM(IFNULL(total, 0)) AS total FROM gatheringdly 
                                         WHERE profileid=@profileid AND paymentType <> 2
                                         GROUP BY vchcode
                                         
                                    ) d ON n.vchcode=d.vchcode 
                                    LEFT JOIN dlya da ON da.atypeid={1} AND da.vchcode=n.vchcode 
                                         AND da.vchtype<>115 /* 排除应收减少、一般费用单、应付增加 */
                                         AND da.vchtype<>36 AND da.vchtype<>128 AND da.usedtype = 0
                                    GROUP BY n.vchcode,n.number,n.summary,n.total * (CASE WHEN n.vchtype IN (45,115,6,129) THEN -1 ELSE 1 END) 
                                    ORDER BY n.date,n.number) X where 1=1 {0}", filter, AppUtils.GetATypeId(dbHelper, "000040000300003"));
            // The fragment appended after "where 1=1" tests bid and eid, the unit and employee
            // typeids of the outer query, so @bidtypeid and @eidtypeid must be added here;
            // @profileid, @begin and @end feed the inner queries.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begin);
            dbHelper.AddParameter("@end", queryParams.end);
            dbHelper.AddParameter("@bidtypeid", queryParams.btypeid ?? "");
            dbHelper.AddParameter("@eidtypeid", queryParams.etypeid ?? "");
            return dbHelper.ExecuteSQL(sql);
        }

        /// <summary>
        /// Makes one opening receivable row (vchtype 1 from ARTotal00) and one opening payable row
        /// (vchtype 2 from APTotal00) per unit with a non-zero value, with no date and an empty
        /// etypeid, so only the unit filter applies. Settled amounts are gathering rows with
        /// vchcode 0, matched on unit and type, plus dlya rows on the same account matched on unit
        /// and vchtype. For payable rows they are added instead of subtracted, and vchcode is
        /// GatheringVchCode or 0 when none matches.
        /// </summary>
        private DataTable getIniData(DbHelper dbHelper)
        {
            string iniSql1 = string.Format(@"SELECT * FROM (
                                        SELECT  IFNULL(d.GatheringVchCode,0) AS vchcode ,n.date , n.number , n.summary , n.vchname ,n.bfullname,n.btypeid,n.etypeid,n.bid,n.eid,n.billtype,
                                              n.total  vchtotal, n.vchtype, 
                                              (n.total  - 
                                               CASE WHEN (n.VchType =2)
                                                   THEN -1 ELSE 1 END * (SUM(IFNULL(d.total, 0))
                                                                              +SUM(IFNULL(da.Total, 0)))) AS BalanceTotal
                                             -- SUM(IFNULL(case when n.vchtype in (11,45,142,93,115,116,85,26) then d.total else -d.total end, 0)) - 
                                            --  SUM(IFNULL(case when n.vchtype in (11,45,142,93,115,116,85,26) then da.total else -da.total end,0))) BalanceTotal 
                                        FROM ( 
                                             SELECT d.*,'' VchName,b.fullname bfullname,b.typeId AS bid,e.typeid AS eid FROM (
                                             SELECT id AS btypeid ,CONCAT(fullname,'期初应收') summary, 1 VchType, 0 BillType,'' etypeid,NULL DATE,'期初应收' Number,ARTotal00 Total FROM 
                                                btype WHERE typeid LIKE @btypeid AND   ARTotal00 <> 0  AND profileid = @profileid
	                                          UNION ALL 
	                                         SELECT id AS btypeid ,CONCAT(fullname,'期初应付') summary, 2 VchType, 0 BillType,'' etypeid,NULL DATE, '期初应付' Number,APTotal00 Total FROM 
                                                  btype WHERE typeid LIKE @btypeid AND APTotal00 <> 0 AND profileid = @profileid) d
                                              LEFT JOIN btype b
                                                ON d.BTypeid  = b.id 
                                              LEFT JOIN ( SELECT * FROM employee WHERE profileid=@profileid) e 
                                                ON d.etypeid = e.id   
                                              WHERE b.profileid=@profileid  
                                        ) n 
                                        LEFT JOIN ( 
                                             SELECT vchcode, SUM(IFNULL(total, 0)) AS total,GatheringVchCode,btypeid,TYPE  FROM gatheringdly 
                                             WHERE profileid=@profileid AND vchcode=0
                                             GROUP BY btypeid, TYPE
                                             
                                        ) d ON  n.btypeid = d.btypeid AND n.vchtype = d.type
                                        LEFT JOIN dlya da ON da.atypeid={0} AND  n.btypeid = da.btypeid 
                                             AND da.vchtype<>115 -- 排除应收减少、一般费用单、应付增加
                                             AND da.vchtype<>36 AND da.vchtype<>128 AND da.vchtype IN (1,2) AND da.vchtype = n.vchtype
                                        GROUP BY d.GatheringVchCode,n.number,n.summary,n.total * (CASE WHEN n.vchtype IN (45,115,6,129) THEN -1 ELSE 1 END) 
                                        ORDER BY n.date,n.number) X  ", AppUtils.GetATypeId(dbHelper, "000040000300003"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Unlike the bill query, the unit test here is typeid LIKE on the value from
            // GetLeftLikeStr rather than a GetSonStr fragment.
            dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.btypeid));
            return dbHelper.ExecuteSQL(iniSql1);
        }
    }
    #endregion
}
