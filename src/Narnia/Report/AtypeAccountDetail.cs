/*
 * Shows the detail ledger for one account, optionally limited to one customer, over a date range.
 * The page checks permissions, resolves names and tree codes, computes an opening balance when
 * account and customer are both leaf nodes, and hands everything to the pager source. The pager
 * source takes its SQL from AtypeAccountDetailQueryHelper. After each page loads it fills the
 * total column with a running balance that starts from the opening balance plus the net of all
 * earlier rows.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    /// <summary>
    /// 科目明细账
    /// </summary>
    [NeedLogin()]
    public class AtypeAccountDetail : Page
    {
        public override void Initialize()
        {           
            // View permission is checked first; the print permission is only passed to the view.
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);            

            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.Print);

            // id and both dates are parsed with no fallback, so a missing or malformed value
            // throws; only btypeid defaults to 0, meaning no customer filter.
            ulong id = ulong.Parse(Request["id"]);

            string btypeidStr = Request["btypeid"];

            if (btypeidStr == "" || btypeidStr == null)
                btypeidStr = "0";

            // Context["btypeid"] holds the text "true" or "false", not the id.
            if (btypeidStr != "0")
                Context["btypeid"] = "true";
            else
                Context["btypeid"] = "false";

            ulong bid = ulong.Parse(btypeidStr);

            DateTime beginDate = DateTime.Parse(Request["begindate"]);

            DateTime endDate = DateTime.Parse(Request["enddate"]);

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                AtypeAccountDetailQueryHelper queryHelper = new AtypeAccountDetailQueryHelper(dbHelper);

                Context["accountName"] = queryHelper.GetNamebyid(id, "atype");//会计科目

                Context["btypeName"] = queryHelper.GetNamebyid(bid, "btype");//往来单位

                string typeid = "";

                string btypeTypeid = "";

                decimal preTotal = 0;

                // isNode is set with a non-short-circuit &, so both IsNode calls run and both
                // typeid outputs are filled. It is true only when the account and the customer (or
                // no customer) have no children.
                bool isNode = false;

                //判断是否是末级节点
                isNode = queryHelper.IsNode(id, "atype", out typeid) & queryHelper.IsNode(bid, "btype", out btypeTypeid);

                ulong arid = 0;

                ulong apid = 0;

                // With a customer chosen, the opening balance applies only to the receivable or
                // payable account ids from GetRecivePayment; for any other account isNode turns
                // false and preTotal stays 0.
                if (bid != 0)
                {
                    AccountReceivablePageHelper pageHelper = new AccountReceivablePageHelper(dbHelper);

                    pageHelper.GetRecivePayment(out arid, out apid);

                    if (id != arid && id != apid)
                        isNode = false;                    
                }

                Context["isnode"] = isNode;

                // arid and apid matter to GetPreTotal only when bid is set; otherwise they stay 0.
                if (isNode)
                    preTotal = queryHelper.GetPreTotal(id, bid, arid, apid, beginDate);

                Context["preTotal"] = AppUtils.DecimalToStr(preTotal);

                // preTotal travels inside the serializable params, so AfterLoad can start each
                // page's running balance from it.
                Context["datasource"] = new AtypeAccountDetailQueryPagerSource(AppUtils.ConnectionString, id, typeid, bid, btypeTypeid, beginDate, endDate, preTotal);
            }

            // base.Initialize runs after Context is filled and after the helper has been disposed.
            base.Initialize();
        }
    }

    /// <summary>
    /// typeid and btypeid are prefix codes matched as "typeid LIKE prefix%"; Query overwrites
    /// btypeid with "%" when bid is 0.
    /// </summary>
    [Serializable]
    public class AtypeAccountDetailParams
    {
        public ulong id;

        public string typeid;

        public ulong bid;

        public string btypeid;

        public DateTime beginDate;

        public DateTime endDate;

        public decimal preTotal;//前期数据
    }

    [Serializable]
    public class AtypeAccountDetailQueryPagerSource : SqlPagerDataSource<AtypeAccountDetailParams>, ISqlPagerDataAfterLoad
    {
        public AtypeAccountDetailQueryPagerSource(string connectionString,ulong id,string typeid,ulong bid, string btypeid, DateTime beginDate, DateTime endDate,decimal preTotal)
            : base(connectionString)
        {
            queryParams = new AtypeAccountDetailParams();

            queryParams.id = id;

            queryParams.typeid = typeid;

            queryParams.bid = bid;

            queryParams.btypeid = btypeid;

            queryParams.beginDate = beginDate;

            queryParams.endDate = endDate;

            queryParams.preTotal = preTotal;
        }

        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            AtypeAccountDetailQueryHelper queryHelper = new AtypeAccountDetailQueryHelper(dbHelper);

            pagerParams.SelectClause = queryHelper.Query(queryParams);
        }

        //重新加载表后(取数据)，需要统计每一行的余额
        public void AfterLoad(DbHelper dbHelper, SqlPagerParams pagerParams, System.Data.DataTable table)
        {
            // The running balance starts from preTotal plus the net of every row before this page,
            // then adds each row's addcol minus deccol. Example: preTotal 100 and earlier rows
            // netting 30, followed by page rows (20,0) and (0,5), give totals 150 and 145.
            decimal total = queryParams.preTotal + GetBefore(dbHelper, pagerParams.RowStart);

            DataRow row;

            for (int i = 0; i <= table.Rows.Count - 1; i++)
            {
                row = table.Rows[i];

                total += decimal.Parse(row["addcol"].ToString()) - decimal.Parse(row["deccol"].ToString());

                table.Rows[i]["total"] = total;
            }           
        }

        //获取记录的前几行，有可能分页的时候，余额（math.sum(total)）不能正确计算
        private decimal GetBefore(DbHelper dbHelper, int RowStart)
        {
            // On the first page this returns 0 without a query. Otherwise it reruns the same query
            // limited to the first RowStart rows and sums their net. Query adds its parameters to
            // dbHelper again before the sum runs.
            if (RowStart > 0)
            {
                AtypeAccountDetailQueryHelper queryHelper = new AtypeAccountDetailQueryHelper(dbHelper);

                string select = queryHelper.Query(queryParams) + " limit " + RowStart.ToString();

                string query = string.Format("select sum(addcol)-sum(deccol)  total from ({0}) a", select);

                return Convert.ToDecimal(dbHelper.ExecuteFirstRowSQL(query)["total"]);
            }
            else
                return 0;
        }
    }

    public class AtypeAccountDetailQueryHelper
    {
        private DbHelper dbHelper;

        public AtypeAccountDetailQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        //判断是否是末级节点，同时取出typeid
        public bool IsNode(ulong id, string tablename, out string typeid)
        {
            // id 0 counts as a leaf with an empty typeid, so "no customer" never blocks the
            // balance. Otherwise the row's sonnum decides, and 0 means a leaf. tablename is
            // inserted as given, and if no row is found, Rows[0] throws.
            if (id == 0)
            {
                typeid = "";

                return true;
            }

            string select = "select sonnum,typeid from " + tablename + " where id = " + id.ToString() + " and profileid=" + AppUtils.GetProfileId();

            DataTable table = dbHelper.ExecuteSQL(select);

            int sonnum = int.Parse(table.Rows[0]["sonnum"].ToString());

            typeid = table.Rows[0]["typeid"].ToString();

            return sonnum == 0;
        }

        //前期数据：期初之前的发生额加上期初余额
        public decimal GetPreTotal(ulong id, ulong bid, ulong arid, ulong apid, DateTime beginDate)
        {
            // Adds two parts. The first is the sum of dlya.total before beginDate, for the
            // customer when one is set; a NULL sum reads as "" and counts as 0. The second is an
            // opening-balance column: atype.total00 without a customer, otherwise btype.artotal00
            // when id is the receivable account and aptotal00 otherwise. Example: earlier
            // movements of 250 and artotal00 of 1000 give 1250.
            string select = "select sum(total) total from dlya where atypeid = @id and date<@date and profileid=@profileid";

            dbHelper.AddParameter("@id", id);

            // The date is bound as a short date string, so date<@date counts movements strictly
            // before the begin day.
            dbHelper.AddParameter("@date", beginDate.ToShortDateString());

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            if (bid != 0)
            {
                select += " and btypeid = @btypeid";

                dbHelper.AddParameter("@btypeid", bid.ToString());
            }

            DataTable table = dbHelper.ExecuteSQL(select);

            string value = table.Rows[0]["total"].ToString();

            decimal preTotal = 0;

            if (value != "")
                preTotal = decimal.Parse(value);

            if (bid == 0)
            {
                select = "select total00 total from atype where id = " + id.ToString() + " and profileid = " + AppUtils.GetProfileId().ToString();
            }
            else
            {
                // With a customer, the caller reaches this point only when id is arid or apid, so
                // the else branch means the payable account.
                string column = id == arid ? "artotal00" : "aptotal00";

                select = "select " + column + " total from btype where id = " + bid.ToString() + " and profileid = " + AppUtils.GetProfileId().ToString();
            }

            value = dbHelper.ExecuteFirstRowSQL(select)["total"].ToString();

            if (value != "")
                preTotal += decimal.Parse(value);

            return preTotal;
        }

        public string GetNamebyid(ulong id, string tableName)
        {
            // Returns "" for 0 without querying; otherwise the fullname of the first non-deleted
            // row, and Rows[0] throws when there is none.
            if (id == 0)
                return "";

            string select = "select fullname from " + tableName + " where deleted = 0 and id =" + id.ToString() + " and profileid = " + AppUtils.GetProfileId() + " limit 1";

            return dbHelper.ExecuteSQL(select).Rows[0]["fullname"].ToString();
        }

        public string Query(AtypeAccountDetailParams queryParams)
        {
            // Selects dlya lines within the dates whose account code starts with typeid, joined to
            // bill, voucher type and account. Positive totals go to addcol, negative ones go to
            // deccol with the sign flipped, and total is a 0 placeholder that AfterLoad fills.
            string select = @"select ndx.vchcode,ndx.redold,v.name vchtype,a.vchtype vchtypeid,cast(ndx.date as char) date,
                           ndx.summary,case when a.total>0 then a.total else 0 end addcol,
                           case when a.total<0 then -a.total else 0 end deccol ,0.0000 total
                           from dlya a left join btype b on b.id=a.btypeid and b.typeid like CONCAT(@btypeid,'%') and b.profileid=@profileid,
                           dlyndx ndx,vchtype v,atype t where a.atypeid=t.id and a.vchcode = ndx.vchcode and v.vchtype=a.vchtype 
                           and a.profileid=@profileid and v.profileid=@profileid and t.profileid=@profileid and ndx.profileid = @profileid
                           and t.typeid like CONCAT(@atypeid,'%') and a.date>=@beginDate and a.date<=@endDate 
                           and ndx.date>=@beginDate and ndx.date<=@endDate  ";

            // Without a customer, btypeid becomes "%", so the join's LIKE accepts any customer
            // code. With a customer, the extra WHERE test drops lines whose customer falls outside
            // the prefix, including lines with no customer.
            if (queryParams.bid == 0)
                queryParams.btypeid = "%";
            else
                select += " and b.typeid like CONCAT(@btypeid,'%')";

            // For these four typeids, the lines of the paired account are merged in with addcol
            // and deccol swapped: 0000200001 for 0000100005 and 00001, and 0000100005 for
            // 0000200001 and 00002. The combined rows are then ordered by date and vchcode. UNION
            // without ALL also merges identical rows.
            if (queryParams.typeid == "0000100005" || queryParams.typeid == "0000200001" || queryParams.typeid == "00001" || queryParams.typeid == "00002")
            {
                //对应科目的发生额反向合并进来
                string otherTypeid = string.Empty;

                if (queryParams.typeid == "0000100005" || queryParams.typeid == "00001")
                    otherTypeid = "'0000200001%'";

                if (queryParams.typeid == "0000200001" || queryParams.typeid == "00002")
                    otherTypeid = "'0000100005%'";

                // otherTypeid already carries quotes and a trailing %, so CONCAT adds a second %,
                // which LIKE treats the same as one.
                select = "select * from (" + select + " union ";

                select += @"select ndx.vchcode,ndx.redold,v.name vchtype,a.vchtype vchtypeid,cast(ndx.date as char) date,
                           ndx.summary,case when a.total<0 then -a.total else 0 end addcol,
                           case when a.total>0 then a.total else 0 end deccol ,0.0000 total
                           from dlya a left join btype b on b.id=a.btypeid and b.typeid like CONCAT(@btypeid,'%')
                           and b.profileid=@profileid,dlyndx ndx,vchtype v,atype t where a.atypeid=t.id and a.vchcode = ndx.vchcode and v.vchtype=a.vchtype 
                           and a.profileid=@profileid and v.profileid=@profileid and t.profileid=@profileid and ndx.profileid = @profileid
                           and t.typeid like CONCAT(" + otherTypeid + @",'%') and a.date>=@beginDate and a.date<=@endDate 
                           and ndx.date>=@beginDate and ndx.date<=@endDate  ";

                if (queryParams.bid == 0)
                    queryParams.btypeid = "%";
                else
                    select += " and b.typeid like CONCAT(@btypeid,'%')";

                select += ") as tab order by date,vchcode";
            }
            else
                select += " order by a.date,a.vchcode";

            // Parameters are added after the text is built, and once only, since both halves of a
            // union use the same names.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            dbHelper.AddParameter("@atypeid", queryParams.typeid);

            dbHelper.AddParameter("@beginDate", queryParams.beginDate);

            dbHelper.AddParameter("@endDate", queryParams.endDate);

            // Bound after the "%" substitution above, so the no-customer case binds "%".
            dbHelper.AddParameter("@btypeid", queryParams.btypeid);

            return select;
        }
    }
}
