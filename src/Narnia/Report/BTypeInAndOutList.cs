/*
 * Sets up a report page for the logged-in user. It refuses access without the view right and
 * records the print and cost-price rights. It turns each optional filter parameter into a display
 * label and formats the date range. It then builds a pager data source from the same page
 * parameters and hands it to the page context.
 */
using Carpa.Data;
using Carpa.Web;
using Carpa.Web.Script;
using System;

namespace Narnia.Report
{
    [NeedLogin]
    public class BTypeInAndOutList : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            // The view right is checked before anything else, so a user without it gets the
            // exception and no data source is ever built.
            if (!UserLimitPower.GetLoginUserPower(LimitName.BTypeInAndOutReport, LimitAction.View))
                throw new Exception("没有查看此报表的权限");

            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeInAndOutReport, LimitAction.Print);

            // A missing id selects the matching "all" label; otherwise the label comes from the
            // corresponding full-name parameter, not from the id itself.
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

            // The dates are shown in the current culture's short date format, while the data
            // source below receives the full DateTime values.
            Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();

            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);

            BTypeQueryPagerSource ds = new BTypeQueryPagerSource(
                AppUtils.ConnectionString,
                pageParams["pTypeid"],
                pageParams["bTypeid"],
                pageParams["eTypeid"],
                pageParams["kTypeid"],
                pageParams["dlytype"],
                Convert.ToDateTime(pageParams["StartDate"]),
                Convert.ToDateTime(pageParams["EndDate"]),
                0,
                0,
                Convert.ToInt32(pageParams["querytype"]),
                1
                );

            Context["datasource"] = ds;
        }
    }
}
