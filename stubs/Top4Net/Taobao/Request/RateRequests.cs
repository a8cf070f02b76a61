// Stand-in for the Taobao SDK: the rating requests (their parameters only; the client answers them).
using System;

namespace Taobao.Top.Api.Request
{
	public partial class TraderatesGetRequest
	{
		public string Fields { get; set; }
		public string RateType { get; set; }
		public string Role { get; set; }
		public string Result { get; set; }
		public DateTime? StartTime { get; set; }
		public DateTime? EndTime { get; set; }
		public long? PageNo { get; set; }
		public long? PageSize { get; set; }
	}

	public partial class TraderateAddRequest
	{
		public long Tid { get; set; }
		public long? Oid { get; set; }
		public string Result { get; set; }
		public string Role { get; set; }
		public string Content { get; set; }
	}
}
