// Stand-in for the Carpa web helpers: URLs relative to the site root, and text without tags.
using System.Text.RegularExpressions;
using System.Web;

namespace Carpa.Web.Common
{
	public static class WebUtils
	{
		/// <summary>"~/x" as a path from the server root; other URLs stay.</summary>
		public static string ConvertUrl(string url)
		{
			return url != null && url.StartsWith("~") ? VirtualPathUtility.ToAbsolute(url) : url;
		}
	}
}

namespace Carpa.Web.Html
{
	public static class HtmlUtils
	{
		public static string StripTags(string html)
		{
			return HttpUtility.HtmlDecode(Regex.Replace(html ?? string.Empty, "<[^>]*>", string.Empty));
		}
	}
}
