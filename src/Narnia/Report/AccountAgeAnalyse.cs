/*
 * Prepares the default date range for the account age report page and stores the user's choice
 * about reusing saved dates, both through Assistant.DateSysDataHelper on a fresh DbHelper.
 */
using System;
using System.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.ApiStructures;

namespace Narnia.Report
{
    [NeedLogin]
    public class AccountAgeAnalyse : Page
    {
        public override void Initialize()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                Assistant.DateSysDataHelper dateHelper = new Assistant.DateSysDataHelper(dbHelper);
                Context["checked"] = dateHelper.ifAutoSaveDate();
                if ((bool)Context["checked"])
                {
                    Context["beginDate"] = DateTime.Parse(dateHelper.getBeginDate()).ToShortDateString();
                    Context["endDate"] = DateTime.Parse(dateHelper.getEndDate()).ToShortDateString();
                }
                else
                {
                    // Without saved dates the range is the last seven days including today, e.g.
                    // the 3rd to the 9th when today is the 9th.
                    Context["beginDate"] = DateTime.Now.AddDays(-6).ToShortDateString();
                    Context["endDate"] = DateTime.Now.ToShortDateString();
                }
            }
            base.Initialize();
        }

        [WebMethod]
        public void saveStatus(Carpa.Web.Script.HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                Assistant.DateSysDataHelper dateHelper = new Assistant.DateSysDataHelper(dbHelper);
                // Whatever hashValue holds is handed to the helper unchanged.
                dateHelper.saveStatus(hashValue);
            }
        }

    }
}
