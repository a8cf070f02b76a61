/*
 * Builds a paged account detail report with a running balance for the logged-in profile.
 * Initialize reads the account id, an optional btype id, the date range, op and direct from the
 * request. It uses AccountDetailQueryHelper to look up names, test whether both records are leaves
 * and compute the opening balance. It then stores these values and an
 * AccountDetailQueryPagerSource in Context for the page. The pager source asks the same helper for
 * the row SQL in DoPrepare. In AfterLoad it adds each row's addcol minus deccol onto the opening
 * balance plus the net of the rows before the current page.
 */
using System;
using System.Web;
using System.Web.UI.HtmlControls;
using Carpa.Web.Script;
using Carpa.Web;
using Carpa.Data;
using System.Data;

namespace Narnia.Report
{
    /// <summary>
    /// Each request must carry id, begindate, enddate, op and direct, because each is parsed or
    /// dereferenced without a default; btypeid is optional and 0 means no btype filter.
    /// </summary>
    [NeedLogin]
    public class AccountDetail : Page
    {
        public override void Initialize()
        {
            // View permission is checked before any request value is read; print permission is
            // only recorded in Context for the page to use.
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.Print);//打印权限
            // UInt64.Parse throws when id is missing or not a number, so there is no default
            // account.
            UInt64 id = UInt64.Parse(Request["id"]);
            string btypeid = Request["btypeid"];

            // An absent and an empty btypeid both become "0", which the helpers handle without a
            // query: GetNamebyid returns an empty name and IsNode returns true with an empty
            // typeid.
            if (btypeid == "" || btypeid == null) btypeid = "0";
            if (btypeid != "0")
                Context["btypevisible"] = "true";
            else
                Context["btypevisible"] = "false";

            // Both dates are required; DateTime.Parse throws on a missing value.
            DateTime beginDate = DateTime.Parse(Request["begindate"]);
            DateTime endDate = DateTime.Parse(Request["enddate"]);

