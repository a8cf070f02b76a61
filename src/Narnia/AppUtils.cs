/*
 * Static helpers for the web application, covering session-bound state, database access,
 * per-profile settings and small text, number and date utilities. Many members read the connection
 * string, profile id, user id and licence data from CurrentSession. Several results are cached in
 * that session under fixed keys: root ids, account-type maps, property infos and the xcode
 * relation flag. Database helpers come from CreateDbHelper, which uses the session connection
 * string, or from the master database when a profile is looked up by id. Settings are name/value
 * rows in the sysdata table keyed by profile id, read through GetSysData and written through
 * SetSysData. Many checks report failure by throwing a plain Exception with a user-facing message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Carpa.Web.Script;
using Narnia.TaoBaoApis;
using System.Configuration;
using System.Reflection;
using Carpa.Web.Common;
using System.Web;
using RalrarixUtils;
using Narnia.Common;
using System.Data;
using Top4Net;
using Carpa.Common;
using System.Xml.Schema;
using Narnia.Common.Tmall;
namespace Narnia
{
    /// <summary>
    /// 公共工具类
    /// </summary>
    public static partial class AppUtils
    {
        public const int MaxDetailCount = 200;
        public const int DefaultDetailCount = 20;
        public const int MaxLoginuserCount = 20;

        /// <summary>
        /// 零售商通打印客户端报表窗口默认高度
        /// </summary>
        public const int DefaultClientHeight = 555;
        /// <summary>
        /// 零售商通打印客户端报表窗口默认宽度
        /// </summary>
        public const int DefaultClientWidth = 984;

        public const string GraspSignKey = "YOUR_SIGN_KEY";

        public const string RSAKey = "YOUR_RSA_KEY_XML";


        /// <summary>
        /// Fallback session used by CurrentSession when no HttpContext exists. It is filled through
        /// the CurrentSession setter and, being static, is shared by every thread outside a
        /// request.
        /// </summary>
        private static ISessionGateway currentSession = null;
        private static bool inioverFlag = true;
       
        public const string VelmeLixKey = "YOUR_LIVE_SIGN_KEY";//直播 签名密钥;

        /// <summary>
        /// 当前是否精简版进销存
        /// </summary>
        public static bool SimplifyProcess
        {
            get
            {
                // Each read opens and disposes a new database helper through
                // GetUserConfig(UserConfigTypes), so repeated reads query the database every time.
                return GetUserConfig(UserConfigTypes.SimplifyProcess);
            }
        }

        //运费计算-商品总价中 是否参与计算设置
        public static bool MustFreightFee
        {
            get
            {
                // True whenever the stored mustfreightfee value, after trimming, is anything other
                // than "1". This includes a missing row, where the default "0" applies.
                return GetSysData("mustfreightfee", "0").Trim() != "1";
            }
        }
        

        public static int MaxPtypeCount(DbHelper dbHelper)
        {
            // The default limit is 20000, lowered to 3000 when ProductController.Product equals
            // Product.G3. A stored MaxPtypeCount value overrides either default and is converted
            // to int, so a non-numeric stored value throws FormatException.
            int value = 20000;
            if (ProductController.Product == Product.G3)
            {
                value = 3000;
            }

            return GetSysData<int>(dbHelper, "MaxPtypeCount", value.ToString());
        }

        /// <summary>
        /// Same rule as the overload above, but reads the setting for an explicit profile id
        /// instead of the session's ProfileId.
        /// </summary>
        public static int MaxPtypeCount(DbHelper dbHelper, ulong proifleid)
        {
            int value = 20000;
            if (ProductController.Product == Product.G3)
            {
                value = 3000;
            }

            return GetSysData<int>(dbHelper, "MaxPtypeCount", value.ToString(),proifleid);
        }

        public static Carpa.Web.Script.ISessionGateway CurrentSession
        {
            get
            {
                // Inside a request, a new SessionGateway wraps the ASP.NET session on every call.
                // Outside a request, the static fallback is returned. With neither available, the
                // getter throws InvalidOperationException.
                HttpContext context = HttpContext.Current;
                if (context != null)
                {
                    return new Carpa.Web.Script.SessionGateway(context.Session);
                }

                if (currentSession != null)
                {
                    return currentSession;
                }

                throw new InvalidOperationException("找不到会话");
            }
            set
            {
                // Only feeds the fallback; while an HttpContext exists the stored value is not
                // consulted.
                currentSession = value;
            }
        }
        public static IEshopApi CurrentEShopApi
        {
            // Every access constructs a new TaoBaoApi; nothing is cached.
            get { return new TaoBaoApi(); }
        }

        public static string ConnectionString
        {
            get
            {
                // A null or empty session value means nobody is logged in, and every call to
                // CreateDbHelper() then throws.
                string connectionString = (string)AppUtils.CurrentSession["connectionString"];
                if (string.IsNullOrEmpty(connectionString))
                {
                    throw new Exception("没有登录，连接账套失败！");
                }

                return connectionString;
            }
            set
            {
                AppUtils.CurrentSession["connectionString"] = value;
            }
        }

        public static bool GetXcodeRelationMode(DbHelper dbHelper)
        {
            // A missing row or any stored value other than "1" means the mode is off.
            return GetSysData(dbHelper, "xcodeRelationMode", "0") == "1";
        }

        public static bool IsXcodeRelationMode
        {
            get
            {
                // The boxed flag is cached in the session on first read. A later change to
                // xcodeRelationMode in sysdata is therefore only seen by sessions that have not
                // read it yet.
                object value = CurrentSession["IsXcodeRelationMode"];
                if (value == null)
                {
                    using (DbHelper dbHelper = CreateDbHelper())
                    {
                        value = GetXcodeRelationMode(dbHelper);
                        CurrentSession["IsXcodeRelationMode"] = value;
                    }
                }

                return (bool)value;
            }
        }

        public static string GetTaoBaoTradeUrl(string tradeId)
        {
            // The taobaoTradeUrl app setting is used as a format string whose {0} receives the
            // trade id.
            return string.Format(ConfigurationManager.AppSettings["taobaoTradeUrl"].ToString(), tradeId);
        }

        public static string GetPageUrl(string oldUrl)
        {
            // Outside xcode relation mode the url is returned untouched. Inside it, for example,
            // "/BaseInfo/List" becomes "/BaseInfo2/List", and NavigatorNewUser paths are
            // redirected the same way.
            if (IsXcodeRelationMode == false) return oldUrl;

            oldUrl = oldUrl.Replace("/BaseInfo/", "/BaseInfo2/");

            oldUrl = oldUrl.Replace("/NavigatorNewUser/", "/NavigatorNewUser2/");
            return oldUrl;
        }

        public static HashObject QtyFactorPids()
        {
            // Turns a comma-separated app setting into a lookup whose keys are the ids and whose
            // values are null. Empty entries, such as those produced by "1,,2,", are skipped.
            string value = ConfigurationManager.AppSettings["taobaoQtyFactorPids"].ToString();
            string[] strAry = value.Split(',');

            HashObject data = new HashObject();
            foreach (var item in strAry)
            {
                if (item != "")
                    data.Add(item, null);
            }

            return data;
        }

        public static DbHelper CreateDbHelper()
        {
            // Built on the session connection string, so it needs a logged-in session. The caller
            // owns the helper and must dispose it.
            return new DbHelper(ConnectionString, true);
        }

        public static DbHelper CreateDbHelper(ulong profileId)
        {
            // Looks up the profile's host, credentials, database name and port in the master
            // database, then builds a separate helper for that profile. The master helper is
            // disposed before returning, while the returned helper belongs to the caller. An
            // unknown id throws with the id in the message.
            using (DbHelper dbHelper = CreateMasterDbHelper())
            {
                string sqlCommandText = @"select p.id, hostaddress, username, password ,p.databasename, s.port
                               from profile p 
                               join server s on p.serverid=s.id
                               where p.id=@profileid";
                dbHelper.AddParameter("@profileid", profileId);
                IHashObject profileInfo = dbHelper.SelectFirstRow(sqlCommandText);
                if (profileInfo == null) throw new Exception(string.Format("指定账套【id:{0}】不存在！", profileId));

                return CreateDbHelper(profileInfo);
            }
        }

        public static string GetShopListString()
        {
            // Builds an "id=name" list that starts with the all-shops entry "-1=全部网店", for example
            // "-1=全部网店,12=ShopA,15=ShopB". Only non-deleted shops of the session profile are
            // listed.
            string str = "-1=全部网店";
            using (DbHelper dbHelper = CreateDbHelper())
            {
                string sql = "SELECT id,fullname FROM eshop WHERE  deleted=0 and  profileid=@profileid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

                DataTable dt = dbHelper.ExecuteSQL(sql);
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    str += "," + dt.Rows[i]["id"].ToString() + "=" + dt.Rows[i]["fullname"].ToString(); ;
                }
            }
            return str;
        }

        public static DbHelper CreateDbHelper(IHashObject profile)
        {
            // Expects the keys hostaddress, username, password, databasename and port, exactly as
            // selected by CreateDbHelper(ulong). Their values are formatted into the connection
            // string as they are.
            return new DbHelper(
                string.Format(
                        "Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
                        profile["hostaddress"],
                        profile["username"],
                        profile["password"],
                        profile["databasename"],
                        profile["port"]));
        }

        public static string MasterConnectionString
        {
            get
            {
                // Read from the narniamaster_connstr entry of the configuration's
                // connectionStrings section.
                return ConfigurationManager.ConnectionStrings["narniamaster_connstr"].ConnectionString;
            }
        }

        public static DbHelper CreateMasterDbHelper()
        {
            return new DbHelper(MasterConnectionString, true);
        }

        public static string ConvertToAbsoluteUrl(String url)
        {
            // Needs a current HTTP request. The scheme and the host with port come from the
            // request url, and the path comes from WebUtils.ConvertUrl.
            return string.Format("{0}://{1}{2}",
                    HttpContext.Current.Request.Url.Scheme,
                    HttpContext.Current.Request.Url.Authority,
                    WebUtils.ConvertUrl(url));
        }

        /// <summary>
        /// 获取like语句的模式。
        /// </summary>
        /// <param name="str"></param>
        /// <returns>例如：%张三%</returns>
        public static string GetLikeStr(string str)
        {
            // Escapes before wrapping, so a literal percent in the search text is not treated as a
            // wildcard: "50%off" becomes "%50\%off%".
            str = GetValidateStr(str);
            return string.Format(@"%{0}%", str);
        }

        public static string GetLeftLikeStr(string str)
        {
            // Unlike GetLikeStr, this does not escape its input, so a % in str stays a wildcard;
            // "00001" gives "00001%".
            return str + "%";
        }

        /// <summary>
        /// 转义Sql Like语句中使用的通配符%，并转义反斜杠。
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string GetValidateStr(string str)
        {
            // Backslashes must be doubled first. Doing it after the percent replacement would also
            // double the backslash just placed before each %.
            str = str.Replace(@"\", @"\\");
            str = str.Replace("%", @"\%");
            return str;
        }

        public static string GetLeftLikeTypeIdStr(string typeId)
        {
            // The root type id "00000" maps to an empty prefix, which gives "%" and matches every
            // type id.
            if (typeId == "00000") typeId = "";
            return GetLeftLikeStr(typeId);
        }

        public static string DecimalToStr(decimal d)
        {
            // Shows up to four decimals with trailing zeros dropped, and the 0 before the point
            // keeps a leading zero: 12.50000 gives "12.5", 0.25 gives "0.25" and 0 gives "0".
            return d.ToString("#############0.####");
        }

        public static ulong GetCompanyId()
        {
            // The session value is unboxed directly, so a missing entry throws
            // NullReferenceException and a value stored as another numeric type throws
            // InvalidCastException.
            return (ulong)AppUtils.CurrentSession["CompanyId"];
        }
        public static string GetCommpanyName()
        {
            return (string)AppUtils.CurrentSession["corpname"];
        
        }

        public static ulong GetProfileId()
        {
            return (ulong)AppUtils.CurrentSession["ProfileId"];
        }

        public static ulong GetLoginUserId()
        {
            // Goes through DbHelper.ParseCuid rather than a direct cast, so the stored login id is
            // converted instead of unboxed.
            return DbHelper.ParseCuid(AppUtils.CurrentSession["LoginUserId"]);
        }

        public static string GetLoginUserName()
        {
            return (string)AppUtils.CurrentSession["LoginUserName"];
        }

        public static DateTime GetValidateDate()
        {
            return (DateTime)AppUtils.CurrentSession["ValidateDate"];
        }

        public static DateTime GetInvalidateDate()
        {
            // When the eshop operation is supported, the end date is read from InvalidateDate;
            // otherwise it comes from ExpireDate. Either key must hold a DateTime.
            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                return (DateTime)AppUtils.CurrentSession["InvalidateDate"];
            }
            else
            {
                return (DateTime)CurrentSession["ExpireDate"];
            }
        }

        public static int GetVersionNo()
        {
            return Convert.ToInt32(AppUtils.CurrentSession["VersionNo"]);
        }

        public static int GetMaxEshopCount()
        {
            // Products without the eshop operation get the fixed ceiling 99999 instead of the
            // session limit.
            if (!ProductController.SupportOp(ProductOp.EShopOp))
            {
                return 99999;
            }

            return Convert.ToInt32(CurrentSession["MaxEshopCount"]);
        }

        public static int GetMaxUserCount()
        {
            // Same rule as GetMaxEshopCount, applied to the MaxUserCount session value.
            if (!ProductController.SupportOp(ProductOp.EShopOp))
            {
                return 99999;
            }

            return Convert.ToInt32(CurrentSession["MaxUserCount"]);
        }

        public static void CheckExpireDate(DbHelper dbHelper)
        {
            DateTime now = DateTime.Now;
            DateTime validateDate = AppUtils.GetValidateDate();
            DateTime invalidateDate = AppUtils.GetInvalidateDate();

            // The start is compared with full date and time, but the end by date only. The service
            // therefore stays usable through the whole of its last day and fails from the next
            // midnight.
            CheckError(now < validateDate, "您订购的服务还没生效！");
            CheckError(now.Date > invalidateDate.Date, "您订购的服务已经过期，请续费！");
        }

        public static bool GetUserConfig(UserConfigTypes config)
        {
            using (DbHelper dbHelper = CreateDbHelper())
            {
                // Opens and disposes a helper just for this read; inside an existing connection,
                // use the overload that takes a DbHelper.
                return UserConfigHelper.GetUserConfig(dbHelper, config);
            }
        }

        public static bool GetUserConfig(DbHelper dbHelper, UserConfigTypes config)
        {          
            return UserConfigHelper.GetUserConfig(dbHelper, config);
        }

        public static bool LoginUserIsAdmin()
        {
            // Unboxes the IsAdmin session value, which must hold a bool.
            return (bool)AppUtils.CurrentSession["IsAdmin"];
        }

        public static void CheckLoginUserIsAdmin()
        {
            if (!LoginUserIsAdmin()) throw new Exception("此项功能只有超级用户才能使用！");
        }

        public static decimal Round(decimal d, int decimals)
        {
            // Midpoints round away from zero rather than to even. Round(2.5m, 0) gives 3 and
            // Round(-2.5m, 0) gives -3, where the default would give 2 and -2.
            return Math.Round(d, decimals, MidpointRounding.AwayFromZero);
        }

        public static decimal Round(decimal d)
        {
            // Rounds to four decimals, so 1.23455 becomes 1.2346.
            return Round(d, 4);
        }

        public static string GetParTypeId(string typeId)
        {
            if (string.IsNullOrEmpty(typeId)) throw new Exception("TypeId不能为空！");

            // Type ids consist of one five-character segment per level, and removing the last
            // segment gives the parent. A first-level id such as "00001" yields the root "00000".
            // An id shorter than five characters makes Substring throw
            // ArgumentOutOfRangeException.
            string parTypeId = typeId.Substring(0, typeId.Length - 5);
            if (string.IsNullOrEmpty(parTypeId)) parTypeId = "00000";
            return parTypeId;
        }

        public static string[] SplitTypeId(string typeId)
        {
            if (string.IsNullOrEmpty(typeId)) throw new Exception("TypeId不能为空！");

            // Returns every ancestor prefix, including the id itself. "0000100002" has level 2 and
            // yields ["00001", "0000100002"]; characters beyond a multiple of five are ignored.
            int level = typeId.Length / 5;
            string[] typeIds = new string[level];
            for (int i = 0; i < level; i++)
            {
                typeIds[i] = typeId.Substring(0, i * 5 + 5);
            }
            return typeIds;
        }

        public static int GetTypeIdLevel(string typeId)
        {
            if (string.IsNullOrEmpty(typeId)) throw new Exception("TypeId不能为空！");
            // The root id counts as level 0. Any other id counts one level per five characters, so
            // "00001" is 1 and "0000100002" is 2.
            if (typeId == "00000") return 0;
            return typeId.Length / 5;
        }

        public static void CheckCommonFilterMode(string filterMode)
        {
            // Only these five modes are accepted. The comparison is case-sensitive, and anything
            // else, including null, throws.
            if (filterMode == "quickquery") return;
            if (filterMode == "fullname") return;
            if (filterMode == "usercode") return;
            if (filterMode == "namepy") return;
            if (filterMode == "ptypeids") return;

            throw new Exception("无效的过滤模式！");
        }


        public static Exception HandleSoapException(Exception ex)
        {
            // For a SoapException, the message is reduced to the text after its second colon (or
            // its only colon) and cut near the next space. That text is wrapped in a new plain
            // Exception without the original as inner exception. Other exceptions are returned as
            // they are.
            if (ex is System.Web.Services.Protocols.SoapException)
            {
                string sr = ex.Message;
                int index = sr.IndexOf(":");
                if (index >= 0)
                {
                    int index2 = sr.IndexOf(":", index + 1);
                    if (index2 >= 0)
                    {
                        index = index2;
                    }
                    sr = sr.Substring(index + 1).Trim();

                    index2 = sr.IndexOf(" ");
                    if (index2 > 0)
                    {
                        sr = sr.Substring(0, index2 - 1).Trim();
                    }
                }
                return new Exception(sr);
            }
            return ex;
        }
         
        public static bool Iniover()
        {
            // Opens its own helper. The flag is on only when the stored iniover value is exactly
            // "1".
            using (DbHelper dbHelper = CreateDbHelper())
            {
                return Iniover(dbHelper);
            }
        }

        public static void SetInioverForTestOnly(bool value)
        {
            inioverFlag = value;
        }

        public static bool Iniover(DbHelper dbHelper)
        {
            return AppUtils.GetSysData(dbHelper, "iniover", "0") == "1";
        }

        public static string GetSysData(string subName, string defaultValue)
        {
            using (DbHelper dbHelper = CreateDbHelper())
            {
                return GetSysData(dbHelper, subName, defaultValue);
            }
        }

        public static string GetSysData(DbHelper dbHelper, string subName, string defaultValue)
        {
            // Reads the setting for the session's profile; when no row exists, defaultValue is
            // returned unchanged.
            string sqlCommandText = @"select subvalue from sysdata 
                             where subname =@subname and profileid = @profileid";
            dbHelper.AddParameter("@subname", subName);
            dbHelper.AddParameter("@profileid", GetProfileId());

            IHashObject row = dbHelper.SelectFirstRow(sqlCommandText);
            if (row == null) return defaultValue;
            return (string)row["subvalue"];
        }

        public static void SetSysData(DbHelper dbHelper, string subName, string subValue)
        {
            // Tries an update first and inserts a new sysdata row only when the update reported no
            // affected row.
            ulong profileid = GetProfileId();

            dbHelper.AddParameter("@subname", subName);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@subValue", subValue);
            int count = dbHelper.ExecuteNonQuerySQL("update sysdata set subvalue=@subvalue where subname =@subname and profileid=@profileid ");
            if (count == 0)
            {
                dbHelper.AddParameter("@subname", subName);
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@subValue", subValue);

                dbHelper.ExecuteNonQuerySQL("insert into sysdata (subname, subvalue, profileid) values (@subname, @subvalue, @profileid)");
            }
        }

        public static T GetSysData<T>(DbHelper dbHelper, string subName, string defaultValue,ulong profileId)
        {
            string value = GetSysData(dbHelper, subName, defaultValue, profileId);
            // Converts the stored text, or the default when no row exists, with
            // Convert.ChangeType: "3000" becomes int 3000, and text that cannot be read as T
            // throws FormatException.
            return (T)Convert.ChangeType(value, typeof(T));
        }

        public static string GetSysData(DbHelper dbHelper, string subName, string defaultValue, ulong profileId)
        {
            // Same query as the session-profile overload, but the profile id is passed in, so no
            // session profile id is read.
            string sqlCommandText = @"select subvalue from sysdata 
                             where subname =@subname and profileid = @profileid";
            dbHelper.AddParameter("@subname", subName);
            dbHelper.AddParameter("@profileid", profileId);

            IHashObject row = dbHelper.SelectFirstRow(sqlCommandText);
            if (row == null) return defaultValue;
            return (string)row["subvalue"];
        }

        public static T GetSysData<T>(DbHelper dbHelper, string subName, string defaultValue)
        {
            // Reads the session profile id and forwards to the overload that takes an explicit
            // profile id.
            return GetSysData<T>(dbHelper, subName, defaultValue, GetProfileId());
        }

        public static ulong GetBaseInfoRootId(DbHelper dbHelper, string tableName)
        {
            // The id of the root row (typeid '00000') is cached per table name in the session, so
            // the table is only queried while that entry is empty. tableName is inserted into the
            // SQL text as a quoted identifier, not as a parameter.
            string cacheKey = tableName + "_rootid";
            if (AppUtils.CurrentSession[cacheKey] == null)
            {
                dbHelper.AddParameter("@profileid", GetProfileId());
                object objectId = dbHelper.ExecuteScalerSQL(string.Format("select id from `{0}` where profileid=@profileid and typeid='00000' ", tableName));

                AppUtils.CurrentSession[cacheKey] = DbHelper.ParseCuid(objectId);
            }

            return (ulong)AppUtils.CurrentSession[cacheKey];
        }

        public static void CheckBrowser(HttpRequest request)
        {
            string type = request.Browser.Type;
        }

        /// <summary>
        /// 格式化成本价。
        /// 如果没有查看成本价权限则改为 ***。
        /// </summary>
        /// <param name="table"></param>
        /// <param name="costPriceFields"></param>
        public static DataTable FormatCostPrice(DataTable table, params string[] costPriceFields)
        {
            // Users holding the look-cost-price right get the table back unchanged.
            if (UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute)) return table;

            IDictionary<string, object> costPriceFieldDict = new Dictionary<string, object>();
            foreach (string field in costPriceFields)
            {
                costPriceFieldDict[field] = null;
            }

            // The same table object is rebuilt in place, so every reference the caller holds sees
            // the masked result. The data is copied aside and Reset clears columns, rows and
            // constraints. Columns are re-added with only name and type, and cost columns become
            // string so they can hold "***".
            DataTable srcTable = table.Copy();
            table.Reset();

            foreach (DataColumn column in srcTable.Columns)
            {
                Type type = column.DataType;
                if (costPriceFieldDict.ContainsKey(column.ColumnName)) type = typeof(string);
                table.Columns.Add(column.ColumnName, type);
            }

            foreach (DataRow srcRow in srcTable.Rows)
            {
                DataRow dataRow = table.NewRow();
                foreach (DataColumn column in table.Columns)
                {
                    if (costPriceFieldDict.ContainsKey(column.ColumnName))
                        dataRow[column.Ordinal] = "***";
                    else
                        dataRow[column.Ordinal] = srcRow[column.Ordinal];
                }
                table.Rows.Add(dataRow);
            }

            return table;
        }

        /// <summary>
        /// 格式化成本价。
        /// 如果没有查看成本价权限则改为 ***。
        /// </summary>
        /// <param name="list"></param>
        /// <param name="costPriceFields"></param>
        public static IHashObjectList FormatCostPrice(
            IHashObjectList list,
            params string[] costPriceFields)
        {
            // Masks in place by writing "***" into each listed field of every row, which also adds
            // the field to rows that lacked it.
            if (UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute)) return list;

            foreach (IHashObject row in list)
            {
                foreach (string field in costPriceFields)
                {
                    row[field] = "***";
                }
            }

            return list;
        }

        /// <summary>
        /// 格式化成本价。
        /// 如果没有查看成本价权限则改为 ***。
        /// </summary>
        /// <param name="num"></param>
        /// <returns></returns>
        public static string FormatCostPrice(decimal num)
        {
            // The format has no 0 placeholder, so 0 shows as an empty string and 0.5 as ".5".
            // Users without the right always see "***".
            if (UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute)) return num.ToString("##############.####");

            return "***";
        }

        public static string RalrarixHomeWebSite
        {
            get
            {
                return ConfigurationManager.AppSettings["RalrarixHomeWebSite"];
            }
        }

        public static string VelmeLixWebSite
        {
            get
            {
                return ConfigurationManager.AppSettings["VelmeLixWebSite"];
            }
        }

        public static string Get51laSrcipt()
        {
            // A missing 51laEnabled setting converts to false and yields an empty string. A
            // non-boolean text makes Convert.ToBoolean throw FormatException.
            bool need51laSrcipt = Convert.ToBoolean(ConfigurationManager.AppSettings["51laEnabled"]);

            if (!need51laSrcipt) return string.Empty;

            return @"<script language='javascript' type='text/javascript' src='http://js.users.51.la/YOUR_SITE_ID.js'></script>
                      <noscript>
                        <a href='http://www.51.la/?YOUR_SITE_ID' target='_blank'>
                          <img alt='&#x6211;&#x8981;&#x5566;&#x514D;&#x8D39;&#x7EDF;&#x8BA1;' src='http://img.users.51.la/YOUR_SITE_ID.asp' style='border:none;margin-top:8px;' />
                        </a>
                      </noscript>";
        }

        public static ProfileState GetProfileState(DbHelper dbHelper)
        {
            return GetProfileState(dbHelper, GetProfileId());
        }

        public static ProfileState GetProfileState(DbHelper dbHelper,ulong profileid)
        {
            dbHelper.AddParameter("@profileid", profileid);
            // A profile without a profileState row counts as Normal. Otherwise the stored integer
            // is cast to ProfileState without a range check, so an undefined number gives an
            // unnamed enum value.
            IHashObject row = dbHelper.SelectFirstRow("select subvalue from sysdata where subname='profileState' and profileid=@profileid");
            if (row == null) return ProfileState.Normal;

            return (ProfileState)int.Parse(row["subvalue"].ToString());
        }

        public static void SetProfileState(ProfileState state)
        {
            using (DbHelper dbHelper = CreateDbHelper())
            {
                SetProfileState(dbHelper, state);
            }
        }

        public static void SetProfileState(DbHelper dbHelper, ProfileState state)
        {
            // Stores the enum's integer value through SetSysData's update-or-insert, in the form
            // GetProfileState parses back.
            SetSysData(dbHelper, "profileState", ((int)state).ToString());
        }

        /// <summary>
        /// 本账套使用期间数。
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        public static int GetPeriod(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", GetProfileId());
            // A missing row or an empty subvalue both mean period 1. Any other text must parse as
            // an int, or int.Parse throws.
            IHashObject row = dbHelper.SelectFirstRow("select * from sysdata where subname='period' and profileid=@profileid");
            if (row == null) return 1;

            if (string.IsNullOrEmpty(row["subvalue"] as string)) return 1;
            return int.Parse(row["subvalue"] as string);
        }

        public static bool ProfileCanModify()
        {
            using (DbHelper dbHelper = CreateDbHelper())
            {
                return ProfileCanModify(dbHelper);
            }
        }

        public static bool ProfileIsDemo(DbHelper dbHelper)
        {
            // Decided by the connected database name alone: any name containing "demo" in any
            // letter case counts.
            return dbHelper.Connection.Database.ToLower().Contains("demo");
        }

        public static bool ProfileCanModify(DbHelper dbHelper)
        {
            // Only the Normal state allows changes; any other stored state makes the profile
            // read-only.
            return GetProfileState(dbHelper) == ProfileState.Normal;
        }

        public static bool ProfileCanModify(DbHelper dbHelper, ulong profileid)
        {
            return GetProfileState(dbHelper, profileid) == ProfileState.Normal;
        }

        public static void CheckProfileCanModify()
        {
            using (DbHelper dbHelper = CreateDbHelper())
            {
                CheckProfileCanModify(dbHelper);
            }
        }

        public static void CheckProfileCanModify(DbHelper dbHelper)
        {
            // Throws the historical-profile message for every state other than Normal.
            if (!ProfileCanModify(dbHelper)) throw new Exception("当前账套为历史账套，不能做任何数据修改！");
        }

        public static void CheckProfileCanModify(DbHelper dbHelper, ulong profileid)
        {
            if (!ProfileCanModify(dbHelper, profileid)) throw new Exception("当前账套为历史账套，不能做任何数据修改！");
        }

        public static string GetPrevMonthATypeTTLField(DbHelper dbHelper)
        {
            // Picks the previous period's column: period 3 gives "ttl02" and period 12 gives
            // "ttl11". Period 1, which is also the result of a missing period row, falls back to
            // "total00".
            int period = GetPeriod(dbHelper);
            int prevPeriod = period - 1;

            string ttlField = "total00";
            if (prevPeriod > 0) ttlField = "ttl" + prevPeriod.ToString("00");
            return ttlField;
        }

        /// <summary>
        /// 考察基础资料是否有子项资料。
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="tableName"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        public static bool BaseInfoHasGrandchildren(DbHelper dbHelper, string tableName, ulong id)
        {
            // Counts non-deleted rows of the session profile whose parid is the given id, so only
            // direct children are checked. tableName is put into the SQL text as given.
            dbHelper.AddParameter("@profileid", GetProfileId());
            dbHelper.AddParameter("@id", id);
            string command = string.Format(@" SELECT count(*) count FROM {0} a
                   WHERE a.parid = @id AND a.deleted = 0 AND a.profileid = @profileid ", tableName);
            int count = dbHelper.ExecuteIntSQL(command);
            return count > 0;
        }

        public static bool BaseInfoHasGrandchildren(DbHelper dbHelper, string tableName, string typeid)
        {
            // An empty type id means the root "00000". The result is true when the non-deleted
            // rows directly under that type report a positive total of sonnum.
            if (string.IsNullOrEmpty(typeid)) typeid = "00000";
            dbHelper.AddParameter("@profileid", GetProfileId());
            dbHelper.AddParameter("@typeid", typeid);
            string command = string.Format(@" SELECT sum(sonnum) count FROM {0} a
                   WHERE a.partypeid = @typeid AND a.deleted = 0 AND a.profileid = @profileid ", tableName);
            int count = dbHelper.ExecuteIntSQL(command);
            return count > 0;
        }

        /// <summary>
        /// 获取指定分类下，非系统行的资料id并串存放。
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="typeId_Template">数组形式的typeid模板</param>
        /// <returns></returns>
        public static string GetATypeIds(DbHelper dbHelper, params string[] typeId_Template)
        {
            // Only leaf rows (sonnum=0) that are not deleted are selected. Their ids are returned
            // as a comma-separated list through GetCommaText.
            string sqlCommandText = @"select id from atype where profileid=@profileid and sonnum=0 and deleted=0 ";

            string templates = string.Empty;
            int index = 0;
            foreach (string template in typeId_Template)
            {
                string paramName = "@typeid" + index;
                // Each template becomes its own prefix parameter, so two templates give "or typeid
                // like @typeid0 or typeid like @typeid1 ". TrimStart then strips the leading 'o'
                // and 'r' characters before the list is wrapped in parentheses.
                templates += string.Format("or typeid like {0} ", paramName);
                dbHelper.AddParameter(paramName, GetLeftLikeStr(template));
                index++;
            }
            sqlCommandText += string.Format(" and ({0})", templates.TrimStart("or".ToCharArray()));

            dbHelper.AddParameter("@profileid", GetProfileId());
            IHashObjectList dataList = dbHelper.Select(sqlCommandText);

            return GetCommaText(dataList, "id");
        }

        public static T FetchValue<T>(IDictionary<string, object> data, string key)
        {
            // With no default, a missing value becomes 0 for value types and "" for strings.
            return FetchValue<T>(data, key, null);
        }

        public static T FetchValue<T>(IDictionary<string, object> data, string key, object defaultValue)
        {
            // A missing key and DBNull are treated alike. The final Convert.ChangeType converts
            // both stored values and defaults to T, so FetchValue<decimal>(d, "x", "1.5") returns
            // 1.5 when x is absent.
            object value = null;
            if (data.ContainsKey(key))
            {
                value = data[key];
                if (value == DBNull.Value) value = null;
            }

            if (value == null)
            {
                if (defaultValue != null) value = defaultValue;
                else if (typeof(T).IsSubclassOf(typeof(ValueType))) value = 0;
                else if (typeof(T) == typeof(string)) value = string.Empty;
            }

            return (T)Convert.ChangeType(value, typeof(T));
        }

        public static void CheckError(bool isError, string errorText)
        {
            // Callers pass the failure condition, not the success condition; true throws a plain
            // Exception carrying errorText.
            if (isError) throw new Exception(errorText);
        }

        public static void CheckVerifyCode(string verifycode)
        {
            // The code must exactly equal the last generated VerificationCode value. The
            // comparison is case-sensitive, and a null or empty code always fails.
            if (string.IsNullOrEmpty(verifycode) ||
                Carpa.Web.Script.UI.VerificationCode.LastValue != verifycode)
            {
                throw new Exception("验证码不正确");
            }
        }

        public static void CheckVerifyCode(IHashObject data, string verifycodeKey)
        {
            // A missing key yields "" through FetchValue, which then fails the empty check.
            string verifycode = AppUtils.FetchValue<string>(data, verifycodeKey);
            CheckVerifyCode(verifycode);
        }

        public static void CheckVerifyCode(IHashObject data)
        {
            CheckVerifyCode(data, "verifycode");
        }

        public static void CheckInvokeParams(string agentId, string version, string timestamp, string p, string sign)
        {
            // The MD5 of agentId, version, timestamp, p and the agent's key, concatenated in that
            // order, must equal sign exactly, including letter case. An agent without a configured
            // key fails before any hashing. A timestamp that DateTime.Parse rejects throws
            // FormatException only after the signature has matched.
            string signKey = GetSignKey(agentId);
            if (string.IsNullOrEmpty(signKey)) throw new Exception("无效的方法调用！");
            string data = agentId + version + timestamp + p + signKey;
            string sign2 = NarniaUtils.EncryptUtils.MD5(data);
            if (sign2 != sign) throw new Exception("无效的方法调用！");

            DateTime dateTime = DateTime.Parse(timestamp);
            // The timestamp must lie within five minutes either side of the server clock. One six
            // minutes old makes dateTime.AddMinutes(5) earlier than now and is rejected, while one
            // four minutes old passes.
            if (dateTime.AddMinutes(5) < DateTime.Now || dateTime.AddMinutes(-5) > DateTime.Now) throw new Exception("调用超时！");
        }

        private static string GetSignKey(string agentId)
        {
            // Agent "0" uses the GraspSignKey constant. Any other agent reads the
            // SignKey_<agentId> app setting, which is null when that setting is absent.
            if (agentId == "0") return GraspSignKey;

            string key = "SignKey_" + agentId;
            return ConfigurationManager.AppSettings[key];
        }

        #region GetCommaText

        public static string GetCommaText(IHashObjectList dataList, string key)
        {
            return GetCommaText(dataList, key, false);
        }

        /// <summary>
        /// Forwards to GetCommaText2 by treating the list as a non-generic IList.
        /// </summary>
        public static string GetCommaText(IHashObjectList dataList, string key, bool quoted) { return GetCommaText2((IList)dataList, key, quoted); }

        public static string GetCommaText2(IList dataList, string key)
        {
            return GetCommaText2(dataList, key, false);
        }

        public static string GetCommaText2(IList dataList, string key, bool quoted)
        {
            // Joins row[key] of every row with commas, optionally wrapping each value in single
            // quotes. Ids 3 and 5 give "3,5" or "'3','5'", and an empty list gives "".
            StringBuilder buff = new StringBuilder();
            foreach (IHashObject row in dataList)
            {
                if (buff.Length > 0) buff.Append(',');
                if (quoted) buff.Append('\'');
                buff.Append(row[key]);
                if (quoted) buff.Append('\'');
            }
            return buff.ToString();
        }
        #endregion


        public static Hashtable FillData(
            IHashObjectList destList,
            IHashObjectList dataList,
            string idField,
            params string[] fillFields)
        {
            // Matches destination rows and data rows on the same field name, building a new index
            // from destList.
            return FillData(destList, dataList, idField, idField, null, fillFields);
        }

        public static Hashtable FillData(
            Hashtable indexes,
            IHashObjectList dataList,
            string idField,
            params string[] fillFields)
        {
            // Reuses an index returned by an earlier FillData call, so no destination list or
            // destination key field is needed. idField names the key field in dataList.
            return FillData(null, dataList, null, idField, indexes, fillFields);
        }

        public static Hashtable FillData(
            IHashObjectList destList,
            IHashObjectList dataList,
            string idField1,
            string idField2,
            Hashtable indexes,
            params string[] fillFields)
        {
            // The index maps each destination row's idField1 value, as a string, to the row
            // itself. Hashtable.Add throws ArgumentException when two destination rows share a
            // key.
            if (indexes == null)
            {
                indexes = new Hashtable();
                foreach (IHashObject row in destList)
                {
                    indexes.Add(row[idField1].ToString(), row);
                }
            }

            foreach (IHashObject row in dataList)
            {
                IHashObject destRow = (IHashObject)indexes[row[idField2].ToString()];
                // A data row with no matching destination row is skipped. A missing id field in a
                // data row throws.
                if (destRow == null) continue;

                // With explicit fill fields, only those are copied, and a field missing from the
                // data row is written as null. Without any, every data field except idField2 is
                // copied over the destination row.
                if (fillFields.Length > 0)
                {
                    foreach (string field in fillFields)
                    {
                        object value2 = null;
                        if (row.ContainsKey(field)) value2 = row[field];
                        destRow[field] = value2;
                    }
                }
                else
                {
                    foreach (KeyValuePair<string, object> pair in row)
                    {
                        if (pair.Key == idField2) continue; //没必要覆盖基础资料的id信息.
                        destRow[pair.Key] = pair.Value;
                    }
                }
            }

            // The index is returned so that further data lists can be merged into the same rows
            // without rebuilding it.
            return indexes;
        }

        /// <summary>
        /// 获取指定商品的拼音首字，不包含中间的空格符号。
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string GetPinyinCode(string text)
        {
            try
            {
                // Any exception from the conversion is swallowed and reported as an empty code.
                return StringUtils.GetPinyinCode(text);
            }
            catch
            {
                return string.Empty;
            }
        }

        public static ulong GetATypeId(DbHelper dbHelper, string typeId)
        {
            // Uses the cached typeId-to-id map of the session profile; a type id not in the map
            // throws KeyNotFoundException.
            Dictionary<string, ulong> atypes = GetATypes(dbHelper, GetProfileId());
            return atypes[typeId];
        }

        public static string GetATypeTypeId(DbHelper dbHelper, ulong id)
        {
            // Reverse lookup through the cached id-to-typeId map; an unknown id throws
            // KeyNotFoundException.
            Dictionary<ulong, string> atypes = GetATypes2(dbHelper, GetProfileId());
            return atypes[id];
        }

        /// <summary>
        /// 返回文本型id对应数值型id的缓存列表。
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <returns></returns>
        public static Dictionary<string, ulong> GetATypes(DbHelper dbHelper, ulong profileId)
        {
            // The cache key joins the profile id and a suffix, so profile 7 uses "7__atypes" and
            // several profiles can be cached in one session.
            string cacheKey = profileId + "__atypes";
            if (AppUtils.CurrentSession[cacheKey] == null)
            {
                LoadATypes(dbHelper, profileId);
            }

            return (Dictionary<string, ulong>)AppUtils.CurrentSession[cacheKey];
        }

        /// <summary>
        /// 返回数值型id对应文本型id的缓存列表。
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="profileId"></param>
        /// <returns></returns>
        public static Dictionary<ulong, string> GetATypes2(DbHelper dbHelper, ulong profileId)
        {
            string cacheKey = profileId + "__atypes2";
            // LoadATypes fills both directions together, so a miss on either map reloads both.
            if (AppUtils.CurrentSession[cacheKey] == null)
            {
                LoadATypes(dbHelper, profileId);
            }

            return (Dictionary<ulong, string>)AppUtils.CurrentSession[cacheKey];
        }

        private static void LoadATypes(DbHelper dbHelper, ulong profileId)
        {
            dbHelper.AddParameter("@profileid", profileId);
            // Only rows with sysrow=1 are loaded into the maps.
            DataTable table = dbHelper.ExecuteSQL(" select id, typeId from atype where profileid = @profileid and sysrow=1");

            Dictionary<string, ulong> dict = new Dictionary<string, ulong>();
            Dictionary<ulong, string> dict2 = new Dictionary<ulong, string>();
            foreach (DataRow row in table.Rows)
            {
                string typeId = (string)row["typeId"];
                // The id cell is unboxed straight to ulong, so the column must arrive as an
                // unsigned 64-bit value. A repeated type id or id makes Dictionary.Add throw
                // ArgumentException.
                ulong id = (ulong)row["id"];
                dict.Add(typeId, id);
                dict2.Add(id, typeId);
            }

            // Stored under exactly the keys that GetATypes and GetATypes2 read.
            AppUtils.CurrentSession[profileId + "__atypes"] = dict;
            AppUtils.CurrentSession[profileId + "__atypes2"] = dict2;
        }

        /// <summary>
        /// 获取上周的周一和周日日期。
        /// </summary>
        /// <returns></returns>
        public static PreviousWeek GetPreviousWeek()
        {
            // DayOfWeek counts Sunday as 0, and mapping it to 7 numbers the days Monday 1 through
            // Sunday 7. On a Wednesday (x=3) the range runs from 9 to 3 days ago; on a Sunday it
            // runs from 13 to 7 days ago. Both ends keep the current time of day.
            int x = (int)DateTime.Now.DayOfWeek;
            PreviousWeek week = new PreviousWeek();
            if (x == 0) x = 7;
            week.beginDate = DateTime.Now.AddDays(-x - 6);
            week.endDate = DateTime.Now.AddDays(-x);
            return week;
        }

        /// <summary>
        /// 登录用户登录时间检查。
        /// </summary>
        /// <param name="row"></param>
        public static void CheckUserLoginTime(IHashObject row)
        {
            DateTime now = DateTime.Now;
            DateTime today = now.Date;

            // The date window is only evaluated when loginx_enddate is set. A missing start date
            // then leaves no lower bound.
            if (row["loginx_enddate"] != DBNull.Value)
            {
                DateTime startDate = DateTime.MinValue;
                if (row["loginx_startdate"] != DBNull.Value) startDate = (DateTime)row["loginx_startdate"];
                DateTime endDate = (DateTime)row["loginx_enddate"];
                CheckError(today >= startDate && today <= endDate, "当前时间您没有登陆权限！");
            }

            System.DayOfWeek dow = now.DayOfWeek;
            // The weekday column name comes from the lower-cased enum name, so Monday reads
            // loginx_monday. The row must therefore hold one bool column per weekday.
            string columnName = "loginx_" + Enum.GetName(typeof(System.DayOfWeek), dow).ToLower();
            CheckError((bool)row[columnName], "当前时间您没有登陆权限！");

            // Start and end times are stored as text such as "08:30" and compared against the
            // current time of day.
            TimeSpan startTime = ConvertToTimeSpan((string)row["login_starttime"]);
            TimeSpan endTime = ConvertToTimeSpan((string)row["login_endtime"]);
            TimeSpan today_Time = now.TimeOfDay;
            CheckError(today_Time < startTime || today_Time > endTime, "当前时间您没有登陆权限！");
        }

        public static TimeSpan ConvertToTimeSpan(string text)
        {
            string[] strs = text.Split(':');
            // An hour of 24 is rewritten as one day plus the minutes, so "24:00" becomes
            // "1.00:00"; any seconds after the minutes are dropped in that case.
            if (strs[0] == "24") return TimeSpan.Parse("1.00:" + strs[1]);
            return TimeSpan.Parse(text);
        }

        public static void ClearCachedPTypePropInfos()
        {
            string cacheKey = "__PTypePropInfos";
            // Clearing the entry makes the next read of PTypePropInfos reload through
            // PTypePropInfoLoader.
            AppUtils.CurrentSession[cacheKey] = null;
        }

        public static PTypePropInfos PTypePropInfos
        {
            get
            {
                string cacheKey = "__PTypePropInfos";
                // Loaded once per session and then served from the session until
                // ClearCachedPTypePropInfos runs.
                object cachedValue = AppUtils.CurrentSession[cacheKey];
                if (cachedValue == null)
                {
                    cachedValue = PTypePropInfoLoader.Load();
                    AppUtils.CurrentSession[cacheKey] = cachedValue;
                }

                return (PTypePropInfos)cachedValue;
            }
        }

        /// <summary>
        /// 补充资料属性列表的上下文脚本变量数据。
        /// </summary>
        /// <param name="context"></param>
        public static void PreparePTypePropInfosContext(ScriptContext context)
        {
            PTypePropInfos propInfos = AppUtils.PTypePropInfos;
            // Fills the script context with the profile-wide enabled flags and titles for the
            // three product properties.
            context["propEnabled"] = propInfos.GetPropEnabled();
            context["prop1Enabled"] = propInfos.GetPropEnabled(1);
            context["prop2Enabled"] = propInfos.GetPropEnabled(2);
            context["prop3Enabled"] = propInfos.GetPropEnabled(3);
            context["prop1Title"] = propInfos.GetPropTitle(1);
            context["prop2Title"] = propInfos.GetPropTitle(2);
            context["prop3Title"] = propInfos.GetPropTitle(3);
        }

        public static bool ProductExisted()
        {
            using (DbHelper dbHelper = CreateDbHelper())
            {
                // The root type row '00000' is excluded, so only real products are counted.
                string sqlCommandText = @"select count(1) from ptype where deleted = 0  and profileid = @profileid and typeid <> '00000'";
                dbHelper.AddParameter("@profileid", GetProfileId());

                DataRow dr = dbHelper.ExecuteFirstRowSQL(sqlCommandText);
                if (dr == null) return false;

                return (Convert.ToInt16(dr[0]) == 0) ? false : true;
            }
        }

        /// <summary>
        /// 补充资料属性列表的上下文脚本变量数据,依赖ptypeprops表某些商品的单据属性。
        /// </summary>
        /// <param name="context"></param>
        /// <param name="ptypeid"></param>
        public static void PreparePTypePropInfosContext(ScriptContext context, ulong ptypeid)
        {
            using (DbHelper dbHelper = CreateDbHelper())
            {
                // The enabled flags come from this product's own row, while titles still come from
                // the session-wide property infos. An unknown product id throws.
                string sqlCommandText = @"select prop1_enabled ,prop2_enabled,prop3_enabled from ptype where profileid = @profileid and id = @ptypeid";
                dbHelper.AddParameter("@profileid", GetProfileId());
                dbHelper.AddParameter("@ptypeid", ptypeid);

                IHashObject row = dbHelper.SelectFirstRow(sqlCommandText);
                if (row == null)
                {
                    throw new Exception("当前商品不存在");
                }


                PTypePropInfos propInfos = AppUtils.PTypePropInfos;

                bool prop1Enabled = (bool)row["prop1_enabled"];
                bool prop2Enabled = (bool)row["prop2_enabled"];
                bool prop3Enabled = (bool)row["prop3_enabled"];

                // propEnabled is true when any of the three flags is set.
                context["propEnabled"] = (prop1Enabled || prop2Enabled) ? true : prop3Enabled;
                context["prop1Enabled"] = prop1Enabled;
                context["prop2Enabled"] = prop2Enabled;
                context["prop3Enabled"] = prop3Enabled;

                context["prop1Title"] = propInfos.GetPropTitle(1);
                context["prop2Title"] = propInfos.GetPropTitle(2);
                context["prop3Title"] = propInfos.GetPropTitle(3);

            }
        }

        public static string GetPTypeDisplayName(
            string pfullname,
            string prop1name,
            string prop2name,
            string prop3name)
        {
            // Appends the non-empty property names in brackets, separated by "、": ("Shirt", "Red",
            // "", "XL") gives "Shirt(Red、XL)". When all three are empty, the plain name is
            // returned.
            if (string.IsNullOrEmpty(prop1name) &&
                string.IsNullOrEmpty(prop2name) &&
                string.IsNullOrEmpty(prop3name))
            {
                return pfullname;
            }
            else
            {
                StringBuilder displayName = new StringBuilder();
                displayName.Append(pfullname);
                displayName.Append("(");
                // index marks the position right after "(", so a separator is written only once a
                // name has already been appended.
                int index = displayName.Length;
                if (!string.IsNullOrEmpty(prop1name))
                {
                    if (displayName.Length > index) displayName.Append("、");
                    displayName.Append(prop1name);
                }
                if (!string.IsNullOrEmpty(prop2name))
                {
                    if (displayName.Length > index) displayName.Append("、");
                    displayName.Append(prop2name);
                }
                if (!string.IsNullOrEmpty(prop3name))
                {
                    if (displayName.Length > index) displayName.Append("、");
                    displayName.Append(prop3name);
                }
                displayName.Append(")");
                return displayName.ToString();
            }
        }

        /// <summary>
        /// 根据模板，计算实际运费。
        /// </summary>
        /// <param name="freightid"></param>
        /// <param name="Freightweight"></param>
        /// <param name="toAddress"></param>
        /// <returns></returns>
        public static decimal GetFreightFee(ulong freightid, decimal Freightweight, string toAddress)
        {
            // The weight arrives in kilograms and is compared in grams against the template's
            // baseweight and addweight.
            decimal Freightweight_Gram = Freightweight * 1000;//换成克

            using (DbHelper dbHelper = CreateDbHelper())
            {
                string str_Command = @"select * from freightfee_configdetail left join freightfee_config 
                                       on freightfee_configdetail.btypeid = freightfee_config.btypeid 
                                       where freightfee_configdetail.profileid=@profileid and freightfee_config.profileid=@profileid and 
                                       freightfee_configdetail.btypeid=@btypeid and freightfee_config.btypeid=@btypeid";
                dbHelper.AddParameter("@profileid", GetProfileId());
                dbHelper.AddParameter("@btypeid", freightid);
                IHashObjectList FreightList = dbHelper.Select(str_Command);

                IHashObject choosed_row = new HashObject();
                // No template rows for this btypeid means no freight fee.
                if (FreightList.Count == 0) return new decimal(0);

                toAddress = (toAddress == null) ? "" : toAddress;
                int str_length_max = 0;
                // With several rows, the row whose areas entry is the longest substring of the
                // destination address wins. areas may hold one name or a comma-separated list, and
                // rows with empty areas never match. A single row is used without matching.
                if (FreightList.Count != 1)
                {
                    string str_Areas;
                    foreach (HashObject row in FreightList)
                    {
                        str_Areas = row["areas"].ToString();
                        if (str_Areas == "")
                        {
                        }
                        else if (!str_Areas.Contains(","))
                        {
                            if (toAddress.Contains(str_Areas))
                            {
                                // Only a strictly longer match replaces the current choice, so on
                                // a tie the earlier row stays.
                                if (str_Areas.Length > str_length_max)
                                {
                                    choosed_row = row;
                                    str_length_max = str_Areas.Length;
                                }
                            }
                        }
                        else
                        {
                            string[] str_ary = str_Areas.Split(',');
                            foreach (var item in str_ary)
                            {
                                if (toAddress.Contains(item))
                                {
                                    if (item.Length > str_length_max)
                                    {
                                        choosed_row = row;
                                        str_length_max = item.Length;
                                    }
                                }
                            }
                        }
                    }
                }

                // When no area matched, or there was only one row, the first row is used.
                if (choosed_row.Count == 0) choosed_row = FreightList[0];

                // The fee is baseweightfee plus addweightfee for each started addweight step
                // beyond baseweight. For 2.3 kg (2300 g) with baseweight 1000, baseweightfee 10,
                // addweight 500 and addweightfee 4, ceil(1300/500) = 3 steps, giving 10 + 3 × 4 =
                // 22. At or below baseweight, only baseweightfee is charged.
                if (Freightweight_Gram > choosed_row.GetValue<decimal>("baseweight"))
                {
                    return FetchValue<decimal>(choosed_row, "baseweightfee") +
                        Math.Ceiling((Freightweight_Gram - choosed_row.GetValue<decimal>("baseweight")) / choosed_row.GetValue<decimal>("addweight")) *
                        FetchValue<decimal>(choosed_row, "addweightfee");
                }
                else
                {
                    return FetchValue<decimal>(choosed_row, "baseweightfee");
                }
            }           
        }

        public static bool EShopPublish
        {
            get
            {
                // A missing EShopPublish setting converts to false.
                return Convert.ToBoolean(ConfigurationManager.AppSettings["EShopPublish"]);
            }
        }

        public static bool IsTest
        {
            get
            {
                // Defaults to false when the session has no IsTest entry.
                object obj = CurrentSession["IsTest"];
                if (obj == null) return false;
                else
                    return (bool)obj;
            }
            set
            {
                CurrentSession["IsTest"] = value;
            }
        }

        /// <summary>
        /// 利用反射拼凑查询字符串
        /// </summary>
        /// <param name="Params"></param>
        /// <returns></returns>
        public static string GetCondition(string TablePreFix, object Params, List<string> ExceptProperty)
        {
            // Appends " and Prefix.Name" for each public property, followed directly by the
            // value's ToString, so each value must carry its own operator and operand. A property
            // Status holding "=1" with prefix t gives " and t.Status=1". Exclusions are matched
            // against the lower-cased property name, and a null property value throws
            // NullReferenceException.
            StringBuilder Condition = new StringBuilder();
            PropertyInfo[] PropertyList = Params.GetType().GetProperties();
            Condition.Append(" WHERE 1=1 ");
            for (int i = 0; i < PropertyList.Length; i++)
            {
                if (ExceptProperty != null && ExceptProperty.Contains(PropertyList[i].Name.ToLower()))
                {
                    continue;
                }

                Condition.Append(" and ");
                Condition.Append(TablePreFix + ".");
                Condition.Append(PropertyList[i].Name);
                Condition.Append(PropertyList[i].GetValue(Params, null).ToString());
            }

            return Condition.ToString();
        }

        /// <summary>
        /// 解析参数列表文本。
        /// </summary>
        /// <param name="paramText">例如: F3=123;F2=dafda;Description= '你好're' 2e3'</param>
        /// <param name="delimiterChar"></param>
        /// <returns></returns>
        public static IDictionary<string, string> ParseCustomParamsText(string paramText, char delimiterChar)
        {
            IDictionary<string, string> keyValues = new Dictionary<string, string>();
            // Splits on the delimiter, then on '='. With ';', "F3=123;F2=a=b;F1" yields F3 →
            // "123", F2 → "a=b" (later '=' signs are rejoined) and F1 → "". Empty pieces and empty
            // keys are skipped, and a repeated key makes Dictionary.Add throw ArgumentException.
            if (string.IsNullOrEmpty(paramText)) return keyValues;

            string[] pairs = paramText.Split(delimiterChar);
            foreach (string pair in pairs)
            {
                if (string.IsNullOrEmpty(pair)) continue;
                string[] parts = pair.Split('=');
                string key = parts[0];
                string value;
                if (parts.Length == 1)
                {
                    value = string.Empty;
                }
                else if (parts.Length == 2)
                {
                    value = parts[1];
                }
                else
                {
                    //用户的填写时，自动切掉了valueText本身包含的所有delimiterChar 字符。
                    StringBuilder valueText = new StringBuilder();
                    for (int i = 1; i < parts.Length; i++)
                    {
                        valueText.Append(parts[i]);
                        if (i != parts.Length - 1) valueText.Append('=');
                    }
                    value = valueText.ToString();
                }
                if (!string.IsNullOrEmpty(key)) keyValues.Add(key, value);
            }

            return keyValues;
        }

        public static bool IsDuplicateKeyException(Exception ex)
        {
            // Recognised only by the text "Duplicate entry" in the exception message, so errors
            // worded differently are not detected.
            return ex.Message.Contains("Duplicate entry");
        }
    }
}
