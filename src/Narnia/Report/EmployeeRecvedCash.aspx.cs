/*
 * Sets up the employee received-cash report page. It checks view permission, exposes print
 * permission and today's date as both the default begin and end date, and supplies a new
 * EmployeeRecvedCashPagerDataSource.
 */
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class EmployeeRecvedCash : Page
    {
        #region Overrides of Page

        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.EmployeeRecvedCash, LimitAction.View);  
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.EmployeeRecvedCash,LimitAction.Print);
            Context["beginDate"] = System.DateTime.Today.ToShortDateString();
            Context["endDate"] = System.DateTime.Today.ToShortDateString();

            Context["datasource"] = new EmployeeRecvedCashPagerDataSource();
        }

        #endregion
    }
}
