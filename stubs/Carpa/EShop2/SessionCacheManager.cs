// Stand-in for the Carpa framework: SessionCacheManager, a per-user store of live objects (such as a
// running download's task agent) that later calls of the same user pick up; kept in the session.
using System.Web;

namespace Carpa.Web.Script
{
	public static class SessionCacheManager
	{
		private const string Prefix = "__SessionCache_";

		public static void Add(string key, object value)
		{
			HttpContext.Current.Session[Prefix + key] = value;
		}

		public static object Get(string key)
		{
			return HttpContext.Current.Session[Prefix + key];
		}

		public static void Remove(string key)
		{
			HttpContext.Current.Session.Remove(Prefix + key);
		}
	}
}
