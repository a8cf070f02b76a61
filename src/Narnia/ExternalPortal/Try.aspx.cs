/*
 * Serves a trial registration page. Initialize attaches a rule that requires ten form fields, and
 * fills context values such as the referrer URL, falling back to the home site's Main.gspx when
 * the request has no referrer. Register first compares the submitted verification code with
 * VerificationCode.LastValue. It then runs RegsiterHelper.TryRegister inside a transaction on the
 * master database, rolling back and rethrowing on any exception. Only after a commit, and only
 * when op is "Login", does it log in with the new company name, admin name and password.
 */
using System;
using System.Web;
using Carpa.Web.Validation;
using Carpa.Web.Validation.Validators;
using Carpa.Web.Script;
using Carpa.Web.Script.UI;
using Narnia.Home;

namespace Narnia.ExternalPortal
{
    public class TryValidationRule : ValidationRule
    {
        public TryValidationRule()
        {
            AddChild("name", new NotEmptyAttribute());
            AddChild("address", new NotEmptyAttribute());
            AddChild("phone", new NotEmptyAttribute());
            AddChild("email", new NotEmptyAttribute());
            AddChild("contactor", new NotEmptyAttribute());
            AddChild("trade", new NotEmptyAttribute());
            AddChild("adminname", new NotEmptyAttribute());
            AddChild("adminpassword", new NotEmptyAttribute());
            AddChild("adminpasswordconfirm", new NotEmptyAttribute());
            AddChild("verifycode", new NotEmptyAttribute());
        }
    }

    public class Try : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();

            Context.AddValidationRule(new TryValidationRule());

            if (Request.UrlReferrer != null)
                Context["urlReferrer"] = Request.UrlReferrer.ToString();
            else
                Context["urlReferrer"] = AppUtils.RalrarixHomeWebSite + "Main.gspx";
            // RecommenderId is converted with DbHelper.ParseCuid, the same parser other pages use
            // for ids.
            Context["recommenderId"] = DbHelper.ParseCuid(Request["RecommenderId"]);
            Context["homeUrl"] = AppUtils.RalrarixHomeWebSite;
            Context["demoUrl"] = "Demo.gspx";
            Context["year"] = DateTime.Now.Year;
            Context["x51laScript"] = string.Empty;
        }

        [Carpa.Web.Ajax.WebMethod]
        public void Register(HashObject info, string op)
        {
            AppUtils.CheckBrowser(Request);
            // String inequality here is ordinal and case-sensitive, so the code must match
            // LastValue exactly.
            if (VerificationCode.LastValue != (string)info["verifycode"])
            {
                //验证码不正确
                throw new Exception("验证码不正确");
            }

            bool registerSucceed = false;

            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    // The client address is added to info before registering, so TryRegister
                    // receives it with the form fields.
                    info["ipAddress"] = Request.UserHostAddress;
                    RegsiterHelper instance = new RegsiterHelper(dbHelper); 
                    instance.TryRegister(info);

                    dbHelper.CommitTransaction();
                    // Set only after the commit succeeds; an exception rethrown from the catch
                    // block ends the call before the auto-login step.
                    registerSucceed = true;
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }

            //自动登录
            if (registerSucceed && op == "Login")
            {
                // Login uses the values exactly as submitted: company name, admin name and admin
                // password.
                User u = new User();
                u.corpname = (string)info["name"];
                u.name = (string)info["adminname"];
                u.password = (string)info["adminpassword"];
                Login login = new Login();
                login.DoUserLogin(u);
            }
        }
    }
}
