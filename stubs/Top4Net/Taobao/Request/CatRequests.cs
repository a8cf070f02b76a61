// Stand-in for the Taobao SDK: the category and area requests (their parameters only; the client answers them).
namespace Taobao.Top.Api.Request
{
	public partial class ItemcatsGetRequest
	{
		public string Fields { get; set; }
		public long? ParentCid { get; set; }
		public string Cids { get; set; }
	}

	public partial class ItempropsGetRequest
	{
		public string Fields { get; set; }
		public long Cid { get; set; }
		public long? Pid { get; set; }
		public bool? IsSaleProp { get; set; }
	}

	public partial class SellercatsListGetRequest
	{
		public string Nick { get; set; }
	}

	public partial class AreasGetRequest
	{
		public string Fields { get; set; }
	}
}
