// Stand-in for the Carpa page framework: the page parameters of a plain page (no parameter type),
// read by name; the handler fills them from the query value "params". A list of plain values
// arrives as object[], as the pages cast it.
using System.Collections.Generic;

namespace Carpa.Web.Script
{
	public partial class Page
	{
		protected PageParamValues pageParams;
	}

	[System.Serializable]
	public class PageParamValues : HashObject, IDictionary<string, object>
	{
		public PageParamValues() { }

		protected PageParamValues(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context) { }

		object IDictionary<string, object>.this[string key]
		{
			get { return this[key]; }
			set
			{
				List<object> list = value as List<object>;
				this[key] = list == null ? value : list.ToArray();
			}
		}
	}
}
