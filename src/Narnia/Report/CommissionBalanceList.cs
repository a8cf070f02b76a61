/*
 * Builds a login-only report page that lists commission balances for one trading unit over a date
 * range. Initialize checks the detail-report view right, then copies query-string values into
 * Context entries for the view and passes the same values to the list's data source.
 * CommissionBalanceListParam bundles those query fields as a serializable object.
 */
using System;
using Carpa.Web.Script;
using Carpa.Data.Schema;
using Carpa.Web;
using Carpa.Web.Ajax;
using Narnia.UtilClass;

namespace Narnia.Report
{
    [NeedLogin]
    public class CommissionBalanceList : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            
            // canDetails reuses the DetailReport view right checked above, while canPrint comes
            // from the separate CommissionBalanceQuery print right.
            this.Context["canDetails"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionBalanceQuery, LimitAction.Print);

            this.Context["daterange"] = "查询时间: " + Request["beginDate"].ToString() + " 至 " + Request["endDate"].ToString();
            this.Context["btypefullname"] = "往来单位:" + Request["btypename"].ToString();
            this.Context["btypeid"] = Request["btypeid"].ToString();

            // The arguments are passed by position (unit id, begin date, end date, list type,
            // partypeid), so their order must match the constructor.
            this.Context["list"] = new CommissionBalanceListParamDataSource(
                                                         Request["btypeid"].ToString(),
                                                         Request["beginDate"].ToString(),
                                                         Request["endDate"].ToString(),
                                                         Request["listtype"].ToString(),
                                                         Request["partypeid"].ToString());
            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);   
        }
    }

    [Serializable]
    public class CommissionBalanceListParam
    {
        public string btypeid;
        public string begindate;
        public string enddate;
        /// <summary>
        /// Both type fields start as "0" until a caller sets them.
        /// </summary>
        public string showtype = "0";
        public string listtype = "0";
        public string partypeid;
    }
}
