/*
 * Holds two login-gated pages. The view checks chart view rights and builds a twelve-month chart
 * of either totals or quantities from posted parameters, while the condition page only runs base
 * initialization.
 */
using System;
using System.Web;
using Carpa.Web.Script;
using Carpa.Web.Html;

namespace Narnia.Report
{
	[NeedLogin]
	public class ProductsMonthChartView : Page
	{
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.ChartReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.Print);
            
            base.Initialize();

            Context["title"] = this.pageParams["title"].ToString();
            //根据类型的选择来传输图形的数据源
            int indexValue = Convert.ToInt32(this.pageParams["indexValue"]);
            ChartDataSource dataSource = new ChartDataSource();
            ChartItem item = dataSource.AddItem();
            // An indexValue of 0 charts total1 to total12, and any other value, such as 1, charts
            // qty1 to qty12. A missing indexValue converts to 0, so totals are shown.
            if (indexValue == 0)
            {
                for (int i = 1; i <= 12; i++)
                {
                    item.AddCoordinate(i.ToString() + "月", Convert.ToDouble(this.pageParams["total" + i.ToString()]));
                }
            }
            else
            {
                for (int i = 1; i <= 12; i++)
                {
                    item.AddCoordinate(i.ToString() + "月", Convert.ToDouble(this.pageParams["qty" + i.ToString()]));
                }
            }
            // This page stores the chart under chartDataSource, not under dataSource as the
            // compare chart view does.
            Context["chartDataSource"] = dataSource;
        }
	}
	[NeedLogin]
	public class ProductsMonthChartCondition : Page
	{
        public override void Initialize()
        {
            
            base.Initialize();
        }
	}
}
