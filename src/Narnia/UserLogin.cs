/*
 * Serves the login page and its Ajax login calls: a request with an encrypted "p" parameter is
 * checked, decrypted and logged in at once, while any other request gets the login page, set up
 * from the product mode and a remembered-login cookie. Both the direct path and Login go through
 * LoginOp, which finds the company in the master database and then has DoLogin check the user
 * against that company's own database and fill the session. A cookie named after the product enum
 * keeps the last company, user, login type and window flag for five days. The product mode
 * (whether the e-shop operation is supported, and IsT5Own) decides which checks, links and expiry
 * rules apply.
 */
namespace Narnia
{
    using Carpa.Common;
    using Carpa.Data;
    using Carpa.Web.Ajax;
    using Carpa.Web.Common;
    using Carpa.Web.Script;
    using System;
    using System.Configuration;
    using System.Data;
    using System.Web;
    using System.Web.SessionState;

    public class UserLogin : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // A non-empty "p" means a direct login from another caller. The other query values are
            // checked against "p" before it is decrypted, so a request that fails
            // CheckInvokeParams never reaches the decryption or the login.
            string str = base.Request["p"];
            if (!string.IsNullOrEmpty(str))
            {
                string agentId = base.Request["AgentId"];
                string version = base.Request["Version"];
                string timestamp = base.Request["Timestamp"];
                string sign = base.Request["Sign"];
                AppUtils.CheckInvokeParams(agentId, version, timestamp, str, sign);
                str = NarniaUtils.EncryptUtils.RSADecrypt(str, "YOUR_RSA_PRIVATE_KEY_XML");
                // The decrypted text must hold CompanyName, UserName and Password keys; if one is
                // missing, the dictionary lookup throws before any login is attempted.
                var dictionary = NarniaUtils.UrlParamsUtils.ParseCustomUrlParams(str);
                this.LoginOp(dictionary["CompanyName"], dictionary["UserName"], dictionary["Password"], true);
                // This is set only after LoginOp returns; if the login throws, there is no agent
                // id in the session and no redirect.
                base.Session["LoginUserAgentId"] = agentId;
                base.Redirect("~/Main.gspx?DirectLogin=true");
            }
            else
            {

                // Standard mode: the e-shop operation is unsupported, or IsT5Own is set.
                if ((!ProductController.SupportOp(ProductOp.EShopOp) || ProductController.IsT5Own))
                {
                    // Convert.ToBoolean of a missing setting gives false, so without
                    // LoginPageEnabled the page redirects unless debug=1 is passed.
                    bool login_page_enabled = System.Convert.ToBoolean(System.Configuration.ConfigurationManager.AppSettings["LoginPageEnabled"]);
                    bool debug = base.Request["debug"] == "1";
                    if (!login_page_enabled && !debug)
                    {
                        base.Redirect(AppUtils.NarniaHomeWebSite + "Main.gspx");
                        return;
                    }                    
                    base.Context["loginUrl"] = "";
                }
                else
                {
                    // E-shop mode: the login link goes to the external authorization page when
                    // published, and to the local login page otherwise.
                    if (AppUtils.EShopPublish)
                        base.Context["loginUrl"] = "http://container.open.taobao.com/container?appkey=YOUR_APP_KEY";
                    else
                        base.Context["loginUrl"] = "EShop/TaobaoLogin.gspx";
                }

                // The defaults are login type "0" and a non-maximized window. The cookie written
                // by WriteToCookie replaces them and is URL-decoded here to match its encoding.
                IHashObject infor = new HashObject();
                infor["logintype"] = "0";
                infor["max"] = false;
                var logincookie = base.Request.Cookies["NarniaLogin" + ProductController.GetProductEnumName()];
                if (logincookie!=null)
                {
                    infor["companyname"] = HttpUtility.UrlDecode(logincookie["companyName"]);
                    infor["username"] = HttpUtility.UrlDecode(logincookie["userName"]);
                    infor["logintype"] = HttpUtility.UrlDecode(logincookie["loginType"]);
                    // The value was stored with bool.ToString(), so "True" or "False" parses back.
                    // A cookie with no max key gives null, which converts to false.
                    infor["max"] = Convert.ToBoolean(HttpUtility.UrlDecode(logincookie["max"]));
                }
                base.Context["data"] = infor;
                // These flags drive the page: the operator-type choice shows only in e-shop mode
                // without IsT5Own, registration only when the e-shop operation is unsupported, and
                // the label switches between the e-shop account and company wording.
                base.Context["Op_OperatorType"] = (ProductController.SupportOp(ProductOp.EShopOp) && !ProductController.IsT5Own);
                base.Context["Op_Register"] = !ProductController.SupportOp(ProductOp.EShopOp);
                base.Context["Op_CompanyOrTaobao"] = ProductController.SupportOp(ProductOp.EShopOp) ? "淘宝账号" : "公司";
            } 
        }
        /// <summary>
        /// Shared by the Ajax Login call and the direct login in Initialize; the direct path skips
        /// the verify code. The order is browser check, duplicate-session check, company lookup,
        /// optional e-shop company check, user login, then the cookie write.
        /// </summary>
        public string LoginOp(string companyName, string userName, string password, bool max)
        {
            AppUtils.CheckBrowser(Request);
            // Only a successful full login sets LoginUserId in the session; the expired result
            // from DoLogin leaves it unset, so this check does not block a retry.
            if (AppUtils.CurrentSession["LoginUserId"] != null)
                throw new Exception("您已经登录，不能重复登录！要想更换公司或用户，请先退出或重新打开一个浏览器。");
            var company_info = FindCompanyInfo(companyName);
            AppUtils.CheckError(company_info == null, "公司名错误！");
            if ((ProductController.SupportOp(ProductOp.EShopOp) && !ProductController.IsT5Own))
            {
                var reqobj = new Narnia.EShop.TaoBaoRequest();
                reqobj.CheckCompanyInfo(company_info, companyName, "");
            }
            string r = DoLogin(userName, password, company_info);
            // The cookie is written with login type "1" for any result DoLogin returns, including
            // "expired" or a warning date.
            WriteToCookie("1", companyName, userName, max);
            return r;
        }
        [WebMethod]
        public string Login(string companyName, string userName, string password, string verifycode, bool max)
        {
            // The verify code is checked first, so a wrong code fails before any database work.
            AppUtils.CheckVerifyCode(verifycode);
            return this.LoginOp(companyName, userName, password, max);
            
        }
        [WebMethod]
        public void WriteAdminLoginTypeToCookie(bool max)
        {
            // Login type "0" with an empty company and user; the next page load shows that type
            // with blank fields.
            WriteToCookie("0", string.Empty, string.Empty, max);
        }

        private void WriteToCookie(string loginType, string companyName, string userName, bool max)
        {
            HttpCookie cookie = new HttpCookie("NarniaLogin" + ProductController.GetProductEnumName());
            cookie["companyName"] = HttpUtility.UrlEncode(companyName);
            cookie["userName"] = HttpUtility.UrlEncode(userName);
            cookie["loginType"] = loginType;
            cookie["max"] = max.ToString();
            // Each write replaces the cookie and gives it five more days from now.
            cookie.Expires = DateTime.Now.AddDays(5);
            HttpContext.Current.Response.Cookies.Add(cookie);
        }
        /// <summary>
        /// Queries the master database by company name, keeping only profiles with no end date. It
        /// returns the single row, or null when nothing matches, and throws when more than one row
        /// matches.
        /// </summary>
        internal DataRow FindCompanyInfo(string taobaoAccount)
        {           
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                dbHelper.AddParameter("@taobaoAccount", taobaoAccount);
                DataTable dt = dbHelper.ExecuteSQL(@"select c.id as companyid, c.name as companyname, c.contactor,c.phone,
                          p.id as profileid, p.databasename,
                          s.hostaddress,s.username,s.password, s.port,
                          ifnull(c.smsaccount, '') as smsaccount,
                          c.validateDate, c.invalidateDate, c.versionNo,c.eshopcount,c.usercount,pv.fullname vname
                        from company c 
                           left join profile p on c.id=p.companyid
                           left join server s on p.serverid=s.id
                           left join productversion pv on pv.id = c.versionno                           
                        where c.name=@taobaoAccount and p.enddate is null");
                if (dt.Rows.Count > 1)
                    throw new Exception("公司数据重复！请与任我行软件公司联系。");
                else if (dt.Rows.Count == 1)
                {
                    DataRow r = dt.Rows[0];
                    return r;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Returns "expired" for an expired standard-mode account, a long date string when the
        /// expiry is less than a month away (non-e-shop only), or an empty string otherwise. Any
        /// failed check throws.
        /// </summary>
        private string DoLogin(string userName, string password, DataRow row_profile)
        {
            string result = string.Empty;
            ulong profileId = (ulong)row_profile["profileid"];
            // The tenant connection string is built from the server and database columns of the
            // profile row before the tenant helper is created.
            AppUtils.ConnectionString = string.Format("Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
                row_profile["hostaddress"], row_profile["username"], 
                row_profile["password"], row_profile["databasename"],row_profile["port"]);

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", profileId);
                dbHelper.AddParameter("@userName", userName);
                // An admin row (sysid true) gets a power string of 2000 '1' characters in place of
                // its stored limit. The user must match by full name within the same profile on
                // both tables and must not be deleted.
                IHashObject row_employee = dbHelper.SelectFirstRow(@"select e.id,e.fullname,u.password,u.expiredate,u.sysid as isadmin,u.type,e.isstop,u.taobaologin,
                                    (case when u.sysid then repeat('1', 2000) else u.`limit` end) as userpowers,
                                    u.login_starttime, u.login_endtime, u.loginx_startdate, u.loginx_enddate,
                                    u.loginx_monday, u.loginx_tuesday, u.loginx_wednesday, u.loginx_thursday, u.loginx_friday, u.loginx_saturday, u.loginx_sunday 
                                    from employee e
                                         join loginuser u on e.id = u.etypeid 
                                    where 
                                         u.deleted=0 and e.fullname=@userName and e.profileid=@profileid and u.profileid=@profileid");
                if (row_employee == null)
                {
                    throw new Exception("您没有使用该系统的权限！ ");
                }
                // In e-shop mode without IsT5Own, an account marked taobaologin cannot use
                // password login.
                if (((bool)row_employee["taobaologin"]) && (ProductController.SupportOp(ProductOp.EShopOp) && !ProductController.IsT5Own))
                    throw new Exception(@"网络管理员：是您的淘宝店铺的主账号，
                        可以连接淘宝数据库，进行订单和数据的同步操作。网络管理员登录必须通过淘宝网登录页面进行授权登入！");

                // The stored password is compared with the MD5 of the given password as strings.
                if (StringUtils.MD5(password) != row_employee["password"].ToString())
                {
                    throw new Exception("密码不正确！");
                }
                if ((bool)row_employee["isstop"])
                {
                    throw new Exception("该用户职员已经被停用！");
                }
                ulong loginUserId = (ulong)row_employee["id"];

                AppUtils.CheckUserLoginTime(row_employee);

               
                // A null or DBNull expiry becomes DateTime.MinValue. In standard mode that counts
                // as already expired, so the user gets the "expired" result.
                DateTime expirdate = (DateTime)(row_employee["expiredate"] != null && row_employee["expiredate"] != DBNull.Value
                    ? row_employee["expiredate"] : DateTime.MinValue);
            
                if (ProductController.IsT5Own)
                {
                    // Under IsT5Own the company's invalidate date replaces the user's own expiry
                    // date.
                    expirdate = (DateTime)(row_profile["invalidatedate"] != null && row_profile["invalidatedate"] != DBNull.Value
                    ? row_profile["invalidatedate"]: DateTime.MinValue);
                }

                if (!ProductController.SupportOp(ProductOp.EShopOp) || ProductController.IsT5Own)
                {
                    // Only dates are compared, so an account that expires today still logs in. The
                    // values go to the page's own indexer and not to the session.
                    if (expirdate.Date < DateTime.Now.Date)
                    {
                        base["CompanyId"] = row_profile["companyid"];
                        base["ProfileId"] = profileId;
                        base["LoginUserId"] = row_employee["id"];
                        base["IsAdmin"] = row_employee["isadmin"];
                        base["UserPowers"] = row_employee["userpowers"];
                        base["SmsAccount"] = row_profile["smsaccount"];
                        base["UserType"] = row_employee["type"];
                        base["LoginUserName"] = row_employee["fullname"];
                        result = "expired";
                        return result; //不向session写数据，方便更换公司
                    }
                } 
                base.Session["CompanyId"] = row_profile["companyid"];
                base.Session["ProfileId"] = profileId;
                base.Session["LoginUserId"] = loginUserId;
                base.Session["ExpireDate"] = expirdate;
                base.Session["IsAdmin"] = row_employee["isadmin"];
                base.Session["TaobaoLogin"] = row_employee["taobaologin"];
                base.Session["UserPowers"] = row_employee["userpowers"];
                base.Session["SmsAccount"] = row_profile["smsaccount"];
                base.Session["UserType"] = row_employee["type"];                
                base.Session["LoginUserName"] = row_employee["fullname"];
                base.Session["corpname"] = row_profile["companyname"];
                base.Session["phone"] = row_profile["phone"];
                base.Session["contactor"] = row_profile["contactor"];
                base.Session["VersionNo"] = row_profile["versionno"];
                base.Session["ValidateDate"] = row_profile["validatedate"];
                base.Session["InvalidateDate"] = row_profile["invalidatedate"];
                base.Session["MaxEshopCount"] = row_profile["eshopcount"];
                base.Session["MaxUserCount"] = row_profile["usercount"];
                base.Session["VName"] = row_profile["vname"];

                // These steps run only after the session is filled, so the login log and the
                // online-user record see the completed login.
                base.Session["IsXcodeRelationMode"] = AppUtils.GetXcodeRelationMode(dbHelper);
                
                Narnia.Assistant.LogUtils.WriteLoginLog(dbHelper); //记用户登录的日志
                OnlineUserManager.Login(base.Session, profileId, loginUserId, base.Request.UserHostAddress);

                if (!ProductController.SupportOp(ProductOp.EShopOp))
                {                    
                    // This check uses the full time, not the date. For example, an expiry 20 days
                    // away returns its long date as a warning, while 40 days away returns an empty
                    // string.
                    if (expirdate < DateTime.Now.AddMonths(1))
                    result = expirdate.ToLongDateString();
                }
                return result;
            }
        }

        [WebMethod]
        public string GetProductVersion()
        {
            // Under IsT5Own a fixed name is returned; otherwise it returns the same product enum
            // name used in the login cookie name.
            if (ProductController.IsT5Own)
            {
                return "G6";
            }
            return ProductController.GetProductEnumName();
        }
    }
}
