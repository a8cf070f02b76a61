/*
 * Registers a new company account in steps. It checks the company name and admin login name, then
 * inserts a company row through the main DbHelper. It then picks the default database server,
 * inserts a profile row pointing at it, and seeds that profile's database inside one transaction
 * on a separate connection. The two public entry points differ only in how they set the shared
 * fields validateDate, invalidateDate and isCharge, which must be set before the private Register
 * runs because CreateCompany and CreateAdminLoginUser read them. The now field is taken once when
 * the object is built, so every date written for one registration agrees, and a reused instance
 * keeps that first time.
 */
using System;
using System.Linq;
using System.Web;

using Carpa.Common;
using Carpa.Logging;
using Carpa.Web.Script;
using Carpa.Web.Validation;
using Narnia.Properties;

namespace Narnia.Home
{
    public class RegsiterHelper
    {
        /// <summary>
        /// Validity window of the registration in progress. CreateCompany writes both dates to the
        /// company row, and invalidateDate also becomes the admin login's expiredate.
        /// </summary>
        private DateTime invalidateDate;
        private DateTime validateDate;
        /// <summary>
        /// Stored as 1 or 0 in the company's ischarged column.
        /// </summary>
        private int isCharge;

        /// <summary>
        /// 默认试用期限
        /// </summary>
        private static readonly int expireDays = 30;
        /// <summary>
        /// Connection to the main database, used for the company, profile and server tables;
        /// profile seeding uses its own DbHelper built from the chosen server's details.
        /// </summary>
        private DbHelper dbHelper;

        /// <summary>
        /// Column names handed to Insert for each table; keys in a hash that are not listed here
        /// (such as adminname or companyname) are not passed as columns.
        /// </summary>
        private string[] company_fieldNames = new string[] { "id", "name", "address", "phone", "email", "contactor", "remark","registerdate","ipAddress", "ipLocation", "recommenderid", "trade", "qq", "agentid", "validatedate", "invalidatedate","versionno", "ischarged", "eshopcount", "usercount" };
        private string[] profile_fieldNames = new string[] { "name", "companyid", "serverid", "databasename", "startdate" };
        private string[] sysdata_fieldNames = new string[] { "subname", "subvalue", "subcomment", "profileid" };
        /// <summary>
        /// limit is wrapped in backticks because LIMIT is a reserved word in MySQL, and
        /// CreateAdminLoginUser stores the value under the same quoted key.
        /// </summary>
        private string[] loginuser_fieldNames = new string[] { "etypeid", "password", "sysid", "`limit`", "profileid", "type", "expiredate", "taobaologin" };

        /// <summary>
        /// Single timestamp shared by registerdate, the trial window, the profile startdate and the
        /// profilestartdate sysdata row.
        /// </summary>
        private DateTime now = DateTime.Now;

        public RegsiterHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Builds a minimal registration from an account name: contact fields are empty strings,
        /// the admin login name is the account name, and the admin password is empty (so its MD5 is
        /// what gets stored). The caller supplies the window, version and charged state.
        /// </summary>
        public void Register(string taobaoAccount, DateTime validateDate, DateTime invalidateDate, int verionNo, bool isCharged)
        {
            HashObject info = new HashObject();
            info["name"] = taobaoAccount;
            info["address"] = string.Empty;
            info["phone"] = string.Empty;
            info["email"] = string.Empty;
            info["contactor"] = string.Empty;
            info["trade"] = string.Empty;
            info["qq"] = string.Empty;
            info["adminname"] = taobaoAccount;
            info["adminpassword"] = string.Empty;
            info["ipAddress"] = string.Empty;
            info["recommenderid"] = 0;
            info["agentid"] = 0;

            // These fields must be assigned before the private Register call, because later steps
            // read them instead of taking parameters.
            this.invalidateDate = invalidateDate;
            this.validateDate = validateDate;
            this.isCharge = isCharged ? 1 : 0;
            info["versionno"] = verionNo;

            Register(info);
        }

        /// <summary>
        /// Trial registration: the window runs from today to today plus expireDays, so with 30 days
        /// a signup on day D is valid from D and expires on D+30; it is never charged.
        /// </summary>
        public void TryRegister(HashObject info)
        {
            validateDate = now.Date;
            invalidateDate = now.Date.AddDays(expireDays);
            isCharge = 0;

            Register(info);
        }

