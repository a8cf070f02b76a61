/*
 * Query page for sales by unit. It checks report view power and copies the incoming page
 * parameters into a "params" object. It fills in catch-all full names for any unset dimension and
 * builds the paged data source. Its key names match those BTypeSaleList reads, so params can be
 * handed on to the detail list. CheckUserPower is a web method that applies the detail-report view
 * check on demand.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia;

namespace Narnia.Report
{
    [Carpa.Web.Script.NeedLogin]
    public class BTypeSaleQuery : Page
    {
        public override void Initialize()
        {
            // This check runs before base.Initialize, ahead of any page setup.
            UserLimitPower.CheckLoginUserPower(LimitName.BTypeSaleReport, LimitAction.View);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeSaleReport, LimitAction.Print);

            this.Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            base.Initialize();

            IHashObject queryParam = new HashObject();
            queryParam.Add("mode", pageParams["mode"]);
            queryParam.Add("dlytype", pageParams["dlytype"]);
            queryParam.Add("pTypeid", pageParams["pTypeid"]);
            queryParam.Add("eTypeid", pageParams["eTypeid"]);
            queryParam.Add("kTypeid", pageParams["kTypeid"]);
            queryParam.Add("bTypeid", pageParams["bTypeid"]);
            queryParam.Add("StartDate", pageParams["StartDate"]);
            queryParam.Add("EndDate", pageParams["EndDate"]);
            queryParam.Add("filter", pageParams["filter"]);
            queryParam.Add("leveal", pageParams["leveal"]);
            queryParam.Add("querytype", pageParams["querytype"]);
            queryParam.Add("reporttype", pageParams["reporttype"]);

            // The labels go into params rather than the context, so the detail page receives "all
            // units" etc. for a missing id.
            if (pageParams["bTypeid"] == null) queryParam.Add("bfullname", "全部单位"); else queryParam.Add("bfullname", pageParams["bfullname"]);
            if (pageParams["eTypeid"] == null) queryParam.Add("efullname", "全部职员"); else queryParam.Add("efullname", pageParams["efullname"]);
            if (pageParams["kTypeid"] == null) queryParam.Add("kfullname", "全部仓库"); else queryParam.Add("kfullname", pageParams["kfullname"]);
            if (pageParams["pTypeid"] == null) queryParam.Add("pfullname", "全部商品"); else queryParam.Add("pfullname", pageParams["pfullname"]);

            this.Context["params"] = queryParam;


            this.Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            this.Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();

            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // Unlike BTypeSaleList, filter and leveal come from the page parameters and are
            // converted to int here.
            this.Context["datasource"] = new BTypeQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"]
                , pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), Convert.ToInt32(pageParams["filter"]), Convert.ToInt32(pageParams["leveal"]), Convert.ToInt32(pageParams["querytype"]),Convert.ToInt32(pageParams["reporttype"]));

        }
        [WebMethod]
        public void CheckUserPower()
        {
            // Lets the client run the detail-report view check before opening details.
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }

    }

}
