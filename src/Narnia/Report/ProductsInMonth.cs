/*
 * Sets up the monthly purchase and sale summary page. Initialize checks the login user's view
 * power and records the print, chart and cost-price powers for the page. It copies the request
 * filters into a params hash and builds a ProductsQueryPagerSource that returns the rows. A
 * missing customer, employee, warehouse or product id is shown with an all-items display name
 * instead of a full name from the request.
 */
using System;
using Carpa.Web.Script;
using Carpa;
using Carpa.Maths;
namespace Narnia.Report
{
    /// <summary>
    /// 商品进销月份汇总表
    /// </summary>
    [NeedLoginAttribute]
    public class ProductsInMonth : Page
    {
        public override void Initialize()
        {
            // View power is checked first; the print, chart and cost-price powers are only stored
            // in Context for the page to act on.
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsInMonthReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsInMonthReport, LimitAction.Print);
            Context["ChartReport"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);
            base.Initialize();
            IHashObject p = new HashObject();
            p.Add("mode", pageParams["mode"]);                     //销售：0进销合一1营业利润
            p.Add("dlytype", pageParams["dlytype"]);               //查询单据类型:选择单据类型(进/销)
            p.Add("pTypeid", pageParams["pTypeid"]);               //商品类型
            p.Add("eTypeid", pageParams["eTypeid"]);               //职员类型
            p.Add("kTypeid", pageParams["kTypeid"]);               //仓库类型
            p.Add("bTypeid", pageParams["bTypeid"]);               //往来单位类型
            p.Add("StartDate", pageParams["StartDate"]);           //开始日 
            p.Add("EndDate", pageParams["EndDate"]);               //截至日   
            p.Add("filter", 1);                                    //全部 0 查询条件控制
            p.Add("leveal", pageParams["leveal"]);                 //进货月汇总表的 打印级次 
            p.Add("querytype", pageParams["querytype"]);           //进货月汇总表 0
            p.Add("reporttype", pageParams["reporttype"]);         //0(商品选择) 1(单位选择)2(进货类别)
            // The display name follows the id: when no id is sent, any full name in the request is
            // ignored.
            if (pageParams["bTypeid"] == null) p.Add("bfullname", "全部单位");  //往来单位
            else p.Add("bfullname", pageParams["bfullname"]);
            if (pageParams["eTypeid"] == null) p.Add("efullname", "全部职员");  //职员
            else p.Add("efullname", pageParams["efullname"]);
            if (pageParams["kTypeid"] == null) p.Add("kfullname", "全部仓库");  //仓库类型
            else p.Add("kfullname", pageParams["kfullname"]);
            if (pageParams["pTypeid"] == null) p.Add("pfullname", "全部商品");  //商品类型
            else p.Add("pfullname", pageParams["pfullname"]);
            Context["Op_IsNotG3"] = ProductController.SupportOp(ProductOp.MultUnits);
            Context["params"] = p;
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // filter and leveal are read from the request here, and a missing value converts to 0,
            // while the params hash sent to the page carries filter as 1. The query type and the
            // last argument are fixed at 0.
            Context["datasource"] = new ProductsQueryPagerSource(
                AppUtils.ConnectionString,
                pageParams["pTypeid"],
                pageParams["bTypeid"],
                pageParams["eTypeid"],
                pageParams["kTypeid"],
                pageParams["dlytype"],
                Convert.ToDateTime(pageParams["StartDate"]),
                Convert.ToDateTime(pageParams["EndDate"]),
                Convert.ToInt16(pageParams["filter"]),
                Convert.ToInt16(pageParams["leveal"]),
                0,   // 进销统计 
                5,  //排序id 0(按单位编码排序1(之按单位名称排序)2(按商品编码排序)3(按商品名称排序)4(按商品代码排序)5(按单据日期排序)
                0);                       //ptypeid
        }

    }
}
