/*
 * Reports sales totals and discount totals per business unit, department or employee over a date
 * range. SalePreferentialQuery checks view rights and sets captions and column visibility from the
 * page parameter (0 unit, 1 department, 2 employee). It then hands the range and filters to a
 * SalePreferentialQueryPagerSource, which calls SalePreferentialQueryHelper with the grid's sort
 * order on each query. For each grouping the helper runs two SQL passes and merges the second into
 * the first in memory. SalePreferentialCondition prepares and saves the date range for the
 * condition form.
 */
using System;
using System.Linq;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web;
using Carpa.Web.Script.Services;

namespace Narnia.Report
{
    [NeedLogin]
    public class SalePreferentialQuery : Page
    {
        public override void Initialize()
        {
            // The view right is checked before base.Initialize; the print and detail-report rights
            // only become context flags for the page.
            UserLimitPower.CheckLoginUserPower(LimitName.SalePreferentialQuery, LimitAction.View);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SalePreferentialQuery, LimitAction.Print);
            this.Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            base.Initialize();

            // Values other than 0, 1 or 2 set no caption or visibility keys, yet the value still
            // reaches the pager source, whose helper then returns a null table.
            short page = AppUtils.FetchValue<short>(this.pageParams, "page");
            if (page == 0)
            {
                this.Context["caption"] = "单位销售优惠统计";
                this.Context["usercode"] = "单位编号";
                this.Context["fullname"] = "单位全名";

                // The unit grouping hides the unit-name filter display and the employee grouping
                // hides the employee one; the department grouping shows both.
                this.Context["bfullnamevisible"] = false;
                this.Context["efullnamevisible"] = true;

            }
            if (page == 1)
            {
                this.Context["caption"] = "部门销售优惠统计";
                this.Context["usercode"] = "部门编号";
                this.Context["fullname"] = "部门全名";

                this.Context["bfullnamevisible"] = true;
                this.Context["efullnamevisible"] = true;

            }
            if (page == 2)
            {
                this.Context["caption"] = "职员销售优惠统计";
                this.Context["usercode"] = "职员编号";
                this.Context["fullname"] = "职员全名";

                this.Context["bfullnamevisible"] = true;
                this.Context["efullnamevisible"] = false;       
            }

		    this.Context["page"]=page;
            // An empty filter name is replaced by the all-employees or all-units caption;
            // otherwise the raw parameter value is shown.
            this.Context["efullname"] = this.pageParams["efullname"].ToString().Equals(string.Empty) ? "全部职员" :
            this.pageParams["efullname"];
            this.Context["bfullname"] = this.pageParams["bfullname"].ToString().Equals(string.Empty) ? "全部单位" :
                this.pageParams["bfullname"];
            // begin and end stay DateTime for the SQL BETWEEN, which includes both endpoints; the
            // page only gets their short-date text.
            DateTime begin = AppUtils.FetchValue<DateTime>(this.pageParams, "begin");
            DateTime end = AppUtils.FetchValue<DateTime>(this.pageParams, "end");

            // etypeid and btypeid are type-code prefixes, not row ids: the helper turns them into
            // LIKE patterns on typeid.
            string etypeid = AppUtils.FetchValue<string>(this.pageParams, "etypeid");

            string btypeid = AppUtils.FetchValue<string>(this.pageParams, "btypeid");
            this.Context["begin"] = begin.ToShortDateString();
            this.Context["end"] = end.ToShortDateString();
            this.Context["etypeid"] = pageParams["etypeid"];
            this.Context["btypeid"] = pageParams["btypeid"];
            // Filter 0 is passed, so FilterTable adds no preferentialtotal condition for this
            // page.
            this.Context["datasource"] = new SalePreferentialQueryPagerSource(AppUtils.ConnectionString,begin, end, etypeid, btypeid, 0, page);
        }

        #region AJAX

