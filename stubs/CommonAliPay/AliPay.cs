// Stand-in for the online payment library CommonAliPay (a payment service, not rebuilt): a
// direct-payment request and the client that turns it into the URL of the payment page on the
// gateway the caller names. The URL carries the request's order number, amount and payee; nothing
// is paid here.
using System;
using System.Globalization;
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
		/// <summary>The URL of the payment page for the request on the gateway.</summary>
		public string CreateDirectPayByUser(string gateway, DirectPayByUser request)
		{
			return gateway + (gateway.Contains("?") ? "&" : "?")
				+ "order=" + HttpUtility.UrlEncode(request.OutTradeNo)
				+ "&amount=" + request.TotalFee.ToString("0.00", CultureInfo.InvariantCulture)
				+ "&payee=" + HttpUtility.UrlEncode(request.SellerAccount);
		}
	}
}
