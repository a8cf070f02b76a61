/*
 * Report condition page that fills in a default date range and saves the user's choice. If
 * DateSysDataHelper says dates are saved automatically, the stored begin and end dates are shown;
 * otherwise the range is the last seven days up to today. saveStatus passes the client's values
 * straight to DateSysDataHelper.saveStatus.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Assistant;

namespace Narnia.Report
{
    [NeedLogin]
    public class InvoiceCondition : Page
    {




        public override void Initialize()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper ds = new DateSysDataHelper(dbHelper);
                Context["checked"] = ds.ifAutoSaveDate();
                // Context["checked"] must hold a bool here. The stored dates go through
                // DateTime.Parse, which throws on text that is not a date, and are shown in the
                // current culture's short date format.
                if ((bool)Context["checked"])
                {
                    Context["beginDate"] = DateTime.Parse(ds.getBeginDate()).ToShortDateString();
                    Context["endDate"] = DateTime.Parse(ds.getEndDate()).ToShortDateString();
                }
                else
                {
                    // Going back 6 days from today gives a seven-day range counting both ends.
                    Context["beginDate"] = DateTime.Now.AddDays(-6).ToShortDateString();
                    Context["endDate"] = DateTime.Now.ToShortDateString();
                }
            }
            base.Initialize();
        }
        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper ds = new DateSysDataHelper(dbHelper);
                ds.saveStatus(hashValue);
            }
        }

    }
}
