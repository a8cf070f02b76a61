/*
 * Handles sign-in against a per-company database chosen from a master database. UserLogin checks
 * the captcha unless config disables it, DoUserLogin stores company and user name in a cookie, and
 * DoUserLoginCore finds the profile and server, points AppUtils at that database, verifies the
 * user and fills the session. For an expired account the user data goes into page state and
 * "expired" is returned; Charge then applies a recharge card and moves that page state into the
 * session. GetInformVisible reads a system notice and reports which page blocks to show.
 */
using System;
using System.Configuration;
using System.Web;
using System.Data;
using System.Data.Common;

using Carpa.Web.Script;

using Carpa.Web.Ajax;
using Narnia.BaseInfo;
using Narnia.Assistant;

namespace Narnia
{
	/// <summary>
	/// 运行时后端控制器：登录
	/// </summary>
	public class Login: Page
	{
		private object defaultcorpname = null;
		private object defaultusername = null;
		private object defaultpassword = null;
		/// <summary>
		/// Any value for this appSettings key, even an empty one, turns off the captcha check in
		/// UserLogin; only a missing key keeps it.
		/// </summary>
		private object novalidatecode = null;
		
		public Login() : base()
		{
			defaultcorpname = ConfigurationManager.AppSettings["defaultcorpname"];
			defaultusername = ConfigurationManager.AppSettings["defaultusername"];
			defaultpassword = ConfigurationManager.AppSettings["defaultpassword"];
			novalidatecode = ConfigurationManager.AppSettings["novalidatecode"];
		}
		
		public override void Initialize()
		{
			base.Initialize();
			// Always thrown after base initialization, so any request that initializes this page
			// fails.
			throw new Exception("非法访问！");
		}


		[WebMethod]
		public void Charge(string cardno, string cardpass)
		{
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				dbHelper.BeginTransaction();
				
				try
				{
			        // Reads the page-state values that DoUserLoginCore stores for an expired
			        // account; the date ChargePageHelper returns becomes the new session expiry.
			        ulong profileId = DbHelper.ParseCuid(this["ProfileId"]);
			        ulong userId = DbHelper.ParseCuid(this["LoginUserId"]);
			            
		            ChargePageHelper helper = new ChargePageHelper(dbHelper, profileId);
					DateTime expireDate = helper.Charge(userId, cardno, cardpass);

					Session["CompanyId"] = DbHelper.ParseCuid(this["CompanyId"]);
					Session["ProfileId"] = profileId;
					Session["LoginUserId"] = userId;
					Session["ExpireDate"] = expireDate;
					Session["IsAdmin"] = this["IsAdmin"];
					Session["UserPowers"] = this["UserPowers"];
                    Session["SmsAccount"] = this["SmsAccount"];
					Session["UserType"] = this["UserType"];
					Session["LoginUserName"] = this["LoginUserName"];

					dbHelper.CommitTransaction();
					
					LogUtils.WriteLoginLog(dbHelper);
				}
				catch
				{
					dbHelper.RollbackTransaction();
					throw;
				}
			}
		}
		
		
		[WebMethod]
		public string UserLogin(User user)
		{
			// The entered code is compared with the last value the VerificationCode control
			// produced; a null code fails as well.
			if (novalidatecode == null)
				if (user.verificationCode == null || Carpa.Web.Script.UI.VerificationCode.LastValue != user.verificationCode)
					throw new Exception("验证码不正确");
			
			return DoUserLogin(user);
		}
		
		internal string DoUserLogin(User user)
		{
			AppUtils.CheckBrowser(Request);

			// The cookie keeps the URL-encoded company and user names for five days.
			HttpCookie rs = new HttpCookie("NarniaLogin");
			rs["corpname"] = HttpUtility.UrlEncode(user.corpname);
			rs["name"] = HttpUtility.UrlEncode(user.name);
			rs.Expires = DateTime.Now.AddDays(5);
			System.Web.HttpContext.Current.Response.Cookies.Add(rs);

			return DoUserLoginCore(user);
		}

