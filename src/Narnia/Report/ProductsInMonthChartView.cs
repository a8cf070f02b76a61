/*
 * Builds a single-series monthly chart from twelve values posted as page parameters. An indexValue
 * of 0 plots amounts from total1 to total12, and any other value plots quantities from qty1 to
 * qty12. View permission is checked first, and the print permission and title are stored for the
 * view.
 */
namespace Narnia.Report
{
    using AppExt;
    using BaseInfo;
    using Carpa.Web;
    using Carpa.Web.Script;
    using System;

    [NeedLogin]
    public class ProductsInMonthChartView : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.ChartReport, LimitAction.View);
            base.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.Print);
            base.Context["title"] = pageParams["title"].ToString();
            var index = Convert.ToInt32(pageParams["indexValue"]);
            var chartDataSource = new ChartDataSource();
            var Item = chartDataSource.AddItem();
            if (index == 0)
            {
                for (var i = 1; i <= 12; i++)
                {
                    // For i=3 this reads the "total3" parameter and labels the point "3月".
                    Item.AddCoordinate(i.ToString() + "月", Convert.ToDouble(pageParams["total" + i.ToString()]));
                }
            }
            else
            {
                for (var i = 1; i <= 12; i++)
                {
                    Item.AddCoordinate(i.ToString() + "月", Convert.ToDouble(pageParams["qty" + i.ToString()]));
                }
            }
            base.Context["chartDataSource"] = chartDataSource;
        }
    }
}
