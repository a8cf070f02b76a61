/*
 * Login-only page that fills in the consumption analysis date range before base initialization
 * runs. It uses the saved begin and end dates when auto-save is on, otherwise the last seven days
 * including today, both as short date strings. saveStatus stores the client's date settings
 * through DateSysDataHelper.
 */
using System;
using Carpa;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class ConsumeAnalyseCondition : Page
    {
        public override void Initialize()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper helper = new DateSysDataHelper(dbHelper);
                Context["checked"] = helper.ifAutoSaveDate();
                if ((bool)Context["checked"])
                {
                    Context["beginDate"] = DateTime.Parse(helper.getBeginDate()).ToShortDateString();
                    Context["endDate"] = DateTime.Parse(helper.getEndDate()).ToShortDateString();
                }
                else
                {
                    // AddDays(-6) plus today gives a seven-day window.
                    Context["beginDate"] = DateTime.Now.AddDays(-6).ToShortDateString();
                    Context["endDate"] = DateTime.Now.ToShortDateString();
                }
            }
            // Base initialization runs only after the Context date values are set.
            base.Initialize();
        }

        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper dateHelper = new DateSysDataHelper(dbHelper);
                dateHelper.saveStatus(hashValue);
            }
        }
    }
}
