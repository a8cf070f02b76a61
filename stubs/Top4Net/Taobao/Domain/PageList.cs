// Stand-in for the Taobao SDK: PageList<T>, one page of a list answer (its rows and the count of all matching rows).
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Taobao.Top.Api.Domain
{
	public partial class PageList<T>
	{
		public List<T> Content { get; set; }

		public long TotalResults { get; set; }

		/// <summary>Reads a JSON answer {"{api}_response": {"total_results": n, "{list}s": {"{item}": [...]}}}.</summary>
		public static PageList<T> ParseJsonResponse(string api, string item, string json)
		{
			JObject body = (JObject)JObject.Parse(json)[api + "_response"];
			PageList<T> page = new PageList<T>();
			page.Content = new List<T>();
			foreach (JToken rows in body.Properties().Select(p => p.Value).OfType<JObject>().Select(o => o[item]).Where(r => r != null))
			{
				foreach (JToken row in rows is JArray ? (JArray)rows : new JArray(rows))
					page.Content.Add(row.ToObject<T>());
			}
			page.TotalResults = body["total_results"] != null ? (long)body["total_results"] : page.Content.Count;
			return page;
		}
	}
}
