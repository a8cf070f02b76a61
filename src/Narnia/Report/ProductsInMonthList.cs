/*
 * Sets up the monthly product report. After a view check it stores chart and print permission
 * flags, the unit, employee, warehouse and product names, and the cost-price flag in Context. It
 * then builds a ProductsQueryPagerSource from the page parameters with its own fixed trailing
 * arguments.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLoginAttribute]
    public class ProductsInMonthList : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsInMonthReport, LimitAction.View);
            Context["ChartReport"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsInMonthReport, LimitAction.Print);
            Context["bTypeName"] = pageParams["bfullname"];
            Context["eTypeName"] = pageParams["efullname"];
            Context["kTypeName"] = pageParams["kfullname"];
            // With no pTypeid the product label comes from pfullname; once a product id is given,
            // gpfullname is shown instead.
            if (pageParams["pTypeid"] == null) Context["pTypeName"] = pageParams["pfullname"];
            else Context["pTypeName"] = pageParams["gpfullname"];
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), Convert.ToInt16(pageParams["filter"]), 1, 0, 6, 0);
        }
    }
}
