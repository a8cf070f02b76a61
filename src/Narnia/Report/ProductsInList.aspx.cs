/*
 * Login-only page that fills the context of the products-in report. It stores the login user's
 * rights for the linked reports, printing and cost prices. It also sets readable labels for the
 * unit, employee, warehouse and product filters and the date range, and sets the paged data source
 * that the report reads its rows from.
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
    public class ProductsInList : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["monthCompareReport"] = UserLimitPower.GetLoginUserPower(LimitName.MonthCompareReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsInReport, LimitAction.Print);
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport,LimitAction.View);
            // A missing id means no filter, so the label shows the "all" text; otherwise it shows
            // the full name passed with the parameters.
            if (pageParams["bTypeid"] == null)
                Context["bTypeName"] = "全部单位";
            else
                Context["bTypeName"] = pageParams["bfullname"];
            if (pageParams["eTypeid"] == null)
                Context["eTypeName"] = "全部职员";
            else
                Context["eTypeName"] = pageParams["efullname"];
            if (pageParams["kTypeid"] == null)
                Context["kTypeName"] = "全部仓库";
            else
                Context["kTypeName"] = pageParams["kfullname"];
            if (pageParams["pTypeid"] == null)
                Context["pTypeName"] = "全部商品";
            else
                Context["pTypeName"] = pageParams["pfullname"];
            // StartDate and EndDate must convert to dates; they are shown in short date form and
            // passed to the data source as full dates.
            Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // Filter ids, document type, dates, query type and report type are passed on from the
            // page parameters; the two zeros and 0ul are passed as fixed values.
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
                , Convert.ToInt32(pageParams["reporttype"]), 0ul
                );
        }
    }
}
