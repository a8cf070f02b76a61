namespace Narnia.Report {
    using System;
    using System.Collections.Generic;
    using Carpa.Web.Script;
    using Carpa.Web.Ajax;
    using Carpa.Utility;
    
    
    [NeedLogin()]
    public class ProductsSaleAndOut : Page {
        
        /// <summary>
        /// 销售汇总明细表
        /// </summary>
        public override void Initialize() {
            // Opening requires view permission; print and cost-price rights only set flags for the
            // client.
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsSaleAndOutReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsSaleAndOutReport, LimitAction.Print);
            base.Initialize();
            IHashObject queryParams = new HashObject();
            queryParams.Add("mode", ((IDictionary<string, object>)pageParams)["mode"]);
            queryParams.Add("dlytype", ((IDictionary<string, object>)pageParams)["dlytype"]);
               queryParams.Add("pTypeid", ((IDictionary<string, object>)pageParams)["pTypeid"]);
           queryParams.Add("eTypeid", ((IDictionary<string, object>)pageParams)["eTypeid"]);
           queryParams.Add("kTypeid", ((IDictionary<string, object>)pageParams)["kTypeid"]);
           queryParams.Add("bTypeid", ((IDictionary<string, object>)pageParams)["bTypeid"]);
           queryParams.Add("StartDate", ((IDictionary<string, object>)pageParams)["StartDate"]);
           queryParams.Add("EndDate", ((IDictionary<string, object>)pageParams)["EndDate"]);
           queryParams.Add("filter", ((IDictionary<string, object>)pageParams)["filter"]);
           queryParams.Add("leveal", ((IDictionary<string, object>)pageParams)["leveal"]);
           queryParams.Add("querytype", ((IDictionary<string, object>)pageParams)["querytype"]);
           queryParams.Add("reporttype", ((IDictionary<string, object>)pageParams)["reporttype"]);
           // A missing id means no filter for that dimension, so an "all" label replaces the name.
           if (((IDictionary<string, object>)pageParams)["bTypeid"] == null)
               queryParams.Add("bfullname", "全部单位");
           else
               queryParams.Add("bfullname", ((IDictionary<string, object>)pageParams)["bfullname"]);
           if (((IDictionary<string, object>)pageParams)["eTypeid"] == null)
               queryParams.Add("efullname", "全部职员");
           else
               queryParams.Add("efullname", ((IDictionary<string, object>)pageParams)["efullname"]);
           if (((IDictionary<string, object>)pageParams)["kTypeid"] == null)
               queryParams.Add("kfullname", "全部仓库");
           else
               queryParams.Add("kfullname", ((IDictionary<string, object>)pageParams)["kfullname"]);
           if (((IDictionary<string, object>)pageParams)["pTypeid"] == null)
               queryParams.Add("pfullname", "全部商品");
           else
               queryParams.Add("pfullname", ((IDictionary<string, object>)pageParams)["pfullname"]);
           
           Context["params"] = queryParams;
           // StartDate and EndDate must convert to dates; a missing or bad value throws here.
           this.Context["startTime"] = Convert.ToDateTime(((IDictionary<string, object>)pageParams)["StartDate"]).ToShortDateString();
           this.Context["endTime"] = Convert.ToDateTime(((IDictionary<string, object>)pageParams)["EndDate"]).ToShortDateString();
           Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // filter, leveal, querytype and reporttype are converted to int here, so non-numeric
            // page parameters throw before any query runs.
            Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString, ((IDictionary<string, object>)pageParams)["pTypeid"], ((IDictionary<string, object>)pageParams)["bTypeid"], ((IDictionary<string, object>)pageParams)["eTypeid"], ((IDictionary<string, object>)pageParams)["kTypeid"], ((IDictionary<string, object>)pageParams)["dlytype"], Convert.ToDateTime(((IDictionary<string, object>)pageParams)["StartDate"]), Convert.ToDateTime(((IDictionary<string, object>)pageParams)["EndDate"]), Convert.ToInt32(((IDictionary<string, object>)pageParams)["filter"]), Convert.ToInt32(((IDictionary<string, object>)pageParams)["leveal"]), Convert.ToInt32(((IDictionary<string, object>)pageParams)["querytype"]), Convert.ToInt32(((IDictionary<string, object>)pageParams)["reporttype"]),0 );
           
        }
    }
}
