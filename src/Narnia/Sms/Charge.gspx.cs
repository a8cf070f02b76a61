/*
 * Lets a logged-in user top up SMS credit. DoCharge passes the posted card number and password to
 * SmsUtils.Charge, and GetSmsRemain returns SmsUtils.GetSmsRemain from a new SmsUtils on each
 * call.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data.SqlClient;

namespace Narnia.Sms
{
    [NeedLogin]
    public class Charge : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }

        [WebMethod]
        public void DoCharge(HashObject data)
        {
            SmsUtils smsUtils = new SmsUtils();
            smsUtils.Charge((string)data["cardno"], (string)data["cardpassword"]);            
        }

        [WebMethod]
        public int GetSmsRemain()
        {
            SmsUtils smsUtils = new SmsUtils();
            return smsUtils.GetSmsRemain();            
        }
    }
}
