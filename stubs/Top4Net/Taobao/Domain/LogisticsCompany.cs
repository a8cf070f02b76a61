// Stand-in for the Taobao SDK: the LogisticsCompany domain class (a carrier the platform knows, with the pattern of its waybill numbers).
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public partial class LogisticsCompany
	{
		[JsonProperty("id")] public long Id { get; set; }
		[JsonProperty("name")] public string Name { get; set; }
		[JsonProperty("reg_mail_no")] public string RegMailNo { get; set; }
	}
}
