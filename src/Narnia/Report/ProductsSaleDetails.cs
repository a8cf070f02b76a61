/*
 * Detail drill-down page for product sales. It checks view rights, copies the page parameters into
 * a params object for the page, and builds a ProductsQueryPagerSource from the same values with
 * fixed level, query type and report type.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Assistant;
using Narnia.BaseInfo;

namespace Narnia.Report
{
    using System;

    [NeedLogin]
    public class ProductsSaleDetails : Page
    {
        public override void Initialize()
        {
            // Needs view rights on the detail report; print rights are only read.
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.Print);
            base.Initialize();

            // Dates are stored twice: the startdate and enddate keys are reformatted as
            // yyyy-MM-dd, while StartDate and EndDate keep the raw values.
            IHashObject hashObj = new HashObject();
            hashObj.Add("pTypeid", pageParams["pTypeid"]);
            hashObj.Add("bTypeid", pageParams["bTypeid"]);
            hashObj.Add("eTypeid", pageParams["eTypeid"]);
            hashObj.Add("kTypeid", pageParams["kTypeid"]);
            hashObj.Add("dlytype", pageParams["dlytype"]);
            hashObj.Add("filter", pageParams["filter"]);
            hashObj.Add("leveal", 0); //品种包括二级编码
            hashObj.Add("queryType", 1);  //1 表示一级显示
            hashObj.Add("reportType", 2); //2 表示不是汇总表
            hashObj.Add("startdate", Convert.ToDateTime(pageParams["StartDate"]).ToString("yyyy-MM-dd"));
            hashObj.Add("enddate", Convert.ToDateTime(pageParams["EndDate"]).ToString("yyyy-MM-dd"));
            hashObj.Add("StartDate", pageParams["StartDate"]);
            hashObj.Add("EndDate", pageParams["EndDate"]);
            hashObj.Add("fullname", pageParams["pfullname"]);
            // eshopId defaults to 0 when the parameter is absent; a present value that is not a
            // number makes ulong.Parse throw.
            ulong eshopid = pageParams.ContainsKey("eshopId") ? ulong.Parse(pageParams["eshopId"].ToString()) : 0;
            hashObj.Add("eshopId", eshopid);
            base.Context["params"] = hashObj;

            base.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);

            // The trailing 0, 1, 2 match the leveal, queryType and reportType values placed in the
            // params object above.
            base.Context["datasource"] = new ProductsQueryPagerSource(AppUtils.ConnectionString, pageParams["pTypeid"], pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"], pageParams["dlytype"], Convert.ToDateTime(pageParams["StartDate"]), Convert.ToDateTime(pageParams["EndDate"]), Convert.ToUInt16(pageParams["filter"]), 0, 1, 2,eshopid);
        }
    }
}
