/*
 * Renders the sales-and-returns report by business partner. It checks view permission and sets
 * print and cost-price flags. Filter page params become display labels, with an "all" label when
 * an id is absent. The filters and date range are passed to BTypeQueryPagerSource as the grid's
 * data source.
 */
using System;
using Carpa.Web.Script;
using Carpa.Data.Pager;
using Narnia.Common;
using Narnia.Report;

namespace Narnia.Report
{
    [NeedLogin]
    public class BTypeSaleAndOutList : Page
    {
        public override void Initialize()
        {
            // The view check throws before base.Initialize runs, so a user without access gets
            // only the error.
            if (!Convert.ToBoolean(UserLimitPower.GetLoginUserPower(LimitName.BTypeSaleAndOutReport, LimitAction.View)))
                throw new Exception("您没有查看此报表的权限");
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeSaleAndOutReport, LimitAction.Print);
            base.Initialize();
            // A null id shows the "all" label; otherwise the matching fullname param is shown.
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
            // Convert.ToDateTime(null) gives DateTime.MinValue, and ToShortDateString formats in
            // the current culture.
            Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            //区分查询类型：销售或退货
            Context["datasource"] =
                new BTypeQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"],
                    pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"],
                    Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), 0, 0,
                    Convert.ToInt32(pageParams["querytype"])
                    , 1);
        }

    }
}