        /// <summary>
        /// The order is required. CreateCompany puts the new id into info["id"], CreateProfile
        /// copies that id and the name into the profile, and the seeding step needs the profile id
        /// and server details that CreateProfile returns.
        /// </summary>
        private void Register(HashObject info)
        {
            CheckRegisterInfo(info);
            CreateCompany(info);
            HashObject profile = CreateProfile(info);
            InitProfileData(profile, (string)info["adminname"], (string)info["adminpassword"]);
        }

        /// <summary>
        /// Throws with a readable message when the company name or admin login name is missing or
        /// empty; other fields are not checked.
        /// </summary>
        public void CheckRegisterInfo(HashObject info)
        {
            CheckNotEmpty(info, "name", "公司名");
            
            CheckNotEmpty(info, "adminname", "管理员登录名");
        }

        private void CheckNotEmpty(HashObject info, string key, string displayName)
        {
            // A missing key and an empty string both fail here, and the message is the display
            // name followed by a fixed suffix.
            if (string.IsNullOrEmpty(AppUtils.FetchValue<string>(info, key)))
                throw new Exception(string.Format("{0}不能为空！", displayName));
        }

        /// <summary>
        /// Refuses a name that already exists, then fills in the id, dates, charged flag and IP
        /// location on the same info hash before inserting it.
        /// </summary>
        private ulong CreateCompany(HashObject info)
        {
            dbHelper.AddParameter("@name", info["name"]);
            // Any non-null scalar means a row with this exact name exists.
            if (dbHelper.ExecuteScalerSQL("select id from company where name=@name limit 1") != null)
            {
                throw new Exception(string.Format("该公司名{0}已经被注册！", info["name"]));
            }
            
            // The new id is generated in code rather than by the database, so it is known before
            // the insert and is read by WriteProfileInfo through info["id"].
            ulong companyId = DbHelper.NewCuid();
            info["id"] = companyId;
            info["registerdate"] = this.now.Date;
            info["validatedate"] = validateDate;
            info["invalidatedate"] = invalidateDate;
            info["ischarged"] = isCharge;
            // The direct cast to String throws if ipAddress is not a string; both public entry
            // points supply at least an empty string.
            info["ipLocation"] = Carpa.Web.Common.IPSearcher.GetIPLocation((String)info["ipAddress"]);
            
            if (AppUtils.FetchValue<ulong>(info, "agentid") == 0)
                info["agentid"] = 0;

            dbHelper.Insert("company", company_fieldNames, info);
            return companyId;
        }

        /// <summary>
        /// Allocates a server, writes the profile row, and returns the profile hash with the
        /// server's host, user, password and port added. Those extra keys are used only to build
        /// the seeding connection string and are not written to the profile table.
        /// </summary>
        private HashObject CreateProfile(HashObject info)
        {
            ulong dbServerId;
            string dbServerName, dbName;
            string dbUserName, dbPassword;
            int dbPort;
            AllocateProfilePosition(out dbServerId, out dbServerName, out dbUserName, out dbPassword, out dbName, out dbPort);

            HashObject profile = WriteProfileInfo(info, dbServerId, dbName);
            profile["servername"] = dbServerName;
            profile["username"] = dbUserName;
            profile["password"] = dbPassword;
            profile["port"] = dbPort;

            return profile;
        }

        /// <summary>
        /// The hash also carries companyname, contact, qq, address and phone for WriteCompanyInfo;
        /// only profile_fieldNames are inserted.
        /// </summary>
        private HashObject WriteProfileInfo(HashObject info, ulong dbServerId, string dbName)
        {
            HashObject profile = new HashObject();
            profile["serverid"] = dbServerId;
            profile["databasename"] = dbName;
            profile["name"] = "默认帐套";
            profile["contactor"] = info["contactor"];
            profile["qq"] = info["qq"];
            profile["companyid"] = info["id"];
            profile["companyname"] = info["name"];
            profile["address"] = info["address"];
            profile["startdate"] = now;
            profile["phone"] = info["phone"];

            dbHelper.Insert("profile", profile_fieldNames, profile);
            // LastInsertedId is read right after the profile insert so that it refers to that row;
            // anything run on dbHelper in between would change it.
            profile["id"] = Convert.ToUInt64(dbHelper.LastInsertedId);
            return profile;
        }

