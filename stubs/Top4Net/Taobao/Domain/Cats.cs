// Stand-in for the Taobao SDK: the category domain classes (platform categories and their
// properties, the seller's own categories) and Area.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public partial class ItemCat
	{
		/// <summary>
		/// These classes carry only some of the SDK's fields, so any store field not declared here
		/// is dropped when a row is read into them.
		/// </summary>
		[JsonProperty("cid")] public long Cid { get; set; }
		[JsonProperty("parent_cid")] public long ParentCid { get; set; }
		[JsonProperty("name")] public string Name { get; set; }
		[JsonProperty("is_parent")] public bool IsParent { get; set; }
		[JsonProperty("status")] public string Status { get; set; }
	}

	public partial class ItemProp
	{
		[JsonProperty("pid")] public long Pid { get; set; }
		[JsonProperty("name")] public string Name { get; set; }
		[JsonProperty("is_sale_prop")] public bool IsSaleProp { get; set; }
		[JsonProperty("prop_values")] public List<PropValue> PropValues { get; set; }
	}

	public partial class PropValue
	{
		[JsonProperty("vid")] public long Vid { get; set; }
		[JsonProperty("name")] public string Name { get; set; }
	}

	public partial class SellerCat
	{
		[JsonProperty("cid")] public long Cid { get; set; }
		[JsonProperty("parent_cid")] public long ParentCid { get; set; }
		[JsonProperty("name")] public string Name { get; set; }
		[JsonProperty("pic_url")] public string PicUrl { get; set; }
	}

	public partial class Area
	{
		[JsonProperty("id")] public long Id { get; set; }
		[JsonProperty("name")] public string Name { get; set; }
		[JsonProperty("parent_id")] public long Parent_Id { get; set; }
		[JsonProperty("type")] public long Type { get; set; }
		[JsonProperty("zip")] public string Zip { get; set; }
	}
}
