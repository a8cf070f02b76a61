// Stand-in for the Taobao SDK: the Trade domain class (a shop order as the platform keeps it).
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public partial class Trade
	{
		/// <summary>
		/// This holds fewer fields than the SDK's Trade, so any other field a store trade keeps is
		/// dropped on reading, even when a request names it.
		/// </summary>
		[JsonProperty("tid")] public long Tid { get; set; }
		[JsonProperty("status")] public string Status { get; set; }
		[JsonProperty("type")] public string Type { get; set; }
		[JsonProperty("created")] public string Created { get; set; }
		[JsonProperty("end_time")] public string EndTime { get; set; }
		[JsonProperty("buyer_nick")] public string BuyerNick { get; set; }
		[JsonProperty("payment")] public string Payment { get; set; }
		[JsonProperty("post_fee")] public string PostFee { get; set; }
		[JsonProperty("total_fee")] public string TotalFee { get; set; }
		[JsonProperty("shipping_type")] public string ShippingType { get; set; }
		[JsonProperty("buyer_alipay_no")] public string BuyerAlipayNo { get; set; }
		[JsonProperty("buyer_email")] public string BuyerEmail { get; set; }
		[JsonProperty("buyer_message")] public string BuyerMessage { get; set; }
		[JsonProperty("seller_memo")] public string SellerMemo { get; set; }
		[JsonProperty("seller_flag")] public int SellerFlag { get; set; }
		[JsonProperty("title")] public string Title { get; set; }
		[JsonProperty("num")] public long Num { get; set; }
		[JsonProperty("cod_fee")] public string CodFee { get; set; }
		[JsonProperty("alipay_no")] public string AlipayNo { get; set; }
		[JsonProperty("buyer_rate")] public bool BuyerRate { get; set; }
		[JsonProperty("seller_rate")] public bool SellerRate { get; set; }
		[JsonProperty("receiver_name")] public string ReceiverName { get; set; }
		[JsonProperty("receiver_state")] public string ReceiverState { get; set; }
		[JsonProperty("receiver_city")] public string ReceiverCity { get; set; }
		[JsonProperty("receiver_district")] public string ReceiverDistrict { get; set; }
		[JsonProperty("receiver_address")] public string ReceiverAddress { get; set; }
		[JsonProperty("receiver_zip")] public string ReceiverZip { get; set; }
		[JsonProperty("receiver_phone")] public string ReceiverPhone { get; set; }
		[JsonProperty("receiver_mobile")] public string ReceiverMobile { get; set; }
		[JsonProperty("orders")] public List<Order> Orders { get; set; }
	}
}
