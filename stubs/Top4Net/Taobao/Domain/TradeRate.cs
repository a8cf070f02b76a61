// Stand-in for the Taobao SDK: the TradeRate domain class (a rating of a trade line) and the rating results.
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public partial class TradeRate
	{
		[JsonProperty("tid")] public long Tid { get; set; }
		[JsonProperty("oid")] public long Oid { get; set; }
		[JsonProperty("role")] public string Role { get; set; }
		[JsonProperty("nick")] public string Nick { get; set; }
		[JsonProperty("result")] public string Result { get; set; }
		[JsonProperty("content")] public string Content { get; set; }
		[JsonProperty("created")] public string Created { get; set; }
	}

	/// <summary>The rating results by name; 0 stands for "any" in the program's queries.</summary>
	public enum RateResult
	{
		good = 1,
		neutral = 2,
		bad = 3
	}
}
