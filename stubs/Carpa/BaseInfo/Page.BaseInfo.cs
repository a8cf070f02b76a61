// Stand-in for the Carpa page framework: page members the base-information screens call
// (dropping a grid's kept rows, the page's run parameters and its resource URLs).
using System;
using System.Web;

namespace Carpa.Web.Script
{
	public partial class Page
	{
		/// <summary>Drops the rows a pager keeps, so its next page is read again from the database.</summary>
		public void InvalidatePagerDataSourceCache(string pagerId)
		{
			PagerStore.Get(pagerId).Refresh();
		}
	}

	/// <summary>Where the screen's own files (templates, images) are served from.</summary>
	public class PageInfo
	{
		private readonly string directory;

		public PageInfo(string directory)
		{
			this.directory = directory;
		}

		/// <summary>The URL of a file that sits beside the page (a path relative to the page's folder).</summary>
		public string GetWebResourceUrl(string path)
		{
			return directory + path;
		}
	}

	public partial class ScriptContext
	{
		/// <summary>The parameters the page was started with (query value "RunParams"), e.g. "width=800,height=600".</summary>
		public string RunParams
		{
			get { return HttpContext.Current == null ? null : HttpContext.Current.Request.QueryString["RunParams"]; }
		}

		public PageInfo PageInfo
		{
			get { return new PageInfo(VirtualPathUtility.GetDirectory(HttpContext.Current.Request.Path)); }
		}
	}
}
