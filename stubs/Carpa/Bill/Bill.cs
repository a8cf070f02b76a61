// Stand-in for the Carpa page framework: members the bill pages and helpers call
// (reading a record value the strict way through its interface, the client window size,
// a redirect that says whether to end the response, the parameters waiting for the next command).
using System;
using System.Collections;
using System.Web;

namespace Carpa.Web.Script
{
	public static class HashObjectBillExtensions
	{
		/// <summary>The value as T, as HashObject.FetchValue reads it.</summary>
		public static T FetchValue<T>(this IHashObject item, string key)
		{
			HashObject record = item as HashObject ?? new HashObject(item);
			return record.FetchValue<T>(key);
		}
	}

	public partial class ScriptContext
	{
		/// <summary>The height of the client window (query value "ClientHeight"); the default when it is not given.</summary>
		public int GetClientHeight(int defaultValue)
		{
			return ClientSize("ClientHeight", defaultValue);
		}

		/// <summary>The width of the client window (query value "ClientWidth"); the default when it is not given.</summary>
		public int GetClientWidth(int defaultValue)
		{
			return ClientSize("ClientWidth", defaultValue);
		}

		private static int ClientSize(string name, int defaultValue)
		{
			int value;
			string text = HttpContext.Current == null ? null : HttpContext.Current.Request.QueryString[name];
			return int.TryParse(text, out value) && value > 0 ? value : defaultValue;
		}
	}

	public partial class Page
	{
		/// <summary>Sends the browser to another URL; endResponse ends the request at once.</summary>
		public void Redirect(string url, bool endResponse)
		{
			Response.Redirect(url, endResponse);
		}
	}

	public partial class DbHelper
	{
		/// <summary>The command being put together: the parameters added for the next statement.</summary>
		public PendingCommand Command
		{
			get { return new PendingCommand(parameters); }
		}
	}

	public class PendingCommand
	{
		private readonly IList parameters;

		public PendingCommand(IList parameters)
		{
			this.parameters = parameters;
		}

		public IList Parameters
		{
			get { return parameters; }
		}
	}
}
