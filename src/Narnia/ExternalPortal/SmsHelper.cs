/*
 * Tops up a company's SMS account through the AQService2 remote service. Charge first makes sure
 * the company has an account name. If the company table holds none, it opens one remotely and
 * stores the name. It then submits the payment with an MD5 signature built from the same values it
 * sends. Every failure goes through HandleSmsUnusableException, which turns connection failures
 * into a friendlier message and rethrows the rest.
 */
using System;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace Narnia.ExternalPortal
{
    /// <summary>
    /// 短信帮助类
    /// </summary>
    public class SmsHelper
    {
        private const string smsPassword = "YOUR_SMS_PASSWORD";

        private const string smsSignKey = "YOUR_SMS_SIGN_KEY";

        /// <summary>
        /// Created lazily by AQService on first use, then reused for the life of this SmsHelper.
        /// </summary>
        private Narnia.AQSms.AQService2 aqService;
        private string SmsPassword { get { return smsPassword; } }
        private Narnia.AQSms.AQService2 AQService
        {
            get
            {
                if (aqService == null)
                    aqService = new Narnia.AQSms.AQService2();
                return aqService;
            }
        }


        #region 公共方法
        /// <summary>
        /// 短信账户充值
        /// </summary>
        /// <param name="companyId">账户id</param>
        /// <param name="count">发送短信条数</param>
        /// <param name="price">单价</param>
        /// <param name="realQty">实收数量</param>
        public void Charge(ulong companyId, int count, decimal price, int realQty)
        {
            try
            {
                var smsAccount = PrepareSmsAccount(companyId);
                ChargeSmsAccount(smsAccount, count, price, realQty);
            }
            catch (Exception ex)
            {
                // HandleSmsUnusableException throws on every path, so Charge never swallows an
                // error.
                HandleSmsUnusableException(ex);
            }
        }
        #endregion

        #region 私有方法

        private string PrepareSmsAccount(ulong companyId)
        {
            // ifnull maps a NULL column to '', so an empty result means the company has no SMS
            // account yet.
            var smsAccount = string.Empty;
            using (var dbHelper = AppUtils.CreateMasterDbHelper())
            {
                dbHelper.AddParameter("@companyid", companyId);
                smsAccount = (string)dbHelper.ExecuteScalerSQL(
                    "select ifnull(smsaccount, '') from company where id=@companyid");
            }

            if (string.IsNullOrEmpty(smsAccount))
            {
                // A new name is "saas" plus a fresh cuid. It is opened remotely first and then
                // written to the company row, so later charges reuse it.
                smsAccount = "saas" + Carpa.Web.Script.DbHelper.NewCuid();
                AQService.AQAccApplyDirect(smsAccount, smsPassword); // 开通账户                

                using (var dbHelper = AppUtils.CreateMasterDbHelper())
                {
                    dbHelper.AddParameter("@smsaccount", smsAccount);
                    dbHelper.AddParameter("@companyid", companyId);
                    dbHelper.ExecuteNonQuerySQL(@"update company set smsaccount=@smsaccount 
                        where id=@companyid");
                }
            }

            return smsAccount;
        }

        private void ChargeSmsAccount(string account, int count, decimal price, int realQty)
        {
            string return_msg = null;
            var sendAccount = BuildSmsAccountParam(account);
            var sendPassword = BuildSmsPasswordParam(SmsPassword);
            // The signature input is the account param, password param, count, price and realQty
            // concatenated via ToString, followed by the key, then hashed by MD5Crypt.
            var submitSign = Sign(smsSignKey, sendAccount, sendPassword, count, price, realQty);
            // When the service returns false, the message it fills into return_msg becomes the
            // exception text.
            if (!AQService.AQPayDirect(sendAccount, sendPassword, count, price, realQty, submitSign, ref return_msg))
            {
                throw new Exception(return_msg);
            }
        }

        private string BuildSmsAccountParam(string smsAccount)
        {
            // For example, "saasX" becomes "saasX;管理员".
            return smsAccount + ";管理员";
        }

        private string BuildSmsPasswordParam(string smsPassword)
        {
            // The password is repeated around a semicolon, e.g. "p" becomes "p;p".
            return smsPassword + ";" + smsPassword;
        }

        private string StringListToCommaText(string[] strs)
        {
            // Joins with commas and no trailing separator, e.g. {"a","b"} gives "a,b".
            var builder = new StringBuilder();

            foreach (var str in strs)
            {
                if (builder.Length > 0) builder.Append(",");
                builder.Append(str);
            }

            return builder.ToString();
        }

        private void HandleSmsUnusableException(Exception ex)
        {
            // Connection failures are recognised only by this message text.
            if (ex.Message.Contains("无法连接到远程服务器"))
                throw new Exception("短信服务当前不可用，请稍候再试！");
            else
                throw ex;
        }

        private string MD5Crypt(string ToCrypt)
        {
            var bytes = Encoding.ASCII.GetBytes(ToCrypt);
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            byte[] result = md5.ComputeHash(bytes);
            int length = result.Length;
            StringBuilder builder = new StringBuilder(length << 1);
            for (int i = 0; i < length; i++)
            {
                // Each hash byte is appended as an unpadded decimal with no separator: bytes
                // 0x0A,0xFF give "10255". The 16-byte hash therefore yields 16 to 48 characters.
                builder.Append(result[i].ToString());
            }
            return builder.ToString();
        }

        private string Sign(string signKey, params object[] objs)
        {
            var builder = new StringBuilder();

            foreach (var obj in objs)
            {
                builder.Append(obj.ToString());
            }
            builder.Append(signKey);
            return MD5Crypt(builder.ToString());
        }
        #endregion
    }
}
