// Stand-in for the Taobao SDK: the requests the newer shop module (EShop2) sends besides those of
// the shop module (their parameters only; the REST client answers them from the local shop store).
using Taobao.Top.Api.Domain;

namespace Taobao.Top.Api.Request
{
	public class ItemsListGetRequest
	{
		public string Fields { get; set; }
		public string Num_Iids { get; set; }
	}

	public class QuantityUpdateRequest
	{
		public long Numiid { get; set; }
		public long? SkuId { get; set; }
		public long Quantity { get; set; }
	}

	public class ItempropvaluesGetRequest
	{
		public string Fields { get; set; }
		public long Cid { get; set; }
		public string Pvs { get; set; }
	}

	public class LogisticsOnlineSendRequest
	{
		public long Tid { get; set; }
		public string OutSid { get; set; }
		public string CompanyCode { get; set; }
	}

	public class UserGetRequest
	{
		public string Fields { get; set; }
		public string Nick { get; set; }
	}

	public class AddressRequst
	{
		public AddressType Type { get; set; }
	}
}
