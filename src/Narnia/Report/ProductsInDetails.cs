/*
 * Opens a product detail report after a DetailReport view check. It copies the page parameters
 * into Context["params"], adding fixed leveal, queryType and reportType values and yyyy-MM-dd
 * copies of the start and end dates. It also builds a ProductsQueryPagerSource from the same page
 * parameters as the page data source. The cost-price permission is exposed as a flag.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLoginAttribute]
    public class ProductsInDetails : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.Print);
            base.Initialize();
            HashObject obj = new HashObject();
            obj.Add("pTypeid", pageParams["pTypeid"]);
            obj.Add("bTypeid", pageParams["bTypeid"]);
            obj.Add("eTypeid", pageParams["eTypeid"]);
            obj.Add("kTypeid", pageParams["kTypeid"]);
            obj.Add("dlytype", pageParams["dlytype"]);
            obj.Add("filter", pageParams["filter"]);
            obj.Add("leveal", 0);
            obj.Add("queryType", 0);//可选择的商品过滤方式 查询时的类型 0省略  1显示  2隐藏
            obj.Add("reportType", 2);//0实体报货1虚体出货2合计出货
            // Both the formatted startdate/enddate and the raw StartDate/EndDate are kept.
            // StartDate and EndDate must therefore convert to DateTime, or setup stops before the
            // data source is built.
            obj.Add("startdate", Convert.ToDateTime(pageParams["StartDate"]).ToString("yyyy-MM-dd"));
            obj.Add("enddate", Convert.ToDateTime(pageParams["EndDate"]).ToString("yyyy-MM-dd"));
            obj.Add("StartDate", pageParams["StartDate"]);
            obj.Add("EndDate", pageParams["EndDate"]);
            // The product name reaches the client as fullname, taken from pfullname.
            obj.Add("fullname", pageParams["pfullname"]);
            Context["params"] = obj;
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), Convert.ToUInt16(pageParams["filter"]), 0, 0, 2, 0);
        }
    }
}
