/*
 * Drives the assistant pages of the site end to end through the shared host: each test starts from
 * a Client, either a new company from the host or one set up by the BillTests and NavigatorTests
 * helpers, then opens pages, calls their server methods and reads their pagers. Lists are read by
 * the pager id a page hands back in its dataSource or datasource, so the page must be opened
 * before Rows can read that list. Checks compare returned values, row counts and the exact Chinese
 * message texts the pages give on refusal. All tests are in the xUnit "host" collection, so they
 * never run in parallel with each other.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Narnia.Tests
{
	/// <summary>The assistant: business report, prices, stock alarms, sys data, account sets and year/month end, promotions and VIP cards.</summary>
	[Collection("host")]
	public class AssistantTests
	{
		readonly HostFixture host;

		public AssistantTests(HostFixture host)
		{
			this.host = host;
		}

		/// <summary>
		/// Today moved by the given number of days, as yyyy-MM-dd text: Day(0) is today and Day(-1)
		/// is yesterday.
		/// </summary>
		static string Day(int days)
		{
			return DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");
		}

		/// <summary>
		/// Asks the pager named by pagerId for rows from 0, at most 200, and returns its rows
		/// array, so a list longer than 200 would be cut short here.
		/// </summary>
		static JArray Rows(Client c, string pagerId)
		{
			return (JArray)c.Pager(pagerId, 0, 200)["rows"];
		}

		/// <summary>
		/// Adds a product with the full name given and one unit (rate 1, preprice 10), using the
		/// add page opened with ParTypeId 00000. It then looks the product up in the product list
		/// by full name, and First throws if the insert left no such row.
		/// </summary>
		static JObject Product(Client c, string fullname)
		{
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new
			{
				ptype = new
				{
					fullname = fullname, name = fullname, usercode = "", namepy = "", standard = "", type = "", area = "", supplyinfo = "", comment = "", prop1_enabled = false, prop2_enabled = false, prop3_enabled = false, taobao_cid = 0, createtype = 0, pic_url = "",
					unit1 = "个", preprice = 10, units = new object[] { new { ucode = 1, uname = "个", urate = 1, barcode = "", preprice = 10, preprice2 = 0, preprice3 = 0, preprice4 = 0 } }
				},
				selectedTypeId = ""
			});
			return Rows(c, (string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"]).Cast<JObject>().First(r => (string)r["fullname"] == fullname);
		}

		[Fact]
		public void BusinessReportDraftsPricesStockAlarmsUserConfigLoginLogAndSysData()
		{
			Client c = BillTests.OpenCompany(host);
			// P01 comes with the company that BillTests.OpenCompany opens.
			JObject apple = Rows(c, (string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"]).Cast<JObject>().First(r => (string)r["usercode"] == "P01");
			JObject customer = (JObject)c.Call("Assistant/OmnipotenceQuery.gspx", "ExactSearchBaseInfo", new { baseInfoType = "btype", filterstr = "淘宝客户", info = new { } });

			JObject report = c.Open("Assistant/BusinessReprot.gspx");
			// The report's login log must already hold a login entry for this session.
			Assert.Contains(report["userLoginLog"], r => ((string)r["info"]).StartsWith("登陆"));
			Assert.Empty(c.Call("Assistant/BusinessReprot.gspx", "doQueryHot", new { type = 1, outtype = 0 }));
			JObject log = c.Open("Assistant/LoginLogQuery.gspx?beginDate=" + Day(0) + "&endDate=" + Day(0));
			Assert.Equal("登陆", (string)Rows(c, (string)log["datasource"])[0]["typename"]);

			JObject draft = BillTests.NewBill(c, "Bill/StockBill.gspx", BillTests.Line(BillTests.Goods(c, "Bill/StockBill.gspx", "P01", c.Open("Bill/StockBill.gspx")["bill"]["ktypeid"]), 2, 5));
			// Before saving, the draft is given a key taken from the clock, which the draft list
			// must then hold as its only row.
			draft["vchcode"] = DateTime.Now.Ticks;
			c.Call("Bill/StockBill.gspx", "SaveDraft", new { bill = draft });
			string drafts = (string)c.Open("Assistant/BusinessDraft.gspx")["dataSource"];
			Assert.Equal((string)draft["vchcode"], (string)Rows(c, drafts).Single()["vchcode"]);
			c.Call("Assistant/BusinessDraft.gspx", "DeleteDraft", new { vchcode = draft["vchcode"], pagerId = drafts });
			Assert.Empty(Rows(c, drafts));
			// Deleting the same draft a second time fails with the page's message that it is
			// already posted or deleted.
			Assert.Equal("删除草稿失败，草稿已经过账或已被删除！", c.CallError("Assistant/BusinessDraft.gspx", "DeleteDraft", new { vchcode = draft["vchcode"], pagerId = drafts }));

			string prices = (string)c.Open("Assistant/PriceTrack.gspx")["dataSource"];
			JObject price = (JObject)c.Call("Assistant/PriceTrack.gspx", "AddPrice", new { bData = customer, pData = new[] { apple }, pagerId = prices }).Single();
			price["saleprice"] = 12;
			c.Call("Assistant/PriceTrack.gspx", "ChangePrice", new { item = price, pagerId = prices });
			Assert.Equal(12m, (decimal)Rows(c, (string)c.Open("Assistant/PriceTrack.gspx")["dataSource"]).Single()["saleprice"]);
			// Sets the sale price to the first preset price times 0.8. The expected 8 in the check
			// below is 0.8 × 10, so it relies on P01's first preset price being 10.
			object formula = new { edCostprice = "", edSaleprice = "@preprice1", edCalcuSaleprice = "*", txtSaleprice = "0.8", edBuydiscount = "", edSalediscount = "" };
			Assert.Equal("", (string)c.Call("Assistant/PriceTrack.gspx", "SaveFormulaPrice", new { data = formula, pagerId = prices }));
			Assert.Equal(8m, (decimal)Rows(c, (string)c.Open("Assistant/PriceTrack.gspx")["dataSource"]).Single()["saleprice"]);
			price["selectmode"] = "u";
			c.Call("Assistant/PriceTrack.gspx", "DeletePrice", new { item = price, pagerId = prices });
			Assert.Empty(Rows(c, (string)c.Open("Assistant/PriceTrack.gspx")["dataSource"]));
			// Only price, operator and factor are given. The stored string fills the other three
			// parts with "", "+" and 0, which gives preprice|*|0.9||+|0.
			c.Call("Assistant/PriceFormulaCreate.gspx", "SaveConfig", new { data = new { edPrice = "preprice", edCalcu = "*", txtPrice = 0.9 } });
			Assert.Equal("preprice|*|0.9||+|0", (string)c.Open("Assistant/PriceFormulaCreate.gspx")["strConfig"]);
			Assert.Equal("最近售价", (string)c.Open("Assistant/PriceTrackFormulaCreate.gspx")["priceList2"]["saleprice"]);
			Assert.True((bool)c.Open("Assistant/PriceModify.gspx")["costPriceEnabled"]);

			// The warning page needs a product; opened without one, it throws "找不到商品！" (product
			// not found).
			string warnPage = "Assistant/GoodsStockWarn.gspx?goodsname=P01&ptypeid=" + apple["id"];
			// The first row is the product's first store, whose ktypeid the warning is then set
			// for.
			JObject store = (JObject)c.Open(warnPage)["datasource"][0];
			c.Call("Assistant/GoodsStockWarn.gspx", "SetWarn", new { warn = new { ptypeid = apple["id"], ktypeid = store["ktypeid"], warnup = 100, warndown = 5 } });
			Assert.Equal(100m, (decimal)c.Open(warnPage)["datasource"][0]["warnup"]);
			Assert.Equal("找不到商品！", Assert.Throws<PageException>(() => c.Open("Assistant/GoodsStockWarn.gspx")).Message);
			// The alarm config sets limits by product alone, and the check finds the product's row
			// among all alarm rows.
			string alarms = (string)c.Open("Assistant/StockAlarmConfig.gspx", new { })["datasource"];
			c.Call("Assistant/StockAlarmConfig.gspx", "SetWarn", new { warn = new { ptypeid = apple["id"], warnup = 50, warndown = 2, pagerId = alarms } });
			Assert.Equal(50m, (decimal)Rows(c, alarms).First(r => (string)r["ptypeid"] == (string)apple["id"])["warnup"]);

			JObject configs = (JObject)c.Open("Assistant/UserConfig.gspx")["userconfigs"];
			configs["allowNegative"] = true;
			configs["ssl"] = "False";
			configs["updateGridCfg"] = true;
			c.Call("Assistant/UserConfig.gspx", "SaveUserConfig", new { configurations = configs });
			Assert.True((bool)c.Open("Assistant/UserConfig.gspx")["userconfigs"]["allowNegative"]);

			// With saveDate true, the dates are kept, and the next open of the page shows the box
			// checked and the saved end date.
			c.Call("Assistant/DateBox.gspx", "saveStatus", new { hashValue = new { begin = "2026-01-01", end = "2026-01-31", saveDate = true } });
			JObject dates = c.Open("Assistant/DateBox.gspx");
			Assert.True((bool)dates["checked"]);
			Assert.Equal("2026-01-31", (string)dates["endDate"]);
		}

		[Fact]
		public void BusinessReportMonthRankingAddsSoldAndReturnedCost()
		{
			Client c = NavigatorTests.SoldAndSentBack(host);
			// this month's cost out of stock: 3 sold (15) and 1 returned to the supplier (5)
			JToken p01 = c.Call("Assistant/BusinessReprot.gspx", "doQueryHot", new { type = 8, outtype = 1 }).Single(r => (string)r["fullname"] == "品P01");
			// The expected 20 is 15 + 5: the ranking adds the cost of the sale and of the return
			// to the supplier, rather than taking the return off the sale.
			Assert.Equal(20m, (decimal)p01["total"]);
		}

		[Fact]
		public void BusinessReportRankingTakesAProductOfNoStockValue()
		{
			Client c = host.NewCompany();
			JObject gift = Product(c, "赠品");
			JToken ktypeid = c.Open("Bill/StockBill.gspx")["bill"]["ktypeid"];
			string grid = (string)c.Open("IniPeriod/IniStockPtypeQuery.gspx", new { qtyvisible = true })["dataSource"];
			c.Pager(grid, 0, 50, new { filtermode = "fullname", filterstr = "", ktypeid = ktypeid });
			c.Call("IniPeriod/IniStockPtypeQuery.gspx", "ModifyInitCache", new { pagerId = grid, data = new { id = gift["id"], fullname = "赠品", ktypeid = ktypeid, kfullname = "", qty = 4, price = 0, total = 0 } });
			// Opens the books with yesterday's date, so today's bills fall after the opening.
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = Day(-1) });
			// opening and current stock both worth 0
			Assert.Equal("ok", BillTests.Post(c, "Bill/StockBill.gspx", BillTests.NewBill(c, "Bill/StockBill.gspx", BillTests.Line(gift, 5, 0))));
			Assert.Equal("ok", BillTests.Post(c, "Bill/SaleBill.gspx", BillTests.NewBill(c, "Bill/SaleBill.gspx", BillTests.Line(gift, 1, 8))));
			// Stock bought at 0 on top of an opening worth 0 leaves the sold unit's cost at 0. The
			// product must still show in the ranking, because Single throws when no row matches.
			Assert.Equal(0m, (decimal)c.Call("Assistant/BusinessReprot.gspx", "doQueryHot", new { type = 8, outtype = 0 }).Single(r => (string)r["fullname"] == "赠品")["total"]);
		}

		[Fact]
		public void AccountSetsMonthEndYearEndAndRebuild()
		{
			Client c = host.NewCompany();
			// Neither month end nor year end is allowed before the books are opened.
			Assert.Equal("尚未开账，不允许月结存！", c.CallError("Assistant/MonthProc.gspx", "MonthClose", new { monthName = "1月", endDate = Day(-10) }));
			object year = new { config = new { deletedraft = true, autoiniover = true, promotionbilloption = 0, name = "上年账套" } };
			Assert.Equal("当前账套还未开账，不能年结存！", c.CallError("Assistant/YearProc.gspx", "YearProcExecute", year));
			// Opening 40 days back puts the month end date, 10 days back, after the opening.
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = Day(-40) });

			Assert.Equal(2, (int)c.Call("Assistant/MonthProc.gspx", "MonthClose", new { monthName = "1月", endDate = Day(-10) }));
			Assert.Equal("2月", (string)c.Open("Assistant/MonthProc.gspx")["info"]["monthname"]);
			Assert.Equal(2, ((JArray)c.Open("Assistant/MonthProcInfo.gspx")["list"]).Count);
			// One undo leaves no month end to undo, as the next call shows with "没有月结存过！" (never
			// month-closed).
			Assert.Equal(1, (int)c.Call("Assistant/MonthProc.gspx", "UnMonthClose"));
			Assert.Equal("没有月结存过！", c.CallError("Assistant/MonthProc.gspx", "UnMonthClose"));

			// The year end keeps the old data as a new set named 上年账套, so the list grows from one
			// set to two.
			c.Call("Assistant/YearProc.gspx", "YearProcExecute", year);
			JArray sets = (JArray)c.Open("Assistant/ProfileList.gspx")["list"];
			Assert.Equal(2, sets.Count);
			Assert.Equal(1, (int)c.Call("Assistant/YearProc.gspx", "GetHaveProcedProfileCount"));
			JToken last = sets.First(p => (string)p["name"] == "上年账套"), current = sets.First(p => (string)p["name"] != "上年账套");
			Assert.Equal("上年账套", (string)c.Call("Assistant/ProfileList.gspx", "SwitchProfile", new { profileId = last["id"] })["profileName"]);
			// Once the old set is switched in, it is read-only, and even a month end is refused.
			Assert.Equal("当前账套为历史账套，不能做任何数据修改！", c.CallError("Assistant/MonthProc.gspx", "MonthClose", new { monthName = "1月", endDate = Day(0) }));
			c.Call("Assistant/ProfileList.gspx", "SwitchProfile", new { profileId = current["id"] });
			// Switching to the set already in use is refused.
			Assert.Equal("当前账套不用切换！", c.CallError("Assistant/ProfileList.gspx", "SwitchProfile", new { profileId = current["id"] }));
			c.Call("Assistant/YearProc.gspx", "UnyearProcExecute");
			// Undoing the year end leaves only the current set.
			Assert.Single((JArray)c.Open("Assistant/ProfileList.gspx")["list"]);

			Product(c, "梨");
			// ClearPType must remove the product added just before it.
			c.Call("Assistant/RebuildSystem.gspx", "Rebuild", new { paramInfo = new { ClearPType = true, ClearDraft = true, ClearInitial = true, OrderBillOption = 0, PromotionBillOption = 2, EnableXcode = false } });
			Assert.DoesNotContain(Rows(c, (string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"]), r => (string)r["fullname"] == "梨");
		}

		[Fact]
		public void TheCurrentAccountSetKeepsItsName()
		{
			Client c = host.NewCompany();
			JToken current = ((JArray)c.Open("Assistant/ProfileList.gspx")["list"]).Single();
			// The current year's set refuses a new name, and the list still shows 本年账套.
			Assert.Equal("不能修改本年账套的名称！", c.CallError("Assistant/ProfileList.gspx", "ChangeProfileName", new { profileId = (string)current["id"], newName = "改名" }));
			Assert.Equal("本年账套", (string)((JArray)c.Open("Assistant/ProfileList.gspx")["list"]).Single()["name"]);
		}

		[Fact]
		public void PromotionBillsAreSavedAuditedListedAndReported()
		{
			Client c = BillTests.OpenCompany(host);
			BillTests.Buy(c);
			JObject apple = Rows(c, (string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"]).Cast<JObject>().First(r => (string)r["usercode"] == "P01");
			const string page = "Assistant/Promotion/PromotionBill.gspx";
			// A new promotion bill shows the logged-in user, admin.
			Assert.Equal("admin", (string)c.Open(page, new { mode = "new", billname = "", modifybillname = "" })["bill"]["loginUserName"]);
			object bill = new
			{
				billname = "周末促销", billdate = Day(0), number = "P1", btypeid = 0, ktypeid = 0, etypeid = 0, summary = "", promoMode = 1, audit = false, save = true,
				promoStartDate = Day(0), promoEndDate = Day(10), promoStartTime = "00:00:00", promoEndTime = "23:59:59",
				details = new[] { new { ptypeid = apple["id"], ucode = 1, promoprice = 8, comment = "" } }
			};
			Assert.Equal(1, (int)c.Call(page, "Save", new { bill }));
			// Saving again under the same bill name is refused.
			Assert.Equal("时段促销名称已存在，请修改！", c.CallError(page, "Save", new { bill }));

			object filter = new { billStartDate = Day(-30), billEndDate = Day(30), promoStartDate = Day(-30), promoEndDate = Day(30), bTypeid = (object)null, kTypeid = (object)null, pTypeid = (object)null, promostatus = 0, filter = 0 };
			string manage = (string)c.Open("Assistant/Promotion/PromotionBillManage.gspx", filter)["datasource"];
			JObject row = (JObject)Rows(c, manage).Single();
			Assert.Equal("未审核", (string)row["statusname"]);
			// Auditing answers status 1. An audited bill then can't be deleted.
			Assert.Equal(1, (int)c.Call(page, "AuditOrUnAudit", new { bill = row, auditType = 1 })["status"]);
			Assert.Equal("已经审核的单据不能删除！", c.CallError("Assistant/Promotion/PromotionBillManage.gspx", "DelPromoBill", new { billName = "周末促销", pagerId = manage }));

			JObject detail = (JObject)Rows(c, (string)c.Open("Assistant/Promotion/PromotionBillDetail.gspx", filter)["datasource"]).Single();
			Assert.Equal("品P01", (string)detail["pfullname"]);
			// The promotion runs from today to 10 days on, so its detail shows it as running
			// (执行中).
			Assert.Equal("执行中", (string)detail["statusname"]);
			Assert.Equal("周末促销", (string)Rows(c, (string)c.Open("Assistant/Promotion/PromotionBillSelector.gspx")["datasource"]).Single()["billname"]);

			c.Call("Assistant/Promotion/PromotionPriceExpress.gspx", "SavePromoPriceExpress", new { prePriceValue = 1, signValue = 2, discount = 9.5 });
			// The saved discount of 9.5 is read back as the page's discount value.
			Assert.Equal(9.5m, (decimal)c.Open("Assistant/Promotion/PromotionPriceExpress.gspx")["params"]["discountvalue"]);
			JToken ktypeid = c.Open("Bill/SaleBill.gspx")["bill"]["ktypeid"];
			JToken promo = c.Call("Bill/SaleBill.gspx", "GetPromoSaleInfo", new { ptypeid = apple["id"], ucode = 1, btypeid = 0, ktypeid = ktypeid });
			// The sale page finds the audited promotion for P01 at its promotion price of 8.
			Assert.Equal(8m, (decimal)promo["promoprice"]);
			JObject line = BillTests.Line(BillTests.Goods(c, "Bill/SaleBill.gspx", "P01", ktypeid), 2, 8);
			// The line is tied to the promotion by the vchcode the lookup returned.
			line["promovchcode"] = promo["vchcode"];
			Assert.Equal("ok", BillTests.Post(c, "Bill/SaleBill.gspx", BillTests.NewBill(c, "Bill/SaleBill.gspx", line)));
			JObject sold = (JObject)Rows(c, (string)c.Open("Assistant/Promotion/PromotionGoodsSaleList.gspx", filter)["datasource"]).Single();
			// The expected 16 is 2 × 8 from the sale line above.
			Assert.Equal(16m, (decimal)sold["promototal"]);
			object oneGoods = new { promoStartDate = Day(-30), promoEndDate = Day(30), bTypeid = (object)null, kTypeid = (object)null, pTypeid = apple["typeid"], filter = 0 };
			// Filtering on P01's type and leaving the type open both give the one sale line.
			Assert.Equal(1, (int)c.Pager((string)c.Open("Assistant/Promotion/PromotionGoodsSaleDetail.gspx", oneGoods)["datasource"])["count"]);
			object allGoods = new { promoStartDate = Day(-30), promoEndDate = Day(30), bTypeid = (object)null, kTypeid = (object)null, pTypeid = (object)null, filter = 0 };
			Assert.Equal(1, (int)c.Pager((string)c.Open("Assistant/Promotion/PromotionGoodsSaleDetail.gspx", allGoods)["datasource"])["count"]);
			JObject condition = (JObject)c.Open("Assistant/Promotion/PromotionBillQueryCondition.gspx?mode=goods")["params"];
			// The query condition page hands back its default parameters, and these are passed on
			// as they stand to the goods sale list.
			JToken goods = Rows(c, (string)c.Open("Assistant/Promotion/PromotionGoodsSale.gspx", condition)["datasource"]).Single(r => (string)r["pfullname"] == "品P01");
			Assert.Equal(16m, (decimal)goods["promototal"]);
			Assert.Equal(2m, (decimal)goods["promoqty"]);
			// monthly on the 2nd given weekday (mode 3, monthMode false), over the 10th to the 20th of a later month
			DateTime from = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 10).AddMonths(2);
			JObject p02 = Rows(c, (string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"]).Cast<JObject>().First(r => (string)r["usercode"] == "P02");
			object monthly = new
			{
				billname = "每月第二个", billdate = Day(0), number = "P2", btypeid = 0, ktypeid = 0, etypeid = 0, summary = "", promoMode = 3, monthMode = false, someday = 0, some = 2, someweek = (int)from.DayOfWeek, audit = false, save = true,
				promoStartDate = from.ToString("yyyy-MM-dd"), promoEndDate = from.AddDays(10).ToString("yyyy-MM-dd"), promoStartTime = "00:00:00", promoEndTime = "23:59:59",
				details = new[] { new { ptypeid = p02["id"], ucode = 1, promoprice = 2, comment = "" } }
			};
			// The weekday asked for is that of the 10th, and the range runs to the 20th of that
			// month.
			Assert.Equal(1, (int)c.Call(page, "Save", new { bill = monthly }));
		}

		[Fact]
		public void VipCardTypesCardsDiscountsIntegralAndConsumption()
		{
			Client c = BillTests.OpenCompany(host);
			BillTests.Buy(c);
			const string dir = "Assistant/VIPCard/";
			// Until a card type exists, card editing is refused with a request to set up a type
			// first.
			Assert.Equal("请先维护好卡的类型！", c.CallError(dir + "VIPManageEdit.gspx", "CheckCardType"));
			// Gold card type: discount 0.9 with auto discount on, and points at integralqty 1 per
			// pertotal 10.
			JToken type = c.Call(dir + "VIPTypeEdit.gspx", "Modify", new { data = new { cardtypename = "金卡", discount = 0.9, autodiscount = true, integral = true, pertotal = 10, integralqty = 1, integralaworke = 0, extend = false, limitperiodtime = 0 } });
			Assert.Equal("金卡", (string)Rows(c, (string)c.Open(dir + "VIPTypeList.gspx")["datasource"]).Single()["cardtypename"]);

			string customer = (string)Rows(c, (string)c.Open("BaseInfo/BTypeList.gspx")["dataSource"])[0]["id"];
			// The card starts with an initial total of 100, which the card list shows as its
			// current total.
			object card = new { cardno = "V001", handoutdate = Day(-1), validdate = Day(365), cardtypeid = type["cardtypeid"], cardtypename = "金卡", cardstate = 0, holdername = "张三", holderid = "", holdertel = "138", holderadd = "", comment = "", btypeid = customer, initotal = 100 };
			JToken saved = c.Call(dir + "VIPManageEdit.gspx", "Save", new { data = card });
			// A second card with the same number V001 is refused.
			Assert.Equal("已存在相同的卡号，请重新输入！", c.CallError(dir + "VIPManageEdit.gspx", "Save", new { data = card }));
			Assert.Equal(100m, (decimal)Rows(c, (string)c.Open(dir + "VIPManage.gspx")["datasource"]).Single()["nowtotal"]);
			// A card type that a card uses can't be deleted.
			Assert.Equal("该类型的卡已有使用，不能删除！", c.CallError(dir + "VIPTypeList.gspx", "Delete", new { cardtypeid = type["cardtypeid"] }));

			c.Call(dir + "VIPAutoDiscountEdit.gspx", "Save", new { data = new { cardtypeid = type["cardtypeid"], discountbegin = 0, discountend = 1000, discountrate = 0.95, comment = "" } });
			// A band of 500 to 2000 overlaps the saved band of 0 to 1000, so it is refused.
			Assert.Equal("同类型VIP卡的上下限金额起始不能交叉!", c.CallError(dir + "VIPAutoDiscountEdit.gspx", "Save", new { data = new { cardtypeid = type["cardtypeid"], discountbegin = 500, discountend = 2000, discountrate = 0.9, comment = "" } }));
			// GetTotal answers 1000, the upper bound of the one saved band.
			Assert.Equal(1000m, (decimal)c.Call(dir + "VIPAutoDiscountEdit.gspx", "GetTotal", new { cardtypeid = type["cardtypeid"] }));
			Assert.Single(Rows(c, (string)c.Open(dir + "VIPAutoDiscount.gspx")["datasource"]));

			string integrals = (string)c.Open(dir + "VIPIntegralManage.gspx")["datasource"];
			JObject points = (JObject)Rows(c, integrals).Single();
			// The expected 10 equals the initial 100 divided by pertotal 10, times integralqty 1.
			Assert.Equal(10m, (decimal)points["notusedqty"]);
			points["dealintegral"] = 4;
			points["dealwhat"] = 1;
			// Spending 4 of the 10 points (dealwhat 1) leaves 6, and the list then shows 4 used.
			Assert.Equal(6m, (decimal)c.Call(dir + "UseIntegral.gspx", "DealIntegral", new { data = points, pagerId = integrals })["notusedqty"]);
			Assert.Equal(4m, (decimal)Rows(c, integrals).Single()["UsedIntegral"]);
			c.Call(dir + "VIPIntegralManage.gspx", "GetDetail", new { cardid = saved["cardid"] });

			JToken info = c.Call("Bill/SaleBill.gspx", "GetVIPCardInfo", new { cardid = saved["cardid"] });
			// The card's discount comes back as 0.95, the band's rate, not the type's 0.9.
			Assert.Equal(0.95m, (decimal)info["discount"]);
			JObject sale = BillTests.NewBill(c, "Bill/SaleBill.gspx", BillTests.Line(BillTests.Goods(c, "Bill/SaleBill.gspx", "P01", c.Open("Bill/SaleBill.gspx")["bill"]["ktypeid"]), 2, 10));
			sale["vipcardid"] = saved["cardid"];
			sale["vipdiscount"] = info["discount"];
			Assert.Equal("ok", BillTests.Post(c, "Bill/SaleBill.gspx", sale));
			// The expected 120 is the initial 100 plus the sale of 2 × 10.
			Assert.Equal(120m, (decimal)Rows(c, (string)c.Open(dir + "VIPCardConsume.gspx")["datasource"]).Single()["NowTotal"]);
			Assert.Equal("使用", (string)c.Open(dir + "VIPCardConsumeDetail.gspx", new { cardid = saved["cardid"], begin = Day(-30), end = Day(0), cardno = "V001", cardstate = 0, holdername = "张三" })["cardstate"]);
			Assert.Equal(1, (int)c.Pager((string)c.Open(dir + "VIPCardConsumeAnalyse.gspx", new { begin = Day(-30), end = Day(0), cardid = saved["cardid"] })["datasource"])["count"]);
			Assert.Equal("V001", (string)Rows(c, (string)c.Open(dir + "VIPCardSelector.gspx")["datasource"]).Single()["CardNo"]);
		}

		[Fact]
		public void VipCardPhotoIsUploadedKeptAndShown()
		{
			Client c = host.NewCompany();
			const string dir = "Assistant/VIPCard/";
			JToken type = c.Call(dir + "VIPTypeEdit.gspx", "Modify", new { data = new { cardtypename = "银卡", discount = 1, autodiscount = false, integral = false, pertotal = 0, integralqty = 0, integralaworke = 0, extend = false, limitperiodtime = 0 } });
			string customer = (string)Rows(c, (string)c.Open("BaseInfo/BTypeList.gspx")["dataSource"])[0]["id"];
			byte[] photo = { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46, 0x00, 0x80, 0xC3, 0x28, 0xFE, 0xFF, 0xD9 };
			// The photo is uploaded before the card exists (cardid 0). The name the upload returns
			// is then saved with the card as imagename.
			JObject upload = c.Upload(dir + "FileUpload.gspx", "SaveData", "photo.jpg", photo, new { fileInfo = new { cardid = 0, singlefile = "loadfile" } });
			object card = new { cardno = "V002", handoutdate = Day(-1), validdate = Day(365), cardtypeid = type["cardtypeid"], cardtypename = "银卡", cardstate = 0, holdername = "李四", holderid = "", holdertel = "139", holderadd = "", comment = "", btypeid = customer, initotal = 0, imagename = (string)upload["result"] };
			string cardid = (string)c.Call(dir + "VIPManageEdit.gspx", "Save", new { data = card })["cardid"];
			Assert.True((bool)c.Open(dir + "VIPManageEdit.gspx?cardid=" + cardid)["imgvisible"]);
			// The image page must give back exactly the bytes that were uploaded.
			Assert.Equal(photo, c.Download(dir + "Image.gspx?cardid=" + cardid));
			// Passing the existing cardtypeid to Modify renames the type in place, and the list
			// still holds a single type.
			c.Call(dir + "VIPTypeEdit.gspx", "Modify", new { data = new { cardtypeid = type["cardtypeid"], cardtypename = "银卡二", discount = 1, autodiscount = false, integral = false, pertotal = 0, integralqty = 0, integralaworke = 0, extend = false, limitperiodtime = 0 } });
			Assert.Equal("银卡二", (string)Rows(c, (string)c.Open(dir + "VIPTypeList.gspx")["datasource"]).Single()["cardtypename"]);
		}
	}
}
