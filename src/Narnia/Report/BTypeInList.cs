/*
 * Report page listing purchases by business unit. It records the view and print permissions, turns
 * the incoming filter ids into display labels, and builds a BTypeQueryPagerSource from the same
 * page parameters.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    [NeedLogin]
    public class BTypeInList : Page
    {
        public override void Initialize()
        {
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeInReport, LimitAction.Print);

            // pageParams is read only after base.Initialize has run.
            base.Initialize();

            //条件当做界面的过滤条件显示出来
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

            // The dates are shown in short date form, and the same StartDate and EndDate values
            // are converted again for the data source.
            Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();

            //[查看进货成本]权限：当从主界面查询的时候
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);

            // A missing querytype or reporttype converts to 0 through Convert.ToInt32, while a
            // non-numeric string throws.
            Context["datasource"] = new BTypeQueryPagerSource(AppUtils.ConnectionString,
                        pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"],
                        Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), 0, 0, Convert.ToInt32(pageParams["querytype"]), Convert.ToInt32(pageParams["reporttype"]));
        }
    }
}
