// Stand-in for the Carpa page framework: HashObject and HashObjectList members the
// base-information code calls (building a record from names and values, reading a value the
// strict way, finding and sorting records of a list, copying a record).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Carpa.Web.Script
{
	public partial class HashObject
	{
		/// <summary>A record of the given fields, each with the value at the same place.</summary>
		public HashObject(string[] fields, params object[] values) : this()
		{
			for (int i = 0; i < fields.Length; i++)
				base[fields[i]] = values != null && i < values.Length ? values[i] : null;
		}

		/// <summary>The value as T; a missing or null value gives 0 for numbers and "" for text.</summary>
		public T FetchValue<T>(string key)
		{
			object value = this[key];
			if (value == null || value is DBNull)
			{
				if (typeof(T) == typeof(string)) return (T)(object)string.Empty;
				return default(T);
			}
			return ConvertValue<T>(value, default(T));
		}
	}

	public static class HashObjectListExtensions
	{
		/// <summary>The first record whose field holds the value (compared as text); null when none does.</summary>
		public static IHashObject Find(this IHashObjectList list, string field, object value)
		{
			string text = Convert.ToString(value);
			foreach (IHashObject item in list)
				if (item[field] != null && !(item[field] is DBNull) && Convert.ToString(item[field]) == text) return item;
			return null;
		}

		/// <summary>Sorts the records in place by a field, ascending or descending; nulls first.</summary>
		public static void Sort(this IHashObjectList list, string field, bool ascending)
		{
			List<IHashObject> sorted = list.OrderBy(item => item[field] is DBNull ? null : item[field], Comparer<object>.Create(CompareValues)).ToList();
			if (!ascending) sorted.Reverse();
			for (int i = 0; i < sorted.Count; i++) list[i] = sorted[i];
		}

		private static int CompareValues(object a, object b)
		{
			if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
			decimal x, y;
			if (decimal.TryParse(Convert.ToString(a), out x) && decimal.TryParse(Convert.ToString(b), out y)) return x.CompareTo(y);
			return string.CompareOrdinal(Convert.ToString(a), Convert.ToString(b));
		}

		/// <summary>A copy of the record.</summary>
		public static HashObject Clone(this IHashObject item)
		{
			return new HashObject(item);
		}
	}
}
