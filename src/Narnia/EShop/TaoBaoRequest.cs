/*
 * Handles every callback this page gets from the Taobao open platform. A request without a query
 * string sends an anonymous visitor to the home site, and sends a logged-in user to the Taobao
 * authorization URL with authorize=true appended. That authorization callback binds the returned
 * TOP session key to the matching registered shop. A plain login callback reads the visitor nick,
 * registers a company on the master database if none exists, and renews an expired service window
 * from the subscription. It then points AppUtils.ConnectionString at the tenant database, fills
 * the session and redirects. Other pages read the session values it writes, such as
 * "currentEshopInfo", "taoBaoKey" and "LoginUserId".
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Assistant;
using Carpa.Web.Common;
using System.Text;
using Narnia.Home;

namespace Narnia.EShop
{
    public class TaoBaoRequest : DbPage
    {
        private const string invalidMsg = "非法访问！";
        public override void Initialize()
        {
            this.Context["ProductName"] = ProductController.GetProductName();
            this.Context["ProductSubName"] = ProductController.GetProductSubName();

            base.Initialize();

            AppUtils.CheckBrowser(Request);

            string url = Request.Url.ToString();
            // A URL without "?" carries no callback parameters, so the request is treated as an
            // entry or exit and only redirects.
            if (!url.Contains("?"))
            {
                HandleExit();
            }
            else
            {
                // Convert.ToBoolean returns false for a missing parameter, so such requests take
                // the login branch. A value other than "true" or "false" text throws a
                // FormatException.
                bool authorize = Convert.ToBoolean(Request["authorize"]);
                if (!authorize)
                {
                    VerifyLoginParams();
                    HandleLogin();
                }
                else
                {
                    VerifyAuthUrl(url);
                    HandleAuthorize();
                }
            }
        }

        /// <summary>
        /// The whole callback URL is checked by TaobaoGateway.VerifyTopResponse. On failure the
        /// parameter check still runs first, then a login-failed exception ends the request.
        /// </summary>
        private void VerifyAuthUrl(string url)
        {
            TaobaoGateway taobaoGateway = new TaobaoGateway();
            bool result = taobaoGateway.VerifyTopResponse(url);
            if (!result)
            {
                VerifyLoginParams();
                throw new Exception("登陆失败，请关闭整个浏览器后再登陆！");
            }
        }

        private void VerifyLoginParams()
        {
            // When EShopPublish is off, the signature check is skipped entirely. HandleLogin then
            // also takes visitor_nick straight from the query string instead of the signed
            // parameters.
            if (!AppUtils.EShopPublish)
                return;
            TaobaoGateway taobaoGateway = new TaobaoGateway();
            taobaoGateway.VerfiyLoginParams(Request["top_session"],
                Request["top_parameters"],
                Request["top_sign"]);
        }

        #region HandleExit
        private void HandleExit()
        {
            // A login user id of 0 means nobody is logged in on this session.
            if (AppUtils.GetLoginUserId() == 0)
            {
                Redirect(AppUtils.RalrarixHomeWebSite);
                return;
            }

            TaobaoGateway taobaoGateway = new TaobaoGateway();
            string url = taobaoGateway.TaobaoAuthUrl;
            // Appending with "&" relies on TaobaoAuthUrl already having a query string. The flag
            // routes the returning callback into the authorize branch of Initialize.
            url += "&authorize=true";
            Redirect(url);
        }
        #endregion

        /// <summary>
        /// An unknown shop raises no exception. The page context gets the failure text and image,
        /// and the session's taoBaoKey is cleared.
        /// </summary>
        private void HandleAuthorize()
        {

            string top_parameters = Request["top_parameters"];
            string eshopAccount = GetEShopAccount(top_parameters);

            IHashObject eshopInfo = GetEShopInfo(eshopAccount);
            if (eshopInfo == null)
            {
                Context["info"] = "您还未在系统中注册此网店，请先注册后再授权！";
                Context["btnText"] = "关闭";
                Session["taoBaoKey"] = "";
                Context["imgurl"] = "Images/logTaobaoErr.gif";
            }
            else
            {
                Context["imgurl"] = "Images/logTaobaoSuc.gif";
                Context["info"] = "淘宝授权成功，您可以进行相关的操作了！";
                Context["btnText"] = "继续刚才的操作";

                // GoodsSendedOrderQuery reads this shop row later to take the warehouse id for its
                // bill list.
                AppUtils.CurrentSession["currentEshopInfo"] = eshopInfo;
                // The session stores "" when top_session is absent, but the database update below
                // receives the raw parameter, which is then null.
                if (Request["top_session"] != null)
                    Session["taoBaoKey"] = Request["top_session"];
                else
                    Session["taoBaoKey"] = "";
                AppUtils.CurrentSession["visitorNnick"] = eshopAccount;

                ulong eshopId = eshopInfo.GetValue<ulong>("id");
                string sessionKey = Request["top_session"];

                EShopUtils.UpdateSessionKey(DbHelper, eshopId, sessionKey);
            }

        }

        #region GetEShopInfo
        /// <summary>
        /// Parameters go onto the page's shared DbHelper. Only a shop with shoptype 0 that is not
        /// deleted, in the current profile with this account, matches. HandleAuthorize treats a
        /// null result as an unregistered shop.
        /// </summary>
        private IHashObject GetEShopInfo(string eshopAccount)
        {
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DbHelper.AddParameter("@account", eshopAccount);

            return DbHelper.SelectFirstRow(@"select eshop.*from eshop
                      where eshop.profileid=@profileid and shopAccount=@account and shoptype=0 and eshop.deleted=0");
        }
        #endregion

        #region GetEShopAccount
        /// <summary>
        /// The decoding runs in this order: percent-unescape, Base64-decode, read as GBK text,
        /// split on "&amp;" and then on "=". A pair with no "=" or more than one is skipped. For
        /// example, "visitor_nick=abc&amp;ts=1" yields visitor_nick "abc" and ts "1". Invalid
        /// Base64 throws a FormatException.
        /// </summary>
        private string GetEShopAccount(string top_parameters)
        {
            if (string.IsNullOrEmpty(top_parameters))
                throw new Exception(invalidMsg);
            byte[] bytes = Convert.FromBase64String(Uri.UnescapeDataString(top_parameters));
            HashObject map = new HashObject();
            top_parameters = Encoding.GetEncoding("GBK").GetString(bytes);
            string[] items = top_parameters.Split('&');
            foreach (string item in items)
            {
                string[] map_temp = item.Split('=');
                if (map_temp == null || map_temp.Length != 2)
                    continue;
                map.Add(map_temp[0], map_temp[1]);
            }
            return map["visitor_nick"].ToString();
        }

        #endregion

        #region HandleLogin


        private void HandleLogin()
        {
            string taobaoAccount = Request["visitor_nick"];
            if (AppUtils.EShopPublish)
            {
                // A missing visitor_nick key makes this lookup throw a KeyNotFoundException. A
                // repeated key has already thrown an ArgumentException inside ParseTopParameters.
                Dictionary<string, string> map = ParseTopParameters(Request["top_parameters"]);
                taobaoAccount = map["visitor_nick"];
            }
            string taobaoSessionKey = Request["top_session"];
            DataRow row_profile = FindCompanyInfo(taobaoAccount);
            // No company on the master database carries this account as its name, so one is
            // registered first. Outside publish mode it gets a window from today to one month
            // ahead with version 1.
            if (row_profile == null)
            {
                DateTime startDate = DateTime.Today;
                DateTime endDate = DateTime.Today.AddMonths(1);
                int versionno = 1;

                if (AppUtils.EShopPublish)
                {
                    IHashObject subscibeInfo = GetSubscibeInfo(taobaoAccount, taobaoSessionKey);

                    startDate = (DateTime)subscibeInfo["startdate"];
                    endDate = (DateTime)subscibeInfo["enddate"];
                    versionno = Convert.ToInt32(subscibeInfo["versionno"]);

                    // The version is clamped to 1 through 3. For example, 0 or 5 becomes 1, and 2
                    // stays 2.
                    versionno = (versionno == 0 || versionno > 3) ? 1 : versionno;
                }


                using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
                {
                    RegsiterHelper registerHelper = new RegsiterHelper(dbHelper);
                    registerHelper.Register(taobaoAccount, startDate,
                        endDate, versionno, false);
                }

                // The company is looked up again after registration so the row carries the
                // profile, server and date columns that the later steps read.
                row_profile = FindCompanyInfo(taobaoAccount);
            }

            // The validity check runs before Login because it may extend invalidatedate in this
            // row, and Login copies that value into the session.
            CheckCompanyInfo(row_profile, taobaoAccount, taobaoSessionKey);
            // grasplogin decides both which session key receives the user id and which page
            // follows. max=true is passed through to the main page.
            bool graspLogin = Convert.ToBoolean(Request["grasplogin"]);
            Login(taobaoAccount, taobaoSessionKey, row_profile, graspLogin);
            if (graspLogin)
            {
                string url = "~/Main.gspx";
                if (Convert.ToBoolean(Request["max"]))
                    url += "?max=true";
                Redirect(url);
            }
            else
                Redirect("~/EShop/WelcomePage.gspx");
        }

        #region GetSubscibeInfo
        private IHashObject GetSubscibeInfo(string taobaoAccount, string taobaoSessionKey)
        {
            TaobaoGateway taobaoGateway = new TaobaoGateway();
            taobaoGateway.TaobaoAccount = taobaoAccount;
            taobaoGateway.TaobaoSessionKey = taobaoSessionKey;

            // The subscription is queried with the account and the session key set on the gateway.
            IHashObject subscribeInfo = taobaoGateway.GetSubscibeInfo(taobaoAccount);
            AppUtils.CheckError(subscribeInfo == null, "您尚未订购本应用！");
            // The status is lowered so the comparisons ignore case. A null result or an
            // unsubscribed or invalid status stops the login through CheckError.
            string status = subscribeInfo.GetValue<string>("status").ToLower();
            AppUtils.CheckError(status == "unsubscribeuser", "您尚未订购本应用！");
            AppUtils.CheckError(status == "invalidateuser", "非法用户！");
            return subscribeInfo;
        }
        #endregion

        #region Login
        private void Login(string taobaoAccount, string taobaoSessionKey, DataRow row_profile, bool graspLogin)
        {
            AppUtils.CheckBrowser(Request);

            // Only "LoginUserId" is tested here, so a session holding just "__LoginUserId" from a
            // non-grasp login passes this check.
            if (AppUtils.CurrentSession["LoginUserId"] != null)
                throw new Exception("您已经登录，不能重复登录！要想更换公司或用户，请先退出或重新打开一个浏览器。");

            ulong profileId = (ulong)row_profile["profileid"];

            // The tenant connection is built from the master row's server host, user, password,
            // port and profile database name.
            AppUtils.ConnectionString =
                string.Format("Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8;Port={4}",
                    row_profile["hostaddress"],
                    row_profile["username"],
                    row_profile["password"],
                    row_profile["databasename"], row_profile["port"]);

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", profileId);
                dbHelper.AddParameter("@taobaoAccount", taobaoAccount);

                // The query takes the first non-deleted login user flagged taobaologin=1 in this
                // profile, joined to its employee. Admins, where sysid is true, get a power string
                // of 2000 "1" characters. Other users get their limit column.
                IHashObject row = dbHelper.SelectFirstRow(@"select e.id,e.fullname,u.password,u.expiredate,u.sysid as isadmin,u.type,e.isstop,
                                    (case when u.sysid then repeat('1', 2000) else u.`limit` end) as userpowers,
                                    u.login_starttime, u.login_endtime, u.loginx_startdate, u.loginx_enddate,
                                    u.loginx_monday, u.loginx_tuesday, u.loginx_wednesday, u.loginx_thursday, u.loginx_friday, u.loginx_saturday, u.loginx_sunday 
                                    from employee e
                                         join loginuser u on e.id = u.etypeid 
                                    where 
                                         u.deleted=0 and u.taobaologin=1 and e.profileid=@profileid and u.profileid=@profileid");

                if (row == null)
                {
                    throw new Exception("您没有使用该系统的权限！ ");
                }
                if ((bool)row["isstop"])
                {
                    throw new Exception("该用户职员已经被停用！");
                }

                // The employee id, not the login user row id, becomes the session's login user id.
                ulong loginUserId = (ulong)row["id"];

                // The row includes the login_* and loginx_* columns this time and weekday check
                // works on.
                AppUtils.CheckUserLoginTime(row);

                // The session key is written to the tenant shop table before any session values
                // are set. An empty key is skipped.
                WriteSessionKeyToEShop(dbHelper, taobaoAccount, taobaoSessionKey, profileId);

                Session["CompanyId"] = row_profile["companyid"];
                Session["ProfileId"] = profileId;

                if (graspLogin)
                    Session["LoginUserId"] = loginUserId;
                else
                    Session["__LoginUserId"] = loginUserId;

                Session["IsAdmin"] = row["isadmin"];
                Session["TaobaoLogin"] = true;
                Session["UserPowers"] = row["userpowers"];
                Session["SmsAccount"] = row_profile["smsaccount"];
                Session["UserType"] = row["type"];

                Session["LoginUserName"] = row["fullname"];
                Session["corpname"] = row_profile["companyname"];
                Session["phone"] = row_profile["phone"];
                Session["contactor"] = row_profile["contactor"];
                Session["VersionNo"] = row_profile["versionno"];
                Session["ValidateDate"] = row_profile["validatedate"];
                Session["InvalidateDate"] = row_profile["invalidatedate"];
                Session["MaxEshopCount"] = row_profile["eshopcount"];
                Session["MaxUserCount"] = row_profile["usercount"];

                Session["IsXcodeRelationMode"] = AppUtils.GetXcodeRelationMode(dbHelper);
                LogUtils.WriteLoginLog(dbHelper);

                // The session, profile, user and client IP address are registered with
                // OnlineUserManager.
                OnlineUserManager.Login(Session, profileId, loginUserId, Request.UserHostAddress);
            }
        }
        #endregion

        /// <summary>
        /// The update touches every non-deleted shop with shoptype 0 that has this account in the
        /// profile, which may be none.
        /// </summary>
        private void WriteSessionKeyToEShop(DbHelper dbHelper, string taobaoAccount, string taobaoSessionKey, ulong profileId)
        {
            if (string.IsNullOrEmpty(taobaoSessionKey))
                return;
            dbHelper.AddParameter("@taobaoAccount", taobaoAccount);
            dbHelper.AddParameter("@taobaoSessionKey", taobaoSessionKey);
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.ExecuteNonQuerySQL(@"update eshop set taobao_sessionkey=@taobaoSessionKey 
                                          where profileid=@profileid and shopAccount=@taobaoAccount and deleted=0 and shoptype=0");
        }

        /// <summary>
        /// The lookup reads the master database for the company named after the account with an
        /// open profile (enddate null). The left join also leaves p.enddate null when no profile
        /// exists, so such a company still matches with empty profile and server columns. Two or
        /// more rows throw, one row is returned, and none returns null.
        /// </summary>
        private DataRow FindCompanyInfo(string taobaoAccount)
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
                    throw new Exception("公司数据重复！请与蓝鲸科技联系。");
                if (dt.Rows.Count == 1)
                {
                    return dt.Rows[0];
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// A row whose window contains the current time passes unchanged. Otherwise the
        /// subscription's start date becomes the start, and its end date replaces the company's end
        /// date only if it is later. For example, a company that expired ten days ago with a
        /// subscription ending in twenty days gets that later end date and passes. If both ends lie
        /// in the past, the login fails as expired.
        /// </summary>
        public void CheckCompanyInfo(DataRow row, string taobaoAccount, string taobaoSessionKey)
        {
            DateTime vdate_company = (DateTime)row["validatedate"];
            DateTime idate_company = (DateTime)row["invalidatedate"];
            DateTime now = DateTime.Now;

            if (now >= vdate_company && now <= idate_company) return;

            IHashObject subscibeInfo = GetSubscibeInfo(taobaoAccount, taobaoSessionKey);

            vdate_company = (DateTime)subscibeInfo["startdate"];
            DateTime idate_subscibe = (DateTime)subscibeInfo["enddate"];
            int versionno = Convert.ToInt32(subscibeInfo["versionno"]);

            if (idate_subscibe > idate_company)
                idate_company = idate_subscibe;

            AppUtils.CheckError(now < vdate_company, "您订购的服务还没生效！");
            AppUtils.CheckError(now > idate_company, "您订购的服务已经过期，请续费！");

            ulong companyId = (ulong)row["companyid"];
            // The renewed end date and version are stored on the master company row.
            ModifyCompanyInfo(companyId, vdate_company, idate_company, versionno);

            // The row is updated in memory too, so Login puts the extended end date into the
            // session.
            row["invalidatedate"] = idate_company;
        }

        private void ModifyCompanyInfo(ulong companyId, DateTime validateDate, DateTime invalidateDate, int versinNo)
        {
            using (DbHelper masterDbHelper = AppUtils.CreateMasterDbHelper())
            {
                IHashObject modifyRow = new HashObject();
                modifyRow["id"] = companyId;
                modifyRow["invalidatedate"] = invalidateDate;
                modifyRow["versionno"] = versinNo;

                // Only id, invalidatedate and versionno are set on the update row for the company
                // table, keyed by id.
                masterDbHelper.Update("company", "id", modifyRow);
            }
        }
        #endregion

        /// <summary>
        /// The decoding is the same as in GetEShopAccount, but the result is a Dictionary, so a
        /// repeated key throws an ArgumentException from Add.
        /// </summary>
        private Dictionary<string, string> ParseTopParameters(string top_parameters)
        {
            if (string.IsNullOrEmpty(top_parameters))
                throw new Exception(invalidMsg);
            byte[] bytes = Convert.FromBase64String(Uri.UnescapeDataString(top_parameters));
            Dictionary<string, string> map = new Dictionary<string, string>();
            top_parameters = System.Text.Encoding.GetEncoding("GBK").GetString(bytes);
            string[] items = top_parameters.Split('&');
            foreach (string item in items)
            {
                string[] map_temp = item.Split('=');
                if (map_temp == null || map_temp.Length != 2)
                    continue;
                map.Add(map_temp[0], map_temp[1]);
            }
            return map;
        }
    }
}
