/*
 * Draws a sales chart for one of three periods, chosen by the mode page parameter. Initialize
 * checks the chart permission and fills the filter labels. It then opens one DbHelper and hands it
 * to the matching Get...DataSource method. That method runs the period's report helper and turns
 * each result row into one chart point. The helper is disposed when the using block ends, so each
 * builder finishes its query inside it.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    [NeedLoginAttribute]
    public class SaleChartView : Page
    {
        public override void Initialize()
        {
            #region 进行用户权限检测并设置是否可以打印
            UserLimitPower.CheckLoginUserPower(LimitName.ChartReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.Print);
            #endregion

            base.Initialize();

            // A missing id selects all units, employees or warehouses, so each label falls back to
            // the matching "all" text instead of the full name.
            if (pageParams["btypeid"] == null)
                Context["bTypeName"] = "全部单位";
            else
                Context["bTypeName"] = pageParams["bfullname"];

            if (pageParams["etypeid"] == null)
                Context["eTypeName"] = "全部职员";
            else
                Context["eTypeName"] = pageParams["efullname"];

            if (pageParams["ktypeid"] == null)
                Context["kTypeName"] = "全部仓库";
            else
                Context["kTypeName"] = pageParams["kfullname"];

            // The product label is fixed to 全部商品, since none of the three queries is given a
            // product filter.
            Context["pTypeName"] = "全部商品";
            Context["xtitle"] = pageParams["xtitle"];

            // mode must be present; only "Y" and "M" match exactly, and every other value falls
            // through to the day chart.
            string mode = pageParams["mode"].ToString();
            ChartDataSource chartDataSource=null;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                switch (mode)
                {
                    case "Y":
                        chartDataSource = GetYearDataSource(dbHelper);
                        break;
                    case "M":
                        chartDataSource = GetMonthDataSource(dbHelper);
                        break;
                    default:
                        chartDataSource = GetDayDataSource(dbHelper);
                        break;
                }
            }

            Context["chartDataSource"] = chartDataSource;
        }

        public ChartDataSource GetYearDataSource(DbHelper dbHelper)
        {
            ChartDataSource source = new ChartDataSource();
            // All points go into a single series; each row's Month1 is the x label and XSTotal the
            // y value.
            ChartItem item = source.AddItem();

            SaleYearReportQueryParams queryParams = new SaleYearReportQueryParams();
            queryParams.bTypeId = pageParams["btypeid"];
            queryParams.eTypeId = pageParams["etypeid"];
            queryParams.kTypeId = pageParams["ktypeid"];
            // monthZero must convert to a boolean; it is passed to the year query unchanged.
            queryParams.monthZero = Convert.ToBoolean(pageParams["monthZero"]);

            SaleYearReporHelper queryhelp = new SaleYearReporHelper(dbHelper);
            DataTable dt = queryhelp.Query(queryParams);
            foreach (DataRow row in dt.Rows)
            {
                item.AddCoordinate(Convert.ToString(row["Month1"]), Convert.ToDouble(row["XSTotal"]));
            }

            return source;
        }

        public ChartDataSource GetMonthDataSource(DbHelper dbHelper)
        {
            ChartDataSource source = new ChartDataSource();
            ChartItem item = source.AddItem();

            SaleMonthReportQueryParams queryParams = new SaleMonthReportQueryParams();
            queryParams.bTypeId = pageParams["btypeid"];
            queryParams.eTypeId = pageParams["etypeid"];
            queryParams.kTypeId = pageParams["ktypeid"];
            // monthName must convert to an integer; the month query also takes the dayZero flag.
            queryParams.month = Convert.ToInt32(pageParams["monthName"]);
            queryParams.dayZero = Convert.ToBoolean(pageParams["dayZero"]);

            SaleMonthReporHelper queryhelp = new SaleMonthReporHelper(dbHelper);
            DataTable dt = queryhelp.Query(queryParams);
            foreach (DataRow row in dt.Rows)
            {
                // Each date1 is shown as a short date string in the server's current culture, so
                // the x labels follow that culture's format.
                item.AddCoordinate(Convert.ToDateTime(row["date1"]).ToShortDateString(), Convert.ToDouble(row["XSTotal"]));
            }

            return source;
        }

        public ChartDataSource GetDayDataSource(DbHelper dbHelper)
        {
            ChartDataSource source = new ChartDataSource();
            ChartItem item = source.AddItem();

            SaleDayReportQueryParams queryParams = new SaleDayReportQueryParams();
            queryParams.bTypeId = pageParams["btypeid"];
            queryParams.eTypeId = pageParams["etypeid"];
            queryParams.kTypeId = pageParams["ktypeid"];
            // The day chart queries a single date and uses each row's Number as the x label.
            queryParams.date = Convert.ToDateTime(pageParams["date"]);

            SaleDayReporHelper queryhelp = new SaleDayReporHelper(dbHelper);
            DataTable dt = queryhelp.Query(queryParams);
            foreach (DataRow row in dt.Rows)
            {
                item.AddCoordinate(Convert.ToString(row["Number"]), Convert.ToDouble(row["XSTotal"]));
            }
            return source;
        }
    }
}
