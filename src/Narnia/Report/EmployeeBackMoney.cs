/*
 * Report page that requires view permission on EmployeeBackMoney and publishes whether the user
 * may print. It parses the request's begin and end dates with DateTime.Parse, shows them as short
 * dates, and hands them to an EmployeeBackMoneyPagerSource as the report data.
 */
using System;


namespace Narnia.Report
{
    [Carpa.Web.Script.NeedLogin]
    public class EmployeeBackMoney : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.EmployeeBackMoney, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.EmployeeBackMoney, LimitAction.Print);
            DateTime beginDate = DateTime.Parse(Request["beginDate"]);
            DateTime endDate = DateTime.Parse(Request["endDate"]);
            Context["beginDate"] = beginDate.ToShortDateString();
            Context["endDate"] = endDate.ToShortDateString();
            Context["datasource"] = new EmployeeBackMoneyPagerSource(AppUtils.ConnectionString, beginDate, endDate);
            base.Initialize();
        }
    }
}
