// Stand-in for the Taobao SDK: the Shipping domain class (the answer to sending a trade's goods).
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public partial class Shipping
	{
		[JsonProperty("is_success")] public bool IsSuccess { get; set; }
	}
}
