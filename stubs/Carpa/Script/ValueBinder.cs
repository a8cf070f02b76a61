// Stand-in for the Carpa page framework: turns the JSON the browser posts into the values that
// page methods and page parameters take, and page values into JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Carpa.Web.Script
{
	public static class ValueBinder
	{
		public static JsonSerializerSettings Settings = CreateSettings();

		private static JsonSerializerSettings CreateSettings()
		{
			JsonSerializerSettings settings = new JsonSerializerSettings();
			settings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
			settings.DateFormatString = "yyyy-MM-dd HH:mm:ss";
			settings.Converters.Add(new PagerIdConverter());
			settings.Converters.Add(new PostedFileConverter());
			settings.Converters.Add(new DataRowConverter());
			settings.Converters.Add(new Int64Converter());
			settings.Error = (sender, args) => args.ErrorContext.Handled = true;
			return settings;
		}

		public static string ToJson(object value)
		{
			return JsonConvert.SerializeObject(value, Settings);
		}

		/// <summary>A JSON value as plain values: objects become HashObject, arrays object[]; an array of records is a HashObject[], which the program casts to object[], IList and IHashObjectList alike.</summary>
		public static object ToPlain(JToken token)
		{
			if (token == null) return null;
			switch (token.Type)
			{
				case JTokenType.Object:
					HashObject item = new HashObject();
					foreach (JProperty property in ((JObject)token).Properties())
						item[property.Name] = ToPlain(property.Value);
					return item;
				case JTokenType.Array:
					JArray array = (JArray)token;
					List<object> values = new List<object>();
					foreach (JToken child in array) values.Add(ToPlain(child));
					if (values.TrueForAll(value => value == null || value is HashObject)) return values.ConvertAll(value => (HashObject)value).ToArray();
					return values.ToArray();
				case JTokenType.Null:
				case JTokenType.Undefined:
					return null;
				case JTokenType.Integer:
					object number = ((JValue)token).Value;
					if (number is long && (long)number >= int.MinValue && (long)number <= int.MaxValue) return (int)(long)number;
					return number;
				default:
					return ((JValue)token).Value;
			}
		}

		/// <summary>A value (JSON or plain) as the given type.</summary>
		public static object Bind(object value, Type type)
		{
			JToken token = value as JToken;
			if (token == null)
			{
				if (value == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
				if (type.IsInstanceOfType(value)) return value;
				token = JToken.FromObject(value, JsonSerializer.Create(Settings));
			}
			if (token.Type == JTokenType.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
			if (type == typeof(object)) return ToPlain(token);
			if (typeof(IHashObject).IsAssignableFrom(type) || typeof(IDictionary<string, object>).IsAssignableFrom(type))
			{
				object plain = ToPlain(token);
				if (type.IsInstanceOfType(plain)) return plain;
				object created = Activator.CreateInstance(type == typeof(IHashObject) || type.IsInterface ? typeof(HashObject) : type);
				foreach (KeyValuePair<string, object> pair in (IDictionary<string, object>)plain)
					((IDictionary<string, object>)created)[pair.Key] = pair.Value;
				return created;
			}
			if (type == typeof(ArrayList) && token is JArray)
			{
				ArrayList list = new ArrayList();
				foreach (JToken child in (JArray)token) list.Add(ToPlain(child));
				return list;
			}
			if (type.IsArray && token is JArray)
			{
				JArray items = (JArray)token;
				Array array = Array.CreateInstance(type.GetElementType(), items.Count);
				for (int i = 0; i < items.Count; i++) array.SetValue(Bind(items[i], type.GetElementType()), i);
				return array;
			}
			if (typeof(IHashObjectList).IsAssignableFrom(type))
			{
				HashObjectList list = new HashObjectList();
				foreach (JToken child in (JArray)token) list.Add((IHashObject)Bind(child, typeof(HashObject)));
				return list;
			}
			if ((type == typeof(string)) && token.Type != JTokenType.String) return token.ToString(Formatting.None);
			if (token.Type == JTokenType.String && ((string)token).Length == 0 && type.IsValueType) return Activator.CreateInstance(type);
			return token.ToObject(type, JsonSerializer.Create(Settings));
		}

		/// <summary>A posted file is named in the JSON by its form field.</summary>
		private class PostedFileConverter : JsonConverter
		{
			public override bool CanConvert(Type objectType)
			{
				return objectType == typeof(System.Web.HttpPostedFile);
			}

			public override bool CanWrite
			{
				get { return false; }
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				throw new NotSupportedException();
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				return reader.Value == null ? null : System.Web.HttpContext.Current.Request.Files[(string)reader.Value];
			}
		}

		/// <summary>A 64-bit integer (an id) shows as text: a browser reads JSON numbers as doubles, which lose its last digits, and the code reads ids back as text.
		/// So does an id that SQL hands over as a decimal (a union with a literal 0); other decimals stay numbers.</summary>
		private class Int64Converter : JsonConverter
		{
			public override bool CanConvert(Type objectType)
			{
				Type type = Nullable.GetUnderlyingType(objectType) ?? objectType;
				return type == typeof(long) || type == typeof(ulong) || type == typeof(decimal);
			}

			public override bool CanRead
			{
				get { return false; }
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				if (value is decimal)
				{
					decimal number = (decimal)value, whole = decimal.Truncate(number);
					if (Math.Abs(number) < 9007199254740992m || whole != number)
					{
						writer.WriteValue(number);
						return;
					}
					value = whole;
				}
				writer.WriteValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>A DataRow shows as its columns, by name.</summary>
		private class DataRowConverter : JsonConverter
		{
			public override bool CanConvert(Type objectType)
			{
				return typeof(System.Data.DataRow).IsAssignableFrom(objectType);
			}

			public override bool CanRead
			{
				get { return false; }
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				System.Data.DataRow row = (System.Data.DataRow)value;
				writer.WriteStartObject();
				foreach (System.Data.DataColumn column in row.Table.Columns)
				{
					writer.WritePropertyName(column.ColumnName);
					serializer.Serialize(writer, row[column]);
				}
				writer.WriteEndObject();
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				throw new NotSupportedException();
			}
		}

		/// <summary>A pager shows as its id; the session keeps it.</summary>
		private class PagerIdConverter : JsonConverter
		{
			public override bool CanConvert(Type objectType)
			{
				return typeof(PagerDataSource).IsAssignableFrom(objectType);
			}

			public override bool CanRead
			{
				get { return false; }
			}

			public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
			{
				writer.WriteValue(PagerStore.Put((PagerDataSource)value));
			}

			public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
			{
				throw new NotSupportedException();
			}
		}
	}
}
