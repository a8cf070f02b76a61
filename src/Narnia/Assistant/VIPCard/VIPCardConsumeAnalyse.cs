/*
 * Login-only page for one VIP card's consumption analysis: it checks view permission, exposes
 * print permission, echoes card and date parameters to the script and gives a pager source the
 * card id and date range.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class VIPCardConsumeAnalyse : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardConsumeAnalyse, LimitAction.ViewOrExecute);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardConsumeAnalyse, LimitAction.Print);

            base.Initialize();
            // Convert.ToDateTime throws on an unparsable begin or end value, so the page needs
            // both dates.
            Context["startTime"] = Convert.ToDateTime(pageParams["begin"]).ToShortDateString();
            Context["endTime"] = Convert.ToDateTime(pageParams["end"]).ToShortDateString();
            Context["cardno"] = pageParams["cardno"];
            Context["holdername"] = pageParams["holdername"];
            Context["cardid"] = pageParams["cardid"];

            Context["datasource"] = new VIPCardConsumeAnalysePagerSource(AppUtils.ConnectionString, pageParams["cardid"], pageParams["begin"], pageParams["end"]);
        }

    }
}
