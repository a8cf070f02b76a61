/*
 * Records login and logout events as rows in the log table. Each row holds the user id, the type
 * (0 for login, 1 for logout), the time, the profile id and the client IP. Nothing is written
 * while no user is logged in.
 */
using System;
using System.Web;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    public class LogUtils
    {
        public static void WriteLoginLog(DbHelper dbHelper)
        {
            if (AppUtils.GetLoginUserId() != 0)
            {
                WriteSimpleLog(dbHelper, 0);
            }
        }

        public static void WriteLogoutLog()
        {
            if (AppUtils.GetLoginUserId() != 0)
            {
                // Logout opens and disposes its own connection, while login writes through the
                // caller's DbHelper.
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    WriteSimpleLog(dbHelper, 1);
                }
            }
        }

        private static void WriteSimpleLog(DbHelper dbHelper, int type)
        {
            HashObject log = new HashObject();
            log["etypeid"] = AppUtils.GetLoginUserId();
            log["type"] = type;
            log["datetime"] = DateTime.Now;
            log["profileid"] = AppUtils.GetProfileId();
            log["ip"] = HttpContext.Current.Request.UserHostAddress;

            dbHelper.Insert("log", log);
        }
    }
}
