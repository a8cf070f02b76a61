/*
 * Wraps an SMS web service for sending to several numbers, reading the remaining balance and
 * recharging with a card. The account name lives in the session under SmsAccount. Charge applies
 * for a new account and stores it on the company row when the session has none, and SendSms
 * refuses until an account exists. Every call sends the account with a fixed suffix and the
 * constant password doubled, and failures pass through HandleSmsUnusableException.
 */
namespace Narnia.Sms
{
    using System;
    using System.Text;
    using Carpa.Web.Script;
    using Narnia.AQSms;

    public class SmsUtils
    {
        /// <summary>
        /// One constant password is used both to apply for each account and on every later call.
        /// </summary>
        private const string smsPassword = "YOUR_SMS_PASSWORD";

        private AQService2 aqService;
        /// <summary>
        /// Kept per session; within this class only PrepareSmsAccount sets it.
        /// </summary>
        private string SmsAccount
        {
            get { return (string)AppUtils.CurrentSession["SmsAccount"]; }
            set { AppUtils.CurrentSession["SmsAccount"] = value; }
        }
        private string SmsPassword { get { return smsPassword; } }
        /// <summary>
        /// Created on first use and reused for the lifetime of this SmsUtils instance.
        /// </summary>
        private AQService2 AQService 
        { 
            get 
            {
                if (aqService == null) aqService = new AQService2();
                return aqService; 
            } 
        }

        public bool IsNewSmsUser
        {
            get { return string.IsNullOrEmpty(this.SmsAccount); }
        }

        public void SendSms(string[] mobiles, string content)
        {            
            // The checks run in order: no account, no recipients, empty content, and each throws a
            // message for the user.
            if( IsNewSmsUser )
                throw new Exception("请到在线支付购买系统进行充值！");
            if (mobiles.Length == 0)
                throw new Exception("请提供收信人手机号码！");
            if (String.IsNullOrEmpty(content))
                throw new Exception("请提供短信内容！");
            try
            {
                string message = null;
                // Recipients are joined into one comma list; a false result throws the service
                // message, which then reaches the shared handler.
                bool sendRst = AQService.AQSendMulti(
                    BuildSmsAccountParam(SmsAccount), BuildSmsPasswordParam(SmsPassword),
                    StringListToCommaText(mobiles), content,
                    "", "", ref message
                );
                if (!sendRst)
                {
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                HandleSmsUnusableException(ex);
            }
        }
        public int GetSmsRemain()
        {
            // Returns 0 without calling the service when the session has no account.
            if (string.IsNullOrEmpty(this.SmsAccount)) return 0;
            int remain = 0;
            try
            {
                string message = null;
                if (!AQService.AQOperatorRemaining(
                    BuildSmsAccountParam(this.SmsAccount), BuildSmsPasswordParam(SmsPassword),
                    ref remain, ref message))
                {
                    throw new Exception(message);
                }
            }
            catch (Exception ex)
            {
                HandleSmsUnusableException(ex);
            }
            return remain;
        }
        /// <summary>
        /// Creates the account first if needed, then charges it; if the charge fails after the
        /// account was created, the new account stays saved and in the session.
        /// </summary>
        public void Charge(string cardNo, string cardPassword)
        {
            try
            {
                PrepareSmsAccount();
                ChargeSmsAccount(cardNo, cardPassword);
            }
            catch (Exception ex)
            {
                HandleSmsUnusableException(ex);
            }
        }

        private void PrepareSmsAccount()
        {
            if (IsNewSmsUser)
            {
                // The account name is "saas" plus a new DbHelper.NewCuid value; it is applied for
                // remotely before the database update, and the session is only set after that
                // update succeeds.
                var newSmsAccount = "saas" + DbHelper.NewCuid().ToString();
                var newSmsPassword = SmsPassword;
                AQService.AQAccApplyDirect(newSmsAccount, newSmsPassword);
                using (DbHelper masterHelper = AppUtils.CreateMasterDbHelper())
                {
                    masterHelper.AddParameter("@smsaccount", newSmsAccount);
                    masterHelper.AddParameter("@smspassword", newSmsPassword);
                    masterHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // Written through the master database to the company that owns the current
                    // profile.
                    masterHelper.ExecuteNonQuerySQL(@"update company set smsaccount=@smsaccount 
                        where id=(select companyid from profile where id=@profileid) ");
                }
                this.SmsAccount = newSmsAccount;
            }
        }
        private void ChargeSmsAccount(string cardNo, string cardPassword)
        {
            string message = null;
            if (!AQService.AQCardPayDirect(
                BuildSmsAccountParam(this.SmsAccount), BuildSmsPasswordParam(SmsPassword),
                cardNo, cardPassword,
                ref message
            ))
            {
                throw new Exception(message);
            }
        }

        /// <summary>
        /// Example: account saas1 becomes "saas1;管理员".
        /// </summary>
        private string BuildSmsAccountParam(string smsAccount)
        {
            return smsAccount + ";管理员";
        }
        /// <summary>
        /// Example: password p becomes "p;p".
        /// </summary>
        private string BuildSmsPasswordParam(string smsPassword)
        {
            return smsPassword + ";" + smsPassword;
        }
        /// <summary>
        /// Example: {"a","b"} gives "a,b", and an empty array gives an empty string.
        /// </summary>
        private string StringListToCommaText(string[] strs)
        {
            StringBuilder result = new StringBuilder();
            foreach (string str in strs)
            {
                if (result.Length > 0) result.Append(",");
                result.Append(str);
            }
            return result.ToString();
        }

        /// <summary>
        /// A message containing the connection-failure text is replaced by a "service unavailable,
        /// try later" message; any other exception is rethrown with throw ex, which resets its
        /// stack trace to this method.
        /// </summary>
        private void HandleSmsUnusableException(Exception ex)
        {
            if (ex.Message.Contains("无法连接到远程服务器"))
                throw new Exception("短信服务当前不可用，请稍候再试！");
            throw ex;
        }
    }
}
