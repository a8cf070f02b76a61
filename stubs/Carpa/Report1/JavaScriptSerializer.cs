// Stand-in for the Carpa JSON serializer the pages use to keep grids as text (Serialize) and read
// them back (Deserialize<T>); it uses the same JSON rules as the page protocol.
using Newtonsoft.Json.Linq;

namespace Carpa.Web.Script
{
	public class JavaScriptSerializer
	{
		public static JavaScriptSerializer CreateInstance()
		{
			return new JavaScriptSerializer();
		}

		public string Serialize(object value)
		{
			return ValueBinder.ToJson(value);
		}

		public T Deserialize<T>(string text)
		{
			return (T)ValueBinder.Bind(JToken.Parse(text), typeof(T));
		}
	}
}
