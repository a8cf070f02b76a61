/*
 * These xUnit tests drive the bill screens of a web application through a Client that the shared
 * "host" fixture hands out. Each test first calls OpenCompany to get a company whose opening is
 * finished and that has the products P01 and P02. The helpers then build a bill from the page's
 * own new-bill JSON: Goods and BType look up products and the customer with ExactSearchBaseInfo,
 * Line and NewBill fill in the bill, and Post saves it and reads back the outcome. After posting,
 * the tests check stock quantity, cost and the customer's payable and receivable, and also cover
 * drafts, orders, selectors, money bills and bill numbers.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Narnia.Tests
{
	/// <summary>Bills: buy, sale, returns, stock moves, orders and money bills, drafts and posting.</summary>
	[Collection("host")]
	public class BillTests
	{
		/// <summary>
		/// Each test gets its company from this fixture through OpenCompany. The tests expect that
		/// company to start with no stock; DraftIsKeptReopenedAndPosted, for example, expects 0 P01
		/// before any bill is posted.
		/// </summary>
		readonly HostFixture host;

		public BillTests(HostFixture host)
		{
			this.host = host;
		}

		/// <summary>A company that has finished its opening, with the products P01 and P02.</summary>
		Client OpenCompany()
		{
			return OpenCompany(host);
		}

		/// <summary>
		/// Static so that other test classes can build the same starting company. The opening is
		/// marked over with yesterday's date, and the product edit page is opened in add mode under
		/// root type 00000 before the two inserts. Each product has a single unit "个" with rate 1,
		/// a price of 10 and no properties enabled.
		/// </summary>
		internal static Client OpenCompany(HostFixture host)
		{
			Client c = host.NewCompany();
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = DateTime.Today.AddDays(-1) });
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			foreach (string code in new[] { "P01", "P02" })
				c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = new
				{
					fullname = "品" + code, name = "品" + code, usercode = code, namepy = "", standard = "", type = "", area = "", supplyinfo = "", comment = "", prop1_enabled = false, prop2_enabled = false, prop3_enabled = false, taobao_cid = 0, createtype = 0, pic_url = "",
					unit1 = "个", preprice = 10, units = new object[] { new { ucode = 1, uname = "个", urate = 1, barcode = "", preprice = 10, preprice2 = 0, preprice3 = 0, preprice4 = 0 } }
				}, selectedTypeId = "" });
			return c;
		}

		/// <summary>A product as the bill screens look it up: its id, stock quantity and cost in the store.</summary>
		internal static JObject Goods(Client c, string page, string code, JToken ktypeid)
		{
			// The lookup runs in usercode mode inside the given store, with btypeid and vchtype
			// set to 0. The tests read qty, costprice, id and fullname from the returned object.
			return (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "ptype", filterstr = code, info = new { mode = "usercode", ktypeid = ktypeid, btypeid = 0, vchtype = 0 } });
		}

		static decimal Qty(Client c, string page, string code, JToken ktypeid)
		{
			// A missing qty counts as 0, so a product that a store has never held, such as the
			// second store before a transfer, reads as 0.
			return (decimal?)Goods(c, page, code, ktypeid)["qty"] ?? 0;
		}

		internal static JObject BType(Client c, string page)
		{
			// The customer is found by a fixed name. Tests read aptotal and artotal from it to see
			// what is owed after each bill.
			return (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "btype", filterstr = "淘宝客户", info = new { } });
		}

		internal static JObject Line(JObject goods, decimal qty, decimal price)
		{
			// The line uses unit 1 with rate 1, a discount of 1 and no tax, so total, dptotal and
			// tptotal all equal qty times price. For example, qty 10 at price 5 gives 50, and a
			// negative qty gives a negative total.
			return JObject.FromObject(new
			{
				ptypeid = goods["id"], pfullname = goods["fullname"], ptypeunit = "个", unit = 1, unitrate = 1, qty = qty, assqty = qty,
				price = price, assprice = price, total = qty * price, discount = 1, dpprice = price, assdpprice = price, dptotal = qty * price,
				tpprice = price, asstpprice = price, tptotal = qty * price, tax = 0, taxtotal = 0, pstatus = false, comment = "", prop1 = 0, prop2 = 0, prop3 = 0
			});
		}

		/// <summary>The new bill the screen shows, filled with the customer and the lines.</summary>
		internal static JObject NewBill(Client c, string page, params JObject[] lines)
		{
			// Starting from the page's new bill keeps the number, date and default store that the
			// page filled in. The steps below then set the customer and zero the account,
			// preference and freight fields.
			JObject bill = (JObject)c.Open(page)["bill"];
			JObject btype = BType(c, page);
			bill["btypeid"] = btype["id"];
			bill["bfullname"] = btype["fullname"];
			bill["atypeid"] = 0;
			bill["atypetypeid"] = "";
			bill["atypetotal"] = 0;
			bill["preference"] = 0;
			bill["freightatypeid"] = 0;
			bill["freightatypetypeid"] = "";
			bill["freightfee"] = 0;
			bill["freightatypetotal"] = 0;
			bill["summary"] = "";
			bill["comment"] = "";
			bill["details"] = new JArray(lines);
			// The bill total is the sum of the line totals. For Buy this is 10*5 + 4*3 = 62.
			bill["total"] = lines.Sum(l => (decimal)l["total"]);
			return bill;
		}

		internal static string Post(Client c, string page, JObject bill)
		{
			JArray result = (JArray)c.Call(page, "Save", new { bill = bill });
			// Save returns an array, and only the type of its last entry is read. That type is
			// "ok" when the bill posted, or begins with "neg" when stock would go below zero. Some
			// refusals raise an error instead, and tests read those through CallError.
			return (string)result.Last["type"];
		}

		/// <summary>A buy bill of 10 P01 at 5 and 4 P02 at 3, on credit.</summary>
		internal static void Buy(Client c)
		{
			// The store id comes from a fresh new bill, which means the default store. Both goods
			// are looked up in that same store so the quantities they report belong to it.
			JToken ktypeid = c.Open("Bill/StockBill.gspx")["bill"]["ktypeid"];
			JObject bill = NewBill(c, "Bill/StockBill.gspx", Line(Goods(c, "Bill/StockBill.gspx", "P01", ktypeid), 10, 5), Line(Goods(c, "Bill/StockBill.gspx", "P02", ktypeid), 4, 3));
			// After this call P01 stands at 10 with cost 5, P02 at 4, and the customer's aptotal
			// at 62.
			Assert.Equal("ok", Post(c, "Bill/StockBill.gspx", bill));
		}

		[Fact]
		public void BuyBillPostedRaisesStockCostAndPayable()
		{
			Client c = OpenCompany();
			JToken ktypeid = c.Open("Bill/StockBill.gspx")["bill"]["ktypeid"];
			// A negative line on a buy bill is refused with an error that names the product. This
			// is unlike a sale's "neg" result, and nothing is posted.
			JObject bad = NewBill(c, "Bill/StockBill.gspx", Line(Goods(c, "Bill/StockBill.gspx", "P01", ktypeid), -1, 5), Line(Goods(c, "Bill/StockBill.gspx", "P02", ktypeid), 1, 3));
			Assert.Equal("商品品P01出现负库存，保存失败！", c.CallError("Bill/StockBill.gspx", "Save", new { bill = bad }));

			Buy(c);
			JObject p01 = Goods(c, "Bill/StockBill.gspx", "P01", ktypeid);
			Assert.Equal(10m, (decimal)p01["qty"]);
			Assert.Equal(5m, (decimal)p01["costprice"]);
			Assert.Equal(4m, Qty(c, "Bill/StockBill.gspx", "P02", ktypeid));
			// 62 = 10 P01 at 5 plus 4 P02 at 3.
			Assert.Equal(62m, (decimal)BType(c, "Bill/StockBill.gspx")["aptotal"]);
		}

		[Fact]
		public void SaleBillOfMoreThanTheStockIsRefused()
		{
			Client c = OpenCompany();
			Buy(c);
			JToken ktypeid = c.Open("Bill/SaleBill.gspx")["bill"]["ktypeid"];
			JObject p01 = Goods(c, "Bill/SaleBill.gspx", "P01", ktypeid), p02 = Goods(c, "Bill/SaleBill.gspx", "P02", ktypeid);
			// 11 P01 is more than the 10 in stock, so the result type begins with "neg" and the
			// quantity stays at 10.
			string refused = Post(c, "Bill/SaleBill.gspx", NewBill(c, "Bill/SaleBill.gspx", Line(p01, 11, 8), Line(p02, 1, 6)));
			Assert.StartsWith("neg", refused);
			Assert.Equal(10m, Qty(c, "Bill/SaleBill.gspx", "P01", ktypeid));

			// Selling 3 P01 and 1 P02 leaves 7 and 3.
			Assert.Equal("ok", Post(c, "Bill/SaleBill.gspx", NewBill(c, "Bill/SaleBill.gspx", Line(p01, 3, 8), Line(p02, 1, 6))));
			Assert.Equal(7m, Qty(c, "Bill/SaleBill.gspx", "P01", ktypeid));
			Assert.Equal(3m, Qty(c, "Bill/SaleBill.gspx", "P02", ktypeid));
			// the customer was owed 62 for the buy: the sale of 30 nets against it
			Assert.Equal(32m, (decimal)BType(c, "Bill/SaleBill.gspx")["aptotal"]);
		}

		[Fact]
		public void DraftIsKeptReopenedAndPosted()
		{
			Client c = OpenCompany();
			JToken ktypeid = c.Open("Bill/StockBill.gspx")["bill"]["ktypeid"];
			JObject bill = NewBill(c, "Bill/StockBill.gspx", Line(Goods(c, "Bill/StockBill.gspx", "P01", ktypeid), 2, 5), Line(Goods(c, "Bill/StockBill.gspx", "P02", ktypeid), 1, 3));
			// The vchcode comes from the clock's ticks and is set before SaveDraft, so the same
			// code reopens the draft and then posts it.
			string vchcode = DateTime.Now.Ticks.ToString();
			bill["vchcode"] = vchcode;
			c.Call("Bill/StockBill.gspx", "SaveDraft", new { bill = bill });
			// Saving as a draft does not move stock.
			Assert.Equal(0m, Qty(c, "Bill/StockBill.gspx", "P01", ktypeid));

			JObject draft = (JObject)c.Open("Bill/StockBill.gspx?Vchcode=" + vchcode)["bill"];
			Assert.True((bool)draft["draft"]);
			Assert.Equal(2, ((JArray)draft["details"]).Count);
			// Posting the same bill object, with its vchcode, turns the draft into a posted bill.
			// After that the page opens it in Read mode and refuses another SaveDraft.
			Assert.Equal("ok", Post(c, "Bill/StockBill.gspx", bill));
			Assert.Equal(2m, Qty(c, "Bill/StockBill.gspx", "P01", ktypeid));
			Assert.Equal("Read", (string)c.Open("Bill/StockBill.gspx?Vchcode=" + vchcode)["mode"]);
			Assert.Equal("该单据已经过账，不能再保存为草稿！", c.CallError("Bill/StockBill.gspx", "SaveDraft", new { bill = bill }));
		}

		[Fact]
		public void LossAndOverflowBillsTakeOutAndBringInStock()
		{
			Client c = OpenCompany();
			Buy(c);
			JToken ktypeid = c.Open("Bill/StockLossBill.gspx")["bill"]["ktypeid"];
			JObject p01 = Goods(c, "Bill/StockLossBill.gspx", "P01", ktypeid), p02 = Goods(c, "Bill/StockLossBill.gspx", "P02", ktypeid);
			// A loss of 20 P01 out of 10 is refused. A loss of 2 then leaves 8.
			Assert.StartsWith("neg", Post(c, "Bill/StockLossBill.gspx", NewBill(c, "Bill/StockLossBill.gspx", Line(p01, 20, 5), Line(p02, 1, 3))));
			Assert.Equal("ok", Post(c, "Bill/StockLossBill.gspx", NewBill(c, "Bill/StockLossBill.gspx", Line(p01, 2, 5), Line(p02, 1, 3))));
			Assert.Equal(8m, Qty(c, "Bill/StockLossBill.gspx", "P01", ktypeid));

			// The overflow brings P01 to 8 + 5 = 13, and P02 to 4 − 1 + 2 = 5. Its price of 5
			// equals the existing cost, so costprice stays 5.
			Assert.Equal("ok", Post(c, "Bill/StockOverflowBill.gspx", NewBill(c, "Bill/StockOverflowBill.gspx", Line(p01, 5, 5), Line(p02, 2, 3))));
			JObject after = Goods(c, "Bill/StockOverflowBill.gspx", "P01", ktypeid);
			Assert.Equal(13m, (decimal)after["qty"]);
			Assert.Equal(5m, (decimal)after["costprice"]);
			Assert.Equal(5m, Qty(c, "Bill/StockOverflowBill.gspx", "P02", ktypeid));
		}

		[Fact]
		public void TransferBillMovesStockBetweenStores()
		{
			Client c = OpenCompany();
			Buy(c);
			// A second store is added under the root type so there is somewhere to move stock to.
			c.Open("BaseInfo/KTypeEdit.gspx?Mode=Add&ParId=0&ParTypeId=00000");
			c.Call("BaseInfo/KTypeEdit.gspx", "InsertKType", new { KType = new { fullname = "二号仓", name = "二号仓", usercode = "K2", comment = "", namepy = "", address = "", zip = "", contactor = "", phone = "" }, selectedTypeId = "" });
			const string page = "Bill/GoodsTransBill.gspx";
			JObject from = (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "ktype", filterstr = "默认仓库", info = new { } });
			JObject to = (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "ktype", filterstr = "二号仓", info = new { } });
			// Goods are looked up in the source store, whose stock came from Buy.
			JObject p01 = Goods(c, page, "P01", from["id"]), p02 = Goods(c, page, "P02", from["id"]);
			JObject bill = NewBill(c, page, Line(p01, 3, 5), Line(p02, 5, 3));
			bill["ktypeid"] = from["id"];
			bill["kfullname"] = from["fullname"];
			bill["ktypeid2"] = to["id"];
			bill["kfullname2"] = to["fullname"];
			// A transfer bill carries outDetails and inDetails in place of details. DeepClone
			// gives inDetails its own copy, so each line replaced below has to be set in both
			// arrays.
			bill["outDetails"] = bill["details"];
			bill["inDetails"] = bill["details"].DeepClone();
			bill.Remove("details");
			// 5 P02 is more than the 4 in the source store, so the bill is refused.
			Assert.StartsWith("neg", Post(c, page, bill));

			bill["outDetails"][1] = Line(p02, 4, 3);
			bill["inDetails"][1] = Line(p02, 4, 3);
			Assert.Equal("ok", Post(c, page, bill));
			// 10 − 3 leaves 7 P01 in the source store. The second store now holds 3 P01 and 4 P02.
			Assert.Equal(7m, Qty(c, page, "P01", from["id"]));
			Assert.Equal(3m, Qty(c, page, "P01", to["id"]));
			Assert.Equal(4m, Qty(c, page, "P02", to["id"]));
		}

		[Fact]
		public void PaymentBillLowersWhatIsOwed()
		{
			Client c = OpenCompany();
			Buy(c);
			const string page = "Bill/PaymentBill.gspx";
			JObject bill = (JObject)c.Open(page)["bill"];
			JObject btype = BType(c, page);
			// Both accounts are searched in Money mode. The bill pays 30 from cash and 20 from the
			// second account, matching its total of 50.
			JObject cash = (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "atype", filterstr = "现金", info = new { mode = "Money" } });
			JObject bank = (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "atype", filterstr = "支付宝", info = new { mode = "Money" } });
			bill["btypeid"] = btype["id"];
			bill["bfullname"] = btype["fullname"];
			bill["total"] = 50;
			bill["summary"] = "";
			bill["details"] = JArray.FromObject(new[] {
				new { atypeid = cash["id"], atypetypeid = cash["typeid"], fullname = cash["fullname"], total = 30, comment = "" },
				new { atypeid = bank["id"], atypetypeid = bank["typeid"], fullname = bank["fullname"], total = 20, comment = "" } });
			bill["gatheringdlys"] = new JArray();
			// A date five days back is refused with the start-date message. The same bill dated
			// today then posts.
			bill["date"] = DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd");
			Assert.Equal("单据日期在本月开始日期之前，不能过账！", c.CallError(page, "SaveBill", new { bill = bill }));

			bill["date"] = DateTime.Today.ToString("yyyy-MM-dd");
			c.Call(page, "SaveBill", new { bill = bill });
			// 62 owed from the buy, less 50 paid, leaves 12.
			Assert.Equal(12m, (decimal)BType(c, page)["aptotal"]);
		}

		[Fact]
		public void ReturnBillsBringBackAndSendBackGoods()
		{
			Client c = OpenCompany();
			Buy(c);
			JToken ktypeid = c.Open("Bill/SaleBackBill.gspx")["bill"]["ktypeid"];
			JObject p01 = Goods(c, "Bill/SaleBackBill.gspx", "P01", ktypeid), p02 = Goods(c, "Bill/SaleBackBill.gspx", "P02", ktypeid);
			// The sale return brings stock back: P01 goes from 10 to 12 and P02 from 4 to 5.
			Assert.Equal("ok", Post(c, "Bill/SaleBackBill.gspx", NewBill(c, "Bill/SaleBackBill.gspx", Line(p01, 2, 8), Line(p02, 1, 6))));
			Assert.Equal(12m, Qty(c, "Bill/SaleBackBill.gspx", "P01", ktypeid));

			// Sending back 9 P02 out of the 5 held is refused. Sending back 5 empties P02, and 1
			// P01 leaves 11.
			Assert.StartsWith("neg", Post(c, "Bill/StockBackBill.gspx", NewBill(c, "Bill/StockBackBill.gspx", Line(p01, 1, 5), Line(p02, 9, 3))));
			Assert.Equal("ok", Post(c, "Bill/StockBackBill.gspx", NewBill(c, "Bill/StockBackBill.gspx", Line(p01, 1, 5), Line(p02, 5, 3))));
			Assert.Equal(11m, Qty(c, "Bill/StockBackBill.gspx", "P01", ktypeid));
			Assert.Equal(0m, Qty(c, "Bill/StockBackBill.gspx", "P02", ktypeid));
		}

		internal static JObject Account(Client c, string page, string name, string mode)
		{
			return (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "atype", filterstr = name, info = new { mode = mode } });
		}

		/// <summary>A money bill of the page with the lines (account, amount), paid through cash; returns its vchcode.</summary>
		internal static string MoneyBill(Client c, string page, decimal paid, params object[] lines)
		{
			// Same as the overload below, with a preference of 0.
			return MoneyBill(c, page, paid, 0, lines);
		}

		/// <summary>The same, with a discount (preference) on the bill.</summary>
		internal static string MoneyBill(Client c, string page, decimal paid, decimal preference, object[] lines)
		{
			// lines alternate between an account object and its amount, so an odd count makes
			// lines[i + 1] go out of range. The bill total is the sum of the amounts, paytotal is
			// what cash pays, and the returned vchcode is used for later lookups.
			JObject bill = (JObject)c.Open(page)["bill"];
			JObject btype = BType(c, page), cash = Account(c, page, "现金", "Money");
			string vchcode = DateTime.Now.Ticks.ToString();
			bill["vchcode"] = vchcode;
			bill["btypeid"] = btype["id"];
			bill["bfullname"] = btype["fullname"];
			bill["atypeid"] = cash["id"];
			bill["atypetypeid"] = cash["typeid"];
			bill["afullname"] = cash["fullname"];
			bill["paytotal"] = paid;
			bill["preference"] = preference;
			bill["summary"] = "";
			bill["gatheringdlys"] = new JArray();
			JArray details = new JArray();
			for (int i = 0; i < lines.Length; i += 2)
			{
				JObject a = (JObject)lines[i];
				details.Add(JObject.FromObject(new { atypeid = a["id"], atypetypeid = a["typeid"], fullname = a["fullname"], total = lines[i + 1], comment = "" }));
			}
			bill["details"] = details;
			bill["total"] = details.Sum(d => (decimal)d["total"]);
			c.Call(page, "SaveBill", new { bill = bill });
			return vchcode;
		}

		[Fact]
		public void MoneyBillsPostIncomeExpenseAndReceipt()
		{
			Client c = OpenCompany();
			// Income of 20 with 15 paid in cash prints cash 15 and receivable 5, and the
			// customer's artotal becomes 5.
			string income = MoneyBill(c, "Bill/OtherIncome.gspx", 15, Account(c, "Bill/OtherIncome.gspx", "运费收入", "OtherIncome"), 20m);
			string printed = (string)c.Call("Bill/OtherIncome.gspx", "LoadDlyaString", new { vchcode = income });
			Assert.Contains("现金：15", printed);
			Assert.Contains("应收账款：5", printed);
			Assert.Equal(5m, (decimal)BType(c, "Bill/OtherIncome.gspx")["artotal"]);

			// An expense of 8, fully paid, shows as cash −8.
			string expense = MoneyBill(c, "Bill/ExpenseBill.gspx", 8, Account(c, "Bill/ExpenseBill.gspx", "运费", "Fee"), 8m);
			Assert.Contains("现金：-8", (string)c.Call("Bill/ExpenseBill.gspx", "LoadDlyaString", new { vchcode = expense }));

			JObject cash = Account(c, "Bill/GatheringBill.gspx", "现金", "Money");
			// A receipt of 5 into cash clears the 5 left over from the income bill, so artotal
			// goes back to 0.
			MoneyBill(c, "Bill/GatheringBill.gspx", 0, cash, 5m);
			Assert.Equal(0m, (decimal)BType(c, "Bill/GatheringBill.gspx")["artotal"]);
			// the prepaid-expense bills get their numbers as the other money bills do
			Assert.StartsWith("DTFY-", (string)c.Open("Bill/NonRepartition_Bring_Bill.gspx")["bill"]["number"]);
			Assert.StartsWith("DTTX-", (string)c.Open("Bill/NonRepartition_Amortize_Bill.gspx")["bill"]["number"]);
		}

		[Fact]
		public void CommissionBillTakesInConsignedGoods()
		{
			Client c = OpenCompany();
			const string page = "Bill/CommissionBill.gspx";
			JToken ktypeid = c.Open(page)["bill"]["ktypeid"];
			// 6*4 + 2*3 = 30, which the printed entries show on both the consigned-goods side and
			// the stock side.
			JObject bill = NewBill(c, page, Line(Goods(c, page, "P01", ktypeid), 6, 4), Line(Goods(c, page, "P02", ktypeid), 2, 3));
			JArray result = (JArray)c.Call(page, "Save", new { bill = bill });
			Assert.Equal(6m, Qty(c, page, "P01", ktypeid));
			// The vchcode is read from the last entry of the Save result.
			string printed = (string)c.Call(page, "LoadDlyaString", new { vchcode = (string)result.Last["vchcode"] });
			Assert.Contains("代销商品款：30", printed);
			Assert.Contains("库存商品：30", printed);
		}

		[Fact]
		public void ShopOrderBillIsEnteredOncePerTrade()
		{
			Client c = OpenCompany();
			const string page = "Bill/EShopOrderBill.gspx";
			JToken ktypeid = c.Open(page)["bill"]["ktypeid"];
			JObject order = NewBill(c, page, Line(Goods(c, page, "P01", ktypeid), 1, 9), Line(Goods(c, page, "P02", ktypeid), 2, 6));
			// The trade id is what the second Save trips on: saving the same order again is
			// refused with the message that the order number already exists.
			order["tradeid"] = "T1001";
			order["receiver"] = "张三";
			Assert.Equal("ok", Post(c, page, order));
			Assert.Equal("录入的网店订单号已经存在，不能保存！", c.CallError(page, "Save", new { bill = order }));
		}

		[Fact]
		public void SaleOrderIsListedBySelectorAndExecutedBySaleBill()
		{
			Client c = OpenCompany();
			Buy(c);
			const string page = "Bill/SaleOrderBill.gspx";
			JToken ktypeid = c.Open(page)["bill"]["ktypeid"];
			JObject p01 = Goods(c, page, "P01", ktypeid), p02 = Goods(c, page, "P02", ktypeid);
			JObject order = NewBill(c, page, Line(p01, 4, 8), Line(p02, 2, 6));
			JArray saved = (JArray)c.Call(page, "Save", new { bill = order });
			string ordercode = (string)saved.Last["vchcode"];
			// The order's number was filled in by the page's new bill, not by this test.
			Assert.StartsWith("XSDD-", (string)order["number"]);

			JObject selector = c.Open("Bill/OrderSelector.gspx", new { vchtype = "saleorder" });
			// Both selectors list exactly one open sale order, the one just saved.
			Assert.Equal(order["number"], ((JArray)c.Pager((string)selector["datasource"])["rows"]).Single()["number"]);
			Assert.Equal(order["number"], ((JArray)c.Pager((string)c.Open("Bill/SaleOrderSelector.gspx", new { })["datasource"])["rows"]).Single()["number"]);
			// Opened with an ordercode, the selector lists that order's lines, one per product,
			// each with its ordercode and orderdlycode.
			JArray lines = (JArray)c.Pager((string)c.Open("Bill/OrderSelector.gspx", new { ordercode = ordercode })["datasource"])["rows"];
			Assert.Equal(2, lines.Count);

			JObject sale = NewBill(c, "Bill/SaleBill.gspx", Line(p01, 4, 8), Line(p02, 2, 6));
			// Each sale line is tied to the order line for the same product, so posting the sale
			// executes the order.
			foreach (JObject line in sale["details"])
			{
				JToken from = lines.Single(l => (string)l["ptypeid"] == (string)line["ptypeid"]);
				line["ordercode"] = from["ordercode"];
				line["orderdlycode"] = from["orderdlycode"];
			}
			Assert.Equal("ok", Post(c, "Bill/SaleBill.gspx", sale));
			// Once fully executed, the order drops out of the open sale-order list.
			Assert.Empty((JArray)c.Pager((string)c.Open("Bill/OrderSelector.gspx", new { vchtype = "saleorder" })["datasource"])["rows"]);
			// Saving the order again under its vchcode is refused because it has been executed.
			order["vchcode"] = ordercode;
			Assert.Equal("该订单已经被执行，不允许修改删除！", c.CallError(page, "Save", new { bill = order }));
		}

		[Fact]
		public void BuyOrderIsListedBySelectorAndRefusesANegativeLine()
		{
			Client c = OpenCompany();
			const string page = "Bill/StockOrderBill.gspx";
			JToken ktypeid = c.Open(page)["bill"]["ktypeid"];
			JObject p01 = Goods(c, page, "P01", ktypeid), p02 = Goods(c, page, "P02", ktypeid);
			// A negative quantity on a buy order is refused with an error before anything is
			// saved.
			Assert.Equal("商品数量不能小于0！", c.CallError(page, "Save", new { bill = NewBill(c, page, Line(p01, -2, 5), Line(p02, 1, 3)) }));
			JObject order = NewBill(c, page, Line(p01, 20, 5), Line(p02, 10, 3));
			Assert.Equal("ok", Post(c, page, order));
			JArray rows = (JArray)c.Pager((string)c.Open("Bill/OrderSelector.gspx", new { vchtype = "stockorder" })["datasource"])["rows"];
			Assert.Equal(order["number"], rows.Single()["number"]);
			// The buy order shows only in the stockorder list, not in the saleorder list.
			Assert.Empty((JArray)c.Pager((string)c.Open("Bill/OrderSelector.gspx", new { vchtype = "saleorder" })["datasource"])["rows"]);
		}

		[Fact]
		public void PropertyInputShowsAQuantityRowPerPropertyValue()
		{
			Client c = OpenCompany();
			// Property 1 is turned on as colour and property 2 is left off. Two colour values are
			// then added to property 1.
			c.Call("BaseInfo2/PtypePropConfig.gspx", "SetPtypeProp", new { obj = new { classid = "1", prop1 = "颜色", enable1 = 1, prop2 = "尺码", enable2 = 0 } });
			foreach (string color in new[] { "红", "蓝" })
				c.Call("BaseInfo2/PTypePropValueEdit.gspx", "Save", new { data = new { name = color, barcode = color, remark = "" }, propid = 1, mode = 1 });
			// The ids of the values just added are read from the list and attached to the new
			// product through prop1values.
			JArray values = (JArray)c.Pager((string)c.Open("BaseInfo2/PTypePropValueList.gspx?propid=1&title=x")["dataSource"])["rows"];
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = new
			{
				fullname = "T恤", name = "T恤", usercode = "S1", namepy = "", standard = "", type = "", area = "", supplyinfo = "", comment = "", prop1_enabled = true, prop2_enabled = false, prop3_enabled = false, taobao_cid = 0, createtype = 0, pic_url = "",
				prop1values = values.Select(v => new { id = (string)v["id"] }).ToArray(), unit1 = "件", preprice = 10, units = new object[] { new { ucode = 1, uname = "件", urate = 1, barcode = "", preprice = 10, preprice2 = 0, preprice3 = 0, preprice4 = 0 } }
			}, selectedTypeId = "" });
			// The lookup passes store id 0; only the product's id is used here.
			JObject shirt = Goods(c, "Bill/StockBill.gspx", "S1", 0);
			JObject input = c.Open("Bill/PTypePropsInput.gspx", new { id = (string)shirt["id"] });
			Assert.Equal(1, (int)input["data"]["left_propid"]);
			// The input grid has one row per colour value. The names are sorted because the test
			// does not depend on row order.
			Assert.Equal(new[] { "红", "蓝" }, input["data"]["datalist"].Select(r => (string)r["leftname"]).OrderBy(n => n).ToArray());
		}

		[Fact]
		public void BackOrderAnalysisListsStaffAndAnEmptyLog()
		{
			Client c = OpenCompany();
			JObject page = c.Open("Bill/BackOrderAnalysis.gspx");
			// The staff list includes admin, and a back-order log query over the last seven days,
			// with all filters at -1, comes back empty.
			Assert.Contains("admin", page["etypelist"].Select(e => (string)e["fullname"]));
			JArray log = (JArray)c.Call("Bill/BackOrderAnalysis.gspx", "GetEShopOrderBackLog", new { Parameter = new { backtype = -1, backreason = -1, backetype = "-1", startdate = DateTime.Today.AddDays(-7), enddate = DateTime.Today } });
			Assert.Empty(log);
		}

		[Fact]
		public void BillNumbersRiseByDayAndKind()
		{
			Client c = OpenCompany();
			// Numbers take the form prefix-day-counter, with a separate counter for each kind of
			// bill. Two buy numbers in a row give 001 and then 002, while the first sale number of
			// the day is again 001.
			string day = DateTime.Now.ToString("yyyyMMdd");
			Assert.Equal("JH-" + day + "-001", (string)c.Call("Bill/StockBill.gspx", "GetNumber"));
			Assert.Equal("JH-" + day + "-002", (string)c.Call("Bill/StockBill.gspx", "GetNumber"));
			Assert.Equal("XS-" + day + "-001", (string)c.Call("Bill/SaleBill.gspx", "GetNumber"));
		}
	}
}
