/*
 * Monthly comparison report page. It reads mode and typeid from the request, checks the report
 * permission and records the print and chart rights. It then uses AccountQueryHelper for the
 * mode's caption and a per-month data source, all before base.Initialize.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.BaseInfo;
using Narnia.Report;
using Carpa.Web.Mvc.Controls;

namespace Narnia.Report
{
    [NeedLogin]
    public class ComparePerMonth : Page
    {
        public override void Initialize()
        {
            string mode = Request["mode"];

            UserLimitPower.CheckLoginUserPower(LimitName.MonthCompareReport, LimitAction.View);

            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.MonthCompareReport, LimitAction.Print); ;
            Context["monthCompareChart"] = UserLimitPower.GetLoginUserPower(LimitName.ChartReport, LimitAction.View);

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                AccountQueryHelper aqh = new AccountQueryHelper(dbHelper);
                // This call's result is discarded; the next line calls CheckAndGetModeCaption
                // again to fill the caption.
                aqh.CheckAndGetModeCaption(mode);

                Context["caption"] = aqh.CheckAndGetModeCaption(mode);

                AccountQueryParams q = new AccountQueryParams();

                q.mode = mode;
                q.typeid = Request["typeid"];
                // typeid is passed exactly as read from the request, so it is null when the
                // request lacks it.
                Context["datasource"] = aqh.QueryPerMonth(q);
            }
            base.Initialize();
        }
    }
}
