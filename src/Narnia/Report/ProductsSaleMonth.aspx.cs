/*
 * Prepares a login-only monthly product sales list. The chart and print powers are read before
 * base setup. Display names for the bfullname, efullname and kfullname filters and the product
 * filter are copied from page params. A ProductsQueryPagerSource is then built from the filter
 * ids, dlytype, date range and filter value.
 */
using System;
using Carpa.Web.Script;
using Narnia;
using RalrarixWeb.UI.Controls.ReportGrid;
using Narnia.UI.Controls;
using Narnia.Report;

namespace Narnia.Report
{
    [NeedLogin]
    public class ProductsSaleMonthList : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            this.Context["monthCompareChart"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);
            this.Context["canPrint"] =      UserLimitPower.GetLoginUserPower(LimitName.ProductsSaleMonth, LimitAction.Print);
            
            base.Initialize();            
            this.Context["bTypeName"] = pageParams["bfullname"];
            this.Context["eTypeName"] = pageParams["efullname"];
            this.Context["kTypeName"] = pageParams["kfullname"];
            // With no pTypeid, the product name comes from pfullname. With one, it comes from
            // gpfullname.
            if (pageParams["pTypeid"] == null)
            {
                this.Context["pTypeName"] = pageParams["pfullname"];
            }
            else
            {
                this.Context["pTypeName"] = pageParams["gpfullname"];
            }
            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);

            // Non-empty StartDate, EndDate or filter values that don't parse throw a
            // FormatException here. The trailing constants are passed to the data source
            // unchanged.
            this.Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString,
                                                                      pageParams["pTypeid"],
                                                                      pageParams["bTypeid"],
                                                                      pageParams["eTypeid"],
                                                                      pageParams["kTypeid"],
                                                                      pageParams["dlytype"],
                                                                      Convert.ToDateTime(pageParams["StartDate"]),
                                                                      Convert.ToDateTime(pageParams["EndDate"]),
                                                                      Convert.ToInt16(pageParams["filter"]),                                                                      
                                                                      1,
                                                                      1,
                                                                      6,
                                                                      0ul);
        }
    }
    
}
