// Stand-in for the Taobao SDK: the Order domain class (one line of a trade).
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public partial class Order
	{
		/// <summary>
		/// Only these fields of the SDK's order line exist here, so any other field kept on a store
		/// order is dropped when it is read.
		/// </summary>
		[JsonProperty("oid")] public long Oid { get; set; }
		[JsonProperty("num_iid")] public string Num_iid { get; set; }
		[JsonProperty("sku_id")] public string SkuId { get; set; }
		[JsonProperty("sku_properties_name")] public string SkuPropertiesName { get; set; }
		[JsonProperty("outer_iid")] public string OuterIid { get; set; }
		[JsonProperty("outer_sku_id")] public string OuterSkuId { get; set; }
		[JsonProperty("title")] public string Title { get; set; }
		[JsonProperty("price")] public string Price { get; set; }
		[JsonProperty("num")] public long Num { get; set; }
		[JsonProperty("total_fee")] public string TotalFee { get; set; }
		[JsonProperty("payment")] public string Payment { get; set; }
		[JsonProperty("pic_path")] public string PicPath { get; set; }
		[JsonProperty("status")] public string Status { get; set; }
		[JsonProperty("cid")] public string CID { get; set; }
		[JsonProperty("seller_type")] public string SellerType { get; set; }
		[JsonProperty("refund_status")] public string RefundStatus { get; set; }
	}
}
