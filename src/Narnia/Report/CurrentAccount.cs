/*
 * Serves the page that lists one counterpart's account movements over a date range, plus three web
 * methods. Initialize checks view rights and reads the id, the two dates and the optional employee
 * and voucher-type filters from the request. It then uses CurrentAccountQueryHelper to fetch the
 * counterpart's name and opening balance, and stores a CurrentAccountQueryPagerSource in Context
 * as the grid's data source. UpdateCheckedState writes a row's checked flag back to the named
 * table. UpdateCache refreshes a cached pager row keyed by vchcode. WebPublish copies the pager
 * rows whose redold is False into a published record and returns its id and a random code.
 */
using System;
using System.Text.RegularExpressions;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    /// <summary>
    /// 往来账页面
    /// </summary>
    [NeedLogin]
    public class CurrentAccount : DbPage
    {
        public override void Initialize()
        {
            // Checked first, before any request value is parsed or a database connection is
            // opened.
            UserLimitPower.CheckLoginUserPower(LimitName.CurrentAccountQuery, LimitAction.View);
            // The print right is only recorded in Context for the view; it does not stop the page
            // from loading.
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CurrentAccountQuery, LimitAction.Print);
            // id, begindate and enddate have no fallback, so a missing or malformed value makes
            // Parse throw.
            ulong id = ulong.Parse(Request["id"]);
            DateTime begin = DateTime.Parse(Request["begindate"]);
            DateTime end = DateTime.Parse(Request["enddate"]);
            // A missing etypeid or vchtype becomes an empty string, which Query treats as no
            // filter on that field.
            string etypeid = Request["etypeid"] == null ? "" : Request["etypeid"].ToString();
            string vchtype = Request["vchtype"] == null ? "" : Request["vchtype"].ToString();
            // The connection lives only for the name and opening-balance lookups; the pager source
            // is given the connection string instead of this helper.
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                CurrentAccountQueryHelper helper = new CurrentAccountQueryHelper(dbHelper);
                Context["btypeName"] = helper.GetNamebyid(id);
                // The balance before begin also seeds the running total that Query writes into
                // every row.
                decimal preTotal = helper.GetPreTotal(id, begin);
                // The "0.##" format drops trailing zeros, e.g. 1234.50 gives "1234.5", 100 gives
                // "100" and 3.456 gives "3.46".
                Context["preTotal"] = preTotal.ToString("0.##");
                Context["btypeid"] = id;
                Context["beginDate"] = begin.ToShortDateString();
                Context["endDate"] = end.ToShortDateString();
                // Convert.ToBoolean returns false for a null string, so a missing selectedclass
                // means exact id matching rather than typeid-prefix matching.
                Context["datasource"] = new CurrentAccountQueryPagerSource(AppUtils.ConnectionString, id, begin, end, preTotal, etypeid,
                    vchtype, Convert.ToBoolean(Request["selectedclass"]));
            }

            // Base initialization runs only after every Context entry above has been set.
            base.Initialize();
        }

        [WebMethod]
        public void UpdateCache(string pagerId, HashObject item)
        {
            // Rows in the cached pager data are matched through their vchcode column.
            ModifyRowInPagerDataSourceCache(pagerId, "vchcode", item);
        }

        [WebMethod]
        public void UpdateCheckedState(string vchcode, string checkState, string tablename)
        {
            // tablename is formatted straight into the SQL text, so it must be a plain identifier:
            // a letter or underscore, then letters, digits or underscores. Anything else returns
            // without doing anything.
            if (string.IsNullOrEmpty(tablename) || !Regex.IsMatch(tablename, "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                return;
            }
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Only the table name is formatted in; the values go through parameters, and the
                // vchcode argument is matched against the dlyorder column.
                string sql = string.Format("update {0} set ischecked=@checked where dlyorder=@dlycode and profileid=@profileid", tablename);
                // Only the exact string "True" stores 1; "true", null or any other value stores 0.
                checkState = checkState == "True" ? "1" : "0";
                dbHelper.AddParameter("@checked", checkState);
                dbHelper.AddParameter("@dlycode", vchcode);
                // The profileid condition keeps the update within the current profile's rows.
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL(sql);
            }
        }


        [WebMethod]
        public IHashObject WebPublish(string pagerid, string begin, string end, string btypename, string pretotal, string title)
        {

            // Works from the rows already held for this pager, so the snapshot carries the running
            // totals that Query computed.
            DataTable dt = GetDbPagerDataTable(pagerid);
            IHashObjectList roleItems = new HashObjectList();
            foreach (DataRow row in dt.Rows)
            {
                // A row is skipped unless its redold text is exactly "False", so True and DBNull
                // (which gives an empty string) are both excluded.
                if (row["redold"].ToString() == "False")
                {
                    // Each entry repeats the header values (dates, name, opening balance) next to
                    // the row's own date, summary, amounts and running total.
                    var param = new HashObject
                    {
                        {"begin",begin},
                        {"end",end},
                        {"btypename",btypename},
                        {"pretotal",pretotal},
                        { "date", row["date"]},
                        { "summary", row["summary"]},
                        { "addcol", row["addcol"]},    
                        { "deccol", row["deccol"]},  
                        { "total", row["total"]},   
                    };
                    roleItems.Add(param);
                }
            }

            HashObject returnItem = new HashObject();
            JavaScriptSerializer js = JavaScriptSerializer.CreateInstance();

            ulong cuid = 0;
            string code = string.Empty;
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                CurrentAccountQueryHelper helper = new CurrentAccountQueryHelper(dbHelper);
                // The cuid is generated once, so the same value is stored in parsed form and
                // returned raw.
                cuid = DbHelper.NewCuid();
                code = helper.getPassword();
                returnItem.Add("id", DbHelper.ParseCuid(cuid));
                returnItem.Add("title", title);
                // All collected rows are stored as one serialized string in the content column.
                returnItem.Add("content", js.Serialize(roleItems));
                returnItem.Add("password", code);
                returnItem.Add("publishdate", DateTime.Now);
                returnItem.Add("profileid", AppUtils.GetProfileId());
                dbHelper.Insert("currentaccountpub", returnItem);
            }
            // The record is cleared and refilled, so the caller gets only the raw id and the code,
            // not the stored content.
            returnItem.Clear();
            returnItem.Add("id", cuid);
            returnItem.Add("code", code);
            return returnItem;
        }
    }
}
