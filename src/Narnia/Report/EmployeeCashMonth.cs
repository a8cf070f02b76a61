/*
 * Builds the employee cash report (职员往来统计表): a chart of each employee's monthly cash amounts and a
 * list carrying the same amounts in 1month to 12month fields.
 * EmployeeCashMonthHelper.QueryMonthMoney groups cash-account dlya amounts by the document's input
 * person (dlyndx.InputNo) and by period. The chart data source and the list methods pad each
 * employee to 12 periods with zero rows, then read the amounts back in period order. The page
 * checks the view right, stores the print right, and puts the list and an EmployeeChartDataSource
 * in Context. The data source opens its own DbHelper on each refresh and keeps only id, fullname
 * and isshow in ChartParams.
 */
using System;
using System.Web;
using System.Data;
using System.Collections.Generic;

using Carpa;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Aspose.Excel;

namespace Narnia.Report
{
    /// <summary>
    /// 职员往来统计表
    /// </summary>
    [NeedLogin]
    public class EmployeeCashMonth : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.EmployeeCashMonth, LimitAction.View);
            // canPrint holds the print right as a value and does not enforce it, so the page still
            // loads without that right.
            Context["canPrint"] =  UserLimitPower.GetLoginUserPower(LimitName.EmployeeCashMonth, LimitAction.Print);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                EmployeeCashMonthHelper ecmHelper = new EmployeeCashMonthHelper(dbHelper);
                // The chart series come from QueryEmployees and the list from
                // QueryEmployeeByInputno; both run the same employee query.
                EmployeeChartDataSource ecmDs = new EmployeeChartDataSource(ecmHelper.QueryEmployees());

                Context["employeelist"] = ecmHelper.QueryEmployeeByInputno();
                Context["ChartDataSource"] = ecmDs;

                
            }
        }
    }

    /// <summary>
    /// Query state kept by the chart data source: one dictionary per employee holding id, fullname
    /// and isshow. It is Serializable like the data source that holds it.
    /// </summary>
    [Serializable]
    public class ChartParams
    {
        public Dictionary<string, object>[] param;
    }

    [Serializable]
    public class EmployeeChartDataSource : ChartDataSource<ChartParams>
    {
        public EmployeeChartDataSource()
        {
            // Refreshes from whatever queryParams already holds.
            DoRefresh();
        }

        /// <summary>
        /// Copies three fields of each employee row into queryParams, so later refreshes can
        /// rebuild the series without the original list.
        /// </summary>
        public EmployeeChartDataSource(IHashObjectList items)
        {
            //员工个数
            Dictionary<string, object>[] chardata = new Dictionary<string, object>[items.Count];
            int count = 0;

            foreach (HashObject row in items)
            {
                chardata[count] = new Dictionary<string, object>();
                chardata[count].Add("id", row["id"]);
                chardata[count].Add("fullname", row["fullname"]);
                chardata[count].Add("isshow", row["isshow"]);
                count++;
            }

            queryParams.param = chardata;
            
            DoRefresh();
        }

        protected override void DoRefresh()
        {
            // Items are cleared first, so every refresh rebuilds all series from scratch.
            ClearItems();
            
            DataTable monthMoneyDt = new DataTable();
            // A new DbHelper is opened here because the data source keeps no helper between
            // refreshes.
            using( DbHelper dbHelper = AppUtils.CreateDbHelper() )
            {
                EmployeeCashMonthHelper ecmHelper = new EmployeeCashMonthHelper(dbHelper);
                monthMoneyDt = ecmHelper.QueryMonthMoney();
            }

            //  动态构造数据，一种一种来
            foreach (Dictionary<string, object> row in queryParams.param)
            {
                ChartItem item = AddItem(row["fullname"].ToString());

                DataRow[] tempdrs = null;
                
                //针对时间不完全补齐
                tempdrs = monthMoneyDt.Select(string.Format(" id='{0}'", row["id"].ToString()));

                // Padding: each period from 1 to 12 that has no row for this employee gets a zero
                // row. Example: data only in periods 2 and 5 adds ten rows, making twelve.
                // Employees with 12 or more rows are not padded.
                if (tempdrs.Length < 12)
                {

                    for (int i = 1; i <= 12; i++)
                    {
                        tempdrs = monthMoneyDt.Select(string.Format("period='{0}' and id='{1}'", i, row["id"].ToString()));

                        if (tempdrs.Length == 0)
                        {
                            //补一一空行
                            DataRow dr = monthMoneyDt.NewRow();
                            dr["period"] = i;
                            dr["id"] = row["id"];
                            dr["fullname"] = row["fullname"].ToString();
                            dr["cashtotal"] = 0.00;
                            // The insert position does not decide the order: rows are read back
                            // filtered and sorted by period below.
                            monthMoneyDt.Rows.InsertAt(dr,i-1);
                        }
                    }
                }

                // Rows are sorted by period, so after padding, position i holds period i and the
                // label "i月" matches it. The chart gets one point per row found.
                tempdrs = monthMoneyDt.Select(string.Format(" id='{0}'", row["id"].ToString()), "period");

                for (int i = 1; i <= tempdrs.Length; i++)
                {
                    item.AddCoordinate(i.ToString() + "月", Convert.ToDecimal(tempdrs[i-1]["cashtotal"]));
                }            
            }
        }
    }

    /// <summary>
    /// EmployeeCashMonthHelper 的摘要说明。
    /// </summary>
    public class EmployeeCashMonthHelper
    {
        private DbHelper dbHelper;

        public EmployeeCashMonthHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }


        public DataTable QueryMonthMoney()
        {

            // cashId is the account coded 0000100003; cashAtypeIds is the list GetATypeIds returns
            // for 0000100004, spliced into the IN clause as text.
            ulong cashId = AppUtils.GetATypeId(dbHelper, "0000100003");
            //  1、得到所有现金类科目
            string cashAtypeIds = AppUtils.GetATypeIds(dbHelper, new string[] { "0000100004" });

            // RIGHT JOIN keeps every grouped amount even when no employee matches its InputNo.
            // Such rows get fullname 其它, and their id is the InputNo, or 0 when no input person is
            // found. Amounts are summed per InputNo and period, giving one row per person per
            // period.
            string sql = string.Format(
                @"SELECT e.usercode, IFNULL(e.fullname,'其它') fullname, IFNULL(t.cashtotal,0) cashtotal, t.period, e.profileid, IFNULL(t.etypeid,0) id, 1 isshow
                            FROM (SELECT *
                                  FROM employee
                                  WHERE profileid = @profileid) e
                              RIGHT JOIN (SELECT ifnull(dx.InputNo, 0) AS etypeid, d.period, SUM(d.total) AS cashtotal
                                          FROM dlya d
                                            LEFT JOIN dlyndx dx
                                              ON d.vchcode = dx.vchcode
                                                AND d.profileid = dx.profileid
                                          WHERE d.profileid = @profileid
                                              AND (d.usedtype=0 or d.vchtype=4)
                                              AND (d.atypeid = @cashid or d.atypeid in ({0}))
                                              AND d.vchtype IN(11, 45, 4, 89, 26, 142)
                                              AND d.date > '1900-01-01'
                                          GROUP BY dx.InputNo, d.period) t
                                ON e.id = t.etypeid;", cashAtypeIds);

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cashid", cashId);
            return dbHelper.ExecuteSQL(sql);
        }

        /// <summary>
        /// Applies the same padding as the chart to all non-deleted leaf employees, plus a
        /// synthetic 其它 entry with id "0" that picks up rows whose id is 0. Amounts are written to
        /// the keys 1month to 12month of each entry.
        /// </summary>
        public IHashObjectList QueryEmployeeByEtypeid()
        {
            IHashObjectList employees;
            string strName = "select fullname,id ,1 isshow from employee where  deleted=0 and  sonnum=0 and  profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            employees = dbHelper.Select(strName);
            //加个其它
            IHashObject o = new HashObject();
            o.Add("fullname", "其它");
            o.Add("id", "0");//表示其它
            o.Add("isshow", "1");
            employees.Add(o);
            DataTable monthMoneyDt = QueryMonthMoney();
            foreach (HashObject item in employees)
            {

                DataRow[] tempdrs = null;

                //针对时间不完全补齐
                tempdrs = monthMoneyDt.Select(string.Format(" id='{0}'", item["id"].ToString()));

                if (tempdrs.Length < 12)
                {
                    for (int i = 1; i <= 12; i++)
                    {
                        tempdrs = monthMoneyDt.Select(string.Format("period='{0}' and id='{1}'", i, item["id"].ToString()));

                        if (tempdrs.Length == 0)
                        {
                            //补一一空行
                            DataRow dr = monthMoneyDt.NewRow();
                            dr["period"] = i;
                            dr["id"] = item["id"].ToString();
                            dr["fullname"] = item["fullname"].ToString();
                            dr["cashtotal"] = 0.00;
                            dr["isshow"] = "1";
                            monthMoneyDt.Rows.InsertAt(dr, i - 1);
                        }
                    }
                }


                tempdrs = monthMoneyDt.Select(string.Format(" id='{0}'", item["id"].ToString()), "period");

                for (int i = 1; i <= tempdrs.Length; i++)
                {
                    // Example: the row for period 3 sorts to position 3 and is written to
                    // item["3month"].
                    item[i.ToString() + "month"] = tempdrs[i - 1]["cashtotal"];
                }                
            }

            return employees;
        }

        public IHashObjectList QueryEmployeeByInputno()
        {
            IHashObjectList employees;
            // Selects employees who are the InputNo of at least one of the profile's dlyndx rows,
            // one row per id through GROUP BY.
            string strName = "select fullname,id ,1 isshow from employee right join dlyndx on employee.id=dlyndx.inputno where  deleted=0  and  dlyndx.profileid=@profileid group by id";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            employees = dbHelper.Select(strName);           

            DataTable monthMoneyDt = QueryMonthMoney();

            //  动态构造数据，一种一种来
            foreach (HashObject item in employees)
            {

                DataRow[] tempdrs = null;
                
                //针对时间不完全补齐
                tempdrs = monthMoneyDt.Select(string.Format(" id='{0}'", item["id"].ToString()));

                if (tempdrs.Length < 12)
                {
                    for (int i = 1; i <= 12; i++)
                    {
                        tempdrs = monthMoneyDt.Select(string.Format("period='{0}' and id='{1}'", i, item["id"].ToString()));

                        if (tempdrs.Length == 0)
                        {
                            //补一一空行
                            DataRow dr = monthMoneyDt.NewRow();
                            dr["period"] = i;
                            dr["id"] = item["id"].ToString();
                            dr["fullname"] = item["fullname"].ToString();
                            dr["cashtotal"] = 0.00;
                            dr["isshow"] = "1";
                            monthMoneyDt.Rows.InsertAt(dr,i-1);
                        }
                    }
                }

                tempdrs = monthMoneyDt.Select(string.Format(" id='{0}'", item["id"].ToString()), "period");

                for (int i = 1; i <= tempdrs.Length; i++)
                {
                    // Same key scheme as the other list: the row at sorted position i fills
                    // item["imonth"].
                    item[i.ToString() + "month"] = tempdrs[i-1]["cashtotal"];
                }                
            }

            return employees;
        }

        public IHashObjectList QueryEmployees()
        {
            // Same employee set as QueryEmployeeByInputno without monthly amounts; the page uses
            // it as the chart's series list.
            string strName = "select fullname,id ,1 isshow from employee right join dlyndx on employee.id=dlyndx.inputno where  deleted=0  and  dlyndx.profileid=@profileid group by id";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(strName);
        }
    }
}
