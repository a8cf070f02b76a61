// Stand-in for the Taobao SDK: the trade calls of the REST client, answered from the local shop store.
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
		/// <summary>The shop's trades created in [StartCreated, EndCreated), of the status, buyer and type asked, newest first.</summary>
		public PageList<Trade> TradesSoldGet(TradesSoldGetRequest request, string session)
		{
			return ShopStore.Read(store =>
			{
				var rows = ShopStore.List(ShopStore.Shop(store, session), "trades").OfType<JObject>()
					.Where(t => request.StartCreated == null || ShopStore.Date(t["created"]) >= request.StartCreated)
					.Where(t => request.EndCreated == null || ShopStore.Date(t["created"]) < request.EndCreated)
					.Where(t => string.IsNullOrEmpty(request.Status) || Same(t["status"], request.Status))
					.Where(t => string.IsNullOrEmpty(request.BuyerNick) || Same(t["buyer_nick"], request.BuyerNick))
					.Where(t => string.IsNullOrEmpty(request.Type) || Same(t["type"], request.Type))
					.Where(t => RateStatusIs(t, request.RateStatus))
					.OrderByDescending(t => ShopStore.Date(t["created"]));
				return Paged<Trade>(rows, request.Fields, request.PageNo, request.PageSize);
			});
		}

		public Trade TradeGet(TradeGetRequest request, string session)
		{
			return ShopStore.Read(store => ShopStore.To<Trade>(ShopStore.Trade(ShopStore.Shop(store, session), request.Tid), request.Fields));
		}

		public Trade TradeFullinfoGet(TradeFullinfoGetRequest request, string session)
		{
			return ShopStore.Read(store => ShopStore.To<Trade>(ShopStore.Trade(ShopStore.Shop(store, session), request.Tid), request.Fields));
		}

		/// <summary>Closes a trade the buyer hasn't paid yet.</summary>
		public Trade TradeClose(TradeCloseRequest request, string session)
		{
			return ShopStore.Change(store =>
			{
				JObject trade = ShopStore.Trade(ShopStore.Shop(store, session), request.Tid);
				if (!Same(trade["status"], "WAIT_BUYER_PAY")) throw new Exception("trade " + request.Tid + " can't be closed in status " + trade["status"]);
				trade["status"] = "TRADE_CLOSED";
				trade["close_reason"] = request.CloseReason;
				trade["modified"] = ShopStore.Now();
				return ShopStore.To<Trade>(trade, "tid,status,modified");
			});
		}

		/// <summary>Sends a paid trade's goods by a logistics company: the trade waits for the buyer to confirm, and the shipping is recorded.</summary>
		public Shipping DeliverySend(DeliverySendRequest request, string session)
		{
			return Send(session, request.Tid, request.OrderType, request.CompanyCode, request.OutSid, request.Memo, request.SellerName, request.SellerAreaId, request.SellerAddress, request.SellerZip, request.SellerPhone, request.SellerMobile);
		}

		/// <summary>Sends a paid trade's goods by the seller's own logistics company.</summary>
		public Shipping OfflineDeliverySend(OfflineDeliverySendRequest request, string session)
		{
			return Send(session, request.Tid, "offline", request.CompanyCode, request.OutSid, null, null, null, null, null, null, null);
		}

		/// <summary>Sends a paid trade that needs no logistics (virtual goods).</summary>
		public Shipping DummyDeliverySend(DummyDeliverySendRequest request, string session)
		{
			return Send(session, request.Tid, "virtual_goods", null, null, null, null, null, null, null, null, null);
		}

		/// <summary>The carriers the platform knows.</summary>
		public PageList<LogisticsCompany> GetLogisticsCompanies(LogisticsCompaniesGetRequest request)
		{
			return ShopStore.Read(store => All<LogisticsCompany>(ShopStore.List(store, "logistics_companies").OfType<JObject>(), request.Fields));
		}

		/// <summary>"RATE_UNSELLER": the seller hasn't rated; "RATE_UNBUYER": the buyer hasn't; "RATE_BUYER_UNSELLER": the buyer has, the seller hasn't.</summary>
		private static bool RateStatusIs(JObject trade, string rateStatus)
		{
			bool buyer = (bool?)trade["buyer_rate"] ?? false;
			bool seller = (bool?)trade["seller_rate"] ?? false;
			switch ((rateStatus ?? "").ToUpper())
			{
				case "": return true;
				case "RATE_UNSELLER": return !seller;
				case "RATE_UNBUYER": return !buyer;
				case "RATE_BUYER_UNSELLER": return buyer && !seller;
				default: throw new Exception("invalid rate_status:" + rateStatus);
			}
		}

		private static Shipping Send(string session, long tid, string orderType, string companyCode, string outSid, string memo,
			string sellerName, string sellerAreaId, string sellerAddress, string sellerZip, string sellerPhone, string sellerMobile)
		{
			return ShopStore.Change(store =>
			{
				JObject shop = ShopStore.Shop(store, session);
				JObject trade = ShopStore.Trade(shop, tid);
				if (!Same(trade["status"], "WAIT_SELLER_SEND_GOODS")) throw new Exception("trade " + tid + " is not waiting to be sent (" + trade["status"] + ")");
				if (orderType != "virtual_goods" && (string.IsNullOrEmpty(companyCode) || string.IsNullOrEmpty(outSid)))
					throw new Exception("missing company_code or out_sid for trade " + tid);
				JObject company = ShopStore.List(store, "logistics_companies").OfType<JObject>().FirstOrDefault(c => Same(c["code"], companyCode));
				if (company != null && !string.IsNullOrEmpty((string)company["reg_mail_no"]) && !System.Text.RegularExpressions.Regex.IsMatch(outSid ?? "", (string)company["reg_mail_no"]))
					throw new Exception("out_sid " + outSid + " is not a waybill number of " + companyCode);
				trade["status"] = "WAIT_BUYER_CONFIRM_GOODS";
				trade["consign_time"] = ShopStore.Now();
				trade["modified"] = ShopStore.Now();
				ShopStore.List(shop, "shippings").Add(JObject.FromObject(new
				{
					tid = tid,
					order_type = orderType,
					company_code = companyCode,
					out_sid = outSid,
					memo = memo,
					seller_name = sellerName,
					seller_area_id = sellerAreaId,
					seller_address = sellerAddress,
					seller_zip = sellerZip,
					seller_phone = sellerPhone,
					seller_mobile = sellerMobile,
					created = ShopStore.Now()
				}));
				return new Shipping { IsSuccess = true };
			});
		}

		/// <summary>The refunds buyers asked of the shop, of the buyer and status asked.</summary>
		public PageList<Refund> RefundsReceiveGet(RefundsReceiveGetRequest request, string session)
		{
			return ShopStore.Read(store =>
			{
				var rows = ShopStore.List(ShopStore.Shop(store, session), "refunds").OfType<JObject>()
					.Where(r => string.IsNullOrEmpty(request.BuyerNick) || Same(r["buyer_nick"], request.BuyerNick))
					.Where(r => string.IsNullOrEmpty(request.Status) || Same(r["status"], request.Status))
					.Where(r => request.StartModified == null || ShopStore.Date(r["modified"]) >= request.StartModified);
				return Paged<Refund>(rows, request.Fields, request.PageNo, request.PageSize);
			});
		}
	}
}
