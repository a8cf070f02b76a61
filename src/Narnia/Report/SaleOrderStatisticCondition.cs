/*
 * Condition page for sales order statistics. It fills a default beginDate and endDate, taken from
 * the saved range when dates are saved and from the last seven days otherwise, and lets the page
 * store its settings through SysData. Unlike the goods query pages, it checks no user right before
 * setup.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.Caching;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Assistant;
using Page = Carpa.Web.Script.Page;

namespace Narnia.Report
{
    [NeedLogin]
    public class SaleOrderStatisticCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SysData data = new SysData(dbHelper);
                this.Context["checked"] = data.ifAutoSaveDate();
                IHashObject hash = new HashObject();
                if ((bool)this.Context["checked"])
                {
                    // The keys here are beginDate and endDate, not the StartDate and EndDate used
                    // on the goods query pages.
                    hash.Add("beginDate", DateTime.Parse(data.getBeginDate()).ToShortDateString());
                    hash.Add("endDate", DateTime.Parse(data.getEndDate()).ToShortDateString());
                }
                else
                {
                    hash.Add("beginDate", DateTime.Now.AddDays(-7).ToShortDateString());
                    hash.Add("endDate", DateTime.Now.ToShortDateString());
                }
                hash.Add("saveDate", this.Context["checked"]);
                this.Context["params"] = hash;
            }
        }

        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SysData data = new SysData(dbHelper);
                data.saveStatus(hashValue);
            }
        }
    }
}
