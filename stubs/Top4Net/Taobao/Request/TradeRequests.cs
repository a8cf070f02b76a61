// Stand-in for the Taobao SDK: the trade requests (their parameters only; the client answers them).
using System;

namespace Taobao.Top.Api.Request
{
	public partial class TradesSoldGetRequest
	{
		public string Fields { get; set; }
		public DateTime? StartCreated { get; set; }
		public DateTime? EndCreated { get; set; }
		public string Status { get; set; }
		public string BuyerNick { get; set; }
		public string Type { get; set; }
		public string RateStatus { get; set; }
		public long? PageNo { get; set; }
		public long? PageSize { get; set; }
	}

	public partial class TradeGetRequest
	{
		/// <summary>
		/// No required-parameter check is done here, unlike the SDK, so an unset Tid stays 0.
		/// </summary>
		public string Fields { get; set; }
		public long Tid { get; set; }
	}

	public partial class TradeFullinfoGetRequest
	{
		public string Fields { get; set; }
		public long Tid { get; set; }
	}

	public partial class TradeCloseRequest
	{
		public long Tid { get; set; }
		public string CloseReason { get; set; }
	}
}
