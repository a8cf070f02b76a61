/*
 * Prepares the default conditions for the product purchase/sale summary page. The mode query
 * string decides two things: whether purchase or sale document types are offered, and which of the
 * product or unit selectors is enabled. The date range comes from saved settings when auto-save is
 * on, and otherwise covers the last seven days. Two web methods let the client save its status and
 * ask whether stock base info is forbidden.
 */
namespace Narnia.Report
{
    using AppExt;
    using Assistant;
    using BaseInfo;
    using Carpa.Web;
    using Carpa.Web.Ajax;
    using Carpa.Web.Script;
    using System;
    /// <summary>
    /// 商品进销汇总
    /// </summary>
    [NeedLogin]
    public class ProductsInAndSaleCondition : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                var value = new HashObject();
                DateSysDataHelper dateSysDataHelper = new DateSysDataHelper(dbHelper);
                string mode = Request.QueryString["mode"];
                value.Add("mode", mode);
                // reporttype always starts at 0 here.
                value.Add("reporttype", 0);
                // Only "pbuy" and "bbuy" are purchase modes with querytype 0; every other mode,
                // including a missing one, is treated as sale with querytype 1.
                if (mode == "pbuy" || mode == "bbuy")
                {
                    value.Add("querytype", 0);
                    // Without multi-unit support only the two basic document types are listed and
                    // the show height is 90. With it, four types are listed and the height is 30.
                    if (!(ProductController.SupportOp(ProductOp.MultUnits)))
                    {
                        base.Context["dlytypelist"] = "0=进货单,1=进货退货单";
                        base.Context["Op_ShowHeight"] = 90;
                    }
                    else {

                        base.Context["dlytypelist"] = "0=进货单,1=进货退货单,2=进货换货单,3=受托结算单";
                        base.Context["Op_ShowHeight"] = 30;
                    }
                        
                }
                else
                {
                    value.Add("querytype", 1);
                    if (!(ProductController.SupportOp(ProductOp.MultUnits)))
                    {
                        base.Context["dlytypelist"] = "0=销售单,1=销售退货单";
                        base.Context["Op_ShowHeight"] = 90;
                    }
                    else
                    {

                        base.Context["dlytypelist"] = "0=销售单,1=销售退货单,2=销售换货单,3=委托结算单";
                        base.Context["Op_ShowHeight"] = 30;
                    }

                }
                // The "p" modes disable pselector and enable bselector; every other mode does the
                // reverse.
                if (mode == "pbuy" || mode == "psale")
                {
                    base.Context["pselector"] = false;
                    base.Context["bselector"] = true;
                }
                else
                {
                    base.Context["pselector"] = true;
                    base.Context["bselector"] = false;
                }

                // The saved-date flag is stored in the context and read back both to choose the
                // date source and as saveDate.
                base.Context["checked"] = dateSysDataHelper.ifAutoSaveDate();
                    if ((bool)base.Context["checked"])
                    {
                        value.Add("StartDate", DateTime.Parse(dateSysDataHelper.getBeginDate()).ToString("yyyy-MM-dd"));
                        value.Add("EndDate", DateTime.Parse(dateSysDataHelper.getEndDate()).ToString("yyyy-MM-dd"));
                    }
                    else
                    {
                        // Today plus the six days before it give an inclusive range of seven days.
                        value.Add("StartDate", DateTime.Now.AddDays(-6).ToString("yyyy-MM-dd"));
                        value.Add("EndDate", DateTime.Now.ToString("yyyy-MM-dd"));
                    }

                    // All four document types are selected by default.
                    int[] arr = new int[] { 0, 1, 2, 3 };
                    value.Add("dlytype", arr);
                    value.Add("pTypeid", null);
                    value.Add("eTypeid", null);
                    value.Add("kTypeid", null);
                    value.Add("bTypeid", null);
                    value.Add("leveal", 1);
                    // Carries the same auto-save flag as the checked context value.
                    value.Add("saveDate", base.Context["checked"]);
                    base.Context["params"] = value;
                
            }
        
        }
        /// <summary>
        /// Opens its own DbHelper for each call and passes the client's hash straight to
        /// DateSysDataHelper.saveStatus.
        /// </summary>
        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper dateSysDataHelper = new DateSysDataHelper(dbHelper);
                dateSysDataHelper.saveStatus(hashValue);
            }
        }
        /// <summary>
        /// Returns the forbidden-limit result for stock base info unchanged.
        /// </summary>
        [WebMethod]
        public bool JudgeStockIsForbid()
        {
           BaseInfoLimitPower baseInfoLimitPower = new BaseInfoLimitPower();
            return baseInfoLimitPower.HaveLimitForbidden(BaseInfoType.Stock);
        }
    }
}
