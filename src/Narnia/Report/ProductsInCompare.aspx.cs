/*
 * Month comparison report page. It checks the view right and puts print, chart and cost-price
 * rights into Context. It sets the product caption and builds a ProductsQueryPagerSource from page
 * parameters, with dates and report types converted and three arguments fixed at 0.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class ProductsInCompare : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.MonthCompareReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.MonthCompareReport, LimitAction.Print);
            Context["ChartReport"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);

            base.Initialize();

            // pfullname is read only when pTypeid is present; with no product chosen, a fixed
            // all-products caption is shown.
            if (pageParams["pTypeid"] == null)
                Context["productName"] = "全部商品";
            else
                Context["productName"] = pageParams["pfullname"].ToString();

            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);

            Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString,
                pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"],
                pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]),
                Convert.ToDateTime(pageParams["EndDate"]),0,0,
                Convert.ToInt32(pageParams["querytype"]),Convert.ToInt32(pageParams["reporttype"]), 0);


        }
    }
}