		internal string DoUserLoginCore(User user)
		{
			//创建登录用户
			if (AppUtils.CurrentSession["LoginUserId"] != null)
				throw new Exception("您已经登录，不能重复登录！要想更换公司或用户，请先退出或重新打开一个浏览器。");

			DataRow profile = this.ReadProfileInfoFromDB(user.corpname);
			// The master query left-joins profile, so a company without an open profile still
			// returns a row whose profileid is null, and that case is caught here.
			if (profile["profileid"] == DBNull.Value)
				throw new Exception(string.Format("找不到公司账套！", user.corpname));
			
			//切换到login用户数据库
			ulong profileId = (ulong) profile["profileid"];
			// The existing comment treats this as the switch to the company's own database, so it
			// has to stay ahead of the CreateDbHelper call that reads the user.
			AppUtils.ConnectionString = 
				string.Format("Server={0};User Id={1};Password={2};Database={3};OldSyntax=true;Character Set=utf8", 
					profile["hostaddress"], profile["username"], profile["password"], profile["databasename"]);
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				user.name = user.name.ToLower();
				
				dbHelper.AddParameter("@profileid", profileId);
				// In the query below an admin (sysid true) gets a powers string of 2000 '1'
				// characters; other users get their stored limit string.
				dbHelper.AddParameter("@name", user.name);

				//ut 对于系统管理员（登录用户表中的“管理员”字段为“1”的用户），授予所有权限；
				//ut 对于普通用户，则根据其具有的权限码决定其是否具有某项权限。
				IHashObject row = dbHelper.SelectFirstRow
				(
					@"select e.id,e.fullname,u.password,u.expiredate,u.sysid as isadmin,u.type,e.isstop,
                        (case when u.sysid then repeat('1', 2000) else u.`limit` end) as userpowers,
                        u.login_starttime, u.login_endtime, u.loginx_startdate, u.loginx_enddate,
                        u.loginx_monday, u.loginx_tuesday, u.loginx_wednesday, u.loginx_thursday, u.loginx_friday, u.loginx_saturday, u.loginx_sunday 
                        from employee e
                             join loginuser u on e.id = u.etypeid 
                        where 
                             u.deleted=0 and e.fullname=@name and e.profileid=@profileid and u.profileid=@profileid"
				);
				
				//读取登录用户 （翻译自 auth.jsp）
				if (row == null)
				{
					throw new Exception(string.Format("找不到用户【{0}】", user.name));
				}
				if (row["password"].Equals(DBNull.Value))
				{
					throw new Exception(string.Format("找不到登录用户【{0}】", user.name));
				}
				// Stored passwords are the MD5 string of the plain password, and the match is an
				// exact, case-sensitive string comparison.
				if (Carpa.Common.StringUtils.MD5(user.password) != row["password"].ToString())
				{
					throw new Exception("密码不正确！");
				}
				if ((bool)row["isstop"])
					throw new Exception("该用户职员已经被停用！");

				//check login time
				AppUtils.CheckUserLoginTime(row);


				DateTime expireDate = (DateTime) row["expiredate"];
				if (expireDate < DateTime.Now)
				{
					//过期后，只能续费。所以记下过期相关的会话变量。	更改于 2011/8/1
					this["CompanyId"] = profile["companyid"];
					// Kept in page state, not Session, so the user is not logged in; Charge reads
					// these same keys back after a successful recharge.
					this["ProfileId"] = profileId;
					this["LoginUserId"] = row["id"];
					this["IsAdmin"] = row["isadmin"];
					this["UserPowers"] = row["userpowers"];
					this["SmsAccount"] = profile["smsaccount"];
					this["UserType"] = row["type"];
					this["LoginUserName"] = row["fullname"];

					return "expired";
				}
				
				Session["CompanyId"] = profile["companyid"];
				Session["ProfileId"] = profileId;
				ulong id = (ulong) row["id"]; //记下用户id。
				Session["LoginUserId"] = id;
				Session["ExpireDate"] = expireDate;
				Session["IsAdmin"] = row["isadmin"];
				Session["UserPowers"] = row["userpowers"];
                Session["SmsAccount"] = profile["smsaccount"];
				Session["UserType"] = row["type"];
				Session["LoginUserName"] = row["fullname"];
				Session["corpname"] = user.corpname;
				Session["phone"] = profile["phone"];
				Session["contactor"] = profile["contactor"];
				DataRow company = new UserLogin().FindCompanyInfo(user.corpname); //the edition and trial dates, as UserLogin keeps them
				Session["VersionNo"] = company["versionno"];
				Session["ValidateDate"] = company["validatedate"];
				Session["InvalidateDate"] = company["invalidatedate"];
				Session["MaxEshopCount"] = company["eshopcount"];
				Session["MaxUserCount"] = company["usercount"];
				Session["VName"] = company["vname"];

				LogUtils.WriteLoginLog(dbHelper);

				// Registers the session with the online user manager, passing the profile, the
				// user id and the client address.
				Carpa.Web.Common.OnlineUserManager.Login(Session, profileId, id, Request.UserHostAddress);

				// 此处到期返回一个带天数的信息，供登录界面做处理
				if(expireDate  <  DateTime.Now.AddMonths(1))
					return expireDate.ToLongDateString();
				
				// Reached only when expiry is at least a month away: an expiry 20 days out returns
				// the long date string above, one 40 days out returns this empty string.
				return "";
			}
		}

		private DataRow ReadProfileInfoFromDB(string companyName)
		{
			using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
			{
				dbHelper.AddParameter("@companyName", companyName);
				DataTable profile = dbHelper.ExecuteSQL
				(
					@"select c.id as companyid, c.name as companyname, c.contactor,c.phone,
                          p.id as profileid, p.databasename,
                          s.hostaddress,s.username,s.password, 
                          ifnull(c.smsaccount, '') as smsaccount
                        from company c 
                           left join profile p on c.id=p.companyid
                           left join server s on p.serverid=s.id 
                        where c.name=@companyName and p.enddate is null"
				);
				// No row means an unknown company, and more than one means a duplicate name or
				// several profiles without an end date; both stop the login.
				if (profile.Rows.Count == 0) throw new Exception(string.Format("找不到【{0}】公司！", companyName));
				if (profile.Rows.Count > 1) throw new Exception(string.Format("{0}公司名重复！请与示例软件公司联系。", companyName));
				return profile.Rows[0];
			}
		}

		private HashObject GetInformVisible() 
		{
			HashObject inform = new HashObject();
			using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper()) 
			{
				IHashObject row = dbHelper.SelectFirstRow("select * from stat where name = 'sysInform'");
				// A notice counts only if text remains after stripping HTML tags and trimming;
				// then the notice block is shown and the block named display is hidden, otherwise
				// the reverse.
				if (row != null && !Carpa.Web.Html.HtmlUtils.StripTags(row["value"].ToString()).Trim().Equals("")) 
				{
					inform["sysInform"] = row["value"];
					inform["sysinformdisplay"] = "block";
					inform["display"] = "none";
				}
				else 
				{
					inform["sysInform"] = "";
					inform["sysinformdisplay"] = "none";
					inform["display"] = "block";
				}
			}
			return inform;
		}
	}
}
