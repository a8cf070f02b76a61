using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Narnia.Tests
{
	/// <summary>The newer shop module: shop products and their seller codes, orders downloaded, handled, sent and posted, against the local shop platform.</summary>
	[Collection("host")]
	public class EShop2Tests
	{
		readonly HostFixture host;

		public EShop2Tests(HostFixture host)
		{
			this.host = host;
		}

		static readonly DateTime Today = DateTime.Today;

		static string Time(DateTime t)
		{
			return t.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>The platform's store: the shop "shopB" (session "sk-B") with a cup in two colours and a plate, and the trades given.</summary>
		static JObject Store(params JObject[] trades)
		{
			JObject cup = JObject.FromObject(new
			{
				num_iid = 2001, title = "杯子", nick = "shopB", cid = 60, seller_cids = "21,", outer_id = "BZ", pic_url = "", approve_status = "onsale", num = 30, price = "20.00",
				props = "1627207:28320;1627207:28321", modified = Time(Today.AddDays(-9)),
				skus = new[] { new { sku_id = 21, properties = "1627207:28320", quantity = 10, price = "20.00", outer_id = "BZ-R" }, new { sku_id = 22, properties = "1627207:28321", quantity = 20, price = "20.00", outer_id = "BZ-G" } }
			});
			JObject plate = JObject.FromObject(new
			{
				num_iid = 2002, title = "盘子", nick = "shopB", cid = 60, seller_cids = "21,", outer_id = "PZ", pic_url = "", approve_status = "onsale", num = 5, price = "30.00",
				props = "", modified = Time(Today.AddDays(-8)), skus = new object[0]
			});
			return JObject.FromObject(new
			{
				shops = new[] { new { nick = "shopB", session_key = "sk-B", seller_cats = new[] { new { cid = 21, name = "餐具", pic_url = "" } },
					items = new[] { cup, plate }, trades = trades, refunds = new object[0], trade_rates = new object[0] } },
				users = new[] { new { nick = "buyer1", sex = "m", birthday = "1990-01-01", buyer_credit = new { level = 2, score = 30, total_num = 10, good_num = 9 } },
					new { nick = "buyer2", sex = "f", birthday = "1991-02-02", buyer_credit = new { level = 1, score = 5, total_num = 0, good_num = 0 } } },
				item_cats = new[] { new { cid = 60, parent_cid = 0, name = "厨具", is_parent = false } },
				item_props = new[] { new { cid = 60, pid = 1627207, name = "颜色", is_sale_prop = true, prop_values = new[] { new { vid = 28320, name = "红色" }, new { vid = 28321, name = "绿色" } } } },
				logistics_companies = new[] { new { code = "YTO", name = "圆通速递", reg_mail_no = "^[0-9]{10}$" } },
				areas = new object[0]
			});
		}

		/// <summary>A paid trade of the buyer, created yesterday, with its lines (no postage).</summary>
		static JObject Trade(long tid, string buyer, params JObject[] lines)
		{
			decimal payment = lines.Sum(l => (decimal)l["payment"]);
			DateTime created = Today.AddDays(-1).AddHours(10);
			return JObject.FromObject(new
			{
				tid = tid, status = "WAIT_SELLER_SEND_GOODS", type = "fixed", created = Time(created), modified = Time(created), buyer_nick = buyer, seller_nick = "shopB",
				title = (string)lines[0]["title"], num = lines.Sum(l => (int)l["num"]), payment = payment.ToString("0.00"), post_fee = "0.00", total_fee = payment.ToString("0.00"),
				shipping_type = "express", receiver_name = buyer + "收", receiver_state = "北京", receiver_city = "北京市", receiver_district = "朝阳区", receiver_address = "某路2号",
				receiver_zip = "100000", receiver_mobile = "13900000000", receiver_phone = "", buyer_message = "", seller_memo = "", seller_flag = 0, alipay_no = "a" + tid,
				buyer_alipay_no = "b" + tid, buyer_email = "", buyer_rate = false, seller_rate = false, orders = lines
			});
		}

		/// <summary>A trade line: the red cup (sku 21) or the plate, by the seller code given.</summary>
		static JObject Line(long oid, bool cup, int num, string outerId = null)
		{
			decimal price = cup ? 20 : 30;
			return JObject.FromObject(new
			{
				oid = oid, num_iid = cup ? 2001 : 2002, sku_id = cup ? "21" : null, sku_properties_name = cup ? "颜色:红色" : null, outer_iid = cup ? "BZ" : "PZ", outer_sku_id = outerId ?? (cup ? "BZ-R" : ""),
				title = cup ? "杯子" : "盘子", price = price.ToString("0.00"), num = num, total_fee = (num * price).ToString("0.00"), payment = (num * price).ToString("0.00"),
				pic_path = "", cid = "60", seller_type = "C", refund_status = "NO_REFUND", status = "WAIT_SELLER_SEND_GOODS"
			});
		}

		string StoreFile
		{
			get { return Path.Combine(host.WebDir, "taobao-store.json"); }
		}

		JObject ReadStore()
		{
			return JObject.Parse(File.ReadAllText(StoreFile));
		}

		/// <summary>A company past its opening, whose shop "shopB" is registered and bound through the platform's sign-in callback.</summary>
		Client Shop(JObject store, out string eshopId)
		{
			File.WriteAllText(StoreFile, store.ToString());
			Client c = host.NewCompany();
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = Today.AddDays(-1) });
			JObject shop = (JObject)c.Open("EShop/EShopInfo.gspx")["datasource"];
			shop["fullname"] = "新店"; shop["name"] = "新店"; shop["namepy"] = "xd"; shop["comment"] = "";
			shop["shopaccount"] = "shopB"; shop["appkey"] = "localapp"; shop["appsecret"] = "localsecret";
			eshopId = (string)c.Call("EShop/EShopInfo.gspx", "Save", new { data = shop })["shopData"]["id"];
			c.Open("EShop/TaoBaoRequest.gspx?authorize=true&top_session=sk-B&top_parameters=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.ASCII.GetBytes("visitor_nick=shopB"))));
			return c;
		}

		/// <summary>Polls a screen's background task until it ends; its progress lines.</summary>
		static string Finish(Client c, string page)
		{
			for (int i = 0; i < 300; i++)
			{
				JObject state = (JObject)c.Call(page, "ShowMessage");
				if ((bool)state["finish"]) return (string)state["message"];
				Thread.Sleep(200);
			}
			throw new Exception(page + " did not finish");
		}

		/// <summary>Downloads the shop's items on sale into products (their seller codes as user codes); the progress lines.</summary>
		static string DownloadProducts(Client c, string eshopId, string loadHaveCode = "0")
		{
			const string page = "EShop2/DownLoadTaobaoPtype.gspx";
			c.Open(page);
			c.Call(page, "DownLoadTaobaoPtypes", new { pid = 0, parTypeid = "00000", eshopId = eshopId, useCode = true, status = "onsale", sellerCid = "", loadHaveCode = loadHaveCode });
			return Finish(c, page);
		}

		/// <summary>Downloads the shop's paid trades of the last two days into shop orders; the end of the download (its "message" and "returnobj").</summary>
		static JObject DownloadOrders(Client c, string eshopId)
		{
			const string page = "EShop2/DownloadTaobaoOrders.gspx";
			c.Open(page);
			c.Call(page, "Download", new { eshopId = eshopId, begin = Time(Today.AddDays(-2)), end = Time(Today.AddDays(1)), orderStatus = 2, reseiver = "0", reseivermobile = "0", reseivereshopaccount = "0", reseiveraddress = "0", cekAutoAudit = false });
			Finish(c, page);
			return (JObject)c.Call(page, "ShowMessage");
		}

		[Fact]
		public void PaidTradesDownloadIntoShopOrders()
		{
			string eshopId;
			Client c = Shop(Store(Trade(3001, "buyer1", Line(30011, true, 2)), Trade(3002, "buyer2", Line(30021, false, 1))), out eshopId);
			DownloadProducts(c, eshopId);
			JObject end = DownloadOrders(c, eshopId);
			Assert.Contains("共下载订单2条", (string)end["message"]);
		}

		[Fact]
		public void TradesOfItemsWithoutALocalProductWaitUntilRelatedByHand()
		{
			string eshopId;
			Client c = Shop(Store(Trade(3101, "buyer1", Line(31011, true, 1)), Trade(3102, "buyer2", Line(31021, false, 2, "PZ9"))), out eshopId);
			DownloadProducts(c, eshopId);
			JObject end = DownloadOrders(c, eshopId);
			Assert.Contains("部分淘宝订单中的商品未能根据对照码找到本地商品", (string)end["message"]);
			JObject missing = (JObject)end["returnobj"]["notDownLoadPtype"].Single();
			Assert.Equal("3102", ((JObject)missing["tid"]).Properties().Single().Name);

			JObject plate = (JObject)c.Pager((string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"])["rows"].Single(p => (string)p["fullname"] == "盘子");
			missing["linktype"] = 1; missing["id"] = plate["id"];
			c.Call("EShop2/DownLoadOrdersMessageInfo.gspx", "ReLoad", new { list = new[] { missing }, update = false });
			Assert.Contains("共下载订单2条", Finish(c, "EShop2/DownloadTaobaoOrders.gspx"));
		}

		[Fact]
		public void ShopOrdersAreMergedHeldAndSplitAgain()
		{
			string eshopId;
			Client c = Shop(Store(Trade(3201, "buyer1", Line(32011, true, 1)), Trade(3202, "buyer1", Line(32021, false, 1))), out eshopId);
			DownloadProducts(c, eshopId);
			DownloadOrders(c, eshopId);
			const string page = "EShop2/OrderTransact.gspx";
			string pager = (string)c.Open(page)["auditOrderList"];
			Func<JArray> pending = () => (JArray)c.Pager(pager, 0, 50, new { begin = Time(Today.AddDays(-3)), end = Time(Today), needQuery = true, ifaudit = "1", iscod = "-1", hasmemo = -1 })["rows"];
			JArray orders = pending();
			Console.WriteLine(orders.ToString());
			Assert.Equal(2, orders.Count);
			foreach (JObject o in orders) o["details"] = new JArray();
			Assert.Equal("", (string)c.Call(page, "MergeOrder", new { orders = new { data = orders }, MainVchCode = (string)orders[0]["vchcode"], changedBill = (object)null }));
			JObject merged = (JObject)pending().Single();
			Console.WriteLine(merged.ToString());
			Assert.Equal("", (string)c.Call(page, "LockBill", new { vchcode = (string)merged["vchcode"], isLocked = "1", lockedremark = "缺货" }));
			Assert.Equal("是", (string)pending().Single()["locked"]);
			merged["details"] = new JArray();
			Assert.Equal("", (string)c.Call(page, "UndoMerge", new { orders = new { data = new[] { merged } }, changedBill = (object)null }));
			Assert.Equal(2, pending().Count);
		}

		[Fact]
		public void ShopProductsDownloadOnceIntoProductsCodedBySellerCode()
		{
			string eshopId;
			Client c = Shop(Store(), out eshopId);
			string message = DownloadProducts(c, eshopId);
			Assert.Contains("本次下载3条,商品下载结束!", message);
			JArray products = (JArray)c.Pager((string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"])["rows"];
			Assert.Equal(new[] { "杯子:", "盘子:PZ" }, products.Select(p => p["fullname"] + ":" + p["usercode"]).OrderBy(s => s));
			Assert.Contains("本次下载0条,商品下载结束!", DownloadProducts(c, eshopId));
		}

		[Fact]
		public void ItemsWithoutSellerCodesGetCodesOnThePlatformBeforeTheyDownload()
		{
			JObject store = Store();
			JObject cup = (JObject)store["shops"][0]["items"][0];
			cup["outer_id"] = "";
			foreach (JObject sku in cup["skus"]) sku["outer_id"] = "";
			store["shops"][0]["items"][1]["outer_id"] = "";
			string eshopId;
			Client c = Shop(store, out eshopId);
			string message = DownloadProducts(c, eshopId, "1");
			JObject[] items = ReadStore()["shops"][0]["items"].Cast<JObject>().ToArray();
			Assert.All(items[0]["skus"], s => Assert.NotEqual("", (string)s["outer_id"]));
			Assert.NotEqual("", (string)items[1]["outer_id"]);
			Assert.Contains("本次下载3条,商品下载结束!", message);
		}
	}
}