             using(DbHelper dbHelper = AppUtils.CreateDbHelper())
             {
                AccountDetailQueryHelper reportHelper=new AccountDetailQueryHelper(dbHelper);
                Context["accountName"] = reportHelper.GetNamebyid(id, "atype");
                Context["btypeName"] = reportHelper.GetNamebyid(UInt64.Parse(btypeid), "btype");
                string typeid = "";
                string btypeid1 = "";
                decimal preTotal = 0;
                
                bool isnode = false;
                // The single & runs both IsNode calls, so typeid and btypeid1 are both filled even
                // when the account is not a leaf; isnode is true only when both selections have no
                // children, with btype 0 counting as a leaf.
                isnode = reportHelper.IsNode(id, "atype",out typeid) & reportHelper.IsNode(UInt64.Parse(btypeid),"btype",out btypeid1);
                //判断期初查询还是从单据开始
                UInt64 arid = 0, apid=0;
                // Without a btype, arid and apid stay 0, and GetPreTotal receives them either way.
                if (UInt64.Parse(btypeid) != 0)
                {
                    AccountReceivablePageHelper ARRpt = new AccountReceivablePageHelper(dbHelper);
                    ARRpt.GetRecivePayment(out arid, out apid);
                    // With a customer selected, the opening balance is kept only when the account is
                    // the receivable or the payable account returned by GetRecivePayment.
                    if ((id !=arid && id != apid) && isnode)
                        isnode = false;
                }

                Context["isnode"] = isnode;
                // The opening balance is computed only for leaf selections; otherwise preTotal
                // stays 0 and the running balance on the page starts from zero.
                if (isnode)
                    preTotal = reportHelper.GetPreTotal(id, UInt64.Parse(btypeid), arid, apid, beginDate, Request["op"].ToString());

                // op chooses only the captions: "ar" gets the receivable texts and any other value
                // the payable ones. GetPreTotal above also reads op, while the pager source below
                // reads direct instead.
                if (Request["op"].ToString() == "ar")
                {
                    Context["txtHeader"] = "此前应收余额:";
                    Context["moneyTitle"] = "应收余额";
                }
                else
                {
                    Context["txtHeader"] = "此前应付余额:";
                    Context["moneyTitle"] = "应付余额";
                }

                // The formatted string is for display; the raw decimal goes to the pager source as
                // the start of the running balance.
                Context["preTotal"] = AppUtils.DecimalToStr(preTotal);
                Context["id"] = id;
                Context["typeid"] = typeid;
                // bid carries the numeric btype id, btypeid the btype's typeid from IsNode, which
                // Query uses as a LIKE prefix.
                Context["bid"] = btypeid;
                Context["btypeid"] = btypeid1;
                Context["beginDate"] = beginDate;
                Context["endDate"] = endDate;
                // The pager source is given the connection string rather than this dbHelper, which
                // is disposed when the using block ends.
                Context["datasource"] = new AccountDetailQueryPagerSource(AppUtils.ConnectionString, id,typeid,UInt64.Parse(btypeid), btypeid1, beginDate, endDate,preTotal,Request["direct"].ToString());

             }
            base.Initialize();
        }
    }
    /// <summary>
    /// Serializable, so the pager source that holds an instance as queryParams can be serialized
    /// with it.
    /// </summary>
    [Serializable]
    public class AccountDetailParams
    {
        public UInt64 id;
        /// <summary>
        /// Account typeid; Query picks its SQL text from this together with direct.
        /// </summary>
        public string typeid;
        public UInt64 bid;
        /// <summary>
        /// Btype typeid used as a LIKE prefix; Query overwrites it with "%" when bid is 0.
        /// </summary>
        public string btypeid;
        public DateTime beginDate;
        public DateTime endDate;
        /// <summary>
        /// Opening balance that AfterLoad adds to the start of every page.
        /// </summary>
        public decimal preTotal;
        public string direct;
        /// <summary>
        /// Above 0, Query keeps only rows whose ndx.redold is 0; the pager source constructor
        /// leaves it at 0.
        /// </summary>
        public int redwordType = 0;
    }

   
    /// <summary>
    /// Paged source for the report rows: DoPrepare supplies the SQL, and AfterLoad fills the total
    /// column of each loaded page.
    /// </summary>
    [Serializable]
    public class AccountDetailQueryPagerSource : SqlPagerDataSource<AccountDetailParams>, ISqlPagerDataAfterLoad
    {
        public AccountDetailQueryPagerSource(string connectionString, UInt64 id, string typeid, ulong bid, string btypeid, DateTime beginDate, DateTime endDate,decimal preTotal,string direct)
            : base(connectionString)
        {
            queryParams = new AccountDetailParams();
            queryParams.id = id;
            queryParams.typeid = typeid;
            queryParams.bid = bid;
            queryParams.btypeid = btypeid;
            queryParams.beginDate = beginDate;
            queryParams.endDate = endDate;
            queryParams.preTotal = preTotal;
            queryParams.direct = direct;
        }

        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            AccountDetailQueryHelper reportHelper=new AccountDetailQueryHelper(dbHelper);
            // Query both returns the SQL and registers @profileid, @beginDate, @endDate and
            // @btypeid on this dbHelper, so SelectClause only works when run through the same
            // instance.
            pagerParams.SelectClause = reportHelper.Query(queryParams);
        }

        public void AfterLoad(DbHelper dbHelper, SqlPagerParams pagerParams, DataTable table)
        {
            // Starting from the opening balance plus the net of every earlier row makes a later
            // page show the same totals it would show if all rows were on one page.
            decimal total = queryParams.preTotal+GetBefore(dbHelper,pagerParams.RowStart);
            DataRow row;
            for (int i = 0; i <= table.Rows.Count - 1; i++)
            {
                row = table.Rows[i];
                // Example: preTotal 100 and earlier rows netting 50 start at 150; a row with
                // addcol 30 and deccol 0 writes 180, then a row with addcol 0 and deccol 20 writes
                // 160.
                total = total + decimal.Parse(row["addcol"].ToString()) - decimal.Parse(row["deccol"].ToString());
                table.Rows[i]["total"] = total;
            }
        }

        /// <summary>
        /// Returns the net addcol minus deccol of the first RowStart rows of the same query, i.e.
        /// everything above the current page. On the first page RowStart is 0 and no query runs;
        /// with 20 rows per page, page three has RowStart 40 and the sum covers rows 1 to 40.
        /// </summary>
        private decimal GetBefore(DbHelper dbHelper, int RowStart)
        {
            if (RowStart > 0)
            {
                AccountDetailQueryHelper reportHelper=new AccountDetailQueryHelper(dbHelper);
                // Query ends with order by a.date,a.vchcode, so the limit takes rows in the same
                // order the pages show them.
                string sql = reportHelper.Query(queryParams) + " limit " + RowStart;
                string selectsql = string.Format("select sum(addcol)-sum(deccol)  total from ({0}) a",sql);
                return Convert.ToDecimal(dbHelper.ExecuteFirstRowSQL(selectsql)["total"]);
            }
            return 0;
        }
    }
    //报表帮助类
    public class AccountDetailQueryHelper
    {
        //数据库助手
        private DbHelper dbHelper;
        public AccountDetailQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        //判断是否子节点
        public bool IsNode(UInt64 id, string tablename,out string typeid)
        {
            // Id 0 stands for no selection: it counts as a leaf and yields an empty typeid without
            // touching the database.
            if (id == 0)
            {
                typeid="";
                return true;
            }
            // Callers in this file pass atype or btype as tablename.
            string sql = "select sonnum,typeid from " + tablename + " where id = " + id + " and profileid=" + AppUtils.GetProfileId();
            DataTable dt = dbHelper.ExecuteSQL(sql);
            // The record must exist in the current profile, or Rows[0] throws; a leaf is a record
            // whose sonnum is 0.
            int sonnum = int.Parse(dt.Rows[0]["sonnum"].ToString());
            typeid = dt.Rows[0]["typeid"].ToString();
            return sonnum == 0;
        }

        /// <summary>
        /// Opening balance as of beginDate, the sum of two parts: ledger movement on the two
        /// account typeids dated before beginDate, then the stored initial balance of the account
        /// (no btype) or of the btype. direct "ar" subtracts the second side from the first, any
        /// other value the reverse.
        /// </summary>
        public decimal GetPreTotal(UInt64 id, UInt64 bid, UInt64 arid, UInt64 apid, DateTime beginDate,string direct)
        {
            string sql = "";
            if (direct == "ar")
                sql = "select (artotal-aptotal) total  from ( ";
            else
                sql = "select (aptotal-artotal) total from ( ";

            // The date test is strict, so entries dated on beginDate itself count in the report
            // rows, which use a.date>=@beginDate, and not in the opening balance.
            string selectsql = " select   sum( if(atype.typeid='0000100005',dlya.total,0)) artotal  ,sum(if(atype.typeid='0000200001', dlya.total,0)) aptotal from dlya left join atype on dlya.atypeid=atype.id  where (atype.typeid ='0000100005' or atype.typeid ='0000200001') and dlya.date<@date and dlya.profileid=@profileid and atype.profileid=@profileid";
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@date",beginDate.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            //判断是否购往来明细
            if (bid != 0)
            {
                // With a btype, only that btype's ledger rows count toward the first part.
                selectsql = selectsql + " and btypeid = @btypeid";
                dbHelper.AddParameter("@btypeid", bid.ToString());
            }
            DataTable dt = dbHelper.ExecuteSQL(sql + selectsql + ") a");
            string total = dt.Rows[0]["total"].ToString();
            decimal gettotal= 0;
            // An empty string means the sums were NULL because no row matched, and that part then
            // counts as 0.
            if (total != "")
            {
                gettotal = decimal.Parse(total);
            }
            // Second part: the account's total00 when no btype is chosen, otherwise the btype's
            // artotal00 and aptotal00 combined in the same direction as above.
            if (bid == 0)
            {
                selectsql = "select total00 total from atype where id = " + id + " and profileid = " + AppUtils.GetProfileId();
            }
            else
            {
                if (direct == "ar")
                    selectsql = "select  (artotal00-aptotal00) total ,artotal,aptotal  from btype where id = " + bid + " and profileid = " + AppUtils.GetProfileId();
                else
                    selectsql = "select  (aptotal00-artotal00) total,artotal,aptotal  from btype where id = " + bid + " and profileid = " + AppUtils.GetProfileId();
            }
            total = dbHelper.ExecuteFirstRowSQL(selectsql)["total"].ToString();
            if (total != "")
                gettotal += decimal.Parse(total);

            // Example with direct "ar": earlier artotal 500 and aptotal 200 give 300; a btype with
            // artotal00 100 and aptotal00 0 adds 100, so 400 is returned.
            return gettotal;
        }

        public string GetNamebyid(UInt64 id,string tableName)
        {
            // Id 0 yields an empty name without a query; otherwise the record must exist and not
            // be deleted, or Rows[0] throws.
            if (id == 0) return "";
            string sql="select fullname from " + tableName + " where deleted = 0 and id =" + id + " and profileid = "+AppUtils.GetProfileId()+" limit 1";
             return dbHelper.ExecuteSQL(sql).Rows[0]["fullname"].ToString();
        }

        //账目明细查询SQL
        public string Query(AccountDetailParams queryParams)
        {
           
            //手工报表查询区分科目类型
             string sql="";
            
            //应收账
             if (queryParams.typeid == "0000100005" && queryParams.direct=="ar")
                 sql = @"select ndx.vchcode,v.name vchtype,a.vchtype vchtypeid,cast(ndx.date as char) date, ndx.redold,
                               ndx.summary,
                            case t.typeid when '0000100005' then (case when a.total>0 then a.total else 0 end) 
                                              when '0000200001' then (case when a.total<0 then -a.total else 0 end)end  as addcol,
                            case t.typeid when '0000100005' then (case when a.total<0 then -a.total else 0 end) 
                                              when '0000200001' then (case when a.total>0 then a.total else 0 end)end  as deccol,0.0000 total
                               from dlya a left join btype b on b.id=a.btypeid and b.typeid like CONCAT(@btypeid,'%') and b.profileid=@profileid,
                               dlyndx ndx,vchtype v,atype t where a.atypeid=t.id and a.vchcode = ndx.vchcode and v.vchtype=a.vchtype 
                               and a.profileid=@profileid and v.profileid=@profileid and t.profileid=@profileid and ndx.profileid = @profileid
                               and (t.typeid like CONCAT('0000100005','%') or t.typeid like CONCAT('0000200001','%'))   and a.date>=@beginDate and a.date<=@endDate 
                           and ndx.date>=@beginDate and ndx.date<=@endDate  ";
            //应付账
             else if (queryParams.typeid == "0000200001" && queryParams.direct == "ap")
                 sql = @"select ndx.vchcode,v.name vchtype,a.vchtype vchtypeid,cast(ndx.date as char) date, ndx.redold,
                               ndx.summary,
                            case t.typeid when '0000100005' then (case when a.total<0 then -a.total else 0 end) 
                                              when '0000200001' then (case when a.total>0 then a.total else 0 end)end  as addcol,
                            case t.typeid when '0000100005' then (case when a.total>0 then a.total else 0 end) 
                                              when '0000200001' then (case when a.total<0 then -a.total else 0 end)end  as deccol,0.0000 total
                               from dlya a left join btype b on b.id=a.btypeid and b.typeid like CONCAT(@btypeid,'%') and b.profileid=@profileid,
                               dlyndx ndx,vchtype v,atype t where a.atypeid=t.id and a.vchcode = ndx.vchcode and v.vchtype=a.vchtype 
                               and a.profileid=@profileid and v.profileid=@profileid and t.profileid=@profileid and ndx.profileid = @profileid
                               and (t.typeid like CONCAT('0000100005','%') or t.typeid like CONCAT('0000200001','%')) and a.date>=@beginDate and a.date<=@endDate 
                           and ndx.date>=@beginDate and ndx.date<=@endDate  ";
             //预期账
             else if (queryParams.typeid == "0000100005" && queryParams.direct == "ap")
                 sql = @"select ndx.vchcode,v.name vchtype,a.vchtype vchtypeid,cast(ndx.date as char) date, ndx.redold,
                               ndx.summary,
                            case t.typeid when '0000100005' then (case when a.total>0 then a.total else 0 end) 
                                              when '0000200001' then (case when a.total<0 then -a.total else 0 end)end  as addcol,
                            case t.typeid when '0000100005' then (case when a.total<0 then -a.total else 0 end) 
                                              when '0000200001' then (case when a.total>0 then a.total else 0 end)end  as deccol,0.0000 total
                               from dlya a left join btype b on b.id=a.btypeid and b.typeid like CONCAT(@btypeid,'%') and b.profileid=@profileid,
                               dlyndx ndx,vchtype v,atype t where a.atypeid=t.id and a.vchcode = ndx.vchcode and v.vchtype=a.vchtype 
                               and a.profileid=@profileid and v.profileid=@profileid and t.profileid=@profileid and ndx.profileid = @profileid
                               and (t.typeid like CONCAT('0000100005','%') or t.typeid like CONCAT('0000200001','%'))  and a.date>=@beginDate and a.date<=@endDate 
                           and ndx.date>=@beginDate and ndx.date<=@endDate  ";
             //预收账
             else if (queryParams.typeid == "0000200001" && queryParams.direct == "ar")
                 sql = @"select ndx.vchcode,v.name vchtype,a.vchtype vchtypeid,cast(ndx.date as char) date, ndx.redold,
                               ndx.summary,
                            case t.typeid when '0000100005' then (case when a.total<0 then -a.total else 0 end) 
                                              when '0000200001' then (case when a.total>0 then a.total else 0 end)end  as addcol,
                            case t.typeid when '0000100005' then (case when a.total>0 then a.total else 0 end) 
                                              when '0000200001' then (case when a.total<0 then -a.total else 0 end)end  as deccol,0.0000 total
                               from dlya a left join btype b on b.id=a.btypeid and b.typeid like CONCAT(@btypeid,'%') and b.profileid=@profileid,
                               dlyndx ndx,vchtype v,atype t where a.atypeid=t.id and a.vchcode = ndx.vchcode and v.vchtype=a.vchtype 
                               and a.profileid=@profileid and v.profileid=@profileid and t.profileid=@profileid and ndx.profileid = @profileid
                               and (t.typeid like CONCAT('0000100005','%') or t.typeid like CONCAT('0000200001','%')) and a.date>=@beginDate and a.date<=@endDate 
                           and ndx.date>=@beginDate and ndx.date<=@endDate  ";

            // Each text above splits a.total into addcol and deccol by sign, mirrored between
            // typeids 0000100005 and 0000200001. Both 0000100005 branches share one text and both
            // 0000200001 branches the other, so the column layout follows queryParams.typeid
            // alone. Example: in a 0000100005 text, a row of -80 on 0000100005 gives addcol 0 and
            // deccol 80.
            if (queryParams.bid == 0)
            {
                // Without a btype the prefix becomes "%", so the left join matches any btype and
                // rows without one are kept. This writes back into queryParams, so later calls
                // such as GetBefore see "%" too.
                queryParams.btypeid="%";
            }
            else
            {
                // With a btype the same prefix test is repeated in WHERE, which drops rows whose
                // btype failed the join condition, because their b.typeid is NULL.
                sql += " and b.typeid like CONCAT(@btypeid,'%')";
            }
            if (queryParams.redwordType > 0)
                sql += " and ndx.redold=0 ";
            // AfterLoad and GetBefore rely on this order for the running balance; both date bounds
            // above are inclusive.
            sql = sql + " order by a.date,a.vchcode";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@beginDate", queryParams.beginDate);
            dbHelper.AddParameter("@endDate", queryParams.endDate);
            // @btypeid is added after the "%" substitution, so it carries the final prefix.
            dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            return sql;
        }
    }
}
