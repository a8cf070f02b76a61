/*
 * Validates and performs a recharge of a company account with a card number and card password.
 * Initialize registers non-empty rules for four form fields. DoCharge checks the browser and the
 * verification code, then runs the charge in one transaction on the master database. It rolls back
 * on any error and passes the exception through AppUtils.HandleSoapException.
 */
using System;

using Carpa.Web.Script;
using Carpa.Web.Script.UI;
using Carpa.Web.Ajax;
using Carpa.Web.Validation;
using Narnia.Cc;

namespace Narnia.Home
{
    /// <summary>
    /// 对充值面板的校验规则
    /// </summary>
    public class ChargeValidationRule : ValidationRule
    {
        public ChargeValidationRule()
        {
            base.AddChild("companyname", new Carpa.Web.Validation.Validators.NotEmptyAttribute());
            base.AddChild("username", new Carpa.Web.Validation.Validators.NotEmptyAttribute());
            base.AddChild("cardno", new Carpa.Web.Validation.Validators.NotEmptyAttribute());
            base.AddChild("cardpass", new Carpa.Web.Validation.Validators.NotEmptyAttribute());
        }
    }

    [NeedLogin]
    public class Charge : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context.AddValidationRule(new ChargeValidationRule());
            Context["title"] = "请输入公司名、充值卡卡号和密码：";
        }

        [WebMethod]
        public void DoCharge(HashObject info)
        {

            AppUtils.CheckBrowser(Request);
            // The submitted code must equal VerificationCode.LastValue exactly, in an ordinal
            // case-sensitive comparison; if it does not, the database is never opened.
            if (VerificationCode.LastValue != (string)info["verifycode"])
            {
                throw new Exception("验证码不正确");
            }
            try
            {
                using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
                {
                    dbHelper.BeginTransaction();
                    try
                    {

                        ChargeHelper helper = new ChargeHelper(dbHelper);
                        helper.Charge((string)info["companyname"], (string)info["username"],
                                        (string)info["password"], (string)info["cardno"], (string)info["cardpass"]);

                        dbHelper.CommitTransaction();
                    }
                    catch
                    {
                        // Rolling back and then rethrowing keeps the original exception for the
                        // outer catch, which converts it.
                        dbHelper.RollbackTransaction();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                throw AppUtils.HandleSoapException(ex);
            }
        }
    }
}
