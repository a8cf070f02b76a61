// Stand-in for the Taobao SDK: the Item domain class (a product the shop lists).
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public partial class Item
	{
		/// <summary>
		/// Unlike the SDK's Item, which carries many more fields, this one keeps only these, so
		/// other store fields such as banner or modified never reach the program.
		/// </summary>
		[JsonProperty("num_iid")] public long NumIid { get; set; }
		[JsonProperty("title")] public string Title { get; set; }
		[JsonProperty("nick")] public string Nick { get; set; }
		[JsonProperty("cid")] public long Cid { get; set; }
		[JsonProperty("seller_cids")] public string SellerCids { get; set; }
		[JsonProperty("outer_id")] public string OuterId { get; set; }
		[JsonProperty("pic_url")] public string PicUrl { get; set; }
		[JsonProperty("approve_status")] public string ApproveStatus { get; set; }
		[JsonProperty("num")] public long Num { get; set; }
		[JsonProperty("price")] public string Price { get; set; }
		[JsonProperty("props")] public string Props { get; set; }
		[JsonProperty("props_name")] public string PropsName { get; set; }
		[JsonProperty("property_alias")] public string PropertyAlias { get; set; }
		[JsonProperty("skus")] public List<Sku> Skus { get; set; }
	}
}
