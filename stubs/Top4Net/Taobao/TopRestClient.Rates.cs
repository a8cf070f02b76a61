// Stand-in for the Taobao SDK: the rating calls of the REST client, answered from the local shop store.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Request;
using Top4Net;

namespace Taobao.Top.Api
{
	public abstract partial class TopRestClient
	{
		/// <summary>The shop's ratings received ("get", made by buyers) or given ("give", made by the seller), of the result and time asked.</summary>
		public PageList<TradeRate> TraderatesGet(TraderatesGetRequest request, string session)
		{
			string role = !string.IsNullOrEmpty(request.Role) ? request.Role : (request.RateType == "give" ? "seller" : "buyer");
			return ShopStore.Read(store =>
			{
				var rows = ShopStore.List(ShopStore.Shop(store, session), "trade_rates").OfType<JObject>()
					.Where(r => Same(r["role"], role))
					.Where(r => string.IsNullOrEmpty(request.Result) || Same(r["result"], request.Result))
					.Where(r => request.StartTime == null || ShopStore.Date(r["created"]) >= request.StartTime)
					.Where(r => request.EndTime == null || ShopStore.Date(r["created"]) <= request.EndTime)
					.OrderByDescending(r => ShopStore.Date(r["created"]));
				return Paged<TradeRate>(rows, request.Fields, request.PageNo, request.PageSize);
			});
		}

		/// <summary>Records the seller's rating of a trade line (the whole trade when no line is named); a line is rated once.</summary>
		public TradeRate TraderateAdd(TraderateAddRequest request, string session)
		{
			return ShopStore.Change(store =>
			{
				JObject shop = ShopStore.Shop(store, session);
				JObject trade = ShopStore.Trade(shop, request.Tid);
				if (!Enum.IsDefined(typeof(Domain.RateResult), request.Result ?? "")) throw new Exception("invalid rate result:" + request.Result);
				long oid = request.Oid ?? 0;
				JArray rates = ShopStore.List(shop, "trade_rates");
				if (rates.OfType<JObject>().Any(r => (long)r["tid"] == request.Tid && ((long?)r["oid"] ?? 0) == oid && Same(r["role"], request.Role)))
					throw new Exception("trade " + request.Tid + " is already rated");
				JObject rate = JObject.FromObject(new
				{
					tid = request.Tid,
					oid = oid,
					role = request.Role,
					nick = (string)shop["nick"],
					rated_nick = (string)trade["buyer_nick"],
					result = request.Result,
					content = request.Content,
					created = ShopStore.Now()
				});
				rates.Add(rate);
				trade["seller_rate"] = true;
				return ShopStore.To<TradeRate>(rate, "tid,oid,role,result,created");
			});
		}
	}
}
