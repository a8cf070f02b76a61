/*
 * Copies one employee's login restrictions onto another employee in the current profile, using a
 * single DbHelper that the caller supplies. QuertUser lists the other employees to choose from.
 * CopyLimit copies the source loginuser row's limit, login time window, weekday flags and date
 * range onto the target. CopyLimitBaseInfo replaces the target's baseinfo_forbid rows with copies
 * of the source's rows inside a transaction. The parameters for each query are added just before
 * the call that runs it, so setup and execution must stay paired.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    public class UserInfoCopyHelper
    {
        private DbHelper dbHelper;

        public UserInfoCopyHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// Returns the employee columns for the profile's non-deleted login users whose leveal is
        /// non-zero, leaving out eid. Because of the left join, a login user with no matching
        /// employee still yields a row, with every column null.
        /// </summary>
        public IHashObjectList QuertUser(string eid)
        {
            string sql = @"select employee.* from loginuser left join employee 
                            on loginuser.etypeid=employee.id
                            where loginuser.profileid =@profileid and leveal!= 0 and etypeid!=@eid and loginuser.deleted=0";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@eid", DbHelper.ParseCuid(eid));

            return dbHelper.Select(sql);
        }
        public void CopyLimit(string id, string copyid)
        {
            string sql = "select * from loginuser where etypeid=@cid and profileid=@profileid and deleted=0";
            dbHelper.AddParameter("@cid", DbHelper.ParseCuid(copyid));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Only the first matching source row is used. If the source has no live login user,
            // nothing is updated.
            IHashObject row = dbHelper.SelectFirstRow(sql);

            if (row!=null)
            {              
                sql = @"update loginuser set `limit`=@limit,
                           login_starttime=@login_starttime, login_endtime=@login_endtime,
                           loginx_monday=@loginx_monday, loginx_tuesday=@loginx_tuesday, loginx_wednesday=@loginx_wednesday,
                           loginx_thursday=@loginx_thursday, loginx_friday=@loginx_friday, loginx_saturday=@loginx_saturday,
                           loginx_sunday=@loginx_sunday, loginx_startdate=@loginx_startdate, loginx_enddate=@loginx_enddate
                        where etypeid=@id and profileid=@profileid and deleted=0";
                dbHelper.AddParameter("@id", DbHelper.ParseCuid(id));
                // limit is passed as a string. The time and date columns are passed through as the
                // row holds them.
                dbHelper.AddParameter("@limit", row["limit"].ToString());
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@login_starttime", row["login_starttime"]);
                dbHelper.AddParameter("@login_endtime", row["login_endtime"]);
                dbHelper.AddParameter("@loginx_monday", row["loginx_monday"]);
                dbHelper.AddParameter("@loginx_tuesday", row["loginx_tuesday"]);
                dbHelper.AddParameter("@loginx_wednesday", row["loginx_wednesday"]);
                dbHelper.AddParameter("@loginx_thursday", row["loginx_thursday"]);
                dbHelper.AddParameter("@loginx_friday", row["loginx_friday"]);
                dbHelper.AddParameter("@loginx_saturday", row["loginx_saturday"]);
                dbHelper.AddParameter("@loginx_sunday", row["loginx_sunday"]);
                dbHelper.AddParameter("@loginx_startdate", row["loginx_startdate"]);
                dbHelper.AddParameter("@loginx_enddate", row["loginx_enddate"]);

                // Updates every non-deleted loginuser row of the target employee in the profile.
                // Updating zero rows is not treated as an error.
                dbHelper.ExecuteNonQuerySQL(sql);
            }
        }

        public void CopyLimitBaseInfo(string id, string copyid)
        {
            ulong profileId = AppUtils.GetProfileId();
            string sql = "SELECT id,etypeid, xtype, xtypeid, profileid FROM baseinfo_forbid WHERE profileid=@profileid AND etypeid=@etypeid";
            dbHelper.AddParameter("@etypeid", copyid);
            dbHelper.AddParameter("@profileid", profileId);
            // The source rows are read before the transaction starts. Here etypeid is bound as the
            // raw copyid string.
            IHashObjectList rows = dbHelper.Select(sql);

            try
            {
                dbHelper.BeginTransaction();
                // Deleting first turns the copy into a replacement. Afterwards the target holds
                // exactly the source's forbid entries, or none if the source had none.
                this.ClearLimitBaseInfo(id, profileId);
                if (rows.Count > 0)
                {
                    foreach (IHashObject row in rows)
                    {
                        IDictionary<string, object> data = new HashObject();
                        // Each copy gets a fresh id. xtype and xtypeid are cast to int and ulong,
                        // so a stored value of another type raises an exception and the whole copy
                        // is rolled back.
                        data["id"] = DbHelper.NewCuid();
                        data["etypeid"] = id;
                        data["xtype"] = (int)row["xtype"];
                        data["xtypeid"] = (ulong)row["xtypeid"];
                        data["profileid"] = profileId;
                        dbHelper.Insert("baseinfo_forbid", data);
                    }
                }
                dbHelper.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Any failure undoes the delete and any inserts already made, and the exception is
                // then rethrown.
                dbHelper.RollbackTransaction();
                throw ex;
            }
        }
        /// <summary>
        /// Reports whether a forbid row already exists for this employee, profile, xtype and
        /// xtypeid.
        /// </summary>
        private bool HasLimitBaseInfo(string etypeid,  ulong profileid, ulong xtypeid, int xtype)
        {
            bool has = false;
            string sql = "SELECT id,etypeid, xtype, xtypeid, profileid FROM baseinfo_forbid WHERE profileid=@profileid AND etypeid=@etypeid AND xtypeid=@xtypeid AND xtype=@xtype ";
            dbHelper.AddParameter("@etypeid", etypeid);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@xtype", xtype);
            dbHelper.AddParameter("@xtypeid", xtypeid);
            IHashObjectList rows = dbHelper.Select(sql);
            if (rows.Count > 0) 
            {
                has = true;
            }
            return has;
        }
        private void ClearLimitBaseInfo(string etypeid, ulong profileid)
        {
            string sql = "DELETE FROM baseinfo_forbid WHERE profileid=@profileid AND etypeid=@etypeid";
            dbHelper.AddParameter("@etypeid", etypeid);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.ExecuteNonQuerySQL(sql);
        }
    }
}
