/*
 * Builds a one-series chart of twelve monthly values, labelled 1月 to 12月, from the page parameters
 * month1 to month12, with its title taken from the project parameter. The GoodsSaleQuery power is
 * checked before anything else.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report {
    public class ProductsSaleCompareChartView : Carpa.Web.Script.Page {

        public override void Initialize() {
            AppUtils.CheckLoginUserPower(UserPowers.GoodsSaleQuery);
            base.Initialize();
            Context["title"] = pageParams["project"].ToString(); 
            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();
            for (int i = 1; i <= 12; i++) {
                item.AddCoordinate(i.ToString() + "月", Convert.ToDouble(pageParams["month" + i.ToString()]));
            }
            Context["dataSource"] = ds;
        }
    }
}