        /// <summary>
        /// Seeds the new profile's database in one transaction. Any failure rolls back the seeding
        /// and rethrows, so the caller sees the exception, but the company and profile rows already
        /// inserted on the main connection are outside this transaction.
        /// </summary>
        private void InitProfileData(HashObject profile, string adminName, string adminPassword)
        {
            ulong profileId = (ulong)profile["id"];
            string connectionString = string.Format(
            "Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
            profile["servername"], profile["username"], profile["password"], profile["databasename"], profile["port"]);

            using (DbHelper dbHelper_profile = new DbHelper(connectionString))
            {
                dbHelper_profile.BeginTransaction();
                try
                {
                    // The init script must run first: WriteAdminInfo and WriteEShopInfo read
                    // employee, btype and stock rows that the script is expected to create.
                    InitProfileData(dbHelper_profile, profileId);
                    RecordProfileStartDate(dbHelper_profile, profileId);
                    ulong adminId = WriteAdminInfo(dbHelper_profile, profileId, adminName);
                    
                    CreateAdminLoginUser(dbHelper_profile, profileId, adminId, adminName, adminPassword);
                    
                    //如果是淘宝产品，支持淘宝，并且是非自有账户才执行初始账号状态和水印等功能
                    if (ProductController.SupportOp(ProductOp.EShopOp) && !ProductController.IsT5Own)
                        WriteEShopInfo(dbHelper_profile, profileId, adminName);
                    
                    // The company details go in last, after the admin and shop setup.
                    WriteCompanyInfo(dbHelper_profile, profile);
                    dbHelper_profile.CommitTransaction();
                }
                catch
                {
                    dbHelper_profile.RollbackTransaction();
                    throw;
                }
            }
        }

        private void InitBuyProfileData(HashObject profile, string adminName, string adminPassword, string cardNo, string cardPass)
        {
            ulong profileId = (ulong)profile["id"];
            string connectionString = string.Format(
                "Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
                profile["servername"], profile["username"], profile["password"], profile["databasename"], profile["port"]);
            
            //init Data的事务处理
            using (DbHelper dbHelper_profile = new DbHelper(connectionString))
            {
                dbHelper_profile.BeginTransaction();
                try
                {
                    InitProfileData(dbHelper_profile, profileId);
                    RecordProfileStartDate(dbHelper_profile, profileId);
                    WriteMonthProcInfo(dbHelper_profile, profileId);
                    WriteCompanyInfo(dbHelper_profile, profile);
                    ulong adminId = WriteAdminInfo(dbHelper_profile, profileId, adminName);
                    CreateAdminLoginUser(dbHelper_profile, profileId, adminId, adminName, adminPassword);
                    Charge(dbHelper_profile, (ulong)profile["companyid"], profileId, adminId, cardNo, cardPass);
                    dbHelper_profile.CommitTransaction();
                }
                catch
                {
                    dbHelper_profile.RollbackTransaction();
                    throw;
                }
            }
        }

        private void CheckCard(string cardNo, string cardPass)
        {
            ChargeHelper cardHelper = new ChargeHelper(dbHelper);
            cardHelper.CheckCard(cardNo, cardPass);
        }

        private void Charge(DbHelper dbHelper_profile, ulong companyId, ulong profileId, ulong etypeId, string cardNo, string cardPass)
        {
            ChargeHelper cardHelper = new ChargeHelper(this.dbHelper);
            cardHelper.RegisterCharge(dbHelper_profile, companyId, profileId, etypeId, cardNo, cardPass);
        }

        /// <summary>
        /// Creates the admin's login row. The password is stored as the MD5 of the given text,
        /// limit is the string "0", type is 0, and expiredate is the current invalidateDate.
        /// </summary>
        private void CreateAdminLoginUser(DbHelper dbHelper_profile, ulong profileId, ulong adminId, string taobaoAccount, string adminPassword)
        {
            HashObject loginUserInfo = new HashObject();
            loginUserInfo["etypeid"] = adminId;
            loginUserInfo["password"] = StringUtils.MD5(adminPassword);
            loginUserInfo["sysid"] = 1; //业务系统模块
            loginUserInfo["`limit`"] = "0";
            loginUserInfo["profileid"] = profileId;
            loginUserInfo["type"] = 0;

            int isTaobaologin = 0;
            // taobaologin is 1 whenever the product supports EShopOp, regardless of IsT5Own.
            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                isTaobaologin = 1;
            }
            loginUserInfo["taobaologin"] = isTaobaologin;
            loginUserInfo["expiredate"] = invalidateDate;

