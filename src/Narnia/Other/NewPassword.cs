/*
 * Serves the reset-password page reached from a signed link. Both Initialize and the
 * ModifyPassword web method run NewPasswordHelper.Check on the company name, apply time and sign
 * against the master database. An empty result means the link passes; any other result is the
 * message to show. Initialize only switches the visible panels and sets page values.
 * ModifyPassword repeats the check on the posted data and, if it passes, writes the MD5 of the new
 * password into the company's profile database and clears the company's passwordapplytime, after
 * which the same link fails Check.
 */
using System;
using System.Web;
using System.Net.Mail;
using System.Security.Cryptography;
using Carpa.Web.Script;
using Carpa.Common;
using NetEmail;
using System.Data.SqlClient;
using Carpa.Web.Ajax;
using System.Data;

namespace Narnia.Other   //命名空间必须与类所在的目录名字一致
{
    public class NewPassword : Page
    {
        private object companyName;
        private object applyTime;
        private object sign;

        public override void Initialize()
        {
            base.Initialize();
            // Kept as objects so that Check can see a missing value as null.
            companyName = Request["CompanyName"];
            applyTime = Request["ApplyTime"];
            sign = Request["Sign"];
            string text;
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                NewPasswordHelper newpasswordHelper = new NewPasswordHelper(dbHelper);
                text = newpasswordHelper.Check(companyName, applyTime, sign);
            }

            // An empty result hides the top panel and shows the bottom one; a message does the
            // reverse and is also placed in Context["text"].
            if (text.Equals(string.Empty))
            {
                Context["topvisible"] = false;
                Context["bottomvisible"] = true;
            }
            else 
            {
                Context["topvisible"] = true;
                Context["bottomvisible"] = false;
            }
            Context["text"] = text;
            Context["homeUrl"] = AppUtils.RalrarixHomeWebSite;
            Context["demoUrl"] = "../ExternalPortal/Demo.gspx";
            Context["x51laScript"] = string.Empty;
            Context["year"] = DateTime.Now.Year;
            Context["urlReferrer"] = "../Main.gspx";
        }

        [WebMethod]
        public void ModifyPassword(HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                NewPasswordHelper newpasswordHelper = new NewPasswordHelper(dbHelper);
                // Check runs again on the posted values because this method is called separately
                // from the page load. A failed check throws an exception carrying the same message
                // text.
                string text = newpasswordHelper.Check(data["CompanyName"], data["ApplyTime"], data["Sign"]);
                if (text.Equals(string.Empty))
                {
                    newpasswordHelper.ModifyPassword(data["CompanyName"], data["password"].ToString());
                }
                else
                {
                    throw new Exception(text);
                }
            }
        }
    }


    public class NewPasswordHelper
    {
        /// <summary>
        /// Appended after the company name and apply time before hashing; Check compares that hash
        /// with the sign value.
        /// </summary>
        private const string Key = "YOUR_SIGN_KEY";
        private DbHelper dbHelper;

        public NewPasswordHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObject DoQuery(string companyName)
        {
            dbHelper.AddParameter("@companyname", companyName);
            // Returns the server credentials, database name and profileid of the company's profile
            // whose enddate is null; ModifyPassword builds its connection from this row.
            string sql = @"select server.hostaddress,server.username,server.password,profile.databasename,profile.id as profileid from
                             profile inner join company on company.id = profile.companyid 
                             inner join server on serverid=server.id 
                             where profile.enddate is null and company.name = @companyname ";
            return dbHelper.SelectFirstRow(sql);
        }

        /// <summary>
        /// Returns an empty string when every test passes. Otherwise it returns the message for the
        /// first failure, in this order: a missing value, a sign mismatch, passwordapplytime
        /// already null, and an apply time more than three days old.
        /// </summary>
        public string Check(object companyName, object applyTime, object sign)
        {
            string text = string.Empty;

            if ((companyName == null) || (applyTime == null) || (sign == null))
            {
                text = "对不起，系统提供的URL已被修改，请重新返还登录页面点击取回密码!";
                return text;
            }

            // The expected sign is the MD5 of the company name, the apply time and Key joined as
            // strings. string.Equals compares it case-sensitively, so the sign must match
            // StringUtils.MD5's output exactly.
            string url = companyName.ToString() + applyTime.ToString() + Key;
            string md5Url = StringUtils.MD5(url);
            if (!(md5Url.Equals(sign.ToString())))
            {
                text = "对不起，系统提供的URL已被修改，请重新返还登录页面点击取回密码!";
                return text;
            }

            dbHelper.AddParameter("@name", companyName);
            DataTable dt = dbHelper.ExecuteSQL("select passwordapplytime from company where name=@name");
            // Needs a company row with this name. ModifyPassword sets passwordapplytime to null,
            // so a link that has already been used stops here.
            if (dt.Rows[0]["passwordapplytime"] == DBNull.Value)
            {
                text = "管理员密码已被修改，如想再次取得密码，请重新返还登录页面点击取回密码!";
                return text;
            }

            DateTime time = DateTime.Now;
            // The apply time uses its last hyphen to separate the date from the time, and that
            // hyphen is replaced by a space before parsing. For example, the form
            // yyyy-MM-dd-HH:mm:ss becomes yyyy-MM-dd HH:mm:ss.
            int i = applyTime.ToString().LastIndexOf("-");
            applyTime = Convert.ToDateTime(applyTime.ToString().Substring(0, i) + " " + applyTime.ToString().Substring(i + 1));
            // The link fails once the apply time is more than three days before now: applied 73
            // hours ago fails, 71 hours ago passes.
            if (time.AddDays(-3) > Convert.ToDateTime(applyTime))
            {
                text = "对不起，密码信已经超期，请重新返还登录页面点击取回密码!";
                return text;
            }
            return text;
        }

        public void ModifyPassword(object companyName, string password)
        {
            IHashObject pair = DoQuery(companyName.ToString());
            string connectionString = "Server={0};User Id={1};Password={2};Database={3};OldSyntax=true";
            connectionString = string.Format(connectionString, pair["hostaddress"].ToString(), pair["username"].ToString(), pair["password"].ToString(), pair["databasename"].ToString());
            // The local dbHelper connects to the profile's own database and shadows the field.
            // this.dbHelper further down is the master connection, which is where the company row
            // is updated.
            using (DbHelper dbHelper = new DbHelper(connectionString))
            {
                // Only the loginuser with sysid 1 in that profile is changed, and it receives the
                // MD5 of the new password.
                string sql = "update loginuser set password=@password where sysid=1 and profileid=@profileid ";
                dbHelper.AddParameter("@profileid", pair["profileid"]);
                dbHelper.AddParameter("@password", StringUtils.MD5(password));
                dbHelper.ExecuteNonQuerySQL(sql);
                IHashObject obj = new HashObject();
                obj["name"] = companyName;
                obj["passwordapplytime"] = DBNull.Value;
                this.dbHelper.Update("company", "name", obj);
            }
        }
    }
}
