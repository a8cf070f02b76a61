// Stand-in for the Taobao SDK: TopUtils. A callback of the platform's sign-in page (Top4Net.SignInHandler)
// is taken as genuine when its top_session names a session key the local shop store hands out and its
// top_parameters (base64 of GBK text "visitor_nick=...&...") name that session's shop.
using System;
using System.Linq;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;
using Top4Net;

namespace Taobao.Top.Api.Util
{
	public static class TopUtils
	{
		public static bool VerifyTopResponse(string callbackUrl, string appSecret)
		{
			int q = callbackUrl.IndexOf('?');
			var query = HttpUtility.ParseQueryString(q < 0 ? "" : callbackUrl.Substring(q + 1));
			string session = query["top_session"];
			string parameters = query["top_parameters"];
			if (string.IsNullOrEmpty(session) || string.IsNullOrEmpty(parameters)) return false;
			string nick = null;
			foreach (string pair in Encoding.GetEncoding("GBK").GetString(Convert.FromBase64String(parameters)).Split('&'))
			{
				if (pair.StartsWith("visitor_nick=")) nick = pair.Substring("visitor_nick=".Length);
			}
			return ShopStore.Read(store => ShopStore.List(store, "shops").OfType<JObject>().Any(s => (string)s["session_key"] == session && (string)s["nick"] == nick));
		}
	}
}
