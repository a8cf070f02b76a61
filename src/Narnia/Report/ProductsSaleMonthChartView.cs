/*
 * Checks chart view rights, then builds a one-series twelve-month sales chart whose values come
 * from total1 to total12 or qty1 to qty12 in the posted page parameters.
 */
using System;
using System.Web;
using Carpa.Web.Script;
using Carpa.Web.Html;
namespace Narnia.Report
{
	[NeedLogin]
	public class ProductsSaleMonthChartView : Page
	{
	    public override void Initialize() {
            UserLimitPower.CheckLoginUserPower(LimitName.ChartReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.Print);
		   base.Initialize();
			
			Context["title"] = this.pageParams["title"].ToString();
			//根据类型的选择来传输图形的数据源
			int indexValue = Convert.ToInt32(this.pageParams["indexValue"]);
			ChartDataSource dataSource = new ChartDataSource();
			ChartItem item = dataSource.AddItem();
			// An indexValue of 0 selects totals and any other number selects quantities. A missing
			// value converts to 0.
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
			Context["chartDataSource"] = dataSource;
		}
	}
}
