/*
 * Demo login page. Initialize fills the page context with product names, a back link, the home and
 * demo URLs, the current year and a tracking script. LoginDemo checks the captcha and then logs in
 * a fixed demo user through Login.
 */
using System;


using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Assistant;


namespace Narnia.ExternalPortal
{
    [NeedLogin]
    public class Demo : Page
    {
        public override void Initialize()
        {
            Context["ProductName"] = ProductController.GetProductName();
            Context["ProductSubName"] = ProductController.GetProductSubName();

            base.Initialize();
            Context.AddValidationRule(new DemoValidationRule());

            // Without a referrer, the back link falls back to Main.gspx on the home site.
            if (Request.UrlReferrer != null)
                Context["urlReferrer"] = Request.UrlReferrer.ToString();
            else
                Context["urlReferrer"] = AppUtils.NarniaHomeWebSite + "Main.gspx";
            Context["homeUrl"] = AppUtils.NarniaHomeWebSite;
            Context["demoUrl"] = "Demo.gspx";
            Context["year"] = DateTime.Now.Year;
            Context["x51laScript"] = AppUtils.Get51laSrcipt();
        }

        [WebMethod]
        public void LoginDemo(string verifycode)
        {
            AppUtils.CheckBrowser(Request);

            // The entered code must exactly match the last generated verification code.
            if (Carpa.Web.Script.UI.VerificationCode.LastValue != verifycode)
            {
                throw new Exception("验证码不正确");
            }
            // Any failure in the login is replaced by one fixed message, and the original
            // exception is not passed on.
            try
            {
                //演示账套登录，用户自动配置
                User loginuser = new User();
                loginuser.corpname = "演示公司";
                loginuser.name = "演示用户";
                loginuser.password = "";

                Login l = new Login();
                l.DoUserLoginCore(loginuser);
            }
            catch
            {
                throw new Exception("演示账套功能还没有实现，请稍晚些时候再试！");
            }
        }
    }
}
