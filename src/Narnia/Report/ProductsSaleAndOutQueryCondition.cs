/*
 * Prepares the condition page for a sales query. Initialize checks the GoodsSaleQuery right and
 * then fills the default parameters. These hold either the saved date range or the last seven
 * days, plus empty product, employee, warehouse and partner selections. saveStatus passes the
 * page's submitted settings to SysData to store.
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
    public class ProductsSaleAndOutQueryCondition : Page
    {
        public override void Initialize()
        {
            // The right is checked before base.Initialize runs.
            AppUtils.CheckLoginUserPower(UserPowers.GoodsSaleQuery);
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SysData data = new SysData(dbHelper);
                this.Context["checked"] = data.ifAutoSaveDate();
                IHashObject hash = new HashObject();
                // When saved dates are on, the stored begin and end strings are parsed and
                // reformatted, and DateTime.Parse throws if they are not valid dates. Otherwise
                // the range runs from seven days ago to today.
                if ((bool)this.Context["checked"])
                {
                    hash.Add("StartDate", DateTime.Parse(data.getBeginDate()).ToShortDateString());
                    hash.Add("EndDate", DateTime.Parse(data.getEndDate()).ToShortDateString());
                }
                else
                {
                    hash.Add("StartDate", DateTime.Now.AddDays(-7).ToShortDateString());
                    hash.Add("EndDate", DateTime.Now.ToShortDateString());
                }
                hash.Add("pTypeid", null);
                hash.Add("eTypeid", null);
                hash.Add("kTypeid", null);
                hash.Add("bTypeid", null);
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
