/*
 * Login-only page for the products sales compare report. It checks the login user's right to view
 * month compares, then stores the print, chart and cost-price rights and the product label in the
 * context. Last, it builds a paged data source from the page parameters, in the same way as the
 * products-in report.
 */
using System;
using Carpa.Web.Script;
using Narnia.Bank;
using Narnia.BaseInfo;
using Narnia.Report;
using Narnia.Utils;

namespace Narnia.Report
{
    [NeedLoginAttribute]
    public class ProductsSaleCompare:Page
    {
        public override void Initialize()
        {
            base.Initialize();
              // The view right is checked before any context value is set.
              UserLimitPower.CheckLoginUserPower(LimitName.MonthCompareReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.MonthCompareReport, LimitAction.Print);
            Context["monthCompareChart"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);
            // No product id means all products; otherwise the passed full name is used.
            if (pageParams["pTypeid"] == null)
                Context["productName"] = "全部商品";
            else
                Context["productName"] = pageParams["pfullname"].ToString();
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // Dates and type values must convert from the page parameters; the two zeros and 0ul
            // are passed as fixed values.
            Context["datasource"] = new ProductsQueryPagerSource(
                AppUtils.ConnectionString
                , pageParams["pTypeid"]
                , pageParams["bTypeid"]
                , pageParams["eTypeid"]
                , pageParams["kTypeid"]
                , pageParams["dlytype"]
                , Convert.ToDateTime(pageParams["StartDate"])
                , Convert.ToDateTime(pageParams["EndDate"])
                , 0, 0,
                Convert.ToInt32(pageParams["querytype"])
                , Convert.ToInt32(pageParams["reporttype"]),0ul
                );
        }
    }
}
