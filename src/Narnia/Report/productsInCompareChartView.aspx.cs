/*
 * Draws a twelve-month chart after checking the GoodsBuyQuery power. The title comes from the
 * "project" page parameter, and month1 to month12 each supply one point, labelled 1月 to 12月.
 */
using System;
using System.Web;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class productsInCompareChartView : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            AppUtils.CheckLoginUserPower(UserPowers.GoodsBuyQuery);
            base.Initialize();           
            Context["title"] = pageParams["project"].ToString();
            ChartDataSource dataSource = new ChartDataSource();
            ChartItem item = dataSource.AddItem();
            for (int i = 1; i <= 12; i++)
            {
                item.AddCoordinate(i.ToString() + "月", Convert.ToDouble((pageParams["month" + i.ToString()])) );
            }
            Context["chartDataSource"] = dataSource;
        }
    }
}
