/*
 * Builds a per-day report for one accounting period with sales, receipts, cost, expenses,
 * payments, gain and gain rate. Query turns the date bounds and permission filters into three SQL
 * fragments and runs one joined query. It then either fills every day of the period through
 * ShowDayZero or removes rows whose amounts are all zero. Both paths format the cost columns and
 * set the sort on DefaultView. Parameters accumulate on the shared dbHelper across both methods.
 */
namespace Narnia.Report
{
    using AppExt;

    using Assistant;

    using BaseInfo;

    using Carpa.Web;
    using Carpa.Web.Ajax;
    using Carpa.Web.Extensions;
    using Carpa.Web.Script;

    using System;
    using System.Data;
    using System.Linq;

    public class SaleMonthReporHelper
    {
        DbHelper dbHelper;

        public SaleMonthReporHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(SaleMonthReportQueryParams queryParams)
        {
            #region 分析所需产品相关分类帐业务类型

            var saleDayReport = new SaleDayReporHelper(dbHelper);
            // Supplies the bankcondition and moneycondition id lists that are placed into the IN
            // clauses below.
            var atypeids = saleDayReport.GetAtypeIds(AppUtils.GetProfileId());

            #endregion

            string wherestr1 = string.Empty;

            // When the requested period equals the stored "period" value, only a lower date bound
            // from period_startdate is applied. For other periods both bounds come from that
            // period's monthproc row.
            int fyear = AppUtils.GetSysData<int>(dbHelper, "period", "1");
            if (fyear == queryParams.month)
            {
                var startdate = AppUtils.GetSysData<DateTime>(dbHelper, "period_startdate", "2011-01-06");
                dbHelper.AddParameter("@date", startdate);
                wherestr1 = " and date>=@date ";
            }
            else
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@period", queryParams.month);
                IHashObject tmonthproc = dbHelper.SelectFirstRow("select * from monthproc where profileid=@profileid and period=@period");
                DateTime begindate = AppUtils.FetchValue<DateTime>(tmonthproc, "startdate");
                DateTime enddate = AppUtils.FetchValue<DateTime>(tmonthproc, "enddate");
                dbHelper.AddParameter("@begindate", begindate);
                dbHelper.AddParameter("@enddate", enddate);

                wherestr1 = " and (date>=@begindate and date<=@enddate) ";
            }
            // wherestr2 holds the permission and profile filters used by both subqueries and the
            // outer query. wherestr3 (the shop filter) applies only to the sales subquery.
            // wherestr1 (dates) applies only to the two subqueries.
            string wherestr2 = string.Empty;
            string wherestr3 = string.Empty;

