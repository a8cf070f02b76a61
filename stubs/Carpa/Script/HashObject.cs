// Stand-in for the Carpa page framework: HashObject and HashObjectList, the name/value records
// that pages, helpers and DbHelper pass around. Written from their callers.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Carpa.Web.Script
{
	public interface IHashObject : IDictionary<string, object>
	{
		new object this[string key] { get; set; }
		T GetValue<T>(string key);
		T GetValue<T>(string key, T defaultValue);
	}

	[Serializable]
	public partial class HashObject : Dictionary<string, object>, IHashObject
	{
		public HashObject() : base(StringComparer.OrdinalIgnoreCase) { }

		public HashObject(IDictionary<string, object> values) : this()
		{
			foreach (KeyValuePair<string, object> pair in values)
				base[pair.Key] = pair.Value;
		}

		protected HashObject(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context) { }

		/// <summary>A missing key reads as null.</summary>
		public new object this[string key]
		{
			get { object value; return TryGetValue(key, out value) ? value : null; }
			set { base[key] = value; }
		}

		/// <summary>Sets the value: keys that differ only by case, which the program adds side by side, share one entry.</summary>
		public new void Add(string key, object value)
		{
			this[key] = value;
		}

		public T GetValue<T>(string key)
		{
			return ConvertValue<T>(this[key], default(T));
		}

		public T GetValue<T>(string key, T defaultValue)
		{
			return ConvertValue<T>(this[key], defaultValue);
		}

		public HashObject Clone()
		{
			return new HashObject(this);
		}

		/// <summary>Converts a stored value (a database value, a JSON value or text) to T; null and DBNull give the default (DBNull as text is empty).</summary>
		public static T ConvertValue<T>(object value, T defaultValue)
		{
			if (value is DBNull && typeof(T) == typeof(string)) return (T)(object)string.Empty;
			if (value == null || value is DBNull) return defaultValue;
			if (value is T) return (T)value;
			if (typeof(T).IsArray && value is ICollection)
			{
				ICollection items = (ICollection)value;
				Array array = Array.CreateInstance(typeof(T).GetElementType(), items.Count);
				items.CopyTo(array, 0);
				return (T)(object)array;
			}
			Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (value is string && ((string)value).Length == 0 && type != typeof(string)) return defaultValue;
			if (type == typeof(bool) && value is string)
			{
				string text = ((string)value).Trim();
				return (T)(object)(text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase));
			}
			if (type.IsEnum) return (T)Enum.ToObject(type, Convert.ToInt32(value));
			if (type == typeof(Guid)) return (T)(object)new Guid(value.ToString());
			if (value is Newtonsoft.Json.Linq.JToken) return ((Newtonsoft.Json.Linq.JToken)value).ToObject<T>();
			return (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
		}
	}

	[Serializable]
	public partial class HashObjectList : List<IHashObject>, IHashObjectList
	{
		public HashObjectList() { }

		public HashObjectList(IEnumerable<IHashObject> items) : base(items) { }

		/// <summary>Adds a record holding the values under the given names, in order.</summary>
		public HashObject Add(string[] names, params object[] values)
		{
			HashObject item = new HashObject();
			for (int i = 0; i < names.Length; i++)
				item[names[i]] = i < values.Length ? values[i] : null;
			Add(item);
			return item;
		}
	}
}
