// Stand-in for the online payment library CommonAliPay: a direct-payment request and the client
// that turns it into the URL of the payment page on the gateway. Written from the callers
// (SingleAliPay): the request carries the service, merchant, key, sign type, subject, the
// merchant's order number, the amount, the payment type and the payee; the URL carries the
// request's values and a signature made with the merchant key in the named sign type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace CommonAliPay
{
	public class DirectPayByUser
	{
		public string Service, Partner, ReturnUrl, Key, SignType, Subject, OutTradeNo, SellerAccount, BuyerAccount;
		public decimal TotalFee;
		public int PaymentType;

		public DirectPayByUser(string service, string partner, string returnUrl, string key, string signType, string subject,
			string outTradeNo, decimal totalFee, int paymentType, string sellerAccount, string buyerAccount)
		{
			Service = service; Partner = partner; ReturnUrl = returnUrl; Key = key; SignType = signType; Subject = subject;
			OutTradeNo = outTradeNo; TotalFee = totalFee; PaymentType = paymentType; SellerAccount = sellerAccount; BuyerAccount = buyerAccount;
		}
	}

	public class AliPay
	{
		/// <summary>The URL of the payment page for the request: the gateway with the request's values, signed with the key.</summary>
		public string CreateDirectPayByUser(string gateway, DirectPayByUser request)
		{
			SortedDictionary<string, string> values = new SortedDictionary<string, string>(StringComparer.Ordinal);
			values["service"] = request.Service;
			values["partner"] = request.Partner;
			values["return_url"] = request.ReturnUrl;
			values["subject"] = request.Subject;
			values["out_trade_no"] = request.OutTradeNo;
			values["total_fee"] = request.TotalFee.ToString("0.00", CultureInfo.InvariantCulture);
			values["payment_type"] = request.PaymentType.ToString(CultureInfo.InvariantCulture);
			values["seller_account"] = request.SellerAccount;
			values["buyer_account"] = request.BuyerAccount;
			string text = string.Join("&", values.Where(v => !string.IsNullOrEmpty(v.Value)).Select(v => v.Key + "=" + v.Value));
			if (!string.Equals(request.SignType, "MD5", StringComparison.OrdinalIgnoreCase))
				throw new NotSupportedException("sign type " + request.SignType);
			string sign;
			using (MD5 md5 = MD5.Create())
				sign = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text + request.Key)).Select(b => b.ToString("x2")));
			string query = string.Join("&", values.Where(v => !string.IsNullOrEmpty(v.Value)).Select(v => v.Key + "=" + HttpUtility.UrlEncode(v.Value)));
			return gateway + (gateway.Contains("?") ? "&" : "?") + query + "&sign=" + sign + "&sign_type=" + request.SignType;
		}
	}
}
