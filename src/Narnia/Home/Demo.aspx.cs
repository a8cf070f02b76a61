/*
 * Demo login page. Initialize adds a rule that verifycode must not be empty. LoginDemo checks the
 * browser, compares the code with the last issued verification value, and then signs in a fixed
 * demo user through Login.DoUserLoginCore.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Web.Validation;
using Carpa.Web.Script.UI;

namespace Narnia.Home
{
    [NeedLogin]
    public class Demo : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context.AddValidationRule(new DemoValidationRule());
        }

        [WebMethod]
        public void LoginDemo(string verifycode)
        {
            AppUtils.CheckBrowser(Request);
            if (VerificationCode.LastValue != verifycode)
            {
                throw new Exception("验证码不正确");
            }

            try
            {
                //演示账套自动登录
                User user = new User();
                user.corpname = "演示公司";
                user.name = "演示用户";
                user.password = "ndemo";
                Login login = new Login();

                login.DoUserLoginCore(user);
            }
            catch
            {
                throw new Exception("演示账套功能还没有实现，请稍晚些时候再试！");
            }
        }
    }
    public class DemoValidationRule : ValidationRule
    {
        public DemoValidationRule()
        {
            AddChild("verifycode", new Carpa.Web.Validation.Validators.NotEmptyAttribute());
        }
    }
}
