/*
 * Sends a statement notice to a business partner by email, with SMS as an option. GetSendMailInfo
 * collects the SMTP settings from system data, the company name and the partner's contact fields
 * into one HashObject. Send builds the HTML message from that object, and SendMail applies the
 * SMTP settings and sends. SendSms runs only after a successful send. Each failure point rethrows
 * a new Exception with its own message, adding the inner message where the exception is caught
 * with a variable.
 */
using System;
using System.Linq;
using Carpa.Web.Script;
using NetEmail;

namespace Narnia.Report
{
    public class CurrentAccountWebPubHelper
    {
        private DbHelper dbHelper;

        public CurrentAccountWebPubHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObject getMail()
        {
            HashObject mail = new HashObject();
            mail.Add("emailaccount", AppUtils.GetSysData("emailaccount", ""));
            mail.Add("emailpassword", AppUtils.GetSysData("emailpassword", ""));
            mail.Add("emailsmtp", AppUtils.GetSysData("emailsmtp", ""));
            mail.Add("emailport", AppUtils.GetSysData("emailport", "25"));
            // The stored flag "1" becomes the text "True", anything else "False", the form
            // Convert.ToBoolean parses in SendMail; the port defaults to "25".
            mail.Add("ssl", AppUtils.GetSysData("ssl", "0") == "1" ? "True" : "False");
            return mail;
        }

        public IHashObject QueryMail(string id)
        {
            dbHelper.AddParameter("@id", id);
            string sql = @"select id,email as mail,TelAndAddress phone from btype where id=@id";
            return dbHelper.SelectSingleRow(sql);
        }

        public IHashObjectList QuerySmtpMail()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Returns the raw sysdata rows for the five mail settings of the current profile, one
            // row per stored key.
            string sql = @"select * from sysdata where profileid=@profileid  and subname in('emailaccount','emailpassword','emailsmtp','emailport','ssl')";
            return dbHelper.Select(sql);
        }

        public IHashObject QueryClientMail(string btypeid)
        {
            dbHelper.AddParameter("@id", btypeid);
            string sql = @"select email,TelAndAddress phone,person,name from btype where id=@id";
            return dbHelper.SelectSingleRow(sql);
        }

        public void Send(HashObject data)
        {
            IGPSendEmail msg = new GPSendEmail();
            try
            {
                // The sender is built as "<account>@<smtp host>" and checked by the MailAddress
                // constructor; any exception from building it becomes the address error below.
                msg.FromEmail = new System.Net.Mail.MailAddress(string.Format("{0}@{1}", data["emailaccount"], data["emailsmtp"])).ToString();
            }
            catch
            {
                throw new Exception("发送邮件信息中EMail地址错误!");
            }

            // The message needs non-null company, name, person, url and code values in data, plus
            // phone and contactor in the session; a null value fails on ToString.
            msg.Subject = "收到" + data["company"].ToString() + "对账单";
            msg.IsBodyHtml = true;
            // The statement date is today's date in the server culture's short format.
            msg.Message = data["name"].ToString() + "公司" + data["person"].ToString() + " ,您好：<br/>如下是我公司与贵公司近期往来业务对账明细，敬请核对，如有质疑，请及时与我公司进行沟通落实。<br/><br/>对账单地址:<a href='" + data["url"].ToString() + "' target='_blank'>" + data["url"].ToString() + "</a>" + "<br/><br/>对账日期:" + DateTime.Now.Date.ToShortDateString() + "<br/><br/>邀请码:" + data["code"].ToString() + "<br/><br/>&nbsp;&nbsp;&nbsp;&nbsp;&nbsp;此致<br/>祝商祺<br/><br/>" + data["company"].ToString() + "<br/>联系电话:" + AppUtils.CurrentSession["phone"].ToString() + "<br/>联系人:" + AppUtils.CurrentSession["contactor"].ToString() + "<br/><br/>＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝" + "<br/>" + "技术支持：在线对账系统" + "<br/>" + "<a href='http://www.reconcile-support.example' target='_blank'>http://www.reconcile-support.example</a>";

            try
            {
                msg.ToEmail = data["email"].ToString();
            }
            catch
            {
                throw new Exception("往来单位邮件地址错误!");
            }

            SendMail(msg, data);
        }

        private void SendMail(IGPSendEmail msg, HashObject data)
        {
            bool success = false;
            try
            {
                msg.Account = (string)data["emailaccount"];
                msg.Password = (string)data["emailpassword"];
                msg.ServerHost = (string)data["emailsmtp"];
                msg.Port = AppUtils.FetchValue<int>(data, "emailport");
                msg.UseSSL = Convert.ToBoolean(data["ssl"]);
                msg.AuthType = GPAuthType.Login;
                // A false result becomes an exception. The catch below wraps it again, so the
                // caller sees "邮件发送失败![邮件发送失败!]".
                success = msg.Send();
                if (!success)
                {
                    throw new Exception("邮件发送失败!");
                }
                // SMS errors are also caught by the surrounding handler, so they reach the caller
                // nested inside "邮件发送失败![...]".
                SendSms(data, success);
            }
            catch ( Exception ex)
            {
                success = false;
                throw new Exception("邮件发送失败![" + ex.Message + "]");
            }
        }

        void SendSms(HashObject data, bool checkSendSms)
        {
            try
            {
                // From SendMail the flag is always true. data["sms"] must hold a bool, which
                // GetSendMailInfo stores.
                if (checkSendSms && (bool)data["sms"])
                {
                    Narnia.Sms.SmsUtils smsUtil = new Sms.SmsUtils();
                    // The text goes to the partner's TelAndAddress value, which QueryClientMail
                    // returns as "phone".
                    smsUtil.SendSms(new string[] { data["phone"].ToString() }, "你收到" + data["company"].ToString() + "公司的对账单,请登陆邮件[" + data["email"].ToString() + "]查看.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("邮件发送成功! 短信发送失败![" + ex.Message + "]");
            }
        }

        public HashObject GetSendMailInfo(string btypeid, string url, string code, bool sms)
        {
            HashObject data = new HashObject();
            data.Add("emailaccount", AppUtils.GetSysData("emailaccount", ""));
            data.Add("emailpassword", AppUtils.GetSysData("emailpassword", ""));
            data.Add("emailsmtp", AppUtils.GetSysData("emailsmtp", ""));
            data.Add("emailport", AppUtils.GetSysData("emailport", "25"));
            data.Add("ssl", AppUtils.GetSysData("ssl", "0") == "1" ? "True" : "False");
            // Falls back to the session's corpname when no full corporate name is configured.
            string mail = AppUtils.GetSysData("corpfullname", "");
            if (string.IsNullOrEmpty(mail))
                data.Add("company", AppUtils.CurrentSession["corpname"].ToString());
            else
                data.Add("company", mail);
            IHashObject btypeInfo = QueryClientMail(btypeid);
            data.Add("email", btypeInfo["email"]);
            data.Add("phone", btypeInfo["phone"]);
            data.Add("person", btypeInfo["person"]);
            data.Add("name", btypeInfo["name"]);
            data.Add("bid", btypeid);
            data.Add("url", url);
            data.Add("code", code);
            data.Add("sms", sms);
            return data;
        }
    }
}
