// Stand-in for the Taobao SDK: DynamicTopRequest, a request named by its API method with free text parameters.
using System;
using System.Collections.Generic;

namespace Taobao.Top.Api.Request
{
	public partial class DynamicTopRequest
	{
		public DynamicTopRequest(string apiName)
		{
			ApiName = apiName;
			Parameters = new Dictionary<string, string>();
		}

		public string ApiName { get; private set; }

		public IDictionary<string, string> Parameters { get; private set; }

		public void AddTextParameter(string name, object value)
		{
			Parameters[name] = value is DateTime ? ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(value);
		}
	}
}
