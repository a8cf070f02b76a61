// Stand-in for the Taobao SDK: the category and area calls of the REST client, answered from the local shop store.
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
		/// <summary>The platform categories named in Cids, or else the children of ParentCid (the top ones when none).</summary>
		public PageList<ItemCat> ItemcatsGet(ItemcatsGetRequest request, string session = null)
		{
			return ShopStore.Read(store =>
			{
				string[] cids = (request.Cids ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(c => c.Trim()).ToArray();
				var rows = ShopStore.List(store, "item_cats").OfType<JObject>()
					.Where(c => cids.Length > 0 ? cids.Contains((string)c["cid"]) : ((long?)c["parent_cid"] ?? 0) == request.ParentCid.GetValueOrDefault());
				return All<ItemCat>(rows, request.Fields);
			});
		}

		/// <summary>The properties of a platform category (only its sale properties, or only one property, when asked).</summary>
		public PageList<ItemProp> ItempropsGet(ItempropsGetRequest request, string session = null)
		{
			return ShopStore.Read(store =>
			{
				var rows = ShopStore.List(store, "item_props").OfType<JObject>()
					.Where(p => (long)p["cid"] == request.Cid)
					.Where(p => request.IsSaleProp == null || ((bool?)p["is_sale_prop"] ?? false) == request.IsSaleProp.Value)
					.Where(p => request.Pid == null || request.Pid.Value == 0 || (long)p["pid"] == request.Pid.Value);
				return All<ItemProp>(rows, request.Fields);
			});
		}

		/// <summary>The seller's own categories, by the seller's nick; a nick that keeps no shop has none.</summary>
		public PageList<SellerCat> SellercatsListGet(SellercatsListGetRequest request, string session = null)
		{
			return ShopStore.Read(store => All<SellerCat>(ShopStore.List(store, "shops").OfType<JObject>().Where(shop => (string)shop["nick"] == request.Nick)
				.SelectMany(shop => ShopStore.List(shop, "seller_cats").OfType<JObject>()), null));
		}

		public PageList<Area> AreasGet(AreasGetRequest request, string session = null)
		{
			return ShopStore.Read(store => All<Area>(ShopStore.List(store, "areas").OfType<JObject>(), request.Fields));
		}
	}
}
