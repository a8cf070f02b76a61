// Stand-in for the Taobao SDK: the goods-send requests (their parameters only; the client answers them).
namespace Taobao.Top.Api.Request
{
	public partial class DeliverySendRequest
	{
		/// <summary>
		/// Unlike the SDK's requests, these run no required-parameter check before sending, so an
		/// unset Tid simply goes through as 0.
		/// </summary>
		public long Tid { get; set; }
		public string OrderType { get; set; }
		public string CompanyCode { get; set; }
		public string OutSid { get; set; }
		public string Memo { get; set; }
		public string SellerName { get; set; }
		public string SellerAreaId { get; set; }
		public string SellerAddress { get; set; }
		public string SellerZip { get; set; }
		public string SellerPhone { get; set; }
		public string SellerMobile { get; set; }
	}

	public partial class OfflineDeliverySendRequest
	{
		public long Tid { get; set; }
		public string OutSid { get; set; }
		public string CompanyCode { get; set; }
	}

	public partial class DummyDeliverySendRequest
	{
		public long Tid { get; set; }
	}
}

namespace Taobao.Top.Api.Request
{
	public partial class LogisticsCompaniesGetRequest
	{
		public string Fields { get; set; }
	}
}
