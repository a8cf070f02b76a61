/*
 * Static helpers around profiles: they list a database's tables, delete all of a profile's rows,
 * save and restore session keys, compare where two profiles are stored, and produce a display
 * name. DeleteProfile uses GetTables to clear the profile's rows table by table, then removes the
 * master record and the links that point to it. SaveCurrentProfileSession and
 * RestoreCurrentProfileSession form a pair: the first copies a fixed list of keys out of the
 * session, and the second clears the session and writes a saved set back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using System.Data;
using System.Web;

namespace Narnia.Assistant
{
    /// <summary>
    /// 账套工具
    /// </summary>
    public static class ProfileUtils
    {
        /// <summary>
        /// 获取数据库表的名称集合
        /// </summary>
        /// <param name="dbHelper">账套DBHelper</param>
        /// <returns></returns>
        public static List<string> GetTables(DbHelper dbHelper)
        {
            // The schema is the database of the helper's current connection, so the list belongs
            // to whichever profile database the helper points to. Names are lower-cased and
            // trimmed.
            dbHelper.AddParameter("@database", dbHelper.Connection.Database);
            DataRowCollection rows = dbHelper.ExecuteSQL("select TABLE_NAME from information_schema.tables where table_schema=@database").Rows;
            List<string> tables = new List<string>();
            foreach (DataRow row in rows)
            {
                tables.Add(row[0].ToString().ToLower().Trim());
            }
            return tables;
        }

        /// <summary>
        /// 删除账套
        /// </summary>
        public static void DeleteProfile(DbHelper dbHelper, DbHelper masterDbHelper, ulong profileId)
        {
            List<string> tables = GetTables(dbHelper);
            foreach (string tableName in tables)
            {
                // In each listed table, rows whose profileid equals the id are deleted, all before
                // the master record is touched.
                dbHelper.Delete(tableName, "profileid", profileId);
            }
            masterDbHelper.Delete("profile", "id", profileId);
            masterDbHelper.AddParameter("@prevprofileid", profileId);
            // Profiles that named the deleted profile as predecessor lose that link, so
            // GetPrevProfile returns null for them afterwards.
            masterDbHelper.ExecuteNonQuerySQL("update profile set prevprofileid=null where prevprofileid=@prevprofileid");
        }

        /// <summary>
        /// 还原当前账套的Session数据
        /// </summary>
        /// <param name="sessions">所要还原的Session数据</param>
        public static void RestoreCurrentProfileSession(IHashObject sessions)
        {
            // Any key in the current session that is not in the saved set is lost.
            HttpContext.Current.Session.Clear();
            foreach (KeyValuePair<string, object> item in sessions)
            {
                AppUtils.CurrentSession[item.Key] = item.Value;
            }
        }

        /// <summary>
        /// 保存当前账套的Session数据
        /// </summary>
        /// <returns></returns>
        public static IHashObject SaveCurrentProfileSession()
        {
            // Only these keys survive a save and restore; each one is saved with whatever
            // CurrentSession returns for it, even when the key is not set.
            string[] keys = new string[] {
                "connectionString",
                "IsAdmin",
                "LoginUserName",
                "ProfileId",
                "LoginUserId",
                "CompanyId",
                "UserPowers",

                //globalstockmaterial.utils.js
                "visitorNnick",
                "taoBaoKey",
                "currentEshopInfo",

                "ValidateDate",
                "InvalidateDate",
                "ExpireDate"
            };
            IHashObject sessions = new HashObject();
            foreach (string key in keys)
            {
                sessions.Add(key, AppUtils.CurrentSession[key]);
            }
            return sessions;
        }

        /// <summary>
        /// 比较两个账套的数据库是否相同
        /// </summary>
        public static bool ProfileDbEqual(IHashObject profile1, IHashObject profile2)
        {
            // Two profiles count as the same database when their server id and port match and
            // their database names match ignoring case; the host address is not compared. The
            // unboxing casts require serverid as ulong and port as int.
            return (ulong)profile1["serverid"] == (ulong)profile2["serverid"] &&
                string.Compare(profile1["databasename"].ToString(), profile2["databasename"].ToString(), true) == 0 &&
                (int)profile1["port"] == (int)profile2["port"];
        }

        /// <summary>
        /// 获取账套显示名
        /// </summary>
        public static string GetProfileDisplayName(IHashObject profile)
        {
            // A null profile gives an empty string. One fixed name is shown with a different
            // label, and any other name is returned as it is; a value that is not a string comes
            // back as null through as.
            if (profile == null)
                return "";

            //如果名称为默认帐套，则返回本年账套
            return (profile["name"] as string == "默认帐套") ? "本年账套" : (profile["name"] as string);
        }

        /// <summary>
        /// 获取账套显示名
        /// </summary>
        public static string QueryProfileDisplayName(ulong profileId)
        {
            // The master helper is created and disposed within this call. The method throws when
            // no profile has the id.
            using (DbHelper masterDbHelper = AppUtils.CreateMasterDbHelper())
            {
                ProfileHelper profileHelper = new ProfileHelper(masterDbHelper);
                IHashObject profile = profileHelper.QueryProfile(profileId);
                if (profile == null)
                    throw new Exception("找不到账套！");
                return ProfileUtils.GetProfileDisplayName(profile);
            }
        }
    }
}
