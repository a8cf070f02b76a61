/*
 * Prepares default query parameters for a monthly product purchase or sales report and offers an
 * Ajax check on stock access. Initialize reads the query-string mode: "pbuy" selects the purchase
 * side (querytype 0), and any other value, including a missing one, selects sales (querytype 1).
 * The voucher-type list put in Context grows from two to four code=label entries when the
 * MultUnits product operation is supported.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.BaseInfo;


namespace Narnia.Report
{
    [NeedLogin()]
    public class ProductsMonthCondition : Page
    {

        public override void Initialize()
        {
            base.Initialize();

            IHashObject para = new HashObject();
            string strMode = Request.QueryString["mode"];
            para.Add("mode", strMode);
            para.Add("reporttype", ReportInfo.ReportType.STOCKDAILYSUM);
            para.Add("StartDate", DateTime.Today);
            para.Add("EndDate", DateTime.Today);

            // Only the exact, case-sensitive string "pbuy" picks purchases; everything else falls
            // to the sales branch.
            if (strMode == "pbuy")
            {
                para.Add("querytype", 0);
                if (!ProductController.SupportOp(ProductOp.MultUnits))
                {
                    Context["dlytypelist"] = "0=进货单,1=进货退货单";
                }
                else
                {
                    Context["dlytypelist"] = "0=进货单,1=进货退货单,2=进货换货单,3=受托结算单";
                }

            }
            else
            {
                para.Add("querytype", 1);
                if (!ProductController.SupportOp(ProductOp.MultUnits))
                {
                    Context["dlytypelist"] = "0=销售单,1=销售退货单";
                }
                else
                {
                    Context["dlytypelist"] = "0=销售单,1=销售退货单,2=销售换货单,3=委托结算单";
                }
            }
            // All four listed voucher type codes 0-3 are selected by default.
            int[] arDlyType = new int[] { 0, 1, 2, 3 };
            para.Add("dlytype", arDlyType);

            // Null product, employee, stock and unit filters mean nothing is preselected, and
            // leveal starts at 1.
            para.Add("pTypeid", null);

            para.Add("eTypeid", null);
            para.Add("kTypeid", null);
            para.Add("bTypeid", null);
            para.Add("leveal", 1);

            // The whole default set is published under one Context key, params.
            Context["params"] = para;
        }

        [Carpa.Web.Ajax.WebMethod()]
        public bool JudgeStockIsForbid()
        {
            BaseInfoLimitPower objBaseInfoLimitPower = new BaseInfoLimitPower();
            // Returns HaveLimitForbidden's answer for BaseInfoType.Stock.
            return objBaseInfoLimitPower.HaveLimitForbidden(BaseInfoType.Stock);
        }
    }
}
