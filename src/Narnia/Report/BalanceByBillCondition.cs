/*
 * Login-required page whose Initialize fills the default begin and end dates from the date helper,
 * using the saved dates when that helper reports auto-save is on. Its saveStatus web method hands
 * the posted values to the same helper.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Assistant;

namespace Narnia.Report
{
    [NeedLogin]
    public class BalanceByBillCondition : Page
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
                    // Without saved dates, the range is the last seven days: from six days ago
                    // through today.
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
                DateSysDataHelper helper = new DateSysDataHelper(dbHelper);
                helper.saveStatus(hashValue);
            }
        }

    }
}
