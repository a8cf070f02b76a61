/*
 * Checks that the user may view chart reports, then builds a one-series, twelve-month chart of a
 * product's purchase or sales comparison from values posted in the page parameters.
 */
using System;
using System.Web;
using Carpa.Web.Script;
using Carpa.Web.Html;
namespace Narnia.Report
{
	[NeedLogin]
	public class ProductsCompareChartView : Page
	{
		public override void Initialize() {
            UserLimitPower.CheckLoginUserPower(LimitName.ChartReport, LimitAction.View);
            base.Initialize();
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.Print);
		    // Mode "pbuy" picks the purchase title, and any other mode gets the sales title.
		    string strComapare = this.pageParams["mode"].ToString();
            if (strComapare == "pbuy")
                Context["title"] = "商品进货月比较---" + this.pageParams["project"].ToString();
            else
                Context["title"] = "商品销售月比较---" + this.pageParams["project"].ToString();
            ChartDataSource dataSource = new ChartDataSource();
            ChartItem item = dataSource.AddItem();
            //根据类型的选择来传输图形的数据源
            for (int i = 1; i <= 12; i++)
            {
                // Reads month1 to month12, so month3 becomes the point labelled 3月. A null
                // converts to 0, but non-numeric text throws.
                item.AddCoordinate(i.ToString() + "月", Convert.ToDouble(this.pageParams["month" + i.ToString()]));
            }
            Context["dataSource"] = dataSource;


		}

	}
}
