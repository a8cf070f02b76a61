// Stand-in for the Taobao SDK: the Sku domain class (one sale-property combination of an item).
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public partial class Sku
	{
		[JsonProperty("sku_id")] public long SkuId { get; set; }
		[JsonProperty("num_iid")] public long NumIid { get; set; }
		[JsonProperty("properties")] public string Properties { get; set; }
		[JsonProperty("quantity")] public long Quantity { get; set; }
		[JsonProperty("price")] public string Price { get; set; }
		[JsonProperty("outer_id")] public string OuterId { get; set; }
	}
}
