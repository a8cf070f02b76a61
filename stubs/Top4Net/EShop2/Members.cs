// Stand-in for the Taobao SDK: the members of the SDK's requests and domain classes that the newer
// shop module (EShop2) sets or reads besides those the shop module uses.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public partial class PropValue
	{
		[JsonProperty("cid")] public long Cid { get; set; }
		[JsonProperty("pid")] public long Pid { get; set; }
	}

	public partial class Item
	{
		[JsonProperty("prop_imgs")] public List<PropImg> PropImgs { get; set; }
	}

	/// <summary>A picture the seller shows for one sale property of an item.</summary>
	public class PropImg
	{
		[JsonProperty("id")] public long Id { get; set; }
		[JsonProperty("url")] public string Url { get; set; }
		[JsonProperty("properties")] public string Properties { get; set; }
	}
}

namespace Taobao.Top.Api.Request
{
	public partial class ItemSkusGetRequest
	{
		public string Nick { get; set; }
	}

	public partial class ItemUpdateRequest
	{
		public string OuterId { get; set; }
		public string Price { get; set; }
	}

	public partial class ItemSkuUpdateRequest
	{
		public string OuterId { get; set; }
	}

	public partial class RefundsReceiveGetRequest
	{
		public DateTime? StartModified { get; set; }
	}
}
