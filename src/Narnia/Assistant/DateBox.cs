/*
 * Shows a date-range picker page and stores the chosen range for the logged-in profile. Initialize
 * fills the page context with a caption, a return url and a begin and end date, asking
 * DateSysDataHelper whether a saved range should be used. The saveStatus web method hands the
 * posted values to the same helper, which writes them as three system-data keys. Both page methods
 * open a DbHelper in a using block and pass it in, so the helper works on that connection but
 * never disposes it.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class DateBox :Page
    {
        public override void Initialize()
        {
            base.Context["caption"] = this.Request["caption"];
            // A missing url query value becomes an empty string, so the template always gets a
            // value.
            if (this.Request.QueryString["url"] != null)
                base.Context["url"] = this.Request.QueryString["url"];
            else
                base.Context["url"] = "";

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper dateHelper = new DateSysDataHelper(dbHelper);
                base.Context["checked"] = dateHelper.ifAutoSaveDate();
                // With auto-save on, the stored strings are parsed again and rewritten as
                // yyyy-MM-dd. Otherwise the range is the last seven days including today; for
                // example, day 10 gives day 4 to day 10.
                if((bool)base.Context["checked"])
                {
                    base.Context["beginDate"] = DateTime.Parse(dateHelper.getBeginDate()).ToString("yyyy-MM-dd");
                    base.Context["endDate"] = DateTime.Parse(dateHelper.getEndDate()).ToString("yyyy-MM-dd");
                }
                else
                {
                    base.Context["beginDate"] = DateTime.Now.AddDays(-6).ToString("yyyy-MM-dd");
                    base.Context["endDate"] = DateTime.Now.ToString("yyyy-MM-dd");
                }
            }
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

    public class DateSysDataHelper
    {
        DbHelper dbHelper;
        ulong profileid;
        public DateSysDataHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            this.profileid = AppUtils.GetProfileId();
        }

        public void saveStatus(HashObject hashValue)
        {
            string begin = hashValue["begin"].ToString();
            string end = hashValue["end"].ToString();
            string saveState = "";
            if((bool)(hashValue["saveDate"]) == true)
            {
                saveState = "1";
            }
            else
            {
                saveState = "0";
            }

            dbHelper.BeginTransaction();
            try
            {
                AppUtils.SetSysData(dbHelper, "saveBeginDate", begin);
                AppUtils.SetSysData(dbHelper, "saveEndDate", end);
                AppUtils.SetSysData(dbHelper, "autoSaveDate", saveState);

                dbHelper.CommitTransaction();
            }
            catch
            {
                dbHelper.RollbackTransaction();
            }
        }

        /// <summary>
        /// Only the exact string "1" counts as on, and a missing key falls back to "0".
        /// </summary>
        public bool ifAutoSaveDate()
        {
            string strBool = AppUtils.GetSysData<string>(dbHelper, "autoSaveDate", "0");

            if (strBool == "1")
                return true;
            else
                return false;
        }

        public string getBeginDate()
        {
            return AppUtils.GetSysData<string>(dbHelper, "saveBeginDate", "2010-01-01");
        }

        public string getEndDate()
        {
            return AppUtils.GetSysData<string>(dbHelper, "saveEndDate", "2010-01-01");
        }
    }
}
