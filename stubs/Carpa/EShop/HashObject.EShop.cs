// Stand-in for the Carpa page framework: HashObject and HashObjectList members the online-shop code
// calls (reading a value with a default the strict way, copying a record's values onto another,
// appending records to a list, asking whether a record has a field).
using System.Collections.Generic;

namespace Carpa.Web.Script
{
	public partial class HashObject
	{
		/// <summary>The value as T; a missing or null value gives the default.</summary>
		public T FetchValue<T>(string key, T defaultValue)
		{
			object value;
			if (!TryGetValue(key, out value) || value == null || value is System.DBNull) return defaultValue;
			return ConvertValue<T>(value, defaultValue);
		}
	}

	public static class HashObjectEShopExtensions
	{
		/// <summary>Copies every value of the record onto the target (same names overwritten).</summary>
		public static void CopyTo(this IHashObject source, IHashObject target)
		{
			foreach (KeyValuePair<string, object> pair in source)
				target[pair.Key] = pair.Value;
		}

		public static void AddRange(this IHashObjectList list, IEnumerable<IHashObject> items)
		{
			foreach (IHashObject item in new List<IHashObject>(items))
				list.Add(item);
		}

		public static bool Contains(this Dictionary<string, object>.KeyCollection keys, string key)
		{
			return ((ICollection<string>)keys).Contains(key);
		}
	}
}
