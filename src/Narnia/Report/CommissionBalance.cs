/*
 * Builds the commission balance query page. It first checks the login user's view permission. It
 * then copies the request's date range and unit filter into Context, both for display and for
 * opening the detail report. The page list is a CommissionBalanceDataSource built from the same
 * btypeid, beginDate and endDate values. Print, detail-report and cost-price permissions are
 * stored as flags in Context.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Report
{
    /// <summary>
    /// 利润--提成余额查询
    /// </summary>
    [NeedLoginAttribute]
    public class CommissionBalance : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            UserLimitPower.CheckLoginUserPower(LimitName.CommissionBalanceQuery, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionBalanceQuery, LimitAction.Print);
            Context["canDetails"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["daterange"] = "查询时间: " + Request["beginDate"].ToString() + " 至 " + Request["endDate"].ToString();
            Context["begindate"] = Request["beginDate"].ToString();
            Context["enddate"] = Request["endDate"].ToString();
            // An empty btypename means no unit was chosen, so both the label and the name passed
            // on to the detail report become 全部单位.
            string sfullname = Request["btypename"].ToString() == "" ? "全部单位" : Request["btypename"].ToString();
            Context["btypefullname"] = "往来单位:" + sfullname;
            //供明细报表查询参数
            Context["btypename"] = sfullname;
            Context["etypeid"] = Request["btypeid"].ToString();

            //获取参数
            String btypeid = Request["btypeid"].ToString();
            String beginDate = Request["beginDate"].ToString();
            String endDate = Request["endDate"].ToString();
            Context["list"] = new CommissionBalanceDataSource(btypeid, beginDate, endDate);

            //成本方面
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
        }

        /// <summary>
        /// 查询权限
        /// </summary>
        [WebMethod]
        public void CheckUserPower()
        {
            // Exposed as a web method; checks the same DetailReport view permission that
            // Initialize stores in canDetails.
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }
    }
}
