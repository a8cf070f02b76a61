// Stand-in for the Taobao SDK: the REST clients (TopJsonRestClient, TopXmlRestClient). Instead of
// calling the platform over the network, each request is answered from the local shop store
// (Top4Net.ShopStore), filtered by the request's own parameters; changes are written into the store.
// The requests are answered in partial files by kind (trades, items, categories).
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Taobao.Top.Api.Domain;
using Top4Net;

namespace Taobao.Top.Api
{
	public abstract partial class TopRestClient
	{
		protected TopRestClient(string serverUrl, string appKey, string appSecret)
		{
			ServerUrl = serverUrl;
			AppKey = appKey;
			AppSecret = appSecret;
		}

		public string ServerUrl { get; private set; }

		public string AppKey { get; private set; }

		public string AppSecret { get; private set; }

		/// <summary>All rows as one list answer; no rows give no content, as the platform answers.</summary>
		protected static PageList<T> All<T>(IEnumerable<JObject> rows, string fields)
		{
			return Paged<T>(rows, fields, 1, int.MaxValue);
		}

		protected static PageList<T> Paged<T>(IEnumerable<JObject> rows, string fields, long? pageNo, long? pageSize)
		{
			PageList<T> page = ShopStore.Page<T>(rows, fields, pageNo, pageSize);
			if (page.Content.Count == 0) page.Content = null;
			return page;
		}

		protected static bool Same(JToken value, string text)
		{
			return string.Equals((string)value ?? "", text ?? "", StringComparison.OrdinalIgnoreCase);
		}
	}

	public class TopJsonRestClient : TopRestClient
	{
		public TopJsonRestClient(string serverUrl, string appKey, string appSecret) : base(serverUrl, appKey, appSecret)
		{
		}
	}

	public class TopXmlRestClient : TopRestClient
	{
		public TopXmlRestClient(string serverUrl, string appKey, string appSecret) : base(serverUrl, appKey, appSecret)
		{
		}

		/// <summary>The local platform serves only the named methods of the SDK; a free-form call is refused.</summary>
		public string GetResponse(Taobao.Top.Api.Request.DynamicTopRequest request)
		{
			throw new Exception("the local shop platform does not serve " + request.ApiName);
		}
	}
}
