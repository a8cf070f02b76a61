// Stand-in for the Taobao SDK: the item calls of the REST client, answered from the local shop store.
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
		/// <summary>The shop's items whose title holds Q and that sit in one of the seller categories asked.</summary>
		public PageList<Item> ItemsAllGet(ItemsAllGetRequest request, string session)
		{
			return ShopStore.Read(store => Paged<Item>(ShopItems(store, session, request.Q, request.SellerCids, null), request.Fields, request.PageNo, request.PageSize));
		}

		public PageList<Item> ItemsOnsaleGet(ItemsOnsaleGetRequest request, string session)
		{
			return ShopStore.Read(store => Paged<Item>(ShopItems(store, session, request.Q, request.SellerCids, "onsale"), request.Fields, request.PageNo, request.PageSize));
		}

		/// <summary>The shop's items off sale under the banner asked (an item without one sits under "regular_shelved").</summary>
		public PageList<Item> ItemsInventoryGet(ItemsInventoryGetRequest request, string session)
		{
			return ShopStore.Read(store =>
			{
				var rows = ShopItems(store, session, request.Q, request.SellerCids, "instock")
					.Where(i => string.IsNullOrEmpty(request.Banner) || Same(i["banner"] ?? "regular_shelved", request.Banner));
				return Paged<Item>(rows, request.Fields, request.PageNo, request.PageSize);
			});
		}

		/// <summary>The skus of the items named (comma list), each with its item's num_iid.</summary>
		public PageList<Sku> ItemSkusGet(ItemSkusGetRequest request, string session)
		{
			return ShopStore.Read(store =>
			{
				JObject shop = ShopStore.Shop(store, session);
				var rows = (request.NumIids ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(id => ShopStore.Item(shop, Convert.ToInt64(id.Trim())))
					.SelectMany(item => ShopStore.List(item, "skus").OfType<JObject>().Select(s =>
					{
						JObject sku = (JObject)s.DeepClone();
						sku["num_iid"] = item["num_iid"];
						return sku;
					}));
				return All<Sku>(rows, request.Fields);
			});
		}

		/// <summary>Sets an item's quantity on sale.</summary>
		public Item ItemUpdate(ItemUpdateRequest request, string session)
		{
			return ShopStore.Change(store =>
			{
				JObject item = ShopStore.Item(ShopStore.Shop(store, session), request.NumIid);
				if (request.Num != null) item["num"] = request.Num.Value;
				if (request.OuterId != null) item["outer_id"] = request.OuterId;
				if (!string.IsNullOrEmpty(request.Price)) item["price"] = request.Price;
				item["modified"] = ShopStore.Now();
				return ShopStore.To<Item>(item, "num_iid,modified");
			});
		}

		public Item ItemGet(ItemGetRequest request, string session = null)
		{
			return ShopStore.Read(store => ShopStore.To<Item>(ShopStore.Item(ShopStore.Shop(store, session, request.Nick), request.NumIid), request.Fields));
		}

		public Sku ItemSkuGet(ItemSkuGetRequest request, string session = null)
		{
			return ShopStore.Read(store =>
			{
				JObject item = ShopStore.Item(ShopStore.Shop(store, session, request.Nick), request.NumIid);
				JObject sku = ShopStore.List(item, "skus").OfType<JObject>().FirstOrDefault(s => (long)s["sku_id"] == request.SkuId);
				if (sku == null) throw new Exception("sku not found:" + request.SkuId);
				return ShopStore.To<Sku>(sku, request.Fields);
			});
		}

		/// <summary>Sets the quantity (and price) of the item's sku whose properties are given; the item's quantity is the sum of its skus.</summary>
		public Sku ItemSkuUpdate(ItemSkuUpdateRequest request, string session)
		{
			return ShopStore.Change(store =>
			{
				JObject item = ShopStore.Item(ShopStore.Shop(store, session), request.NumIid);
				JObject sku = ShopStore.List(item, "skus").OfType<JObject>().FirstOrDefault(s => SameProperties((string)s["properties"], request.Properties));
				if (sku == null) throw new Exception("item " + request.NumIid + " has no sku " + request.Properties);
				if (request.Quantity != null) sku["quantity"] = request.Quantity.Value;
				if (!string.IsNullOrEmpty(request.Price)) sku["price"] = request.Price;
				if (request.OuterId != null) sku["outer_id"] = request.OuterId;
				item["num"] = ShopStore.List(item, "skus").Sum(s => (long?)s["quantity"] ?? 0);
				item["modified"] = ShopStore.Now();
				return ShopStore.To<Sku>(sku, "sku_id,num_iid,properties,quantity,price");
			});
		}

		/// <summary>Puts an item on sale with the quantity given.</summary>
		public Item ItemUpdateListing(ItemUpdateListingRequest request, string session)
		{
			return ShopStore.Change(store =>
			{
				JObject item = ShopStore.Item(ShopStore.Shop(store, session), request.NumIid);
				if (request.Num <= 0) throw new Exception("item " + request.NumIid + " can't be listed with quantity " + request.Num);
				item["approve_status"] = "onsale";
				item["num"] = request.Num;
				item["list_time"] = ShopStore.Now();
				item["modified"] = ShopStore.Now();
				return ShopStore.To<Item>(item, "num_iid,modified");
			});
		}

		/// <summary>Takes an item off sale into the warehouse.</summary>
		public Item ItemUpdateDelisting(ItemUpdateDelistingRequest request, string session)
		{
			return ShopStore.Change(store =>
			{
				JObject item = ShopStore.Item(ShopStore.Shop(store, session), request.NumIid);
				item["approve_status"] = "instock";
				item["delist_time"] = ShopStore.Now();
				item["modified"] = ShopStore.Now();
				return ShopStore.To<Item>(item, "num_iid,modified");
			});
		}

		/// <summary>The shop's items, whose title holds q, in one of sellerCids (comma list) and of the approve status asked.</summary>
		protected static System.Collections.Generic.IEnumerable<JObject> ShopItems(JObject store, string session, string q, string sellerCids, string approveStatus)
		{
			string[] cids = (sellerCids ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			return ShopStore.List(ShopStore.Shop(store, session), "items").OfType<JObject>()
				.Where(i => string.IsNullOrEmpty(q) || ((string)i["title"] ?? "").Contains(q))
				.Where(i => cids.Length == 0 || ((string)i["seller_cids"] ?? "").Split(',').Intersect(cids).Any())
				.Where(i => approveStatus == null || Same(i["approve_status"], approveStatus))
				.OrderByDescending(i => ShopStore.Date(i["modified"]));
		}

		/// <summary>"pid:vid;pid:vid" lists match whatever their order.</summary>
		protected static bool SameProperties(string a, string b)
		{
			Func<string, string> norm = s => string.Join(";", (s ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(p => p));
			return norm(a) == norm(b);
		}
	}
}
