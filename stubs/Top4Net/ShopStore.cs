// Stand-in for the Taobao open platform behind the SDK: the local shop store. The platform can't be
// had, so every request is answered from a JSON file named by the appSetting TaobaoStoreFile (written
// by a test or by the person trying the program), and what the program sends back is written into it.
// The file holds "shops" (each with nick, session_key, items, trades, refunds, trade_rates,
// seller_cats), the platform-wide "item_cats", "item_props" and "areas", and the "apps" registered on
// it (app_key, app_secret, callback_url: where its sign-in page sends the browser back).
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Taobao.Top.Api.Domain;

namespace Top4Net
{
	public static class ShopStore
	{
		private static readonly object sync = new object();

		public static string FilePath
		{
			get
			{
				string path = ConfigurationManager.AppSettings["TaobaoStoreFile"];
				if (string.IsNullOrEmpty(path)) throw new Exception("the local shop platform has no store file (appSetting TaobaoStoreFile)");
				return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
			}
		}

		/// <summary>Runs a read on the store as it stands in the file.</summary>
		public static T Read<T>(Func<JObject, T> read)
		{
			lock (sync)
			{
				return read(Load());
			}
		}

		/// <summary>Runs a change on the store and writes the store back.</summary>
		public static T Change<T>(Func<JObject, T> change)
		{
			lock (sync)
			{
				JObject store = Load();
				T result = change(store);
				File.WriteAllText(FilePath, store.ToString(Formatting.Indented), new UTF8Encoding(false));
				return result;
			}
		}

		private static JObject Load()
		{
			string path = FilePath;
			if (!File.Exists(path)) throw new Exception("the local shop platform has no store file: " + path);
			return JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
		}

		public static JArray List(JObject owner, string name)
		{
			JArray list = owner[name] as JArray;
			if (list == null)
			{
				list = new JArray();
				owner[name] = list;
			}
			return list;
		}

		/// <summary>The shop a session key was handed to; an unknown key is refused as the platform does.</summary>
		public static JObject Shop(JObject store, string sessionKey)
		{
			JObject shop = List(store, "shops").OfType<JObject>().FirstOrDefault(s => (string)s["session_key"] == sessionKey && !string.IsNullOrEmpty(sessionKey));
			if (shop == null) throw new Exception("Invalid session:" + sessionKey);
			return shop;
		}

		public static JObject ShopByNick(JObject store, string nick)
		{
			JObject shop = List(store, "shops").OfType<JObject>().FirstOrDefault(s => (string)s["nick"] == nick);
			if (shop == null) throw new Exception("Invalid nick:" + nick);
			return shop;
		}

		/// <summary>A session key names its shop; without one the nick does.</summary>
		public static JObject Shop(JObject store, string sessionKey, string nick)
		{
			return string.IsNullOrEmpty(sessionKey) ? ShopByNick(store, nick) : Shop(store, sessionKey);
		}

		public static JObject Item(JObject shop, long numIid)
		{
			JObject item = List(shop, "items").OfType<JObject>().FirstOrDefault(i => (long)i["num_iid"] == numIid);
			if (item == null) throw new Exception("item not found:" + numIid);
			return item;
		}

		public static JObject Trade(JObject shop, long tid)
		{
			JObject trade = List(shop, "trades").OfType<JObject>().FirstOrDefault(t => (long)t["tid"] == tid);
			if (trade == null) throw new Exception("trade not found:" + tid);
			return trade;
		}

		/// <summary>Keeps only the fields a request names ("sku" also keeps "skus", "orders.title" keeps "orders").</summary>
		public static JObject Pick(JObject source, string fields)
		{
			if (string.IsNullOrEmpty(fields)) return (JObject)source.DeepClone();
			HashSet<string> names = new HashSet<string>();
			foreach (string f in fields.Split(','))
			{
				string name = f.Trim();
				if (name.Contains(".")) name = name.Substring(0, name.IndexOf('.'));
				if (name.Length == 0) continue;
				names.Add(name);
				names.Add(name + "s");
			}
			JObject result = new JObject();
			foreach (JProperty p in source.Properties())
			{
				if (names.Contains(p.Name)) result[p.Name] = p.Value.DeepClone();
			}
			return result;
		}

		public static T To<T>(JObject source, string fields)
		{
			return Pick(source, fields).ToObject<T>();
		}

		/// <summary>One page of a list, as the platform pages it (page numbers from 1, 40 rows when the size isn't given).</summary>
		public static PageList<T> Page<T>(IEnumerable<JObject> rows, string fields, long? pageNo, long? pageSize)
		{
			List<JObject> all = rows.ToList();
			int size = (int)(pageSize.GetValueOrDefault() > 0 ? pageSize.Value : 40);
			int no = (int)(pageNo.GetValueOrDefault() > 0 ? pageNo.Value : 1);
			PageList<T> page = new PageList<T>();
			page.TotalResults = all.Count;
			page.Content = all.Skip((no - 1) * size).Take(size).Select(r => To<T>(r, fields)).ToList();
			return page;
		}

		public static DateTime? Date(JToken value)
		{
			if (value == null || value.Type == JTokenType.Null || (string)value == "") return null;
			return Convert.ToDateTime((string)value);
		}

		public static string Now()
		{
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		}
	}
}
