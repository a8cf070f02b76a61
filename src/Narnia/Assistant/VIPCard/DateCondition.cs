/*
 * Fills the page context with a date range and a "checked" flag, and stores that flag through a
 * web method. When the saved auto-save setting is on, the stored begin and end dates are shown;
 * otherwise the range is the last seven days ending today. Both methods open their own DbHelper
 * and pass it to DateSysDataHelper, which does the reading and writing.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant.VIPCard{
    [NeedLogin]
    public class DateCondition : Carpa.Web.Script.Page
    {

        public override void Initialize()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper help = new DateSysDataHelper(dbHelper);

                this.Context["checked"] = help.ifAutoSaveDate();
                // The unboxing cast needs ifAutoSaveDate to have returned a bool, because the
                // value is read back from Context.
                if ((bool)this.Context["checked"])
                {

                    // DateTime.Parse throws if a stored date string cannot be parsed, so a bad
                    // saved value fails the page load.
                    this.Context["beginDate"] = DateTime.Parse(help.getBeginDate()).ToShortDateString();
                    this.Context["endDate"] = DateTime.Parse(help.getEndDate()).ToShortDateString();
                }
                else
                {
                    // AddDays(-6) plus today gives seven calendar days counting today, both ends
                    // in short date format.
                    this.Context["beginDate"] = DateTime.Now.AddDays(-6).ToShortDateString();
                    this.Context["endDate"] = DateTime.Now.ToShortDateString();
                }
            }
            // The base initialization runs only after the context values are set.
            base.Initialize();
        }

        /// <summary>
        /// 保存是否进行保留
        /// </summary>
        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper help = new DateSysDataHelper(dbHelper);
                help.saveStatus(hashValue);
            }
        }

    }
}
