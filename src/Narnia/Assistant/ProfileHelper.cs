/*
 * Allocates profile records in the master database and turns them into connection strings or
 * DbHelper instances for each profile's own database. AddProfileRecord first picks a server for
 * the company: the company's linked server if there is one, otherwise the server flagged as
 * default. It caches that server's fields in instance fields, inserts a profile row and returns
 * the row enriched with those fields. QueryProfile joins profile to server to supply the
 * servername, username, password and port keys that GetConnectionString and CreateProfileDbHelper
 * read. The other methods update single columns, check that a name is unique within a company, or
 * follow the prevprofileid link.
 */
using System;
using System.Linq;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    public  class ProfileHelper
    {

        /// <summary>
        /// Master-database helper supplied by the caller; every query in this class runs through
        /// it.
        /// </summary>
        private DbHelper dbHelper;
        
        //账套在服务器上的位置
        private ulong dbServerId;
        /// <summary>
        /// These fields are filled only by AllocateProfilePostion and read only by
        /// AddProfileRecord, so they hold the last allocated server between those two calls.
        /// </summary>
        private string dbServerName;
        private string dbUserName;
        private string dbPassword;
        private string dbName;
        private int dbPort;

        /// <summary>
        /// 为公司分配账套所在的服务器位置
        /// </summary>
        /// <param name="companyId"></param>
        private void AllocateProfilePostion(ulong companyId)
        {
            //先获取特定公司的服务器信息
            IHashObject server = GetSpecialServerInfo(companyId);
            // A company with no companyserver link gets the server flagged isdefault=1. A failed
            // lookup, which GetSpecialServerInfo turns into null, also falls back to it.
            if (server == null)
                server = GetDefaultServerInfo();

            if (server == null)
                throw new Exception("请配置默认服务器！");

            // These are direct unboxing casts, so the column types must match exactly (for example
            // id as ulong and port as int), or an InvalidCastException is thrown.
            dbServerId = (ulong)server["id"];
            dbServerName = (string)server["hostaddress"];
            dbUserName = (string)server["username"];
            dbPassword = (string)server["password"];
            dbName = (string)server["defaultdbname"];
            dbPort = (int)server["port"];
        }

        private IHashObject GetDefaultServerInfo()
        {
            // limit 1 keeps one row when several servers are flagged default; with no order by,
            // which one is returned is not fixed.
            return dbHelper.SelectFirstRow("select id, hostaddress, username, password, defaultdbname, port from server where isdefault=1 limit 1");
        }

        private IHashObject GetSpecialServerInfo(ulong companyid)
        {
            try
            {
                // s.* returns every server column; the caller reads id, hostaddress, username,
                // password, defaultdbname and port. Any exception becomes null, which sends the
                // caller to the default server.
                return dbHelper.SelectFirstRow("select s.* from server s inner join companyserver c on s.id = c.serverid where c.companyid=" + companyid.ToString());
            }
            catch
            {
                return null;
            }
        }

        public ProfileHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 添加账套记录
        /// </summary>
        /// <param name="profileName">账套名称</param>
        /// <param name="companyId">公司id</param>
        /// <returns>返回新添加的账套信息</returns>
        public IHashObject AddProfileRecord(string profileName, ulong companyId)
        {
            //分配账套位置
            AllocateProfilePostion(companyId);

            //写入数据到profile表
            HashObject obj = new HashObject();
            // The stored row keeps only the server id and database name; the credentials stay in
            // the server table.
            obj["serverid"] = dbServerId;
            obj["databasename"] = dbName;
            obj["name"] = profileName;
            obj["companyid"] = companyId;

            dbHelper.Insert("profile", obj);

            // LastInsertedId is read right after Insert, so no other insert may run on this helper
            // in between.
            obj["id"] = Convert.ToUInt64(dbHelper.LastInsertedId);
            // These keys match the ones QueryProfile returns, so the result can go straight to
            // GetConnectionString or CreateProfileDbHelper.
            obj["servername"] = dbServerName;
            obj["username"] = dbUserName;
            obj["password"] = dbPassword;
            obj["databasename"] = dbName;
            obj["port"] = dbPort;
            return obj;

        }

        public IHashObject QueryProfile(ulong profileId)
        {
            dbHelper.AddParameter("@id", profileId);
            // The left join still returns a profile whose server row is missing, with null server
            // fields. The result is null when no profile has the id.
            return dbHelper.SelectFirstRow(@"select a.*,b.hostaddress servername,b.username,b.password,b.port from profile a 
                left join server b on a.serverid=b.id where a.id=@id");
        }

        public string GetConnectionString(IHashObject profile)
        {
            // Each value is formatted as it stands; a null value becomes empty text in the string.
            return string.Format("Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
                profile["servername"], profile["username"], profile["password"], profile["databasename"], profile["port"]);
        }

        /// <summary>
        /// Unlike QueryProfile, this throws when the id matches no profile instead of returning
        /// null.
        /// </summary>
        public string GetConnectionString(ulong profileId)
        {
            IHashObject profile = QueryProfile(profileId);
            if (profile == null)
            {
                throw new Exception("找不到账套！");
            }
            return GetConnectionString(profile);
        }


        public DbHelper CreateProfileDbHelper(ulong profileId)
        {
            return new DbHelper(GetConnectionString(profileId), true);
        }

        public DbHelper CreateProfileDbHelper(IHashObject profile)
        {
            // Builds the same connection string inline as GetConnectionString(IHashObject), so the
            // two formats must be changed together.
            return new DbHelper(string.Format("Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
                profile["servername"], profile["username"], profile["password"], profile["databasename"], profile["port"]), true);
        }

        public void SetProfileStartDate(ulong profileId, DateTime date)
        {
            IHashObject obj = new HashObject();
            obj["id"] = profileId;
            obj["startdate"] = date;
            // The update is keyed on id and writes only the startdate column present in obj.
            dbHelper.Update("profile", "id", obj);
        }

        public void SetProfileEndDate(ulong profileId, DateTime date)
        {
            IHashObject obj = new HashObject();
            obj["id"] = profileId;
            obj["enddate"] = date;
            dbHelper.Update("profile", "id", obj);
        }

        public void SetProfileName(ulong profileId,string name)
        {
            // Loading the profile first checks that it exists and supplies its companyid for the
            // uniqueness check.
            IHashObject profile = QueryProfile(profileId);
            if (profile == null)
            {
                throw new Exception("找不到账套！");
            }

            dbHelper.AddParameter("@id", profileId);
            dbHelper.AddParameter("@name", name);
            dbHelper.AddParameter("@companyid", profile["companyid"]);
            // Names must be unique only within one company. id<>@id excludes the profile's own
            // row, so saving an unchanged name passes.
            IHashObject profile2 = dbHelper.SelectFirstRow("select * from profile where id<>@id and name=@name and companyid=@companyid");
            if (profile2 != null)
            {
                throw new Exception("账套名不能重复！");
            }

            // The parameters are added again because each statement in this class gets its own
            // AddParameter calls before it runs.
            dbHelper.AddParameter("@id", profileId);
            dbHelper.AddParameter("@name", name);
            dbHelper.ExecuteNonQuerySQL("update profile set name=@name where id=@id");
        }

        public IHashObject GetPrevProfile(ulong profileId)
        {
            dbHelper.AddParameter("@id", profileId);
            // Only a profile with a non-null prevprofileid matches; an unknown id or a profile
            // with no predecessor gives null.
            IHashObject profile = dbHelper.SelectFirstRow("select * from profile where id=@id and not (prevprofileid is null)");
            if (profile == null)
            {
                return null;
            }

            // The predecessor is loaded through QueryProfile so that it carries the server
            // connection keys; the result is null if that row no longer exists.
            profile = QueryProfile((ulong)profile["prevprofileid"]);
            if (profile == null)
            {
                return null;
            }

            return profile;
        }
    }
}