            //业务员权限
            if (queryParams.bTypeId != null)
            {
                // The type id text is turned into a like pattern that is matched against typeid in
                // the related table.
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                wherestr2 += " and btypeid in ( select id from btype where profileid=@profileid and typeid like @btypeid)  ";
            }
            //职员权限
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                wherestr2 += " and etypeid in ( select id from employee where profileid=@profileid and typeid like @etypeid) ";
            }
            //仓库权限
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                wherestr2 += " and ktypeid in ( select id from stock where profileid=@profileid and typeid like @ktypeid) ";
            }

            //商铺权限
            if (queryParams.eshopid != null)
            {
                dbHelper.AddParameter("@eshopid", queryParams.eshopid);
                wherestr3 += " and eshopid in ( select id from eshop where profileid=@profileid and id=@eshopid) ";
            }

            // Always appended, so @profileid must be registered before the query runs; this
            // happens just below.
            wherestr2 += " and profileid=@profileid ";

            dbHelper.AddParameter("@lPeriod", queryParams.month);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());


            // {0} is the bank account list and {1} the money account list. FKTotal sums payment
            // voucher types on bank accounts and is negated in the outer select. HKTotal sums
            // receipt types, and FYTotal sums every listed type on money accounts. Gain is
            // XSTotal-CBTotal; with XSTotal 200 and CBTotal 150 the gain is 50 and the rate is 25.
            // When the rate is NULL, IFNULL makes it 0.
            string querystr = string.Format(@"SELECT distinct a.date as date1, a.period, round(IFNULL(xstotal,0),4) as xstotal,
                                          round(IFNULL(hktotal,0),4) as hktotal, round(IFNULL(CBTotal, 0),4) AS CBTotal,
                                          round(IFNULL(FYTotal,0),4) AS FYTotal, round(IFNULL(-FKTotal, 0),4) AS FKTotal,
                                          round(IFNULL(XSTotal-CBTotal, 0),4) AS GainTotal,round(IFNULL((XSTotal-CBTotal)/XSTotal*100, 0),2) AS GainRate 
                                          FROM dlya a LEFT OUTER JOIN 
                                          ( 
                                          SELECT date,da.Period,
                                         IFNULL(SUM(case when ((da.atypeid in({0}))
                                          AND (da.VchType IN (34, 6, 66, 73, 28,143)))
                                          then da.total else 0 end), 0) AS FKTotal,
            				              IFNULL(SUM(case when (da.atypeid in ({1})) 
                                          then da.total else 0 end), 0) AS FYTotal	,
            				              IFNULL(SUM(case when ((da.atypeid in ({0})) 
                                          AND (da.VchType IN (11, 45, 4, 89, 26,142))) 
                                          then da.total else 0 end), 0) AS HKTotal   
                                          FROM dlya da 
                                          WHERE 1=1 and vchtype IN (34, 6, 66, 73, 28,143,11, 45, 4, 89, 26,142,35,36) and period=@lPeriod", atypeids["bankcondition"].ToString(), atypeids["moneycondition"].ToString());
            querystr += wherestr2;
            querystr += wherestr1;
            // Both subqueries are joined on date and period; distinct over the outer columns
            // leaves one row per date that has matching vouchers.
            querystr += @"GROUP BY  date,da.Period) FK ON a.date = FK.date and a.period = FK.Period  
                                          LEFT OUTER JOIN 
                                          (SELECT  date,da.Period, - SUM(IFNULL(da.CostTotal, 0)) AS CBTotal,  
                                          - SUM(IFNULL(da.tpTotal,0)) AS XSTotal
                                          FROM dlySale da 
                                          WHERE (da.VchType IN (11, 45, 89, 26,142)) and period=@lPeriod ";
            querystr += wherestr2;
            querystr += wherestr3;
            querystr += wherestr1;
            // The outer filter takes only wherestr2, with no date or shop condition.
            querystr += @"GROUP BY  date,da.Period) CB ON a.date = CB.date and a.period = CB.Period  
                                          WHERE a.vchtype IN (11, 45, 4, 89, 26, 34, 6, 66, 73, 28,35,36,142,143)      
                                          and  a.period = @lPeriod ";
            querystr += wherestr2;

            DataTable result= dbHelper.ExecuteSQL(querystr); 
            //判断月份是否正确
            if (result.Rows.Count == 0)
            {
                // An empty result returns at once, so dayZero does not produce zero rows for a
                // period that has no vouchers.
                return AppUtils.FormatCostPrice(result,"cbtotal","gaintotal","gainrate");
            }
            if (queryParams.dayZero)
            {
                return ShowDayZero(result, queryParams.month, queryParams.sortClause);
            }
            else
            {
                //读取每一行数据，数据都为0时，删除对应的行
                for (int i = 0; i < result.Rows.Count; i++)
                {
                    // A row is removed only when all six amount columns are zero; GainRate is not
                    // checked.
                    if (Convert.ToDouble(result.Rows[i]["xstotal"]) == 0 && Convert.ToDouble(result.Rows[i]["hktotal"]) == 0 &&
                        Convert.ToDouble(result.Rows[i]["CBTotal"]) == 0 && Convert.ToDouble(result.Rows[i]["FYTotal"]) == 0 &&
                        Convert.ToDouble(result.Rows[i]["FKTotal"]) == 0 && Convert.ToDouble(result.Rows[i]["GainTotal"]) == 0)
                    {
                        result.Rows.RemoveAt(i);
                        // RemoveAt shifts the later rows up, so the index steps back to check the
                        // row that moved into this position.
                        i--;
                    }
                }

                result = AppUtils.FormatCostPrice(result, "cbtotal","gaintotal","gainrate");
               
                // Only the DefaultView is sorted; the rows keep their order in the table itself.
                result.DefaultView.Sort = queryParams.sortClause;
                return result;
            }
        }
        /// <summary>
        /// Creates one zero-filled row for each calendar day from the period start to the period
        /// end. It then copies in the amounts of the query row whose date matches that day.
        /// </summary>
        public DataTable ShowDayZero(DataTable table, int month, string sortClause)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@period", month);
            object startdate;
            object enddate;
            var dt = dbHelper.ExecuteSQL("select period,startdate,enddate from monthproc where profileid=@profileid and period=@period");
            // Falls back to the period_startdate and period_enddate sys data when monthproc has no
            // row for the period.
            if (dt.Rows.Count > 0)
            {
             startdate = dt.Rows[0]["startdate"];
             enddate = dt.Rows[0]["enddate"];
            }
            else
            {
                startdate = AppUtils.GetSysData(dbHelper, "period_startdate", null);
                enddate = AppUtils.GetSysData(dbHelper, "period_enddate", null);
            }
            // Clone copies only the columns, so the day rows are built on an empty table with the
            // query's schema.
            DataTable dataTable = table.Clone();
            if (startdate == null || enddate == null)
            {
                // Without both bounds, the empty clone is returned without formatting or sorting.
                return dataTable;
            }
            DateTime start = Convert.ToDateTime(startdate).Date;
            DateTime end = Convert.ToDateTime(enddate).Date;
            // The comparison is inclusive, so a 30-day period produces 30 rows.
            while (start <= end)
            {
                DataRow dr = dataTable.NewRow();
                dr["date1"] = start.Date;
                dr["period"] = month;
                dr["xstotal"] = 0;
                dr["hktotal"] = 0;
                dr["CBTotal"] = 0;
                dr["FYTotal"] = 0;
                dr["FKTotal"] = 0;
                dr["GainTotal"] = 0;
                dr["GainRate"] = 0;
                dataTable.Rows.Add(dr);
                start = start.AddDays(1);
            }
         
            for (int i = 0; i < dataTable.Rows.Count; i++)
            {
                DateTime now = Convert.ToDateTime(dataTable.Rows[i]["date1"]);
                // Matches by date string and uses only the first match; query rows dated outside
                // the period never appear in the output.
                DataRow[] drs = table.Select(" date1 = '" + now.ToString("yyyy-MM-dd") + "'");
                if (drs != null && drs.Length > 0)
                {
                    dataTable.Rows[i]["date1"] = drs[0]["date1"];
                    dataTable.Rows[i]["period"] = drs[0]["period"];
                    dataTable.Rows[i]["xstotal"] = drs[0]["xstotal"];
                    dataTable.Rows[i]["hktotal"] = drs[0]["hktotal"];
                    dataTable.Rows[i]["CBTotal"] = drs[0]["CBTotal"];
                    dataTable.Rows[i]["FYTotal"] = drs[0]["FYTotal"];
                    dataTable.Rows[i]["FKTotal"] = drs[0]["FKTotal"];
                    dataTable.Rows[i]["GainTotal"] = drs[0]["GainTotal"];
                    dataTable.Rows[i]["GainRate"] = drs[0]["GainRate"];
                }
            
            }
            dataTable= AppUtils.FormatCostPrice(dataTable, "cbtotal","gaintotal","gainrate");
            dataTable.DefaultView.Sort = sortClause;
            return dataTable;
        }
    }
}
