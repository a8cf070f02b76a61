// Stand-in for the Carpa page framework: the response reached through a page's context, and
// summary items whose total the page works out itself (a field name with a fixed value).
using System;
using System.Web;

namespace Carpa.Web.Script
{
	public partial class ScriptContext
	{
		public HttpResponse Response
		{
			get { return HttpContext.Current.Response; }
		}
	}

	/// <summary>A summary item whose value is given, not summed over the rows.</summary>
	[Serializable]
	public class SummaryValueItem : SummaryItem
	{
		public object Value;

		public SummaryValueItem(string fieldName, object value) : base(fieldName)
		{
			Value = value;
		}
	}

	public partial class SummaryItemCollection
	{
		public void Add(string fieldName, object value)
		{
			Add(new SummaryValueItem(fieldName, value));
		}
	}
}
