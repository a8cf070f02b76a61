/*
 * Charts twelve monthly totals for the account mode and typeid in the request, after checking
 * chart view rights and storing print rights. AccountQueryHelper supplies the mode caption and the
 * per-month table. Each row becomes one series titled by its fullname, with points 1月 to 12月.
 */
using System;
using System.Web;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class ComparePerMonthChart : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            string mode = Request["mode"];
            UserLimitPower.CheckLoginUserPower(LimitName.ChartReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.Print);

            ChartDataSource chartDataSource = new ChartDataSource();

            // The DbHelper is disposed when this block ends; the chart keeps only the double
            // values read inside it.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                AccountQueryHelper accountQuery = new AccountQueryHelper(dbHelper);
                accountQuery.CheckAndGetModeCaption(mode);
                Context["caption"] = accountQuery.CheckAndGetModeCaption(mode);
                AccountQueryParams queryParams = new AccountQueryParams();
                queryParams.mode = mode;
                queryParams.typeid = Request["typeid"];
                System.Data.DataTable perMonthTable = accountQuery.QueryPerMonth(queryParams);
                ChartItem item;
                int i;
                foreach (System.Data.DataRow dr in perMonthTable.Rows)
                {
                    item = chartDataSource.AddItem();
                    for (i = 0; i < 12; i++)
                    {
                        item.Title = dr["fullname"].ToString();
                        item.AddCoordinate(string.Format("{0}月", i + 1), Convert.ToDouble(dr[string.Format("month{0:00}total", i + 1)]));
                    }
                }
                Context["chartDataSource"] = chartDataSource;
            }
        }
    }
}
