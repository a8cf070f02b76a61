/*
 * Prepares the page context for the BTypeInAndOut report. After a view-permission check, it copies
 * the report's page parameters into a parameter object and fills a fixed "all" label for each of
 * the bTypeid, eTypeid, kTypeid and pTypeid filters left null. It also exposes the print and
 * cost-price permissions and the date range. The rows come from a BTypeQueryPagerSource built from
 * the same parameters, converted to dates and integers.
 */
using System;

namespace Narnia.Report
{
    [Carpa.Web.Script.NeedLogin]
    public class BTypeInAndOut : Carpa.Web.Script.Page
    {

        public override void Initialize()
        {
            // The view permission is checked before base.Initialize and before any parameter is
            // read.
            UserLimitPower.CheckLoginUserPower(LimitName.BTypeInAndOutReport, LimitAction.View);

            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeInAndOutReport, LimitAction.Print);
            base.Initialize();
            Carpa.Web.Script.IHashObject reportParam= new Carpa.Web.Script.HashObject();
            reportParam["mode"] = this.pageParams["mode"];//数量和金额
            reportParam["dlytype"] = this.pageParams["dlytype"];
            reportParam["pTypeid"] = this.pageParams["pTypeid"]; //代码列
            reportParam["eTypeid"] = this.pageParams["eTypeid"]; //职员列
            reportParam["kTypeid"] = this.pageParams["kTypeid"]; //ck列
            reportParam["bTypeid"] = this.pageParams["bTypeid"]; //往来单位列
            reportParam["StartDate"] = this.pageParams["StartDate"];
            reportParam["EndDate"] = this.pageParams["EndDate"];
            reportParam["filter"] = this.pageParams["filter"];          
            reportParam["leveal"] = this.pageParams["leveal"];
            reportParam["querytype"] = this.pageParams["querytype"];
            reportParam["reporttype"] = this.pageParams["reporttype"];

            // When an id is null, the display name is a fixed "all" label and any passed fullname
            // is ignored. An id that is present takes its fullname as given, and that fullname may
            // itself be null.
            if (this.pageParams["bTypeid"] == null)
                reportParam["bfullname"] = "全部单位";
            else
                reportParam["bfullname"] = this.pageParams["bfullname"];
            if (this.pageParams["eTypeid"] == null)
                reportParam["efullname"] = "全部职员";
            else
                reportParam["efullname"] = this.pageParams["efullname"];
            if (this.pageParams["kTypeid"] == null)
                reportParam["kfullname"] = "全部仓库";
            else
                reportParam["kfullname"] = this.pageParams["kfullname"];
            if (this.pageParams["pTypeid"] == null)
                reportParam["pfullname"] = "全部商品";
            else
                reportParam["pfullname"] = this.pageParams["pfullname"];
        
            this.Context["params"] = reportParam;
            // Convert.ToDateTime turns a missing date into DateTime.MinValue, so an absent
            // StartDate or EndDate shows that date instead of failing.
            this.Context["startTime"] = Convert.ToDateTime(this.pageParams["StartDate"]).ToShortDateString();
            this.Context["endTime"] = Convert.ToDateTime(this.pageParams["EndDate"]).ToShortDateString();
            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            
            // The numeric parameters go through Convert.ToInt32, so a missing filter, leveal,
            // querytype or reporttype reaches the data source as 0, and a non-numeric one throws.
            this.Context["datasource"] = new BTypeQueryPagerSource(AppUtils.ConnectionString, 
                this.pageParams["pTypeid"],this.pageParams["bTypeid"],this.pageParams["eTypeid"],
                this.pageParams["kTypeid"],this.pageParams["dlytype"],
                Convert.ToDateTime(this.pageParams["StartDate"]), Convert.ToDateTime(this.pageParams["EndDate"]),
                Convert.ToInt32(this.pageParams["filter"]),Convert.ToInt32(this.pageParams["leveal"]),
                Convert.ToInt32(this.pageParams["querytype"]),Convert.ToInt32(this.pageParams["reporttype"]));
        }
    }

}