            dbHelper_profile.Insert("loginuser", loginuser_fieldNames, loginUserInfo);
        }

        /// <summary>
        /// Finds the profile's employee row with typeid '00000', writes the admin name into both
        /// its fullname and name, and returns its id for the login row.
        /// </summary>
        private ulong WriteAdminInfo(DbHelper dbHelper_profile, ulong profileId, string adminName)
        {
            dbHelper_profile.AddParameter("@profileid", profileId);
            // The direct ulong cast throws if no such employee exists, which rolls back the whole
            // seeding transaction.
            ulong adminId = (ulong)dbHelper_profile.ExecuteScalerSQL("select id from employee where typeid='00000' and profileid=@profileid");

            dbHelper_profile.AddParameter("@adminName", adminName);
            dbHelper_profile.AddParameter("@id", adminId);
            dbHelper_profile.ExecuteNonQuerySQL("update employee set fullname=@adminName,name=@adminName where id=@id");

            return adminId;
        }

        /// <summary>
        /// Writes six sysdata rows in one batch: the company name is used for both the abbreviation
        /// and the full name, followed by phone, qq, contactor and address.
        /// </summary>
        private void WriteCompanyInfo(DbHelper dbHelper_profile, HashObject profile)
        {
            dbHelper_profile.AddParameter("@profileid", profile["id"]);
            dbHelper_profile.AddParameter("@companyname", profile["companyname"]);
            dbHelper_profile.AddParameter("@phone", profile["phone"]);
            dbHelper_profile.AddParameter("@qq", profile["qq"]);
            dbHelper_profile.AddParameter("@contactor", profile["contactor"]); 
            dbHelper_profile.AddParameter("@address", profile["address"]); 

            string sql = @"insert into sysdata (subname, subvalue, profileid) values ('corpabbreviation', @companyname, @profileid);
                   insert into sysdata (subname, subvalue, profileid) values ('corpfullname', @companyname, @profileid);
                   insert into sysdata (subname, subvalue, profileid) values ('phone', @phone, @profileid);
                   insert into sysdata (subname, subvalue, profileid) values ('qq', @qq, @profileid);
                   insert into sysdata (subname, subvalue, profileid) values ('contactor', @contactor, @profileid);
                   insert into sysdata (subname, subvalue, profileid) values ('corpaddress', @address, @profileid);";

            dbHelper_profile.ExecuteNonQuerySQL(sql);
        }

