/*
 * Opens a report page for btype activity over a date range. It checks the report permission and
 * records the print, detail-report and cost-price rights. It copies the incoming page parameters
 * into a params object for the view, and builds a BTypeQueryPagerSource from the same values.
 * CheckUserPower repeats the detail-report permission check as a web method.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Mvc;
using Carpa.Web.Mvc.Controls;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    [NeedLogin]
    public class BTypeInQuery : Page
    {
        public override void Initialize()
        {
            //检查权限
            UserLimitPower.CheckLoginUserPower(LimitName.BTypeInReport, LimitAction.View);

            //检查菜单权限
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeInReport, LimitAction.Print);
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);

            // The permission checks run before base.Initialize; pageParams is read only after it.
            base.Initialize();

            HashObject param = new HashObject();
            param.Add("mode", pageParams["mode"]);
            param.Add("dlytype", pageParams["dlytype"]);
            param.Add("pTypeid", pageParams["pTypeid"]);
            param.Add("eTypeid", pageParams["eTypeid"]);
            param.Add("kTypeid", pageParams["kTypeid"]);
            param.Add("bTypeid", pageParams["bTypeid"]);
            param.Add("StartDate", pageParams["StartDate"]);
            param.Add("EndDate", pageParams["EndDate"]);
            param.Add("filter", pageParams["filter"]);
            param.Add("leveal", pageParams["leveal"]);
            param.Add("querytype", pageParams["querytype"]);
            param.Add("reporttype", pageParams["reporttype"]); 
            // A null id gets a fixed '全部…' label in place of the passed fullname; the same rule is
            // repeated for eTypeid, kTypeid and pTypeid.
            if (pageParams["bTypeid"] == null)
                param.Add("bfullname", "全部单位");
            else
                param.Add("bfullname", pageParams["bfullname"]);
            if (pageParams["eTypeid"] == null)
                param.Add("efullname", "全部职员");
            else
                param.Add("efullname", pageParams["efullname"]);
            if (pageParams["kTypeid"] == null)
                param.Add("kfullname", "全部仓库");
            else
                param.Add("kfullname", pageParams["kfullname"]);
            if (pageParams["pTypeid"] == null)
                param.Add("pfullname", "全部商品");
            else
                param.Add("pfullname", pageParams["pfullname"]);

            Context["params"] = param;
            // Convert.ToDateTime turns a null date into DateTime.MinValue and throws on a string
            // it cannot parse.
            Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice,LimitAction.ViewOrExecute);

            // filter, leveal, querytype and reporttype go through Convert.ToInt32, which turns
            // null into 0; the ids and dlytype are passed as they came.
            Context["datasource"] = new BTypeQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"]
                , pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"])
                , Convert.ToDateTime(pageParams["EndDate"]), Convert.ToInt32(pageParams["filter"]), Convert.ToInt32(pageParams["leveal"])
                , Convert.ToInt32(pageParams["querytype"]), Convert.ToInt32(pageParams["reporttype"]));
        }
        [WebMethod]
        public void CheckUserPower()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }
    }
}
