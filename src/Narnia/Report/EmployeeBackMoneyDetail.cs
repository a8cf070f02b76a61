/*
 * Builds a detail report page for one employee and one unit over a date range. It checks view
 * rights, passes print rights and both names to the page, and hands a pager data source the parsed
 * ids and dates.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class EmployeeBackMoneyDetail : Page
    {
        
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.Print);
            // ulong.Parse and DateTime.Parse throw on a missing or malformed request value, so the
            // page fails before any query runs.
            ulong bid = ulong.Parse(Request["bid"]);
            ulong eid = ulong.Parse(Request["eid"]);
            string bfullname = Request["bfullname"];
            string efullname = Request["efullname"];
            DateTime beginDate = DateTime.Parse(Request["begindate"]);
            DateTime endDate = DateTime.Parse(Request["enddate"]);
            Context["bfullname"] = bfullname;
            Context["efullname"] = efullname;
            Context["datasource"] = new EmployeeBackMoneyDetailPagerSource(AppUtils.ConnectionString, bid, eid, beginDate, endDate);
            base.Initialize();
        }
        
    }
}
