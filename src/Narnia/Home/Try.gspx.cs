/*
 * Handles the trial sign-up page. Initialize installs the TryValidationRule field checks and picks
 * a declaration page for the current product. The Register web method stores a new trial account
 * and then signs it in. Register keeps a fixed order: browser check, verification-code comparison,
 * a transaction on the master database that writes the record, and the login call only after a
 * commit.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.Script.Services;
using Carpa.Web.Script.UI;

namespace Narnia.Home
{
    public class Try : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context.AddValidationRule(new TryValidationRule());
            Context["version"] = ProductController.GetProductEnumName();
            // Only G3 and G5 set declareVersion; for any other product the key stays unset in the
            // context.
            switch (ProductController.Product)
            {
                case Product.G3:
                    Context["declareVersion"] = "Home/DeclarePage_g3.gspx";
                    break;
                case Product.G5:
                    Context["declareVersion"] = "Home/DeclarePage.gspx";
                    break;
            }
        }

        [WebMethod]
        public void Register(Carpa.Web.Script.HashObject info)
        {
            AppUtils.CheckBrowser(Request);
            // The submitted code must equal VerificationCode.LastValue exactly, and that same
            // value is passed to Login below.
            if (VerificationCode.LastValue != (string)info["verifycode"])
            {
                throw new Exception("验证码不正确");
            }
            bool success = false;
            using (Carpa.Web.Script.DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {

                dbHelper.BeginTransaction();
                // Any exception from filling the fields or from TryRegister rolls back and is
                // rethrown, so success stays false and the login below never runs.
                try
                {
                    int versionNo = 3;
                    info["ipAddress"] = this.Request.UserHostAddress;
                    info["ischarged"] = false;
                    info["versionno"] = versionNo;
                    //使用事物更新数据库表
                    RegsiterHelper rh = new RegsiterHelper(dbHelper);
                    rh.TryRegister(info);
                    dbHelper.CommitTransaction();
                    success = true;
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }

            if (success)
            {
                UserLogin userLogin = new UserLogin();
                userLogin.Login((string)info["name"], (string)info["adminname"]
                    , (string)info["adminpassword"], VerificationCode.LastValue, true);
            }
        }
    }
}
