// Stand-in for the Taobao SDK: the REST client calls of the newer shop module (EShop2), answered
// from the local shop store as the other calls are. Platform users sit in the store's "users"
// (nick, sex, birthday, buyer_credit); a shop's nick is a user too.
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
		/// <summary>Milliseconds a call to the platform takes at least.</summary>
		private const int RoundTrip = 20;

		/// <summary>Without a session the seller's items can't be read: the platform refuses the call.</summary>
		public PageList<Item> ItemsAllGet(ItemsAllGetRequest request)
		{
			return ItemsAllGet(request, null);
		}

		/// <summary>The shop's items named in Num_Iids (comma list); ids the shop doesn't hold are left out. The answer takes a
		/// network round trip's time, as the program's products download counts on (it takes a download of no clock ticks for a failed one).</summary>
		public PageList<Item> ItemsListGet(ItemsListGetRequest request, string session)
		{
			System.Threading.Thread.Sleep(RoundTrip);
			return ShopStore.Read(store =>
			{
				string[] ids = (request.Num_Iids ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(i => i.Trim()).ToArray();
				var rows = ShopStore.List(ShopStore.Shop(store, session), "items").OfType<JObject>().Where(i => ids.Contains((string)i["num_iid"]));
				return All<Item>(rows, request.Fields);
			});
		}

		/// <summary>Sets the quantity of an item, or of one of its skus (the item's quantity is then the sum of its skus).</summary>
		public Item QuantityUpdate(QuantityUpdateRequest request, string session)
		{
			return ShopStore.Change(store =>
			{
				JObject item = ShopStore.Item(ShopStore.Shop(store, session), request.Numiid);
				if (request.Quantity < 0) throw new Exception("invalid quantity:" + request.Quantity);
				if (request.SkuId.GetValueOrDefault() != 0)
				{
					JObject sku = ShopStore.List(item, "skus").OfType<JObject>().FirstOrDefault(s => (long)s["sku_id"] == request.SkuId.Value);
					if (sku == null) throw new Exception("item " + request.Numiid + " has no sku " + request.SkuId);
					sku["quantity"] = request.Quantity;
					item["num"] = ShopStore.List(item, "skus").Sum(s => (long?)s["quantity"] ?? 0);
				}
				else
				{
					item["num"] = request.Quantity;
				}
				item["modified"] = ShopStore.Now();
				return ShopStore.To<Item>(item, "num_iid,num,modified");
			});
		}

		/// <summary>The values of a platform category's properties, those named in Pvs ("pid:vid;pid:vid") or all when none.</summary>
		public PageList<PropValue> ItempropvaluesGet(ItempropvaluesGetRequest request, string session = null)
		{
			return ShopStore.Read(store =>
			{
				string[] pvs = (request.Pvs ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
				var rows = ShopStore.List(store, "item_props").OfType<JObject>()
					.Where(p => (long)p["cid"] == request.Cid)
					.SelectMany(p => ShopStore.List(p, "prop_values").OfType<JObject>().Select(v =>
					{
						JObject value = (JObject)v.DeepClone();
						value["cid"] = p["cid"];
						value["pid"] = p["pid"];
						value["prop_name"] = p["name"];
						return value;
					}))
					.Where(v => pvs.Length == 0 || pvs.Contains((string)v["pid"] + ":" + (string)v["vid"]));
				return All<PropValue>(rows, request.Fields);
			});
		}

		/// <summary>Sends a paid trade's goods by a carrier the platform connects to.</summary>
		public Shipping OnlineLogisticsSend(LogisticsOnlineSendRequest request, string session)
		{
			return Send(session, request.Tid, "online", request.CompanyCode, request.OutSid, null, null, null, null, null, null, null);
		}

		/// <summary>A platform user by nick; an unknown nick is refused.</summary>
		public User UserGet(UserGetRequest request, string session = null)
		{
			return ShopStore.Read(store =>
			{
				JObject user = ShopStore.List(store, "users").OfType<JObject>().FirstOrDefault(u => (string)u["nick"] == request.Nick);
				if (user == null && ShopStore.List(store, "shops").OfType<JObject>().Any(s => (string)s["nick"] == request.Nick))
					user = new JObject { ["nick"] = request.Nick };
				if (user == null) throw new Exception("user not found:" + request.Nick);
				return ShopStore.To<User>(user, request.Fields);
			});
		}

		/// <summary>The seller's address book (the shop's "addresses", each with its "type", send or get): those of the type asked for, all for all.</summary>
		public PageList<Address> GetSellerAddress(AddressRequst request, string session)
		{
			return ShopStore.Read(store => All<Address>(ShopStore.List(ShopStore.Shop(store, session), "addresses").OfType<JObject>()
				.Where(a => request.Type == AddressType.all || Same(a["type"], request.Type.ToString())), null));
		}
	}
}
