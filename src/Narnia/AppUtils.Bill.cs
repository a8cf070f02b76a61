using System.Configuration;

namespace Narnia
{
    public static partial class AppUtils
    {
        /// <summary>The online payment gateway the payment page sends the payer to (appSetting AliPayGateWay).</summary>
        public static string AliPayGateWay
        {
            get { return ConfigurationManager.AppSettings["AliPayGateWay"]; }
        }
    }
}
