/*
 * Stores and reads three per-profile settings in the sysdata table: a saved begin date, a saved
 * end date and an auto-save flag kept as the text "1" or "0". Reads bind the profile id captured
 * at construction as @profileid. Each getter seeds a missing row with a default inside its own
 * transaction, so the first read for a profile creates the row that saveStatus writes through
 * AppUtils.SetSysData.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    public class SysData
    {
        private DbHelper dbHelper;
        /// <summary>
        /// Selects bind this captured value, while the seeding inserts call AppUtils.GetProfileId()
        /// again.
        /// </summary>
        private ulong profileid;
        
        public SysData(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            this.profileid = AppUtils.GetProfileId();
        }
        public void saveStatus(HashObject hashValue)
        {
            string begin = hashValue["begin"].ToString();
            string end = hashValue["end"].ToString();
            string flag = "";
            // saveDate must hold a boxed bool; the cast turns it into the flag text "1" or "0".
            if ((Boolean)hashValue["saveDate"])
            {
                flag = "1";
            }
            else
            {
                flag = "0";
            }

            // All three settings are written in one transaction so they change together; on any
            // failure it rolls back and swallows the exception, so the caller gets no signal.
            dbHelper.BeginTransaction();
            try
            {
                AppUtils.SetSysData(dbHelper, "saveBeginDate", begin);
                AppUtils.SetSysData(dbHelper, "saveEndDate", end);
                AppUtils.SetSysData(dbHelper, "autoSaveDate", flag);
                dbHelper.CommitTransaction();
            }
            catch
            {
                dbHelper.RollbackTransaction();
            }
        }


        public bool ifAutoSaveDate()
        {
            string sql = "select subvalue from sysdata where subname = 'autoSaveDate' and profileid=@profileid";
            dbHelper.AddParameter("@profileid", profileid);
            System.Data.DataTable dtTable = dbHelper.ExecuteSQL(sql);
            // With no row yet, autoSaveDate is inserted as "0" and false is returned, so the flag
            // starts off; an insert failure is rolled back and false is still returned.
            if (dtTable.Rows.Count == 0)
            {
                string[] sysDataName = new string[] { "subname", "subvalue","profileid" };
                object[] sysDatavalue = new object[] { "autoSaveDate", "0", AppUtils.GetProfileId() };
                dbHelper.BeginTransaction();
                try
                {
                    dbHelper.Insert("sysdata", sysDataName, sysDatavalue);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                }

                return false;
            }
            // A stored "1" gives true and "0" false; text that is not an integer makes int.Parse
            // throw.
            return int.Parse(dtTable.Rows[0]["subvalue"].ToString()) == 1;
        }

        public string getBeginDate()
        {
            string sql = "select subvalue from sysdata where subname = 'saveBeginDate' and profileid=@profileid";
            dbHelper.AddParameter("@profileid", profileid);
            System.Data.DataTable dtTable = dbHelper.ExecuteSQL(sql);
            if (dtTable.Rows.Count == 0)
            {
                // The default begin date is today as a long date string in the current culture; it
                // is returned whether or not the insert succeeds.
                string timenow = System.DateTime.Now.ToLongDateString();
                string[] sysDataName = new string[] { "subname", "subvalue", "profileid" };
                object[] sysDatavalue = new object[] { "saveBeginDate", timenow, AppUtils.GetProfileId() };
                dbHelper.BeginTransaction();
                try
                {
                    dbHelper.Insert("sysdata", sysDataName, sysDatavalue);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                }

                return timenow;
            }
            return dtTable.Rows[0]["subvalue"].ToString();
        }

        public string getEndDate()
        {
            string sql = "select subvalue from sysdata where subname = 'saveEndDate' and profileid=@profileid";
            dbHelper.AddParameter("@profileid", profileid);
            System.Data.DataTable dtTable = dbHelper.ExecuteSQL(sql);
            if (dtTable.Rows.Count == 0)
            {
                // Same seeding as getBeginDate, but for saveEndDate.
                string timenow = System.DateTime.Now.ToLongDateString();
                string[] sysDataName = new string[] { "subname", "subvalue", "profileid" };
                object[] sysDatavalue = new object[] { "saveEndDate", timenow, AppUtils.GetProfileId() };
                dbHelper.BeginTransaction();
                try
                {
                    dbHelper.Insert("sysdata", sysDataName, sysDatavalue);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                }

                return timenow;
            }
            return dtTable.Rows[0]["subvalue"].ToString();
        }
    }
}
