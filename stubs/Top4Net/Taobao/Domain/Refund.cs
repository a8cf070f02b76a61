// Stand-in for the Taobao SDK: the Refund domain class (money a buyer asked back on a trade line).
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public partial class Refund
	{
		[JsonProperty("refund_id")] public long RefundId { get; set; }
		[JsonProperty("tid")] public long Tid { get; set; }
		[JsonProperty("oid")] public long Oid { get; set; }
		[JsonProperty("buyer_nick")] public string BuyerNick { get; set; }
		[JsonProperty("status")] public string Status { get; set; }
		[JsonProperty("total_fee")] public string TotalFee { get; set; }
		[JsonProperty("refund_fee")] public string RefundFee { get; set; }
		[JsonProperty("payment")] public string Payment { get; set; }
		[JsonProperty("created")] public string Created { get; set; }
	}
}