        /// <summary>
        /// Creates a shop record for the profile named after the account, linked to the system
        /// customer type and the first leaf stock row.
        /// </summary>
        private void WriteEShopInfo(DbHelper dbHelper_profile, ulong profileId, string taobaoAccount)
        {
            IHashObject eshop = new HashObject();
            eshop["profileid"] = profileId;
            eshop["id"] = DbHelper.NewCuid();
            eshop["fullname"] = taobaoAccount;//考虑安全，使用淘宝账户作为店铺名称
            eshop["name"] = taobaoAccount;
            eshop["shoptype"] = 0; //0,代表淘宝店;

            eshop["shopaccount"] = taobaoAccount;
            // If the pinyin conversion fails, namepy is left unset and the shop is still created.
            try { eshop["namepy"] = StringUtils.GetPinyinCode(taobaoAccount); }
            catch { }

            // @profileid is added again before each query, as every statement in this class does.
            dbHelper_profile.AddParameter("@profileid", profileId);
            ulong shopBTypeId = (ulong)dbHelper_profile.ExecuteScalerSQL(@"select id as shopbtypeid from btype where profileid=@profileid and issys=1 and name='淘宝客户'");
            eshop["shopbtypeid"] = shopBTypeId;

            dbHelper_profile.AddParameter("@profileid", profileId);
            // Picks the first stock row that is a leaf (sonnum=0), not deleted, not the root
            // typeid '00000' and with leveal above 0; no match makes the cast throw and rolls
            // back.
            ulong shopSTypeId = (ulong)dbHelper_profile.ExecuteScalerSQL(
                 @"select id from stock 
                where profileid=@profileid and sonnum=0 and deleted=0 and typeid<>'00000' and leveal>0 limit 1");
            eshop["shopktypeid"] = shopSTypeId;

            dbHelper_profile.Insert("eshop", eshop);
        }

        /// <summary>
        /// 执行初始各种数据
        /// </summary>
        /// <param name="dbHelper_profile"></param>
        /// <param name="profileId"></param>
        private void InitProfileData(DbHelper dbHelper_profile, ulong profileId)
        {
            // The whole script is lowercased before substitution, so placeholders are matched in
            // lowercase and any text inside the script is lowercased too.
            string initSql = Resources.Narnia_init;
            initSql = initSql.ToLower();
            initSql = initSql.Replace("@profileid", profileId.ToString());

            ulong newId = DbHelper.NewCuid();
            initSql = initSql.Replace("@newid", newId.ToString());
            // Derived root id, for example profile id 7 gives 3500; profileId * 500 is ulong
            // arithmetic and wraps silently on overflow unless the build checks overflow.
            ulong newRootId = profileId * 500;
            initSql = initSql.Replace("@newrootid", newRootId.ToString());
            string productEnumName = ProductController.GetProductEnumName();
            // The product name is wrapped in single quotes here because it replaces the
            // placeholder as a SQL string literal.
            initSql = initSql.Replace("@pversion", "'" + productEnumName +"'");

            dbHelper_profile.BatchExecute(initSql);
        }

        private void DoStatementExecuted(object sender, string statementText, int line, int position)
        {
            Log.DebugFormat("[{1}:{2}] {0}", statementText, line, position);
        }

        /// <summary>
        /// 开账号时记录账号开始时间
        /// </summary>
        private void RecordProfileStartDate(DbHelper dbHelper_profile, ulong profileId)
        {
            // The date text comes from ToShortDateString, so its format follows the server's
            // current culture.
            WriteSysData(dbHelper_profile, "profilestartdate", now.Date.ToShortDateString(), "账套启用时间", profileId);
        }

        /// <summary>
        /// 填充默认的会计月
        /// </summary>
        private void WriteMonthProcInfo(DbHelper dbHelper_profile, ulong profileId)
        {
            // Sets accounting period 1, with both its start and end dates set to today, as short
            // date strings in the current culture.
            string toDayStr = DateTime.Today.ToShortDateString();
            //1会计月
            WriteSysData(dbHelper_profile, "period", "1", "本月期间", profileId);
            WriteSysData(dbHelper_profile, "period_startdate", toDayStr, "本月开始日期", profileId);
            WriteSysData(dbHelper_profile, "period_enddate", toDayStr, "本月结束日期", profileId);
        }

        /// <summary>
        /// Inserts one sysdata row with name, value, comment and profile id; each call adds a new
        /// row, and nothing here checks whether the name already exists.
        /// </summary>
        private void WriteSysData(DbHelper dbHelper_profile, string subName, string subValue, string subComment, ulong profileId)
        {
            HashObject info = new HashObject();
            info["subname"] = subName;
            info["subvalue"] = subValue;
            info["subcomment"] = subComment;
            info["profileid"] = profileId;
            dbHelper_profile.Insert("sysdata", sysdata_fieldNames, info);
        }

        /// <summary>
        /// Reads the first server flagged isdefault=1 and throws if there is none. The direct casts
        /// require id to be ulong, port to be int and the text columns to be strings as returned by
        /// the provider.
        /// </summary>
        private void AllocateProfilePosition(
            out ulong dbServerId, out string dbServerName, out string dbUserName,
            out string dbPassword, out string dbName, out int dbPort)
        {
            //找到已经配置的默认服务器
            IHashObject serverInfo = dbHelper.SelectFirstRow(
                "select id, hostaddress, username, password, defaultdbname,port from server where isdefault=1 limit 1");
            if (serverInfo == null) throw new Exception("请配置默认服务器！");

            dbServerId = (ulong)serverInfo["id"];
            dbServerName = (string)serverInfo["hostaddress"];
            dbUserName = (string)serverInfo["username"];
            dbPassword = (string)serverInfo["password"];
            dbName = (string)serverInfo["defaultdbname"];
            dbPort = (int)serverInfo["port"];
        }

    }
}
