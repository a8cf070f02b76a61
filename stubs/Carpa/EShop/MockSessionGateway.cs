// Stand-in for the Carpa page framework: MockSessionGateway, a session that is no request's (values
// kept in memory), for code run outside a web request.
using System.Collections.Generic;

namespace Carpa.Web.Script
{
	public class MockSessionGateway : ISessionGateway
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>();

		public object this[string key]
		{
			get { object value; return values.TryGetValue(key, out value) ? value : null; }
			set { values[key] = value; }
		}
	}
}
