// Stand-in for the Taobao SDK: the domain classes the newer shop module (EShop2) reads besides those
// of the shop module: the platform's users (buyers and sellers) and the seller's address book.
using Newtonsoft.Json;

namespace Taobao.Top.Api.Domain
{
	public class User
	{
		[JsonProperty("uid")] public string Uid { get; set; }
		[JsonProperty("nick")] public string Nick { get; set; }
		[JsonProperty("sex")] public string Sex { get; set; }
		[JsonProperty("birthday")] public string Birthday { get; set; }
		[JsonProperty("email")] public string Email { get; set; }
		[JsonProperty("alipay_account")] public string AlipayAccount { get; set; }
		[JsonProperty("alipay_no")] public string AlipayNo { get; set; }
		[JsonProperty("buyer_credit")] public UserCredit BuyerCredit { get; set; }
	}

	public class UserCredit
	{
		[JsonProperty("level")] public int Level { get; set; }
		[JsonProperty("score")] public int Score { get; set; }
		[JsonProperty("total_num")] public int TotalNum { get; set; }
		[JsonProperty("good_num")] public int GoodNum { get; set; }
	}

	public class Address
	{
		[JsonProperty("contact_id")] public long ContactId { get; set; }
		[JsonProperty("contact_name")] public string ContactName { get; set; }
		[JsonProperty("province")] public string Province { get; set; }
		[JsonProperty("city")] public string City { get; set; }
		[JsonProperty("country")] public string Country { get; set; }
		[JsonProperty("addr")] public string Addr { get; set; }
		[JsonProperty("zip_code")] public string ZipCode { get; set; }
		[JsonProperty("phone")] public string Phone { get; set; }
		[JsonProperty("mobile_phone")] public string MobilePhone { get; set; }
	}

	/// <summary>Which addresses of the seller's address book are asked for.</summary>
	public enum AddressType
	{
		all,
		send,
		get
	}
}
