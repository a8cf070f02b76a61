// Stand-in for the Taobao SDK: the item requests (their parameters only; the client answers them).
namespace Taobao.Top.Api.Request
{
	public partial class ItemsAllGetRequest
	{
		/// <summary>
		/// These requests do no required-parameter check of their own, unlike the SDK's, so a
		/// missing NumIid or Fields is not refused here.
		/// </summary>
		public string Fields { get; set; }
		public string Q { get; set; }
		public string SellerCids { get; set; }
		public long? PageNo { get; set; }
		public long? PageSize { get; set; }
	}

	public partial class ItemsOnsaleGetRequest
	{
		public string Fields { get; set; }
		public string Q { get; set; }
		public string SellerCids { get; set; }
		public long? PageNo { get; set; }
		public long? PageSize { get; set; }
	}

	public partial class ItemsInventoryGetRequest
	{
		public string Fields { get; set; }
		public string Q { get; set; }
		public string SellerCids { get; set; }
		public string Banner { get; set; }
		public long? PageNo { get; set; }
		public long? PageSize { get; set; }
	}

	public partial class ItemGetRequest
	{
		public string Fields { get; set; }
		public string Nick { get; set; }
		public long NumIid { get; set; }
	}

	public partial class ItemSkuGetRequest
	{
		public string Fields { get; set; }
		public string Nick { get; set; }
		public long NumIid { get; set; }
		public long SkuId { get; set; }
	}

	public partial class ItemSkusGetRequest
	{
		public string Fields { get; set; }
		public string NumIids { get; set; }
	}

	public partial class ItemUpdateRequest
	{
		public long NumIid { get; set; }
		public long? Num { get; set; }
	}

	public partial class ItemSkuUpdateRequest
	{
		public long NumIid { get; set; }
		public string Properties { get; set; }
		public long? Quantity { get; set; }
		public string Price { get; set; }
	}

	public partial class ItemUpdateListingRequest
	{
		public long NumIid { get; set; }
		public long Num { get; set; }
	}

	public partial class ItemUpdateDelistingRequest
	{
		public long NumIid { get; set; }
	}
}