        /// <summary>
        /// Runs the same detail-report view check as an AJAX call, with no return value.
        /// </summary>
        [WebMethod]
        public void CheckUserPower()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }

        #endregion
    }

    /// <summary>
    /// Query inputs kept by the serializable pager source. filter 1 keeps only rows with zero
    /// discount, 2 only non-zero ones, and any other value keeps all. orderstr is set by DoQuery
    /// just before each query.
    /// </summary>
    [Serializable]
    public class SalePreferentialQueryParam
    {
        public DateTime begin;
        public DateTime end;
        public string etypeid;
        public string btypeid;
        public short filter;
        public short page;
        public string orderstr;
    }

    [Serializable]
    public class SalePreferentialQueryPagerSource : DbPagerDataSource<SalePreferentialQueryParam>
    {
        public System.Data.DataTable table;
        public SalePreferentialQueryPagerSource(string connectionString, DateTime begin, DateTime end,string etypeid, string btypeid, short filter, short page)
            : base(connectionString)
        {
            this.queryParams = new SalePreferentialQueryParam();
            this.queryParams.begin = begin;
            this.queryParams.end = end;
            this.queryParams.etypeid = etypeid;
            this.queryParams.filter = filter;
            this.queryParams.btypeid = btypeid;
            // page picks the grouping in SalePreferentialQueryHelper.DoQuery; filter picks the
            // FilterTable clause.
            this.queryParams.page = page;

        }
        /// <summary>
        /// Totals shown in the summary row, matching the three computed columns the helper returns.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("total");
            items.Add("preferentialtotal");
            items.Add("afterpreferentialtotal");
        }

        /// <summary>
        /// orderstr is refreshed from the current grid sort on every query, because the helper
        /// applies it to the returned table's DefaultView rather than in SQL.
        /// </summary>
        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            SalePreferentialQueryHelper helper = new SalePreferentialQueryHelper(dbHelper);
            this.queryParams.orderstr = GetDataViewSort();
            return helper.DoQuery(this.queryParams);
        }
    }
    /// <summary>
    /// Builds the per-group discount tables on one DbHelper; the discount account id is resolved
    /// once in the constructor and used by both passes of each method.
    /// </summary>
    public class SalePreferentialQueryHelper {
        private DbHelper dbHelper;       
        private ulong atypeid = 0;
        public SalePreferentialQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            // atypeid restricts the dlya rows in both passes to the one account looked up by this
            // type code.
            this.atypeid = AppUtils.GetATypeId(dbHelper, "000040000300003");
        }

        /// <summary>
        /// Selects the grouping by page; any other page value returns null.
        /// </summary>
        public DataTable DoQuery(SalePreferentialQueryParam queryParams)
        {
            DataTable table = null;
            if (queryParams.page == 0) table = GetBTypePreferentialTable(queryParams);
            if (queryParams.page == 1) table = GetDeptPreferentialTable(queryParams);
            if (queryParams.page == 2) table = GetETypePreferentialTable(queryParams);
            return table;
        }
        /// <summary>
        /// The returned text follows the final join, so it filters the grouped rows b on their
        /// first-pass discount only; the second-pass amounts are added afterwards in memory.
        /// </summary>
        public string FilterTable(SalePreferentialQueryParam queryParams)
        {
            if (queryParams.filter == 1)
                return " where b.preferentialtotal=0";
            else if (queryParams.filter == 2)
                return " where b.preferentialtotal<>0";
            else return "";
        }
        /// <summary>
        /// Unit grouping: an optional employee-type prefix narrows the sales, matched with LIKE
        /// against employee typeid using the pattern from AppUtils.GetLeftLikeStr.
        /// </summary>
        public DataTable GetBTypePreferentialTable(SalePreferentialQueryParam queryParams)
        {
            string condition = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.etypeid))
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.etypeid));
                condition += " and etypeid in (select id from employee where profileid=@profileid and typeid like @etypeid) ";
            }

            // The inner query sums dlysale per voucher, the left join attaches discount-account
            // rows of the same voucher and listed voucher types, and the outer group sums per
            // unit. Example: a voucher with sale total -100 and a discount row of 5 gives total
            // 100, preferentialtotal 5 and afterpreferentialtotal 95.
            string sql = @"SELECT b.*, btype.usercode, btype.fullname AS fullname
                            FROM 
                              (
                                 SELECT sale.vchcode, sale.btypeid AS id, IFNULL(SUM(-sale.total),0) AS total, IFNULL(SUM(a.total),0) AS preferentialtotal,
                                 IFNULL(SUM(-sale.total)-IFNULL(SUM(a.total),0),0) AS afterpreferentialtotal
                                  FROM 
                                   (
	                                 SELECT SUM(total) AS total, vchcode, btypeid
                                                FROM dlysale
                                                WHERE DATE BETWEEN @begin and @end
                                                    AND profileid =@profileid " + condition + @"
                                                GROUP BY vchcode
                                    ) sale
                                    
	                            LEFT JOIN 
                                    
	                               (
                                         SELECT vchcode, total
                                         FROM 
                                         dlya WHERE profileid = @profileid AND DATE BETWEEN  @begin and @end AND atypeid=@atypeid AND vchtype IN (11,45,142)
                                       ) a
                                    
                                    ON   sale.vchcode=a.vchcode
                                  GROUP BY id
                               ) b
                               
                              LEFT JOIN 
                              
                              btype  ON b.id = btype.id AND btype.profileid=@profileid " + FilterTable(queryParams) + @"
                              ORDER BY b.id DESC";
            // The @etypeid value, if any, was added above; these four complete the parameter set
            // before ExecuteSQL.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begin);
            dbHelper.AddParameter("@end", queryParams.end);
            dbHelper.AddParameter("@atypeid", atypeid);
            DataTable table = dbHelper.ExecuteSQL(sql);
            // Second pass: discount entries of vchtype 4 linked by gatheringdly to sales in the
            // range, summed per unit; a collection that settles several of them counts once.
            sql = @"SELECT SUM(a.total) total,sale.btypeid
                         FROM 
                         dlya a
                         LEFT JOIN  (SELECT DISTINCT g.gatheringVchcode,s.btypeid FROM gatheringdly g
                         INNER JOIN  (SELECT DISTINCT vchcode,btypeid FROM dlysale WHERE profileid=@profileid AND DATE BETWEEN @begin and @end  AND vchtype IN (11,45,142) ) s 
                         ON g.vchcode=s.vchcode WHERE g.profileid=@profileid ) sale ON a.vchcode = sale.gatheringVchcode
                         WHERE a.vchtype=4 AND a.atypeid=@atypeid and a.profileid=@profileid
                                 GROUP BY sale.btypeid";
            // The same four parameters as the first pass, supplied for the second statement.
            dbHelper.AddParameter("@atypeid", atypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begin);
            dbHelper.AddParameter("@end", queryParams.end);
            DataTable dt = dbHelper.ExecuteSQL(sql);
            // For each first-pass row, the unit id is looked up in the second-pass result. On a
            // match, the collection discount is added to preferentialtotal and subtracted from
            // afterpreferentialtotal; for example, a row at 5/95 with a match of 3 becomes 8/92.
            for (int i = 0; i < table.Rows.Count; i++)
            {
                // The filter compares btypeid with the row id as text; the second pass groups by
                // btypeid, so each id appears there at most once and the length check separates a
                // match from none.
                DataRow[] row = dt.Select(string.Format("btypeid='{0}'", table.Rows[i]["id"].ToString()));
                if (row.Length == 1)
                {
                    table.Rows[i]["preferentialtotal"] = Convert.ToDecimal(table.Rows[i]["preferentialtotal"]) + Convert.ToDecimal(row[0]["total"]);
                    table.Rows[i]["afterpreferentialtotal"] = Convert.ToDecimal(table.Rows[i]["afterpreferentialtotal"]) - Convert.ToDecimal(row[0]["total"]);
                }

            }
            // Sorting goes through DefaultView, so the rows keep the SQL order (id descending) and
            // only the view is reordered.
            table.DefaultView.Sort = queryParams.orderstr;
            return table;
        }
        /// <summary>
        /// Employee grouping mirrors the unit version but filters on the unit-type prefix and
        /// groups by etypeid. Group id 0 gets a fixed caption instead of an employee name, so sales
        /// with etypeid 0 still carry a label.
        /// </summary>
        public DataTable GetETypePreferentialTable(SalePreferentialQueryParam queryParams)
        {
            string condition = string.Empty;
            // Without a unit-type prefix, sales of all units in the range count.
            if (!string.IsNullOrEmpty(queryParams.btypeid))
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.btypeid));
                condition += " and btypeid in (select id from btype where profileid=@profileid and typeid like @btypeid) ";
            }

            //将etype.fullnane强制转换为utf8
            string sql = @"SELECT b.*, etype.usercode,(case b.id when  0 then  CAST( '其他' AS CHAR CHARACTER SET utf8)
                                else  CAST(etype.fullname AS CHAR CHARACTER SET utf8) end) as fullname
                            FROM 
                              (
                                 SELECT sale.vchcode, sale.etypeid AS id, IFNULL(SUM(-sale.total),0) AS total, IFNULL(SUM(a.total),0) AS preferentialtotal,
                                 IFNULL(SUM(-sale.total)-IFNULL(SUM(a.total),0),0) AS afterpreferentialtotal
                                  FROM 
                                   (
	                                 SELECT SUM(total) AS total, vchcode, etypeid
                                                FROM dlysale
                                                WHERE DATE BETWEEN @begin and @end
                                                    AND profileid =@profileid " + condition + @"
                                                GROUP BY vchcode
                                    ) sale
                                    
	                            LEFT JOIN 
                                    
	                               (
                                         SELECT vchcode, total
                                         FROM 
                                         dlya WHERE profileid = @profileid AND DATE BETWEEN  @begin and @end AND atypeid=@atypeid AND vchtype IN (11,45,142)
                                       ) a
                                    
                                    ON   sale.vchcode=a.vchcode
                                  GROUP BY id
                               ) b
                               
                              LEFT JOIN 
                              
                              employee etype  ON b.id = etype.id AND etype.profileid=@profileid " + FilterTable(queryParams) + @"
                              ORDER BY b.id DESC";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begin);
            dbHelper.AddParameter("@end", queryParams.end);
            dbHelper.AddParameter("@atypeid", atypeid);
            DataTable table = dbHelper.ExecuteSQL(sql);
            // Second pass for employees, keyed on the sale's etypeid instead of btypeid.
            sql = @"SELECT SUM(a.total) total,sale.etypeid
                         FROM 
                         dlya a
                         LEFT JOIN  (SELECT DISTINCT g.gatheringVchcode,s.etypeid FROM gatheringdly g
                         INNER JOIN  (SELECT DISTINCT vchcode,etypeid FROM dlysale WHERE profileid=@profileid AND DATE BETWEEN @begin and @end  AND vchtype IN (11,45,142) ) s 
                         ON g.vchcode=s.vchcode WHERE g.profileid=@profileid ) sale ON a.vchcode = sale.gatheringVchcode
                         WHERE a.vchtype=4 AND a.atypeid=@atypeid and a.profileid=@profileid
                                 GROUP BY sale.etypeid";
            dbHelper.AddParameter("@atypeid", atypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begin);
            dbHelper.AddParameter("@end", queryParams.end);
            DataTable dt = dbHelper.ExecuteSQL(sql);
            for (int i = 0; i < table.Rows.Count; i++)
            {
                // Matched on etypeid here; the add and subtract are the same as in the unit merge.
                DataRow[] row = dt.Select(string.Format("etypeid='{0}'", table.Rows[i]["id"].ToString()));
                if (row.Length == 1)
                {
                    table.Rows[i]["preferentialtotal"] = Convert.ToDecimal(table.Rows[i]["preferentialtotal"]) + Convert.ToDecimal(row[0]["total"]);
                    table.Rows[i]["afterpreferentialtotal"] = Convert.ToDecimal(table.Rows[i]["afterpreferentialtotal"]) - Convert.ToDecimal(row[0]["total"]);
                }

            }
            table.DefaultView.Sort = queryParams.orderstr;
            return table;
        }

       
        /// <summary>
        /// Department grouping applies both optional prefix filters, employee and unit, joined with
        /// AND. As in the employee version, department id 0 gets the fixed caption.
        /// </summary>
        public DataTable GetDeptPreferentialTable(SalePreferentialQueryParam queryParams)
        {
            string condition = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.etypeid))
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.etypeid));
                condition += " and etypeid in (select id from employee where profileid=@profileid and typeid like @etypeid) ";
            }
            // The two conditions stack, so a sale must match the employee prefix and the unit
            // prefix.
            if (!string.IsNullOrEmpty(queryParams.btypeid))
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.btypeid));
                condition += " and btypeid in (select id from btype where profileid=@profileid and typeid like @btypeid) ";
            }
            //将department.fullnane强制转换为utf8
            string sql = @" select b.*,department.usercode,(case  b.id when  0 then CAST( '其他' AS CHAR CHARACTER SET utf8) 
                              else CAST(department.fullname AS CHAR CHARACTER SET utf8)  end) as fullname 
                            FROM 
                              (
                                 SELECT sale.vchcode, sale.deptid AS id, IFNULL(SUM(-sale.total),0) AS total, IFNULL(SUM(a.total),0) AS preferentialtotal,
                                 IFNULL(SUM(-sale.total)-IFNULL(SUM(a.total),0),0) AS afterpreferentialtotal
                                  FROM 
                                   (
	                                 SELECT SUM(total) AS total, vchcode, deptid
                                                FROM dlysale
                                                WHERE DATE BETWEEN @begin and @end
                                                    AND profileid =@profileid " + condition + @"
                                                GROUP BY vchcode
                                    ) sale
                                    
	                            LEFT JOIN 
                                    
	                               (
                                         SELECT vchcode, total
                                         FROM 
                                         dlya WHERE profileid = @profileid AND DATE BETWEEN  @begin and @end AND atypeid=@atypeid AND vchtype IN (11,45,142)
                                       ) a
                                    
                                    ON   sale.vchcode=a.vchcode
                                  GROUP BY id
                               ) b
                               
                              LEFT JOIN 
                              
                              department  ON b.id = department.id AND department.profileid=@profileid " + FilterTable(queryParams) + @"
                              ORDER BY b.id DESC";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begin);
            dbHelper.AddParameter("@end", queryParams.end);
            dbHelper.AddParameter("@atypeid", atypeid);
            DataTable table = dbHelper.ExecuteSQL(sql);
            sql = @"SELECT SUM(a.total) total,sale.deptid
                         FROM 
                         dlya a
                         LEFT JOIN  (SELECT DISTINCT g.gatheringVchcode,s.deptid FROM gatheringdly g
                         INNER JOIN  (SELECT DISTINCT vchcode,deptid FROM dlysale WHERE profileid=@profileid AND DATE BETWEEN @begin and @end  AND vchtype IN (11,45,142) ) s 
                         ON g.vchcode=s.vchcode WHERE g.profileid=@profileid ) sale ON a.vchcode = sale.gatheringVchcode
                         WHERE a.vchtype=4 AND a.atypeid=@atypeid and a.profileid=@profileid
                                 GROUP BY sale.deptid";
            dbHelper.AddParameter("@atypeid", atypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begin);
            dbHelper.AddParameter("@end", queryParams.end);
            DataTable dt = dbHelper.ExecuteSQL(sql);
            for (int i = 0; i < table.Rows.Count; i++)
            {
                // Merge keyed on deptid, with the same add and subtract as the other groupings.
                DataRow[] row = dt.Select(string.Format("deptid='{0}'", table.Rows[i]["id"].ToString()));
                if (row.Length == 1)
                {
                    table.Rows[i]["preferentialtotal"] = Convert.ToDecimal(table.Rows[i]["preferentialtotal"]) + Convert.ToDecimal(row[0]["total"]);
                    table.Rows[i]["afterpreferentialtotal"] = Convert.ToDecimal(table.Rows[i]["afterpreferentialtotal"]) - Convert.ToDecimal(row[0]["total"]);
                }

            }
            table.DefaultView.Sort = queryParams.orderstr;
            return table;
        }
    }

    /// <summary>
    /// Fills the condition form's dates. When the saved-date option from DateSysDataHelper is on,
    /// its stored begin and end are parsed and shown; otherwise the range is the last seven days up
    /// to today.
    /// </summary>
    [NeedLogin]
    public class SalePreferentialCondition : Page
    {
        public override void Initialize()
        {
            using (Carpa.Web.Script.DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                Narnia.Assistant.DateSysDataHelper dh = new Narnia.Assistant.DateSysDataHelper(dbHelper);
                this.Context["checked"] = dh.ifAutoSaveDate();
                if (((bool)this.Context["checked"]))
                {
                    this.Context["beginDate"] = DateTime.Parse(dh.getBeginDate()).ToShortDateString();
                    this.Context["endDate"] = DateTime.Parse(dh.getEndDate()).ToShortDateString();
                }
                else
                {
                    // AddDays(-6) plus today gives seven days counting both ends; for example, on
                    // day 10 of a month the range is day 4 to day 10.
                    this.Context["beginDate"] = DateTime.Now.AddDays(-6).ToShortDateString();
                    this.Context["endDate"] = DateTime.Now.ToShortDateString();

                }

            }
            base.Initialize();

        }
        /// <summary>
        /// Passes the posted form values to DateSysDataHelper.saveStatus on a new DbHelper, which
        /// is disposed on return.
        /// </summary>
        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (Carpa.Web.Script.DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                Narnia.Assistant.DateSysDataHelper dh = new Narnia.Assistant.DateSysDataHelper(dbHelper);
                dh.saveStatus(hashValue);
            }

        }
    }
}
