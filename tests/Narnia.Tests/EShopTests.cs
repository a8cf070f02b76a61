/*
 * Runs the online shop features end to end through Client against the shared host. Each test
 * writes the platform's store as JSON into the host's web directory, makes a company whose shop
 * "shopA" is saved and usually bound to session "sk-A", and then drives the pages. Store, Trade
 * and Line build that JSON. DownloadProducts relates the store's items on sale to products, Buy
 * stocks those products and SaleBills turns paid trades into sale bills, so later steps need these
 * to run first and in that order. Assertions check both the pages' answers and the store file read
 * back, where the program records shippings, rates, stock quantities and sale status.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Narnia.Tests
{
	/// <summary>The online shop: binding a shop, its products, categories and areas, orders, ratings and stock uploads, against the local shop platform.</summary>
	[Collection("host")]
	public class EShopTests
	{
		/// <summary>
		/// The fixture of the "host" collection; it gives the base address, the web directory that
		/// holds the store file, and new companies.
		/// </summary>
		readonly HostFixture host;

		public EShopTests(HostFixture host)
		{
			this.host = host;
		}

		/// <summary>
		/// One date shared by every trade and query of the class, so trade times built from it fall
		/// on midnight and format as "... 00:00:00".
		/// </summary>
		static readonly DateTime Today = DateTime.Today;

		/// <summary>
		/// Formats a time as the store JSON and several page calls take it, with a 24-hour clock
		/// and seconds.
		/// </summary>
		static string Time(DateTime t)
		{
			return t.ToString("yyyy-MM-dd HH:mm:ss");
		}

		/// <summary>The platform's store: the shop "shopA" (session "sk-A") with a T-shirt in two colours and trousers, and the trades given.</summary>
		static JObject Store(params JObject[] trades)
		{
			// The sku quantities 10 and 20 add up to the item's num of 30. props and props_name
			// list the same two colour values the skus use, and seller_cids "11," points at the
			// shop category with cid 11.
			JObject tshirt = JObject.FromObject(new
			{
				num_iid = 1001, title = "T恤", nick = "shopA", cid = 50, seller_cids = "11,", outer_id = "TX", pic_url = "", approve_status = "onsale", num = 30, price = "50.00",
				props = "1627207:28341;1627207:28340", props_name = "1627207:28341:颜色:黑色;1627207:28340:颜色:白色", property_alias = "", modified = Time(Today.AddDays(-9)),
				skus = new[] { new { sku_id = 1, properties = "1627207:28341", quantity = 10, price = "50.00", outer_id = "TX-B" }, new { sku_id = 2, properties = "1627207:28340", quantity = 20, price = "50.00", outer_id = "TX-W" } }
			});
			// With no skus and empty props, the trousers relate to a single product with no sku
			// values; its seller category is 12.
			JObject trousers = JObject.FromObject(new
			{
				num_iid = 1002, title = "长裤", nick = "shopA", cid = 51, seller_cids = "12,", outer_id = "CK", pic_url = "", approve_status = "onsale", num = 5, price = "80.00",
				props = "", props_name = "", property_alias = "", modified = Time(Today.AddDays(-8)), skus = new object[0]
			});
			// item_cats give the category names for cids 50 and 51, and item_props names the two
			// colour values. The single logistics company has code YTO with a ten-digit number
			// pattern. The areas form a chain from id 1 through 110000 to 110100.
			return JObject.FromObject(new
			{
				shops = new[] { new { nick = "shopA", session_key = "sk-A", seller_cats = new[] { new { cid = 11, name = "上衣", pic_url = "" }, new { cid = 12, name = "裤子", pic_url = "" } },
					items = new[] { tshirt, trousers }, trades = trades, refunds = new object[0], trade_rates = new object[0] } },
				item_cats = new[] { new { cid = 50, parent_cid = 0, name = "女装", is_parent = false }, new { cid = 51, parent_cid = 0, name = "男装", is_parent = false } },
				item_props = new[] { new { cid = 50, pid = 1627207, name = "颜色", is_sale_prop = true, prop_values = new[] { new { vid = 28341, name = "黑色" }, new { vid = 28340, name = "白色" } } } },
				logistics_companies = new[] { new { code = "YTO", name = "圆通速递", reg_mail_no = "^[0-9]{10}$" } },
				areas = new[] { new { id = 1, name = "中国", parent_id = 0, type = 1, zip = "" }, new { id = 110000, name = "北京", parent_id = 1, type = 2, zip = "100000" }, new { id = 110100, name = "北京市", parent_id = 110000, type = 3, zip = "100000" } }
			});
		}

		/// <summary>A trade of the buyer, created at the time given, with its lines (no postage).</summary>
		static JObject Trade(long tid, string buyer, string status, DateTime created, params JObject[] lines)
		{
			// The trade's payment and total_fee are the lines' payments summed. For example, a
			// line of 1 T-shirt (50) and a line of 1 trousers (80) give "130.00". post_fee stays
			// "0.00" unless a test sets it afterwards.
			decimal payment = lines.Sum(l => (decimal)l["payment"]);
			// Writes the trade's status into each line passed in, so the caller's Line objects are
			// changed too.
			foreach (JObject line in lines) line["status"] = status;
			// title comes from the first line, so at least one line must be given; with no lines,
			// lines[0] throws.
			return JObject.FromObject(new
			{
				tid = tid, status = status, type = "fixed", created = Time(created), modified = Time(created), end_time = Time(created.AddDays(2)), buyer_nick = buyer, seller_nick = "shopA",
				title = (string)lines[0]["title"], num = lines.Sum(l => (int)l["num"]), payment = payment.ToString("0.00"), post_fee = "0.00", total_fee = payment.ToString("0.00"),
				shipping_type = "express", receiver_name = buyer + "收", receiver_state = "北京", receiver_city = "北京市", receiver_district = "朝阳区", receiver_address = "某路1号",
				receiver_zip = "100000", receiver_mobile = "13800000000", receiver_phone = "", buyer_message = "", seller_memo = "", seller_flag = 0, alipay_no = "a" + tid,
				buyer_email = "", buyer_rate = false, seller_rate = false, orders = lines
			});
		}

		/// <summary>A trade line: the black T-shirt (sku 1) or the trousers.</summary>
		static JObject Line(long oid, bool tshirt, int num)
		{
			// Prices are fixed per product: 50 for the T-shirt and 80 for the trousers. total_fee
			// and payment are num times price, so 2 T-shirts give "100.00".
			decimal price = tshirt ? 50 : 80;
			// A T-shirt line always gets sku "1" with the black colour; tests that need the white
			// sku overwrite sku_id and sku_properties_name afterwards.
			return JObject.FromObject(new
			{
				oid = oid, num_iid = tshirt ? 1001 : 1002, sku_id = tshirt ? "1" : null, sku_properties_name = tshirt ? "颜色:黑色" : null, outer_iid = "", outer_sku_id = "",
				title = tshirt ? "T恤" : "长裤", price = price.ToString("0.00"), num = num, total_fee = (num * price).ToString("0.00"), payment = (num * price).ToString("0.00"),
				pic_path = "", cid = tshirt ? "50" : "51", seller_type = "C", refund_status = "NO_REFUND"
			});
		}

		/// <summary>
		/// The store file in the host's web directory, which Shop overwrites at the start of each
		/// test that uses the platform.
		/// </summary>
		string StoreFile
		{
			get { return Path.Combine(host.WebDir, "taobao-store.json"); }
		}

		/// <summary>
		/// Reads the store back after the program has acted, to see what it wrote to the platform:
		/// shippings, trade rates, item quantities and sale status.
		/// </summary>
		JObject ReadStore()
		{
			return JObject.Parse(File.ReadAllText(StoreFile));
		}

		/// <summary>The callback of the platform's sign-in: the session key it hands out and the shop's nick.</summary>
		static string Authorize(string session, string nick)
		{
			// The nick goes in as "visitor_nick=...&visitor_id=1", base64 encoded and then
			// escaped, because base64 output may contain '+', '/' and '=', which would otherwise
			// change meaning in a query string.
			return "EShop/TaoBaoRequest.gspx?authorize=true&top_session=" + session + "&top_parameters=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.ASCII.GetBytes("visitor_nick=" + nick + "&visitor_id=1")));
		}

		/// <summary>A company past its opening, whose shop "shopA" is registered and (unless told not to) bound to the platform's session.</summary>
		Client Shop(JObject store, out string eshopId, bool bind = true)
		{
			// The store is written before the company exists, so the shop save, the bind and every
			// later page meet this test's store.
			File.WriteAllText(StoreFile, store.ToString());
			Client c = host.NewCompany();
			// Marks the opening period over, dated yesterday, before any shop or bill work is done
			// for the company.
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = Today.AddDays(-1) });
			// Starts from the page's blank datasource and fills in the fields the save needs.
			// shopaccount "shopA" matches the store's nick, and appkey and appsecret match the app
			// that the sign-in test adds to the store.
			JObject shop = (JObject)c.Open("EShop/EShopInfo.gspx")["datasource"];
			shop["fullname"] = "我的淘宝店"; shop["name"] = "淘宝店"; shop["namepy"] = "wdtbd"; shop["comment"] = "";
			shop["shopaccount"] = "shopA"; shop["appkey"] = "localapp"; shop["appsecret"] = "localsecret";
			// The saved shop's id comes back under shopData and is handed out for the calls that
			// filter by shop.
			eshopId = (string)c.Call("EShop/EShopInfo.gspx", "Save", new { data = shop })["shopData"]["id"];
			// Opening the authorize callback stores session "sk-A" on the shop. With bind false
			// the shop keeps no session, which ShopIsBoundThroughThePlatformsSignInPage relies on.
			if (bind) c.Open(Authorize("sk-A", "shopA"));
			return c;
		}

		[Fact]
		public void TestDesktopListsTheBoundShopAndItsItemsOnSale()
		{
			string eshopId;
			Client c = Shop(Store(), out eshopId);
			// The desktop lists the single saved shop by its full name, and the digests count both
			// items on sale, the T-shirt and the trousers.
			Assert.Equal("我的淘宝店", (string)c.Open("Test/TestDesktop.gspx")["eshops"].Single()["fullname"]);
			JArray digests = (JArray)c.Call("Test/TestDesktop.gspx", "DownloadPTypeDigests", new { eshopId = eshopId });
			Assert.Equal(2, digests.Count);
		}

		/// <summary>Downloads every item on sale into products related to the shop's items.</summary>
		static void DownloadProducts(Client c, string eshopId)
		{
			// The items list's pager id comes from the page's Context, so the page must be opened
			// before paging.
			JObject page = c.Open("EShop/DownLoadTaobaoPtypes.gspx");
			// filterDownloaded false lists every item on sale, whether it is related already or
			// not; 50 rows cover the store's items.
			JArray rows = (JArray)c.Pager((string)page["taobaoPtypeSource"], 0, 50, new { eshopId = eshopId, status = "onsale", name = "", outerId = "", sellerCName = "", filterDownloaded = false })["rows"];
			// Every row is marked checked, so every listed item is downloaded.
			foreach (JObject row in rows) row["checked"] = true;
			// New products go under type "00000". DownLoad answers an empty string on success, and
			// any other text fails the assertion. A refusal throws PageException, which
			// ShopItemsDownloadIntoRelatedProducts expects once.
			Assert.Equal("", (string)c.Call("EShop/DownLoadTaobaoPtypes.gspx", "DownLoad", new { ptypeParam = new { typeid = "00000" }, list = rows, propList = new object[0], combinOuterId = false, eshopId = eshopId }));
		}

		/// <summary>Buys 10 of each product named, at 5, into the shop's store.</summary>
		static void Buy(Client c, params string[] products)
		{
			const string page = "Bill/StockBill.gspx";
			// The bill starts from the page's blank bill, and its ktypeid is passed along to each
			// product search.
			JObject bill = (JObject)c.Open(page)["bill"];
			JObject shop = (JObject)c.Open("EShop/EShopInfo.gspx")["datasource"];
			// Each name is looked up by exact full name, so it must match a product made by
			// DownloadProducts, such as "T恤_黑色" for the black sku. Every line is qty 10 at price
			// 5, total 50.
			bill["details"] = new JArray(products.Select(name => JObject.FromObject(new
			{
				ptypeid = c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "ptype", filterstr = name, info = new { mode = "fullname", ktypeid = bill["ktypeid"], btypeid = 0, vchtype = 0 } })["id"],
				pfullname = name, ptypeunit = "", unit = 1, unitrate = 1, qty = 10, assqty = 10, price = 5, assprice = 5, total = 50, discount = 1, dpprice = 5, assdpprice = 5, dptotal = 50,
				tpprice = 5, asstpprice = 5, tptotal = 50, tax = 0, taxtotal = 0, pstatus = false, comment = "", prop1 = 0, prop2 = 0, prop3 = 0
			})));
			// The bill's btype is the shop's own btype, taken from the shop's datasource.
			bill["btypeid"] = shop["shopbtypeid"]; bill["bfullname"] = shop["bfullname"];
			bill["atypeid"] = 0; bill["atypetypeid"] = ""; bill["atypetotal"] = 0; bill["preference"] = 0; bill["summary"] = ""; bill["comment"] = "";
			// The bill total is 50 per line, so two products give 100. Save answers a list whose
			// last element carries type "ok" on success.
			bill["freightatypeid"] = 0; bill["freightatypetypeid"] = ""; bill["freightfee"] = 0; bill["freightatypetotal"] = 0; bill["total"] = 50 * products.Length;
			Assert.Equal("ok", (string)c.Call(page, "Save", new { bill = bill }).Last["type"]);
		}

		/// <summary>Turns every paid trade the sale desktop lists into a sale bill, its lines taken as the related products.</summary>
		static void SaleBills(Client c)
		{
			// Both the page's undoOrderList pager id and its eshopktypeid are needed by the calls
			// below.
			JObject desk = c.Open("EShop/SaleDesktop.gspx");
			string pager = (string)desk["undoOrderList"];
			// Lists only trades waiting for shipment that were created in the last seven days and
			// have no sale bill yet (notexist true).
			foreach (JObject order in c.Pager(pager, 0, 50, new { begin = Today.AddDays(-7), end = Today, buyer = "", ptypename = "", state = "WAIT_SELLER_SEND_GOODS", paytype = -1, notexist = true })["rows"])
			{
				// The order's lines are replaced by the related products that DownloadPtype finds,
				// so DownloadProducts must have run first. The bill's ktypeid is the shop's ktype
				// from the desktop.
				order["details"] = c.Call("EShop/SaleDesktop.gspx", "DownloadPtype", new { bill = order, pagerId = pager });
				order["ktypeid"] = desk["eshopktypeid"];
				c.Call("EShop/SaleDesktop.gspx", "CreateSaleBill", new { pagerId = pager, order = order });
			}
		}

		[Fact]
		public void ShopIsBoundToTheSessionThePlatformHandsOut()
		{
			string eshopId;
			Client c = Shop(Store(), out eshopId);
			JObject shop = (JObject)c.Open("EShop/DownloadTaobaoOrders.gspx")["eshops"].Single();
			// The bind done in Shop left "sk-A" on the shop.
			Assert.Equal("sk-A", (string)shop["taobao_sessionkey"]);
			// A second callback for the same nick with another session is refused with the message
			// asserted here.
			Assert.Equal("非法访问！", Assert.Throws<PageException>(() => c.Open(Authorize("sk-B", "shopA"))).Message);
			JObject again = (JObject)c.Open("EShop/EShopInfo.gspx")["datasource"];
			// A second shop that reuses the account "shopA" is refused on save, even under other
			// names.
			again["fullname"] = "另一店"; again["name"] = "另一店"; again["shopaccount"] = "shopA";
			Assert.Equal("网店帐户不能重复！", c.CallError("EShop/EShopInfo.gspx", "Save", new { data = again }));
		}

		[Fact]
		public void ShopIsBoundThroughThePlatformsSignInPage()
		{
			JObject store = Store();
			// The app's callback points at the program's TaoBaoRequest page, so the platform's
			// sign-in sends the browser back there.
			store["apps"] = JArray.FromObject(new[] { new { app_key = "localapp", app_secret = "localsecret", callback_url = host.BaseUrl + "EShop/TaoBaoRequest.gspx" } });
			string eshopId;
			Client c = Shop(store, out eshopId, false);
			// With no session bound, a plain GET of TaoBaoRequest redirects to the platform's
			// container address carrying the shop's appkey.
			string signIn = c.Redirect("EShop/TaoBaoRequest.gspx");
			Assert.Equal(host.BaseUrl + "container?appkey=localapp&authorize=true", signIn);
			// Redirect strips the base address itself, so the full sign-in address can be passed.
			// The platform answers with a redirect to the callback; its top_parameters are not
			// checked.
			string callback = c.Redirect(signIn);
			Assert.StartsWith(host.BaseUrl + "EShop/TaoBaoRequest.gspx?authorize=true&top_appkey=localapp&top_parameters=", callback);
			// The callback is opened relative to the base address. Its info reports success, and
			// the shop then holds the session the store gives to shopA.
			Assert.Equal("淘宝授权成功，您可以进行相关的操作了！", (string)c.Open(callback.Substring(host.BaseUrl.Length))["info"]);
			Assert.Equal("sk-A", (string)c.Open("EShop/DownloadTaobaoOrders.gspx")["eshops"].Single()["taobao_sessionkey"]);
		}

		[Fact]
		public void ShopItemsDownloadIntoRelatedProducts()
		{
			string eshopId;
			Client c = Shop(Store(), out eshopId);
			JObject page = c.Open("EShop/DownLoadTaobaoPtypes.gspx");
			// The name filter "长" matches only the trousers. cname comes from item_cats (cid 51)
			// and sellername from the shop category with cid 12 in seller_cids.
			JArray found = (JArray)c.Pager((string)page["taobaoPtypeSource"], 0, 50, new { eshopId = eshopId, status = "onsale", name = "长", outerId = "", sellerCName = "", filterDownloaded = false })["rows"];
			Assert.Equal(new[] { "长裤/男装/裤子" }, found.Select(r => r["name"] + "/" + r["cname"] + "/" + r["sellername"]));

			// a product of the company holds the next automatic code: the download says so, and the next one goes past it
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			// The product is added the way a user would add it, with the edit page opened in Add
			// mode first; its usercode is "p1".
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = new { fullname = "帽子", name = "帽子", usercode = "p1", namepy = "", standard = "", type = "", area = "", supplyinfo = "", comment = "", prop1_enabled = false, prop2_enabled = false, prop3_enabled = false,
				taobao_cid = 0, createtype = 0, pic_url = "", unit1 = "个", preprice = 0, units = new object[] { new { ucode = 1, uname = "个", urate = 1, barcode = "", preprice = 0, preprice2 = 0, preprice3 = 0, preprice4 = 0 } } }, selectedTypeId = "" });
			// The refusal reaches the test as PageException thrown by Call inside
			// DownloadProducts. The next download then goes through with nothing else changed.
			Assert.Equal("编号不能完全相同，请修改！", Assert.Throws<PageException>(() => DownloadProducts(c, eshopId)).Message);
			DownloadProducts(c, eshopId);
			// Opened with isptypeinfo 1, the page gives the ptypeList pager of relations between
			// the shop's items and products, filtered here by shop.
			JArray relations = (JArray)c.Pager((string)c.Open("EShop/DownLoadTaobaoPtypes.gspx", new { isptypeinfo = 1 })["ptypeList"], 0, 50, new { eshopId = eshopId })["rows"];
			// Each T-shirt sku relates to its own product, named title_colour, with its vid; the
			// trousers relate to one product with no vids. The strings are sorted, so the order of
			// the rows does not matter.
			Assert.Equal(new[] { "1001:28340:T恤_白色", "1001:28341:T恤_黑色", "1002::长裤" }, relations.Select(r => r["taobao_iid"] + ":" + r["taobao_vids"] + ":" + r["pname"]).OrderBy(s => s));
			// With filterDownloaded true nothing is left, because every item on sale now has a
			// relation.
			Assert.Empty(c.Pager((string)page["taobaoPtypeSource"], 0, 50, new { eshopId = eshopId, status = "onsale", name = "", outerId = "", sellerCName = "", filterDownloaded = true })["rows"]);
		}

		[Fact]
		public void PropertySettingsAreSavedWithABlankRowLeftOut()
		{
			string eshopId;
			Client c = Shop(Store(), out eshopId);
			const string page = "EShop/PTypeConfig.gspx";
			c.Open(page);
			// Each list holds a filled row and a blank one. The category with an empty id and the
			// property with an empty title are the rows to be left out.
			c.Call(page, "SaveConfig", new { taobao_cdataList = new[] { new { id = "50", taobao_cname = "女装" }, new { id = "", taobao_cname = "" } },
				propDataList = new[] { new { title = "颜色", taobao_pnamelist = new[] { new { taobao_pname = "颜色" } } }, new { title = "", taobao_pnamelist = new[] { new { taobao_pname = "尺码" } } } } });
			// Only the colour property, mapped to the platform property name 颜色, comes back for
			// category 50; the row titled blank with 尺码 was not kept.
			JArray props = (JArray)c.Call(page, "GetTaobaoClassProps", new { cids = new[] { "50" } })["Props"];
			Assert.Equal(new[] { "颜色:颜色" }, props.Select(p => p["title"] + ":" + p["taobao_pnames"]));
		}

		[Fact]
		public void SkuValuesThatBeginAlikeDownloadApart()
		{
			JObject store = Store();
			JObject tshirt = (JObject)store["shops"][0]["items"][0];
			// The white value's vid becomes 2834, a prefix of the black 28341, everywhere it
			// appears: props, props_name, the sku's properties and item_props.
			tshirt["props"] = "1627207:28341;1627207:2834"; tshirt["props_name"] = "1627207:28341:颜色:黑色;1627207:2834:颜色:白色";
			tshirt["skus"][1]["properties"] = "1627207:2834";
			store["item_props"][0]["prop_values"][1]["vid"] = 2834;
			string eshopId;
			Client c = Shop(store, out eshopId);
			DownloadProducts(c, eshopId);
			JArray relations = (JArray)c.Pager((string)c.Open("EShop/DownLoadTaobaoPtypes.gspx", new { isptypeinfo = 1 })["ptypeList"], 0, 50, new { eshopId = eshopId })["rows"];
			// Each sku still gets its own product and its own vid, so one value is not matched by
			// the start of another.
			Assert.Equal(new[] { "1001:2834:T恤_白色", "1001:28341:T恤_黑色", "1002::长裤" }, relations.Select(r => r["taobao_iid"] + ":" + r["taobao_vids"] + ":" + r["pname"]).OrderBy(s => s));
		}

		[Fact]
		public void ErrorListsOpenEmptyWhenTheSessionHoldsNone()
		{
			// Only a company is made here, with no shop. Both error pages, the second opened with
			// deliverySendErrors, give empty pagers.
			Client c = host.NewCompany();
			foreach (string page in new[] { "EShop/ErrorInfo.gspx", "EShop/ErrorInfo.gspx?deliverySendErrors=1" })
				Assert.Empty(c.Pager((string)c.Open(page)["datasource"])["rows"]);
		}

		[Fact]
		public void CategoriesAndAreasComeFromThePlatform()
		{
			string eshopId;
			Client c = Shop(Store(), out eshopId);
			// The categories tree lists the item_cats names in the store's order.
			Assert.Equal(new[] { "女装", "男装" }, c.Open("EShop/DownLoadCat.gspx")["CatList"]["Nodes"].Select(n => (string)n["text"]));
			// The area tree's single top node is 北京, the child of area 1. GetChildData returns the
			// children of 110000 with their names in _text.
			Assert.Equal("北京", (string)c.Open("EShop/AreaSelector.gspx")["treeDataSource"]["Nodes"].Single()["text"]);
			Assert.Equal("北京市", (string)c.Call("EShop/AreaSelector.gspx", "GetChildData", new { parentid = 110000 }).Single()["_text"]);
		}

		[Fact]
		public void FreightFeesAreSavedWithTheirAreas()
		{
			Client c = host.NewCompany();
			// The carrier is named by btypeid 7 and an escaped fullname in the query string; Save
			// takes btypeid inside its data instead.
			string page = "EShop/FreightFeeConfig.gspx", carrier = page + "?btypeid=7&fullname=" + Uri.EscapeDataString("顺丰");
			// Before anything is saved for this carrier, the details are hidden.
			Assert.False((bool)c.Open(carrier)["dataSource"]["showDetails"]);
			c.Call(page, "Save", new { data = new { btypeid = "7", baseweight = 500, addweight = 1000, keepprice = 1, feetype = 0, baseweightfeeDefault = 10, addweightfeeDefault = 5,
				details = new[] { new { areas = "北京", baseweightfee = 8, addweightfee = 4 } } } });
			JObject saved = c.Open(carrier);
			// keepprice 1 as saved shows as keepprice_enable true, and the area detail keeps its
			// base weight fee of 8.
			Assert.True((bool)saved["keepprice_enable"]);
			Assert.Equal(new[] { "北京:8" }, saved["dataSource"]["details"].Select(d => (string)d["areas"] + ":" + (decimal)d["baseweightfee"]));
		}

		[Fact]
		public void PaidOrdersDownloadWithRefundsAndUnrelatedItemsReported()
		{
			// Trade 5003 has two lines, and the trousers line is refunded; its total still counts
			// both lines, 50 + 80 = 130.
			JObject refunded = Trade(5003, "buyer3", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-2), Line(50031, true, 1), Line(50032, false, 1));
			refunded["orders"][1]["refund_status"] = "SUCCESS";
			// Trade 5005's only line points at item 1003, which is added below as an item not on
			// sale, so DownloadProducts leaves it unrelated.
			JObject unrelated = Trade(5005, "buyer5", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(50051, false, 1));
			unrelated["orders"][0]["num_iid"] = 1003;
			// 5002 is not paid yet and 5004 was created 30 days ago, so neither appears in the
			// seven-day paid list below.
			JObject store = Store(Trade(5001, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-2), Line(50011, true, 2)), Trade(5002, "buyer2", "WAIT_BUYER_PAY", Today.AddDays(-2), Line(50021, false, 1)),
				Trade(5004, "buyer4", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-30), Line(50041, false, 1)), refunded, unrelated);
			// The refund record names the same tid and oid as the refunded line of 5003.
			store["shops"][0]["refunds"] = JArray.FromObject(new[] { new { refund_id = 1, tid = 5003, oid = 50032, buyer_nick = "buyer3", status = "SUCCESS", refund_fee = "80.00", payment = "0.00" } });
			// DeepClone makes the hat a separate copy of the trousers, so the edits below leave
			// the trousers item as it was.
			JObject hat = (JObject)store["shops"][0]["items"][1].DeepClone();
			hat["num_iid"] = 1003; hat["title"] = "帽子"; hat["approve_status"] = "instock";
			((JArray)store["shops"][0]["items"]).Add(hat);
			string eshopId;
			Client c = Shop(store, out eshopId);
			DownloadProducts(c, eshopId);

			JObject desk = c.Open("EShop/SaleDesktop.gspx");
			JArray paid = (JArray)c.Pager((string)desk["undoOrderList"], 0, 50, new { begin = Today.AddDays(-7), end = Today, buyer = "", ptypename = "", state = "WAIT_SELLER_SEND_GOODS", paytype = -1, notexist = true })["rows"];
			// Three paid trades remain: 5001 with two T-shirts (100), 5003 (130) and 5005 (80).
			Assert.Equal(new[] { "buyer1:100", "buyer3:130", "buyer5:80" }, paid.Select(o => o["customershopaccount"] + ":" + (decimal)o["total"]).OrderBy(s => s));

			// Download answers the items it could not relate under notloadptypes, each with the
			// trades that hold it; here that is only item 1003 in trade 5005.
			JObject result = (JObject)c.Call("EShop/DownloadTaobaoOrders.gspx", "Download", new { eshopId = eshopId, begin = Time(Today.AddDays(-7)), end = Time(Today.AddDays(1)), orderStatus = 2, reseiver = "0", reseivermobile = "0", reseivereshopaccount = "0", reseiveraddress = "0" });
			JObject missing = (JObject)result["notloadptypes"].Single();
			Assert.Equal("1003", (string)missing["taobao_iid"]);
			Assert.Equal("5005", (string)missing["trades"].Single()["TradeId"]);
		}

		[Fact]
		public void TradesOfOneBuyerDownloadAsOneMergedOrder()
		{
			string eshopId;
			Client c = Shop(Store(Trade(8101, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(81011, true, 1)), Trade(8102, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(81021, false, 2))), out eshopId);
			DownloadProducts(c, eshopId);
			// reseivereshopaccount is "1" here and in the cash-on-delivery test, and "0" in the
			// other downloads.
			c.Call("EShop/DownloadTaobaoOrders.gspx", "Download", new { eshopId = eshopId, begin = Time(Today.AddDays(-7)), end = Time(Today.AddDays(1)), orderStatus = 2, reseiver = "0", reseivermobile = "0", reseivereshopaccount = "1", reseiveraddress = "0" });
			JArray orders = (JArray)c.Pager((string)c.Open("EShop2/OrderTransact.gspx")["auditOrderList"], 0, 50, new { begin = Time(Today.AddDays(-3)), end = Time(Today), needQuery = true, ifaudit = "1", iscod = "-1", hasmemo = -1 })["rows"];
			// Both trades of buyer1 form one order. Its tradeId joins 8101 and 8102, and the ids
			// are split and sorted so their order does not matter. The total is 50 + 160 = 210.
			Assert.Equal("8101,8102/210", string.Join(";", orders.Select(o => string.Join(",", ((string)o["tradeId"]).Split(',').OrderBy(t => t)) + "/" + (decimal)o["Total"])));
		}

		[Fact]
		public void OrderDetailsShowEachLineOnceInItsUnit()
		{
			string eshopId;
			// A single line of 2 trousers, so the order holds one detail worth 160.
			Client c = Shop(Store(Trade(8151, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(81511, false, 2))), out eshopId);
			DownloadProducts(c, eshopId);
			c.Call("EShop/DownloadTaobaoOrders.gspx", "Download", new { eshopId = eshopId, begin = Time(Today.AddDays(-7)), end = Time(Today.AddDays(1)), orderStatus = 2, reseiver = "0", reseivermobile = "0", reseivereshopaccount = "0", reseiveraddress = "0" });
			JObject order = (JObject)c.Pager((string)c.Open("EShop2/OrderTransact.gspx")["auditOrderList"], 0, 50, new { begin = Time(Today.AddDays(-3)), end = Time(Today), needQuery = true, ifaudit = "1", iscod = "-1", hasmemo = -1 })["rows"].Single();
			// the trousers get two more units: the order's line stays one, in its own unit
			JObject trousers = (JObject)c.Open("BaseInfo/PTypeEdit.gspx?Mode=Modify&id=" + order["details"].Single()["ptypeid"])["ptypeinfo"];
			// Units 1 and 2 of the product are rewritten, so its ptypeinfo must carry at least
			// three unit entries.
			trousers["units"][1]["uname"] = "包"; trousers["units"][1]["urate"] = 2; trousers["units"][2]["uname"] = "箱"; trousers["units"][2]["urate"] = 10;
			c.Call("BaseInfo/PTypeEdit.gspx", "UpdatePType", new { ptype = trousers });
			// The details page takes the order's vchcode, with the trade's fields, as page params.
			JObject details = c.Open("EShop/TaoBaoOrderDetails.gspx", new { vchcode = order["vchcode"], postpage = false, tradeid = "8151", customershopaccount = "buyer1", receiver = "", receiverphone = "", customerfreightfee = 0, createtime = "", receivermobile = "" });
			JArray lines = (JArray)c.Pager((string)details["datasource"])["rows"];
			// The line appears once, in the product's unit1, with qty 2 and total 160 unchanged by
			// the new units.
			Assert.Equal(new[] { "长裤/" + trousers["unit1"] + "/2/160" }, lines.Select(l => l["pfullname"] + "/" + l["ptypeunit"] + "/" + (decimal)l["qty"] + "/" + (decimal)l["total"]));
		}

		[Fact]
		public void CashOnDeliveryTradeIsNotMergedIntoAnotherTradeOfTheBuyer()
		{
			JObject cod = Trade(8202, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-2), Line(82021, false, 2));
			// type "cod" sets trade 8202 apart from 8201, which is an ordinary trade of the same
			// buyer.
			cod["type"] = "cod";
			string eshopId;
			Client c = Shop(Store(Trade(8201, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(82011, true, 1)), cod), out eshopId);
			DownloadProducts(c, eshopId);
			c.Call("EShop/DownloadTaobaoOrders.gspx", "Download", new { eshopId = eshopId, begin = Time(Today.AddDays(-7)), end = Time(Today.AddDays(1)), orderStatus = 2, reseiver = "0", reseivermobile = "0", reseivereshopaccount = "1", reseiveraddress = "0" });
			JArray orders = (JArray)c.Pager((string)c.Open("EShop2/OrderTransact.gspx")["auditOrderList"], 0, 50, new { begin = Time(Today.AddDays(-3)), end = Time(Today), needQuery = true, ifaudit = "1", iscod = "-1", hasmemo = -1 })["rows"];
			// Two separate orders come back, 8201 at 50 and 8202 at 160.
			Assert.Equal("8201/50;8202/160", string.Join(";", orders.Select(o => (string)o["tradeId"] + "/" + (decimal)o["Total"]).OrderBy(s => s)));
		}

		[Fact]
		public void GoodsArePickedCheckedPackedAndSentByTheLogisticsCompany()
		{
			string eshopId;
			Client c = Shop(Store(Trade(5001, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-2), Line(50011, true, 2)), Trade(5002, "buyer2", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(50021, false, 1))), out eshopId);
			DownloadProducts(c, eshopId);
			// Stock of 10 of each product is bought before the sale bills are made.
			Buy(c, "T恤_黑色", "长裤");
			SaleBills(c);
			c.Open("BaseInfo/BTypeInfo.gspx?Mode=Add&parTypeId=00000&ParId=0");
			// Adds a freight btype with usercode "YTO", the code of the store's logistics company;
			// the store's shipping later carries company code YTO.
			c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = new { fullname = "圆通速递", name = "圆通速递", usercode = "YTO", area = "", bankandacount = "", comment = "", person = "", taxnumber = "", telandaddress = "", namepy = "", phone = "", email = "", changeday = 0, changerate = 100, isfreight = true }, selectedTypeId = "" });

			const string page = "EShop/GoodsSendDesktop.gspx";
			JObject desk = c.Open(page);
			// Bills are sorted by buyer, so vchcodes[0] belongs to buyer1, whose trade is 5001.
			JObject[] bills = desk["dataSource"].Cast<JObject>().OrderBy(b => (string)b["customershopaccount"]).ToArray();
			Assert.Equal(new[] { "buyer1", "buyer2" }, bills.Select(b => (string)b["customershopaccount"]));
			string[] vchcodes = bills.Select(b => (string)b["vchcode"]).ToArray();
			// Printing a waybill is refused while the bills still wait to be picked.
			Assert.Equal("等待拣货的单据不能打印快递单！", c.CallError(page, "CheckPrint", new { vchcodeList = vchcodes, hint = true }));
			// FetchGoods runs for all bills with tosendstatus 1 and then 5; repeating 5 for the
			// first bill is refused because it is already picked.
			foreach (int step in new[] { 1, 5 })
				c.Call(page, "FetchGoods", new { arrayFetchBill = vchcodes.Select(v => new { vchcode = v, tosendstatus = step }), bOverSend = false });
			Assert.Contains("已经由其他人完成拣货", c.CallError(page, "FetchGoods", new { arrayFetchBill = new[] { new { vchcode = vchcodes[0], tosendstatus = 5 } }, bOverSend = false }));
			// Each bill is verified and then weighed at 500, with a freight fee of 8.
			foreach (string v in vchcodes)
			{
				c.Call(page, "VerfiyGoods", new { vchcode = v });
				c.Call(page, "PackageWeight", new { vchcode = v, weight = 500, freightfee = 8 });
			}
			c.Call(page, "UpdateExpressprinted", new { list = vchcodes.Select(v => new { vchcode = v }) });
			string carrier = (string)desk["FreightBTypeList"].Single(f => (string)f["name"] == "圆通速递")["id"];
			// The first bill gets number "1234567890", which fits the company's ^[0-9]{10}$
			// pattern; the second gets "ABC", which does not.
			c.Call(page, "SaveSendInfo", new { arrayFetchBill = vchcodes.Select((v, i) => new { vchcode = v, deliverytype = 0, freightbtypeid = carrier, freightbfullname = "圆通速递", sendremark = "", freightbillno = i == 0 ? "1234567890" : "ABC", freightfee = 8, senddate = Today, weight = 500 }) });
			// Send and SendToEShops each take fresh details from GetSaleBillDetails. The local
			// send succeeds, while the shop's answer names trade 5002.
			Assert.Equal("ok", (string)c.Call(page, "Send", new { data = new { bills = c.Call(page, "GetSaleBillDetails", new { vchcodes = vchcodes }) } }).Last["type"]);
			JObject sent = (JObject)c.Call(page, "SendToEShops", new { bills = c.Call(page, "GetSaleBillDetails", new { vchcodes = vchcodes }) });
			Assert.Contains("订单号【5002】", (string)sent["error"]);

			// In the store only 5001 has a shipping, with company YTO, and only 5001 moved on to
			// WAIT_BUYER_CONFIRM_GOODS.
			JObject shop = (JObject)ReadStore()["shops"][0];
			Assert.Equal("5001/YTO/1234567890", string.Join(",", shop["shippings"].Select(s => s["tid"] + "/" + s["company_code"] + "/" + s["out_sid"])));
			Assert.Equal(new[] { "WAIT_BUYER_CONFIRM_GOODS", "WAIT_SELLER_SEND_GOODS" }, shop["trades"].Select(t => (string)t["status"]));
			// Both bills show as sent locally, each with its own freight number and its printed
			// flag.
			JArray done = (JArray)c.Pager((string)c.Open("EShop/GoodsSendedOrderQuery.gspx")["dataSourceFinish"])["rows"];
			Assert.Equal(new[] { "buyer1/1234567890/是", "buyer2/ABC/是" }, done.Select(b => b["customershopaccount"] + "/" + b["freightbillno"] + "/" + b["expressprinted"]).OrderBy(x => x));
		}

		[Fact]
		public void SendingTheLastStockOfAnItemSkuTakesItOffSale()
		{
			// Adds a line for the white sku 2, one piece, next to ten black pieces, which is the
			// black sku's whole quantity of 10.
			JObject white = Line(90012, true, 1);
			white["sku_id"] = "2"; white["sku_properties_name"] = "颜色:白色";
			string eshopId;
			Client c = Shop(Store(Trade(9001, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(90011, true, 10), white)), out eshopId);
			DownloadProducts(c, eshopId);
			Buy(c, "T恤_黑色", "T恤_白色");
			SaleBills(c);
			// deListing is switched on in the user configs before the send.
			JObject configs = (JObject)c.Open("Assistant/UserConfig.gspx")["userconfigs"];
			configs["deListing"] = true; configs["ssl"] = "False"; configs["updateGridCfg"] = true;
			c.Call("Assistant/UserConfig.gspx", "SaveUserConfig", new { configurations = configs });
			const string page = "EShop/GoodsSendDesktop.gspx";
			// The bills go straight to SendToEShops, without picking or a local send.
			string[] vchcodes = c.Open(page)["dataSource"].Select(b => (string)b["vchcode"]).ToArray();
			c.Call(page, "SendToEShops", new { bills = c.Call(page, "GetSaleBillDetails", new { vchcodes = vchcodes }) });
			JObject tshirt = (JObject)ReadStore()["shops"][0]["items"][0];
			// The black sku reaches 0 and the white sku keeps 20.
			Assert.Equal(new[] { "1627207:28341/0", "1627207:28340/20" }, tshirt["skus"].Select(k => k["properties"] + "/" + (int)k["quantity"]));
		}

		[Fact]
		public void SaleDesktopMakesOneSaleBillOfEachPaidTrade()
		{
			string eshopId;
			// 7001 is paid, with lines of 100 and 80; 7002 waits for payment and gets no bill.
			Client c = Shop(Store(Trade(7001, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(70011, true, 2), Line(70012, false, 1)), Trade(7002, "buyer2", "WAIT_BUYER_PAY", Today.AddDays(-1), Line(70021, false, 1))), out eshopId);
			DownloadProducts(c, eshopId);
			Buy(c, "T恤_黑色", "长裤");
			SaleBills(c);
			const string page = "EShop/SaleDesktop.gspx";
			JObject desk = c.Open(page);
			string history = (string)desk["saleHistory"];
			// The sale history for buyer1 lists the lines of the single bill made for 7001.
			JArray lines = (JArray)c.Pager(history, 0, 50, new { customershopaccount = "buyer1", bGet = true })["rows"];
			Assert.Equal(new[] { "T恤_黑色:2:100", "长裤:1:80" }, lines.Select(l => l["pfullname"] + ":" + (decimal)l["qty"] + ":" + (decimal)l["total"]).OrderBy(s => s));
			string pager = (string)desk["undoOrderList"];
			// notexist false lists the paid trade even though it is already billed, so
			// CreateSaleBill can be tried again, and it is refused.
			JObject order = (JObject)c.Pager(pager, 0, 50, new { begin = Today.AddDays(-7), end = Today, buyer = "", ptypename = "", state = "WAIT_SELLER_SEND_GOODS", paytype = -1, notexist = false })["rows"].Single();
			order["details"] = c.Call(page, "DownloadPtype", new { bill = order, pagerId = pager });
			order["ktypeid"] = desk["eshopktypeid"];
			Assert.Equal("订单已生成过销售单", c.CallError(page, "CreateSaleBill", new { pagerId = pager, order = order }));
		}

		/// <summary>
		/// The done query page, shared by DoneBills and by the tests that load or red-word its
		/// bills.
		/// </summary>
		const string Done = "EShop/SaleDesktopDoneQuery.gspx";

		/// <summary>The done query's bills of the sale desktop (its pager id, its rows).</summary>
		static JArray DoneBills(Client c, out string pager)
		{
			// The pager id is handed out so the caller can query the same list again with other
			// parameters.
			pager = (string)c.Open(Done)["doneOrderList"];
			// Uses the default first 0 and count 50, with no query parameters.
			return (JArray)c.Pager(pager)["rows"];
		}

		[Fact]
		public void TradeWithPostageBecomesASaleBillOfItsGoodsWithThePostageApart()
		{
			JObject trade = Trade(7101, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(71011, true, 2));
			// Postage of 10 is added to the payment, 100 + 10 = 110, while total_fee stays 100.
			trade["post_fee"] = "10.00"; trade["payment"] = "110.00";
			string eshopId, pager;
			Client c = Shop(Store(trade), out eshopId);
			DownloadProducts(c, eshopId);
			Buy(c, "T恤_黑色");
			SaleBills(c);
			JObject bill = (JObject)c.Call(Done, "LoadSaleBill", new { vchcode = (string)DoneBills(c, out pager).Single()["vchcode"] });
			// The bill totals the goods only (100), holds the postage of 10 as customerfreightfee,
			// and its details add up to 100.
			Assert.Equal("100/10/100", (decimal)bill["total"] + "/" + (decimal)bill["customerfreightfee"] + "/" + bill["details"].Sum(d => (decimal)d["total"]));
		}

		[Fact]
		public void SaleDesktopRedwordsASaleBill()
		{
			string eshopId, pager;
			Client c = Shop(Store(Trade(7201, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(72011, true, 2))), out eshopId);
			DownloadProducts(c, eshopId);
			Buy(c, "T恤_黑色");
			SaleBills(c);
			c.Call(Done, "RedwordBill", new { vchcode = (string)DoneBills(c, out pager).Single()["vchcode"], pagerId = pager });
			// After red-wording, the default done list holds no bill.
			Assert.Empty(DoneBills(c, out pager));
			// sendStatus all with redwordType 1 lists both bills: the reversing one, whose summary
			// ends with the red-word marker, and the original. Both have redold true.
			JArray all = (JArray)c.Pager(pager, 0, 50, new { sendStatus = "all", redwordType = 1 })["rows"];
			Assert.Equal(new[] { "False:True", "True:True" }, all.Select(b => ((string)b["summary"]).EndsWith("(红字反冲)") + ":" + (bool)b["redold"]).OrderBy(s => s));
		}

		[Fact]
		public void GatheringDesktopMakesOneReceiptOfPostedTrades()
		{
			string eshopId;
			Client c = Shop(Store(Trade(8001, "buyer1", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(80011, true, 2)), Trade(8002, "buyer2", "WAIT_SELLER_SEND_GOODS", Today.AddDays(-1), Line(80021, false, 1))), out eshopId);
			DownloadProducts(c, eshopId);
			Buy(c, "T恤_黑色", "长裤");
			// Here orders come in through Download rather than SaleBills, and they go through
			// audit, send and post before the gathering.
			c.Call("EShop/DownloadTaobaoOrders.gspx", "Download", new { eshopId = eshopId, begin = Time(Today.AddDays(-7)), end = Time(Today.AddDays(1)), orderStatus = 2, reseiver = "0", reseivermobile = "0", reseivereshopaccount = "0", reseiveraddress = "0" });
			JArray orders = (JArray)c.Pager((string)c.Open("EShop2/OrderTransact.gspx")["auditOrderList"], 0, 50, new { begin = Time(Today.AddDays(-3)), end = Time(Today), needQuery = true, ifaudit = "1", iscod = "-1", hasmemo = -1 })["rows"];
			// All listed orders are audited at once, with forceAssign true.
			c.Call("EShop2/OrderTransact.gspx", "AuditBill", new { orders = new { data = orders }, changedBill = (object)null, etypeid = "0", forceAssign = true });
			c.Open("EShop2/NewGoodsSendDesktop.gspx");
			JArray bills = (JArray)c.Call("EShop2/NewGoodsSendDesktop.gspx", "GetSendBill", new { param = new { sendStatus = "待发货", beginDate = Time(Today.AddDays(-7)), endDate = Time(Today), expressprinted = 2, sendbillprinted = 2, maxCount = 100 } });
			c.Call("EShop2/SendGoods.gspx", "SendBills", new { data = new { bills = bills } });
			// The post page is opened with the distinct product ids from the sent bills' details.
			string post = (string)c.Open("EShop2/EShopOrderPost.gspx", new { ptypeids = string.Join(",", bills.SelectMany(b => b["details"]).Select(d => (string)d["ptypeid"]).Distinct()) })["orderList"];
			JArray toPost = (JArray)c.Call("EShop2/EShopOrderPost.gspx", "GetBills", new { pagerid = post });
			c.Call("EShop2/EShopOrderPost.gspx", "Check");
			c.Call("EShop2/EShopOrderPost.gspx", "ESopOrderPost", new { data = new { bills = toPost } });
			// After the post, only the first trade of the store, 8001, is marked finished; 8002
			// stays as it was.
			JObject store = ReadStore();
			store["shops"][0]["trades"][0]["status"] = "TRADE_FINISHED";
			File.WriteAllText(StoreFile, store.ToString());

			const string page = "EShop/GatheringDesktop.gspx";
			string pager = (string)c.Open(page)["orderList"];
			JArray rows = (JArray)c.Pager(pager, 0, 50, new { begin = Today.AddDays(-7), end = Today, notexist = false, ptypename = "", buyer = "", state = "TRADE_FINISHED", gatheringstate = 0, tradestate = 3, etypeid = 0, eshopid = eshopId })["rows"];
			// Both trades are listed, 8001 finished and 8002 not, and both can be settled.
			Assert.Equal(new[] { "8001/交易完成/可结算", "8002/交易未完成/可结算" }, rows.Select(r => r["tradeid"] + "/" + r["state"] + "/" + r["iscangathgertext"]).OrderBy(s => s));
			// Check answers false while no row is selected.
			Assert.False((bool)c.Call(page, "Check", new { pagerid = pager }));
			// Selects rows with selected true and an empty id; the receipt made next covers both
			// trades.
			c.Call(page, "UpdateItemChecked", new { pagerid = pager, selected = true, id = "" });
			string vchcode = (string)c.Call(page, "CreateGatheringBill", new { pagerid = pager, etypeid = 0, deptid = 0, eshopid = eshopId, efullname = "" }).Single()["vchcode"];
			// The receipt totals both trades: 100 + 80 = 180.
			Assert.Equal(180m, (decimal)c.Open("Bill/GatheringBill.gspx?Vchcode=" + vchcode)["bill"]["total"]);
			// A second receipt for the same rows is refused because they are already settled.
			Assert.Equal("结算的订单中存在已经结算的订单，请重新查询后再进行收款结算操作！", c.CallError(page, "CreateGatheringBill", new { pagerid = pager, etypeid = 0, deptid = 0, eshopid = eshopId, efullname = "" }));
		}

		[Fact]
		public void SellerRatesFinishedTradesOfTheLastFifteenDays()
		{
			string eshopId;
			// 6001 finished 3 days ago and 6002 finished 20 days ago.
			Client c = Shop(Store(Trade(6001, "buyer1", "TRADE_FINISHED", Today.AddDays(-3), Line(60011, true, 1)), Trade(6002, "buyer2", "TRADE_FINISHED", Today.AddDays(-20), Line(60021, false, 1))), out eshopId);
			JObject page = c.Open("EShop/BatchAppraise.gspx");
			// Both trades show in a thirty-day query.
			JArray rows = (JArray)c.Pager((string)page["orderList"], 0, 50, new { eshopId = eshopId, orderstatus = 0, begin = Today.AddDays(-30), end = Today, buyappraise = 0, needreload = true })["rows"];
			Assert.Equal(new[] { "6001", "6002" }, rows.Select(r => (string)r["tradeid"]).OrderBy(s => s));
			// Every row gets rating 1 with the same content.
			foreach (JObject row in rows) { row["saleappraise"] = 1; row["saleappraisecontent"] = "好买家"; }
			Assert.True((bool)c.Call("EShop/BatchAppraise.gspx", "UpdataTaobaoAppraise", new { data = rows, eshopId = eshopId, isAll = 0, pagerid = (string)page["orderList"] }));
			// Only 6001 reaches the store's trade_rates, with result good and role seller; 6002,
			// older than fifteen days, is not rated.
			JObject rate = (JObject)ReadStore()["shops"][0]["trade_rates"].Single();
			Assert.Equal("6001/good/好买家/seller", rate["tid"] + "/" + rate["result"] + "/" + rate["content"] + "/" + rate["role"]);
		}

		[Fact]
		public void StockQuantitiesUploadAndItemsOutOfStockAreDelisted()
		{
			string eshopId;
			Client c = Shop(Store(), out eshopId);
			DownloadProducts(c, eshopId);
			// No stock was bought, so every related product stands at quantity 0. SetStockInfo
			// answers the stockIds that the next two calls take.
			JToken stocks = c.Call("EShop/GoodsList.gspx", "SetStockInfo", new { eshops = new[] { new { id = eshopId } } });
			Assert.False((bool)c.Call("EShop/GoodsList.gspx", "SetGoodAutoDelisting", new { eshops = new[] { new { id = eshopId } }, stockIds = stocks, isUpdataZeroQty = true }));
			JArray items = (JArray)ReadStore()["shops"][0]["items"];
			// isUpdataZeroQty true uploads the zeros: each item's num and each of its skus go to
			// 0, the trousers have no skus, and both items stay on sale.
			Assert.Equal(new[] { "onsale:0:0,0", "onsale:0:" }, items.Select(i => i["approve_status"] + ":" + i["num"] + ":" + string.Join(",", i["skus"].Select(s => (int)s["quantity"]))));

			// With isUpdataZeroQty false, items out of stock are taken off sale instead, and every
			// item ends up instock.
			Assert.False((bool)c.Call("EShop/GoodsList.gspx", "SetGoodAutoDelisting", new { eshops = new[] { new { id = eshopId } }, stockIds = stocks, isUpdataZeroQty = false }));
			Assert.All(ReadStore()["shops"][0]["items"], i => Assert.Equal("instock", (string)i["approve_status"]));
		}
	}
}
