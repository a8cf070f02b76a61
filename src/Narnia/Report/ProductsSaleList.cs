/*
 * Sets up the product sales detail page. Initialize refuses users without view power by throwing,
 * and stores the print, month-compare, detail-report and cost-price powers in Context. It sets
 * display names and formatted start and end dates. It then builds a ProductsQueryPagerSource whose
 * query type and report type come from the request, while filter and level are fixed at 0.
 */
using System;
using Carpa.Web.Script;
using Carpa;
using Carpa.Maths;
namespace Narnia.Report
{
    /// <summary>
    /// 商品销售明细表
    /// </summary>
    [NeedLoginAttribute]
    public class ProductsSaleList : Page
    {
        public override void Initialize()
        {
            // Without view power the page stops here with a plain Exception carrying this message,
            // before base.Initialize runs.
            if (!UserLimitPower.GetLoginUserPower(LimitName.ProductsSaleReport, LimitAction.View))
                throw new Exception("没有查看商品销售明细表的权限");
            Context["monthCompareReport"] = UserLimitPower.GetLoginUserPower(LimitName.MonthCompareReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsSaleReport, LimitAction.Print);
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            base.Initialize();
            // When an id is missing, the name falls back to an all-items label and any full name
            // in the request is ignored.
            if (pageParams["bTypeid"] == null) Context["bTypeName"] = "全部单位";
            else Context["bTypeName"] = pageParams["bfullname"];
            if (pageParams["eTypeid"] == null) Context["eTypeName"] = "全部职员";
            else Context["eTypeName"] = pageParams["efullname"];
            if (pageParams["kTypeid"] == null) Context["kTypeName"] = "全部仓库";
            else Context["kTypeName"] = pageParams["kfullname"];
            if (pageParams["pTypeid"] == null) Context["pTypeName"] = "全部商品";
            else Context["pTypeName"] = pageParams["pfullname"];

            // A missing date converts to DateTime.MinValue, which is then shown in its short date
            // form.
            Context["startTime"] = Convert.ToDateTime(pageParams["StartDate"]).ToShortDateString();
            Context["endTime"] = Convert.ToDateTime(pageParams["EndDate"]).ToShortDateString();
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // A missing querytype or reporttype converts to 0.
            Context["datasource"] = new ProductsQueryPagerSource(
                AppUtils.ConnectionString,
                pageParams["pTypeid"],
                pageParams["bTypeid"],
                pageParams["eTypeid"],
                pageParams["kTypeid"],
                pageParams["dlytype"],
                Convert.ToDateTime(pageParams["StartDate"]),
                Convert.ToDateTime(pageParams["EndDate"]),
                0,   //filter
                0,   //leveal
                Convert.ToInt32(pageParams["querytype"]),//querytype,
                Convert.ToInt32(pageParams["reporttype"]), //reporttype
                0);                       //ptypeid
        }

    }
}
