// Stand-in for the Taobao open platform's sign-in page (the container, taobaoAppUrl: /container?appkey=...)
// that the program sends the browser to for binding a shop (EShop/TaoBaoRequest). The platform can't be
// had, so this handler of the same site signs in as a shop of the local shop store (the one named by the
// query value "nick", or the store's only shop; with several and none named it lists them as links) and
// sends the browser back to the callback of the app registered under the appkey (the store's "apps":
// app_key, app_secret, callback_url) with the query values it was given and the ones the platform adds:
// top_appkey, top_parameters (base64 of GBK text "visitor_nick=..."), top_session (the shop's session key)
// and top_sign (base64 of MD5 of app key + top_parameters + top_session + app secret). It sells nothing:
// the subscription the program asks for afterwards stays unpaid.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Top4Net
{
	public class SignInHandler : IHttpHandler
	{
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			HttpRequest request = context.Request;
			string appKey = request.QueryString["appkey"];
			string nick = request.QueryString["nick"];
			JObject app = null;
			JObject[] shops = ShopStore.Read(store =>
			{
				app = ShopStore.List(store, "apps").OfType<JObject>().FirstOrDefault(a => (string)a["app_key"] == appKey);
				return ShopStore.List(store, "shops").OfType<JObject>().Where(s => nick == null || (string)s["nick"] == nick).ToArray();
			});
			context.Response.ContentType = "text/html; charset=utf-8";
			if (app == null || shops.Length == 0)
			{
				context.Response.StatusCode = 400;
				context.Response.Write(HttpUtility.HtmlEncode(app == null ? "invalid appkey: " + appKey : "no shop to sign in as: " + nick));
				return;
			}
			if (shops.Length > 1)
			{
				foreach (JObject shop in shops)
					context.Response.Write("<p><a href=\"" + HttpUtility.HtmlAttributeEncode(request.RawUrl + "&nick=" + Uri.EscapeDataString((string)shop["nick"])) + "\">" + HttpUtility.HtmlEncode((string)shop["nick"]) + "</a></p>");
				return;
			}

			string parameters = Convert.ToBase64String(Encoding.GetEncoding("GBK").GetBytes("visitor_nick=" + (string)shops[0]["nick"]));
			string session = (string)shops[0]["session_key"];
			string sign = Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(appKey + parameters + session + (string)app["app_secret"])));
			var query = request.QueryString.AllKeys.Where(n => n != null && n != "appkey" && n != "nick").Select(n => Uri.EscapeDataString(n) + "=" + Uri.EscapeDataString(request.QueryString[n])).ToList();
			query.Add("top_appkey=" + Uri.EscapeDataString(appKey));
			query.Add("top_parameters=" + Uri.EscapeDataString(parameters));
			query.Add("top_session=" + Uri.EscapeDataString(session));
			query.Add("top_sign=" + Uri.EscapeDataString(sign));
			string callback = (string)app["callback_url"];
			context.Response.Redirect(callback + (callback.Contains("?") ? "&" : "?") + string.Join("&", query), false);
		}
	}
}
