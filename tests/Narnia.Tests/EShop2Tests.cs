/*
 * Checks the newer shop module end to end against a local shop platform that reads and rewrites a
 * JSON store file in the host's web directory. Store, Trade and Line build that JSON, and Shop
 * writes it, creates a company and binds shop "shopB" to it. DownloadProducts then turns items
 * into products, DownloadOrders turns trades into shop orders, and Pending, Audit, SendBills and
 * Buy move those orders through audit, sending and posting. Downloads run in the background, so
 * Finish polls them. Results are checked both on the program's screens and in the store file read
 * back with ReadStore, which the platform changes on uploads, relations and shipments.
 */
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
		/// <summary>
		/// Supplies the web directory that holds the store file and makes each new company session.
		/// </summary>
		readonly HostFixture host;

		public EShop2Tests(HostFixture host)
		{
			this.host = host;
		}

		/// <summary>
		/// Set once when the class is first used, so every date the tests build and every range
		/// they query count from the same day.
		/// </summary>
		static readonly DateTime Today = DateTime.Today;

		/// <summary>
		/// The text form used both for the platform's times and for the screens' query ranges: date
		/// and 24-hour time to the second.
		/// </summary>
		static string Time(DateTime t)
		{
			return t.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>The platform's store: the shop "shopB" (session "sk-B") with a cup in two colours and a plate, and the trades given.</summary>
		static JObject Store(params JObject[] trades)
		{
			// The cup's two SKUs hold 10 and 20, which adds up to its item num of 30. Each SKU's
			// properties pair the colour pid 1627207 with a vid that item_props lists. SKU 21 has
			// seller code BZ-R and SKU 22 has BZ-G, and the item's own code is BZ.
			JObject cup = JObject.FromObject(new
			{
				num_iid = 2001, title = "杯子", nick = "shopB", cid = 60, seller_cids = "21,", outer_id = "BZ", pic_url = "", approve_status = "onsale", num = 30, price = "20.00",
				props = "1627207:28320;1627207:28321", modified = Time(Today.AddDays(-9)),
				skus = new[] { new { sku_id = 21, properties = "1627207:28320", quantity = 10, price = "20.00", outer_id = "BZ-R" }, new { sku_id = 22, properties = "1627207:28321", quantity = 20, price = "20.00", outer_id = "BZ-G" } }
			});
			// The plate has no SKUs, 5 on hand, and seller code PZ; its empty skus array is what
			// the quantity tests read back as an empty list.
			JObject plate = JObject.FromObject(new
			{
				num_iid = 2002, title = "盘子", nick = "shopB", cid = 60, seller_cids = "21,", outer_id = "PZ", pic_url = "", approve_status = "onsale", num = 5, price = "30.00",
				props = "", modified = Time(Today.AddDays(-8)), skus = new object[0]
			});
			// One shop, two buyers, one category and one carrier. The carrier YTO only accepts
			// mail numbers of exactly ten digits, and the sending test relies on this: 1234567890
			// is posted while ABC is not.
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
			// The trade's payment and total_fee are the sum of its lines. For example, one line of
			// 2 cups pays 40, so the trade shows "40.00", with post_fee "0.00".
			decimal payment = lines.Sum(l => (decimal)l["payment"]);
			// Yesterday at 10:00 lies inside the range DownloadOrders asks for, which runs from
			// two days back to tomorrow.
			DateTime created = Today.AddDays(-1).AddHours(10);
			// The title comes from lines[0], so a trade needs at least one line.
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
			// Prices are 20 for the cup and 30 for the plate. Passing outerId replaces the line's
			// SKU code (default BZ-R for the cup and empty for the plate) while outer_iid stays BZ
			// or PZ. This is how trades name codes such as PZ9, TC or PZ2.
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
			// The one store path shared by every test in the class; Shop overwrites it each time.
			get { return Path.Combine(host.WebDir, "taobao-store.json"); }
		}

		JObject ReadStore()
		{
			return JObject.Parse(File.ReadAllText(StoreFile));
		}

		/// <summary>A company past its opening, whose shop "shopB" is registered and bound through the platform's sign-in callback.</summary>
		Client Shop(JObject store, out string eshopId)
		{
			// Written before the company and the shop binding exist, so the platform serves this
			// store from the start.
			File.WriteAllText(StoreFile, store.ToString());
			Client c = host.NewCompany();
			// Ends the company's opening period, dated yesterday, before any shop screen is used.
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = Today.AddDays(-1) });
			// Starts from the new-shop form's default data source and fills in only the fields
			// below.
			JObject shop = (JObject)c.Open("EShop/EShopInfo.gspx")["datasource"];
			shop["fullname"] = "新店"; shop["name"] = "新店"; shop["namepy"] = "xd"; shop["comment"] = "";
			// The account must equal the store's nick "shopB" for the sign-in callback below to
			// match this shop.
			shop["shopaccount"] = "shopB"; shop["appkey"] = "localapp"; shop["appsecret"] = "localsecret";
			// The id that Save answers is the eshopId every later shop call needs.
			eshopId = (string)c.Call("EShop/EShopInfo.gspx", "Save", new { data = shop })["shopData"]["id"];
			// Acts as the platform's sign-in callback. top_session carries the store's session key
			// "sk-B" and top_parameters carries "visitor_nick=shopB" in Base64. It is escaped
			// because Base64 can contain +, / and =.
			c.Open("EShop/TaoBaoRequest.gspx?authorize=true&top_session=sk-B&top_parameters=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.ASCII.GetBytes("visitor_nick=shopB"))));
			return c;
		}

		/// <summary>Polls a screen's background task until it ends; its progress lines.</summary>
		static string Finish(Client c, string page)
		{
			// At most 300 polls 200 ms apart, so about a minute of waiting plus the time the calls
			// take.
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
			// loadHaveCode is "0" by default. The last test passes "1" with empty seller codes and
			// then finds codes written back into the store.
			c.Call(page, "DownLoadTaobaoPtypes", new { pid = 0, parTypeid = "00000", eshopId = eshopId, useCode = true, status = "onsale", sellerCid = "", loadHaveCode = loadHaveCode });
			return Finish(c, page);
		}

		/// <summary>Downloads the shop's paid trades of the last two days into shop orders; the end of the download (its "message" and "returnobj").</summary>
		static JObject DownloadOrders(Client c, string eshopId)
		{
			const string page = "EShop2/DownloadTaobaoOrders.gspx";
			c.Open(page);
			// The range runs from two days back to tomorrow and so covers trades made yesterday.
			// The held-back test sends orderStatus 0 instead of 2.
			c.Call(page, "Download", new { eshopId = eshopId, begin = Time(Today.AddDays(-2)), end = Time(Today.AddDays(1)), orderStatus = 2, reseiver = "0", reseivermobile = "0", reseivereshopaccount = "0", reseiveraddress = "0", cekAutoAudit = false });
			Finish(c, page);
			// Finish only returns the message, so the state is read once more to get the whole
			// object, including returnobj.
			return (JObject)c.Call(page, "ShowMessage");
		}

		/// <summary>A bound shop whose items are downloaded into products and whose trades given are downloaded into shop orders.</summary>
		Client ShopOrders(out string eshopId, params JObject[] trades)
		{
			// Products come first because downloaded trades are matched to local products by
			// seller code. A trade whose code matches nothing waits, as
			// TradesOfItemsWithoutALocalProductWaitUntilRelatedByHand shows.
			Client c = Shop(Store(trades), out eshopId);
			DownloadProducts(c, eshopId);
			DownloadOrders(c, eshopId);
			return c;
		}

		const string Transact = "EShop2/OrderTransact.gspx";

		/// <summary>The shop orders waiting for audit.</summary>
		static JArray Pending(Client c)
		{
			// Reads the pager id from the screen and then asks for the first 50 rows from three
			// days back to today, with ifaudit "1".
			return (JArray)c.Pager((string)c.Open(Transact)["auditOrderList"], 0, 50, new { begin = Time(Today.AddDays(-3)), end = Time(Today), needQuery = true, ifaudit = "1", iscod = "-1", hasmemo = -1 })["rows"];
		}

		/// <summary>Audits the orders; the orders refused for want of stock unless the stock is assigned anyway.</summary>
		static JArray Audit(Client c, JArray orders, bool forceAssign)
		{
			// Without forceAssign the answer lists each refused order with an errorMsg; with it,
			// the sending test expects an empty list.
			return (JArray)c.Call(Transact, "AuditBill", new { orders = new { data = orders }, changedBill = (object)null, etypeid = "0", forceAssign = forceAssign })["outOfStockOrders"];
		}

		const string Desktop = "EShop2/NewGoodsSendDesktop.gspx";

		/// <summary>The goods-send desktop's orders at the step named.</summary>
		static JArray SendBills(Client c, string step)
		{
			// Orders of the last seven days at one step; the tests use the steps 待发货 and 已发货.
			return (JArray)c.Call(Desktop, "GetSendBill", new { param = new { sendStatus = step, beginDate = Time(Today.AddDays(-7)), endDate = Time(Today), expressprinted = 2, sendbillprinted = 2, maxCount = 100 } });
		}

		/// <summary>Buys 10 of each product named, at 5, into the shop's store.</summary>
		static void Buy(Client c, params string[] products)
		{
			const string page = "Bill/StockBill.gspx";
			// Starts from the stock bill's default; its ktypeid is used in the product search
			// below.
			JObject bill = (JObject)c.Open(page)["bill"];
			JObject shop = (JObject)c.Open("EShop/EShopInfo.gspx")["datasource"];
			// Each product is found by exact full name. Each line is 10 at price 5, so 50 on every
			// total field.
			bill["details"] = new JArray(products.Select(name => JObject.FromObject(new
			{
				ptypeid = c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "ptype", filterstr = name, info = new { mode = "fullname", ktypeid = bill["ktypeid"], btypeid = 0, vchtype = 0 } })["id"],
				pfullname = name, ptypeunit = "", unit = 1, unitrate = 1, qty = 10, assqty = 10, price = 5, assprice = 5, total = 50, discount = 1, dpprice = 5, assdpprice = 5, dptotal = 50,
				tpprice = 5, asstpprice = 5, tptotal = 50, tax = 0, taxtotal = 0, pstatus = false, comment = "", prop1 = 0, prop2 = 0, prop3 = 0
			})));
			// The supplier on the bill is the shop's own btype.
			bill["btypeid"] = shop["shopbtypeid"]; bill["bfullname"] = shop["bfullname"];
			bill["atypeid"] = 0; bill["atypetypeid"] = ""; bill["atypetotal"] = 0; bill["preference"] = 0; bill["summary"] = ""; bill["comment"] = "";
			// The bill total matches the lines: for example, two products give 100.
			bill["freightatypeid"] = 0; bill["freightatypetypeid"] = ""; bill["freightfee"] = 0; bill["freightatypetotal"] = 0; bill["total"] = 50 * products.Length;
			// Save answers a list of messages, and only the last one is checked for "ok".
			Assert.Equal("ok", (string)c.Call(page, "Save", new { bill = bill }).Last["type"]);
		}

		/// <summary>
		/// No products are downloaded here, so the rows' local quantities are set by hand: 3 for
		/// each item and 1 for each SKU. With factor 2, each cup SKU gets 2, the cup gets 4 (2+2),
		/// and the plate gets 6 with an empty SKU list.
		/// </summary>
		[Fact]
		public void StockQuantitiesUploadFromTheScreenTimesTheFactor()
		{
			string eshopId;
			Client c = Shop(Store(), out eshopId);
			const string page = "EShop2/UpdateItemsQty.gspx";
			JArray rows = (JArray)c.Pager((string)c.Open(page)["dataSource"], 0, 50, new { eshopId = eshopId, sellerCid = "", filterName = "", ktypeId = 0 })["rows"];
			// The plate row has no skus token, so an empty array stands in for it.
			foreach (JObject row in rows) { row["localqty"] = 3; foreach (JObject sku in row["skus"] ?? new JArray()) sku["localqty"] = 1; }
			Assert.False((bool)c.Call(page, "UpdateItemsListQty", new { eshopId = eshopId, factor = "2", data = rows }));
			Assert.Equal(new[] { "2001:4:2,2", "2002:6:" }, ReadStore()["shops"][0]["items"].Select(i => i["num_iid"] + ":" + i["num"] + ":" + string.Join(",", i["skus"].Select(k => (int)k["quantity"]))));
		}

		/// <summary>
		/// After downloading products and buying 10 red cups and 10 plates, factor 2 gives the red
		/// SKU 20, the green SKU 0, the cup 20 and the plate 20. The same figures hold after the
		/// second upload.
		/// </summary>
		[Fact]
		public void StockQuantitiesOfAllItemsUploadTimesTheFactorEachTime()
		{
			string eshopId;
			Client c = Shop(Store(), out eshopId);
			DownloadProducts(c, eshopId);
			Buy(c, "杯子_红色", "盘子");
			const string page = "EShop2/UpdateItemsQty.gspx";
			string pager = (string)c.Open(page)["dataSource"];
			// The pager is queried once, before the loop, and both uploads name it.
			c.Pager(pager, 0, 50, new { eshopId = eshopId, sellerCid = "", filterName = "", ktypeId = 0 });
			// a second upload (a retry) sends the same quantities: the screen's rows stay as they were read
			for (int i = 0; i < 2; i++)
			{
				Assert.False((bool)c.Call(page, "UpdateAllItemsListQty", new { eshopId = eshopId, factor = "2", pagerid = pager }));
				Assert.Equal(new[] { "2001:20:20,0", "2002:20:" }, ReadStore()["shops"][0]["items"].Select(it => it["num_iid"] + ":" + it["num"] + ":" + string.Join(",", it["skus"].Select(k => (int)k["quantity"]))));
			}
		}

		/// <summary>
		/// Two trades become two pending orders with totals 2×20=40 and 30. A second download
		/// reports that there are no orders left to download.
		/// </summary>
		[Fact]
		public void PaidTradesDownloadIntoShopOrders()
		{
			string eshopId;
			Client c = ShopOrders(out eshopId, Trade(3001, "buyer1", Line(30011, true, 2)), Trade(3002, "buyer2", Line(30021, false, 1)));
			// Sorted, so the check does not depend on the order of the pager's rows.
			Assert.Equal(new[] { "3001:buyer1:40", "3002:buyer2:30" }, Pending(c).Select(o => o["tradeId"] + ":" + o["customerShopAccount"] + ":" + ((decimal)o["Total"]).ToString("0")).OrderBy(o => o));
			Assert.Contains("无订单需要下载，下载结束！", (string)DownloadOrders(c, eshopId)["message"]);
		}

		/// <summary>
		/// buyer1 has the unpaid trade 3051, so the paid trades 3052 and 3053 of buyer1 do not
		/// reach audit; only buyer2's 3054 does.
		/// </summary>
		[Fact]
		public void PaidTradesOfABuyerWhoStillHasAnUnpaidTradeAreAllHeldBack()
		{
			JObject unpaid = Trade(3051, "buyer1", Line(30511, false, 1));
			unpaid["status"] = "WAIT_BUYER_PAY";
			string eshopId;
			Client c = Shop(Store(unpaid, Trade(3052, "buyer1", Line(30521, true, 1)), Trade(3053, "buyer1", Line(30531, false, 2)), Trade(3054, "buyer2", Line(30541, false, 1))), out eshopId);
			DownloadProducts(c, eshopId);
			const string page = "EShop2/DownloadTaobaoOrders.gspx";
			c.Open(page);
			// This download sends orderStatus 0 rather than the 2 that DownloadOrders uses.
			c.Call(page, "Download", new { eshopId = eshopId, begin = Time(Today.AddDays(-2)), end = Time(Today.AddDays(1)), orderStatus = 0, reseiver = "0", reseivermobile = "0", reseivereshopaccount = "0", reseiveraddress = "0", cekAutoAudit = false });
			Finish(c, page);
			Assert.Equal(new[] { "3054" }, Pending(c).Select(o => (string)o["tradeId"]).ToArray());
		}

		[Fact]
		public void TradesOfItemsWithoutALocalProductWaitUntilRelatedByHand()
		{
			string eshopId;
			// Trade 3102 carries seller code PZ9, which no downloaded product has.
			Client c = Shop(Store(Trade(3101, "buyer1", Line(31011, true, 1)), Trade(3102, "buyer2", Line(31021, false, 2, "PZ9"))), out eshopId);
			DownloadProducts(c, eshopId);
			JObject end = DownloadOrders(c, eshopId);
			Assert.Contains("部分淘宝订单中的商品未能根据对照码找到本地商品", (string)end["message"]);
			// There is exactly one unmatched entry, and its tid object has trade 3102 as its only
			// property name.
			JObject missing = (JObject)end["returnobj"]["notDownLoadPtype"].Single();
			Assert.Equal("3102", ((JObject)missing["tid"]).Properties().Single().Name);

			JObject plate = (JObject)c.Pager((string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"])["rows"].Single(p => (string)p["fullname"] == "盘子");
			// Relates the entry by hand to the local plate; the entry is sent back with linktype 1
			// and the plate's id.
			missing["linktype"] = 1; missing["id"] = plate["id"];
			c.Call("EShop2/DownLoadOrdersMessageInfo.gspx", "ReLoad", new { list = new[] { missing }, update = false });
			// ReLoad restarts the download on the orders page, so that page's progress is polled;
			// it reports two orders downloaded.
			Assert.Contains("共下载订单2条", Finish(c, "EShop2/DownloadTaobaoOrders.gspx"));
		}

		/// <summary>
		/// A bundle coded TC holds one cup and one plate, both at price 0, with the plate as main.
		/// A trade line paying 30 with SKU code TC comes in as a two-line order. One line carries
		/// 30 on total, dptotal, tptotal and price; the other carries 0 on all of them.
		/// </summary>
		[Fact]
		public void ABundleOfZeroListPricesDownloadsWithItsWholeTotalOnTheLastPaidLine()
		{
			string eshopId;
			Client c = Shop(Store(Trade(3151, "buyer1", Line(31511, false, 1, "TC"))), out eshopId);
			DownloadProducts(c, eshopId);
			JArray products = (JArray)c.Pager((string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"])["rows"];
			c.Call("EShop/PtypeSuiteEdit.gspx", "AddSuite", new { suite = new { name = "杯盘套餐", usercode = "TC", remark = "",
				details = products.Select(p => new { ptypeid = p["id"], unit = 1, qty = 1, price = 0, ismain = (string)p["fullname"] == "盘子", taobao_cid = 60 }) }, exceptSuiteId = 0 });
			const string page = "EShop2/PtypeRelation.gspx";
			JToken suite = c.Pager((string)c.Open(page)["ptypesuitelist"], 0, 50, new { filterMode = "name", filterStr = "杯盘" })["rows"].Single()["id"];
			// An empty answer means the code was saved.
			Assert.Equal("", (string)c.Call(page, "SavePTypeSuiteXcode", new { suiteId = suite, xcode = "TC" }));
			DownloadOrders(c, eshopId);
			// The line's item code is the plate's PZ, yet the order has two lines, so it was
			// matched through the bundle's code TC.
			JObject order = (JObject)Pending(c).Single();
			Assert.Equal(30m, (decimal)order["Total"]);
			Assert.Equal(new[] { "0:0:0:0", "30:30:30:30" }, order["details"].Select(d => string.Join(":", new[] { "total", "dptotal", "tptotal", "price" }.Select(f => ((decimal)d[f]).ToString("0")))).OrderBy(d => d));
		}

		/// <summary>
		/// Two trades of buyer1 merge into one order totalling 20+30=50, with tradeId "3201,3202".
		/// Locking it shows 是 in the locked column, and undoing the merge brings back two pending
		/// orders.
		/// </summary>
		[Fact]
		public void ShopOrdersAreMergedHeldAndSplitAgain()
		{
			string eshopId;
			Client c = ShopOrders(out eshopId, Trade(3201, "buyer1", Line(32011, true, 1)), Trade(3202, "buyer1", Line(32021, false, 1)));
			const string page = Transact;
			JArray orders = Pending(c);
			Assert.Equal(2, orders.Count);
			// The orders go to the merge with empty detail lists; the merge works from their
			// headers and vchcode.
			foreach (JObject o in orders) o["details"] = new JArray();
			Assert.Equal("", (string)c.Call(page, "MergeOrder", new { orders = new { data = orders }, MainVchCode = (string)orders[0]["vchcode"], changedBill = (object)null }));
			JObject merged = (JObject)Pending(c).Single();
			Assert.Equal(50m, (decimal)merged["Total"]);
			Assert.Equal(new[] { "3201", "3202" }, ((string)merged["tradeId"]).Split(',').OrderBy(t => t));
			Assert.Equal("", (string)c.Call(page, "LockBill", new { vchcode = (string)merged["vchcode"], isLocked = "1", lockedremark = "缺货" }));
			Assert.Equal("是", (string)Pending(c).Single()["locked"]);
			merged["details"] = new JArray();
			Assert.Equal("", (string)c.Call(page, "UndoMerge", new { orders = new { data = new[] { merged } }, changedBill = (object)null }));
			Assert.Equal(2, Pending(c).Count);
		}

		/// <summary>
		/// The first audit refuses trade 3302 for want of plates, and a forced audit refuses none.
		/// A carrier btype coded YTO is made, and both orders are saved with it on the send
		/// desktop. Trade 3301 gets the ten-digit number 1234567890 and trade 3302 gets ABC. Both
		/// are sent in the program, but only 3301 is posted as a shipping in the store, since ABC
		/// fails the carrier's ten-digit rule.
		/// </summary>
		[Fact]
		public void AuditedOrdersAreSentFromTheGoodsSendDesktopAndOnThePlatform()
		{
			string eshopId;
			Client c = ShopOrders(out eshopId, Trade(3301, "buyer1", Line(33011, true, 1)), Trade(3302, "buyer2", Line(33021, false, 1)));
			JArray orders = Pending(c);
			Assert.Contains("商品【盘子】缺货", (string)Audit(c, orders, false).Single(o => (string)o["tradeId"] == "3302")["errorMsg"]);
			Assert.Empty(Audit(c, orders, true));
			c.Open("BaseInfo/BTypeInfo.gspx?Mode=Add&parTypeId=00000&ParId=0");
			// The usercode YTO matches the store's logistics company code, which is what the
			// posted shipping carries.
			c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = new { fullname = "圆通速递", name = "圆通速递", usercode = "YTO", area = "", bankandacount = "", comment = "", person = "", taxnumber = "", telandaddress = "", namepy = "", phone = "", email = "", changeday = 0, changerate = 100, isfreight = true }, selectedTypeId = "" });

			JToken carrier = c.Open(Desktop)["FreightBTypeList"].Single(f => (string)f["name"] == "圆通速递")["id"];
			JArray bills = SendBills(c, "待发货");
			foreach (JObject bill in bills) { bill["freightbtypeid"] = carrier; bill["freightbillno"] = (string)bill["tradeid"] == "3301" ? "1234567890" : "ABC"; }
			Assert.Equal("保存成功！", (string)c.Call(Desktop, "SaveData", new { data = bills }));
			// Read again after saving, so the bills sent carry the saved carrier and numbers.
			bills = SendBills(c, "待发货");
			Assert.Equal("ok", (string)c.Call("EShop2/SendGoods.gspx", "SendBills", new { data = new { bills = bills } }).Single()["type"]);
			Assert.False((bool)c.Call(Desktop, "ModifyTaobaoOrderSendStatus", new { data = new { bills = bills } }));

			JObject shop = (JObject)ReadStore()["shops"][0];
			Assert.Equal("3301/YTO/1234567890", string.Join(",", shop["shippings"].Select(s => s["tid"] + "/" + s["company_code"] + "/" + s["out_sid"])));
			Assert.Equal(new[] { "3301", "3302" }, SendBills(c, "已发货").Select(b => (string)b["tradeid"]).OrderBy(t => t));
		}

		/// <summary>
		/// A bill of 40 with a mall fee of 2 whose one line has 2 units and also a fee of 2. After
		/// recalculation the bill and the line come to 38: the fee is taken off once, not twice
		/// (36). Price and assprice are then 38/2=19.
		/// </summary>
		[Fact]
		public void RecalculatedSendLinesArePricedNetOfTheMallFeeOnce()
		{
			Client c = host.NewCompany();
			JToken bill = c.Call(Desktop, "ReCalculateData", new { bills = new[] { new { total = 40, mallfee = 2, details = new[] { new { total = 40, mallfee = 2, qty = 2, assqty = 2 } } } } }).Single();
			JToken line = bill["details"].Single();
			Assert.Equal(new[] { 38m, 38m, 19m, 19m }, new[] { (decimal)bill["total"], (decimal)line["dptotal"], (decimal)line["price"], (decimal)line["assprice"] });
		}

		[Fact]
		public void SentOrdersPostIntoSaleBillsOnce()
		{
			string eshopId;
			Client c = ShopOrders(out eshopId, Trade(3401, "buyer1", Line(34011, true, 1)), Trade(3402, "buyer2", Line(34021, false, 1)));
			// the plate gets two more units: its lines stay one each
			JToken plateId = c.Pager((string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"])["rows"].Single(p => (string)p["fullname"] == "盘子")["id"];
			JObject plate = (JObject)c.Open("BaseInfo/PTypeEdit.gspx?Mode=Modify&id=" + plateId)["ptypeinfo"];
			// Gives the plate a second unit (rate 2) and a third (rate 10).
			plate["units"][1]["uname"] = "盒"; plate["units"][1]["urate"] = 2; plate["units"][2]["uname"] = "箱"; plate["units"][2]["urate"] = 10;
			c.Call("BaseInfo/PTypeEdit.gspx", "UpdatePType", new { ptype = plate });
			// Forced, so both orders pass audit even though nothing is in stock yet.
			Audit(c, Pending(c), true);
			c.Open(Desktop);
			JArray bills = SendBills(c, "待发货");
			c.Call("EShop2/SendGoods.gspx", "SendBills", new { data = new { bills = bills } });
			// Stock is bought after sending and before posting, in time for Check.
			Buy(c, "杯子_红色", "盘子");

			const string page = "EShop2/EShopOrderPost.gspx";
			// The post screen is opened for the products on the sent bills, each product named
			// once.
			string products = string.Join(",", bills.SelectMany(b => b["details"]).Select(d => (string)d["ptypeid"]).Distinct());
			string pager = (string)c.Open(page, new { ptypeids = products })["orderList"];
			JArray toPost = (JArray)c.Call(page, "GetBills", new { pagerid = pager });
			Assert.All(toPost, o => Assert.Single(o["details"]));
			// Stops the first bill from posting, so the second GetBills returns one bill, which
			// Single relies on below.
			c.Call(page, "Stop", new { pagerid = pager, vchcode = (string)toPost[0]["vchcode"], backOrder = 0 });
			toPost = (JArray)c.Call(page, "GetBills", new { pagerid = pager });
			c.Call(page, "Check");
			Assert.Equal("ok", (string)c.Call(page, "ESopOrderPost", new { data = new { bills = toPost } }).Single()["type"]);
			// Posting the same bills a second time is refused with the message that the balance
			// data was changed by someone else and must be queried again.
			Assert.Equal("当前结存数据已被他人修改，请重新执行查询后进行结存！", c.CallError(page, "ESopOrderPost", new { data = new { bills = toPost } }));

			JObject posted = (JObject)c.Pager((string)c.Open("EShop2/ShowEShopOrderPost.gspx")["pagersource"])["rows"].Single();
			Assert.Equal((string)toPost.Single()["tradeid"], (string)posted["details"].Single()["tradeId"]);
		}

		/// <summary>
		/// Trade 3501 of 2 cups (40) is sent, and 1 of each line is taken back; a second take-back
		/// is refused because a return record already exists. Posting then covers the shipment and
		/// its return as backorder 0 and 1, with totals 40 and −20. The return appears in the shop
		/// btype's account for today, as a bill of vchtype 45 with 1 unit at 20, total 20 and tax
		/// 0.
		/// </summary>
		[Fact]
		public void SentOrdersAreTakenBackOnceAndPostedWithTheirReturn()
		{
			string eshopId;
			Client c = ShopOrders(out eshopId, Trade(3501, "buyer1", Line(35011, true, 2)), Trade(3502, "buyer2", Line(35021, false, 1)));
			Audit(c, Pending(c), true);
			c.Open(Desktop);
			JObject sent = (JObject)SendBills(c, "待发货").Single(b => (string)b["tradeid"] == "3501");
			c.Call("EShop2/SendGoods.gspx", "SendBills", new { data = new { bills = new[] { sent } } });

			const string page = "EShop2/BackEShopOrder.gspx";
			// The take-back screen is opened for the sent bill's vchcode.
			JObject back = (JObject)c.Open(page + "?vchcode=" + sent["vchcode"])["data"];
			foreach (JObject line in back["details"]) line["backqty"] = 1;
			Assert.Equal("ok", (string)c.Call(page, "Save", new { data = back }).Single()["type"]);
			Assert.Equal("当前单据存在退补操作记录，不能进行退补处理操作！", c.CallError(page, "Save", new { data = back }));
			// up to yesterday: the shipment of yesterday, not today's return
			JToken listed = c.Pager((string)c.Open("EShop2/EShopOrderPost.gspx")["orderList"], 0, 50, new { eshopid = 0, ptypename = "", buyer = "", begin = Time(Today.AddDays(-7)), end = Time(Today.AddDays(-1)), sendbegin = Time(Today.AddDays(-7)), sendend = Time(Today.AddDays(-1)), poststate = 0 })["rows"];
			Assert.Equal(new[] { "3501:0" }, listed.Select(o => o["tradeid"] + ":" + o["backorder"]));

			string pager = (string)c.Open("EShop2/EShopOrderPost.gspx", new { ptypeids = (string)sent["details"][0]["ptypeid"] })["orderList"];
			JArray toPost = (JArray)c.Call("EShop2/EShopOrderPost.gspx", "GetBills", new { pagerid = pager });
			// Opened by product, the post list holds both the shipment (0) and its return (1).
			Assert.Equal(new[] { "3501:0", "3501:1" }, toPost.Select(o => o["tradeid"] + ":" + o["backorder"]).OrderBy(o => o));
			Buy(c, "杯子_红色");
			c.Call("EShop2/EShopOrderPost.gspx", "Check");
			Assert.Equal("ok", (string)c.Call("EShop2/EShopOrderPost.gspx", "ESopOrderPost", new { data = new { bills = toPost } }).Single()["type"]);
			JToken posted = c.Pager((string)c.Open("EShop2/ShowEShopOrderPost.gspx")["pagersource"])["rows"].Single()["details"];
			Assert.Equal(new[] { -20m, 40m }, posted.Select(d => (decimal)d["total"]).OrderBy(t => t));
			string day = Today.ToString("yyyy-MM-dd"), shopBType = (string)c.Open("EShop/EShopInfo.gspx")["datasource"]["shopbtypeid"];
			// The shop btype's current-account rows for today.
			JToken bills = c.Pager((string)c.Open("Report/CurrentAccount.gspx?id=" + shopBType + "&begindate=" + day + "&enddate=" + day + "&selectedclass=false")["datasource"])["rows"];
			JToken backLine = c.Open("Bill/SaleBackBill.gspx?Vchcode=" + bills.First(b => (int)b["vchtype"] == 45)["vchcode"])["bill"]["details"].Single();
			Assert.Equal("1:20:20:0", (decimal)backLine["qty"] + ":" + (decimal)backLine["assprice"] + ":" + (decimal)backLine["total"] + ":" + (decimal)backLine["tax"]);
		}

		/// <summary>
		/// Adds an empty property_alias to the cup. The first download reports 3 items. The product
		/// list holds the cup with an empty user code and the plate coded PZ. A second download
		/// reports 0.
		/// </summary>
		[Fact]
		public void ShopProductsDownloadOnceIntoProductsCodedBySellerCode()
		{
			string eshopId;
			JObject store = Store();
			store["shops"][0]["items"][0]["property_alias"] = "";
			Client c = Shop(store, out eshopId);
			string message = DownloadProducts(c, eshopId);
			Assert.Contains("本次下载3条,商品下载结束!", message);
			JArray products = (JArray)c.Pager((string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"])["rows"];
			Assert.Equal(new[] { "杯子:", "盘子:PZ" }, products.Select(p => p["fullname"] + ":" + p["usercode"]).OrderBy(s => s));
			Assert.Contains("本次下载0条,商品下载结束!", DownloadProducts(c, eshopId));
		}

		/// <summary>
		/// Changes the plate's seller code to PZ2 on the relation screen, and the store file shows
		/// PZ2. PZ2 is then given to the local plate. Giving PZ2 to the red cup is refused because
		/// the code already exists. A trade coded PZ2, added to the store afterwards, downloads as
		/// one order.
		/// </summary>
		[Fact]
		public void ShopItemsAndLocalProductsAreRelatedByOneSellerCode()
		{
			string eshopId;
			Client c = Shop(Store(), out eshopId);
			DownloadProducts(c, eshopId);
			const string page = "EShop2/PtypeRelation.gspx";
			JObject screen = c.Open(page);
			JObject item = (JObject)c.Pager((string)screen["eshopproductlist"], 0, 50, new { eshopId = eshopId, eshopName = "", status = "onsale", name = "", outerId = "", sellerCid = "", outerIdIsEmpty = false })["rows"].Single(r => (string)r["title"] == "盘子");
			item["outerid"] = "PZ2";
			// SaveRelation answers 0 here, and the code is written back to the platform's item.
			Assert.Equal(0, (int)c.Call(page, "SaveRelation", new { eshopId = eshopId, productList = new[] { item } }));
			Assert.Equal("PZ2", (string)ReadStore()["shops"][0]["items"][1]["outer_id"]);

			JArray local = (JArray)c.Pager((string)screen["productlist"], 0, 50, new { filterMode = "quickquery", filterStr = "" })["rows"];
			// An empty answer means the code was saved.
			Assert.Equal("", (string)c.Call(page, "SavePTypeXcode", new { skuId = local.Single(r => (string)r["pfullname"] == "盘子")["skuid"], xcode = "PZ2" }));
			Assert.Equal("输入的对照码【PZ2】已经存在，修改失败！", (string)c.Call(page, "SavePTypeXcode", new { skuId = local.Single(r => (string)r["pfullname"] == "杯子_红色")["skuid"], xcode = "PZ2" }));

			// The store is read back rather than rebuilt, so the PZ2 code the platform wrote stays
			// in it.
			JObject store = ReadStore();
			((JArray)store["shops"][0]["trades"]).Add(Trade(3601, "buyer1", Line(36011, false, 1, "PZ2")));
			File.WriteAllText(StoreFile, store.ToString());
			Assert.Contains("共下载订单1条", (string)DownloadOrders(c, eshopId)["message"]);
		}

		/// <summary>
		/// The cup, its SKUs and the plate all have empty seller codes. The download is run with
		/// loadHaveCode "1". Afterwards every SKU and the plate have non-empty codes in the store,
		/// and the download reports 3 items.
		/// </summary>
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
