/*
 * Opens a sales report page. It checks view rights, copies the report filters from the page
 * parameters into a params object for the page, and builds a ProductsQueryPagerSource from the
 * same values after converting them to dates and ints.
 */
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
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsSaleAndOutReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsSaleAndOutReport, LimitAction.Print);
            base.Initialize();
            IHashObject queryParams = new HashObject();
            queryParams.Add("mode", pageParams["mode"]);
            queryParams.Add("dlytype", pageParams["dlytype"]);
               queryParams.Add("pTypeid", pageParams["pTypeid"]);
           queryParams.Add("eTypeid", pageParams["eTypeid"]);
           queryParams.Add("kTypeid", pageParams["kTypeid"]);
           queryParams.Add("bTypeid", pageParams["bTypeid"]);
           queryParams.Add("StartDate", pageParams["StartDate"]);
           queryParams.Add("EndDate", pageParams["EndDate"]);
           queryParams.Add("filter", pageParams["filter"]);
           queryParams.Add("leveal", pageParams["leveal"]);
           queryParams.Add("querytype", pageParams["querytype"]);
           queryParams.Add("reporttype", pageParams["reporttype"]);
           // When a type id is absent, its display name falls back to a fixed all-items label;
           // otherwise the full name passed in is used.
           if (pageParams["bTypeid"] == null)
               queryParams.Add("bfullname", "全部单位");
           else
               queryParams.Add("bfullname", pageParams["bfullname"]);
           if (pageParams["eTypeid"] == null)
               queryParams.Add("efullname", "全部职员");
           else
               queryParams.Add("efullname", pageParams["efullname"]);
           if (pageParams["kTypeid"] == null)
               queryParams.Add("kfullname", "全部仓库");
           else
               queryParams.Add("kfullname", pageParams["kfullname"]);
           if (pageParams["pTypeid"] == null)
               queryParams.Add("pfullname", "全部商品");
           else
               queryParams.Add("pfullname", pageParams["pfullname"]);
           
           // The raw params go to the page for display, while the pager source below receives
           // converted copies of the same values.
           Context["params"] = queryParams;
           // For a null parameter Convert.ToDateTime gives DateTime.MinValue and Convert.ToInt32
           // gives 0; text that cannot be parsed throws a FormatException.
           this.Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
           this.Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();
           // Cost price visibility is a separate right from the report's view and print rights.
           Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // The arguments are positional, in the order the ProductsQueryPagerSource constructor
            // expects, and the last one is a fixed 0.
            Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), Convert.ToInt32(pageParams["filter"]), Convert.ToInt32(pageParams["leveal"]), Convert.ToInt32(pageParams["querytype"]), Convert.ToInt32(pageParams["reporttype"]),0 );
           
        }
    }
}
