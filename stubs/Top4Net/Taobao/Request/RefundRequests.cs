// Stand-in for the Taobao SDK: the refund and app-market requests (their parameters only; the client answers them).
using System;

namespace Taobao.Top.Api.Request
{
	public partial class RefundsReceiveGetRequest
	{
		public string Fields { get; set; }
		public string BuyerNick { get; set; }
		public string Status { get; set; }
		public long? PageNo { get; set; }
		public long? PageSize { get; set; }
	}

	public partial class AppstoreSubscibeGetRequest
	{
		public string Nick { get; set; }
	}

	public partial class VasOrderSearchRequest
	{
		public string ArticleCode { get; set; }
		public DateTime? StartCreated { get; set; }
		public DateTime? EndCreated { get; set; }
		public long PageNo { get; set; }
		public long PageSize { get; set; }
	}
}
