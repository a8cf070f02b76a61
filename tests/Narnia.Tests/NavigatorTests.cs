/*
 * Drives the navigator pages, the admin side panels, the shop data upgrade and the monitor through
 * HTTP clients of the shared host, each test on its own newly registered company. Bill-based tests
 * build their data with BillTests helpers. Their figures start from the purchase made by
 * BillTests.Buy, which the panels report as 62 for 14 items. The sales, returns and payments
 * posted here are then added on top of that purchase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Narnia.Tests
{
	/// <summary>The navigator, the admin panels, the monitor and the admin service.</summary>
	[Collection("host")]
	public class NavigatorTests
	{
		private readonly HostFixture host;

		public NavigatorTests(HostFixture host)
		{
			this.host = host;
		}

		[Fact]
		public void NavigatorShowsTheAdminEveryMenu()
		{
			Client c = host.NewCompany();
			foreach (string page in new[] { "Navigator.gspx", "NavigatorG5.gspx" })
			{
				JObject context = c.Open(page);
				// Both navigator pages must show the admin the sale bill entry and every report
				// view flag set to true.
				Assert.True((bool)context["power_BillInput"]["SaleBill"]);
				Assert.All(((JObject)context["power_ReportView"]).Properties(), p => Assert.True((bool)p.Value));
				Assert.True((bool)context["isAdmin"]);
			}
			Assert.Equal("0", (string)c.Open("Navigatorvip.gspx")["blankHeight"]);
			// CheckPower answers true for a known power and false for a name that is not one.
			Assert.True((bool)c.Call("Navigatorvip.gspx", "CheckPower", new { type = "power_StockState" }));
			Assert.False((bool)c.Call("Navigatorvip.gspx", "CheckPower", new { type = "power_Unknown" }));
		}

		[Fact]
		public void SysinfoPanelListsUsersAndTheirLogins()
		{
			Client c = host.NewCompany();
			JObject context = c.Open("adminNavigator/leftSysinfo.gspx");
			// A new company has exactly one user, its admin; Single fails on any other count.
			Assert.Equal(c.AdminName, (string)context["list"].Single()["FullName"]);
			// NewCompany logs in again after registering, so the head of the log must be a login
			// entry.
			Assert.Equal("登陆", (string)context["userLoginLog"].First()["type"]);
		}

		[Fact]
		public void AdminPanelsSumTheCompanysBills()
		{
			Client c = BillTests.OpenCompany(host);
			BillTests.Buy(c);
			JToken ktypeid = c.Open("Bill/SaleBill.gspx")["bill"]["ktypeid"];
			JObject sale = BillTests.NewBill(c, "Bill/SaleBill.gspx", BillTests.Line(BillTests.Goods(c, "Bill/SaleBill.gspx", "P01", ktypeid), 3, 8));
			Assert.Equal("ok", BillTests.Post(c, "Bill/SaleBill.gspx", sale));

			JObject buy = c.Open("adminNavigator/leftInStockPanel.gspx");
			// 62 and 14 are the money and item count of the purchase made by BillTests.Buy.
			Assert.Equal("62", (string)buy["buytotal"]);
			Assert.Equal("14", (string)buy["qty"]);
			// the payable of the last 7 days: the 62 bought today
			Assert.Equal("62", (string)buy["paytotal"]);
			JObject sold = c.Open("adminNavigator/leftSalePanel.gspx");
			// 3 sold at 8 gives 24.
			Assert.Equal("24", (string)sold["saletotal"]);
			JObject stock = c.Open("adminNavigator/leftStockPanel.gspx");
			// Stock at cost: the 62 bought less 15 for the 3 P01 sold at cost 5 leaves 47.
			Assert.Equal("47", (string)stock["stocktotal"]);
			JObject money = c.Open("adminNavigator/leftMoneyPanel.gspx");
			// No cash bill was posted, so the cash total stays 0.
			Assert.Equal("0", (string)money["cashtotal"]);
		}

		[Fact]
		public void StockPanelTurnoverSumsTheMonthsSalesAndReturnsOfAProduct()
		{
			Client c = SoldAndSentBack(host);
			// P01's cost out this month: 15 sold and 5 sent back
			JToken month = c.Open("adminNavigator/leftStockPanel.gspx")["listptypesalebuy"].Single();
			Assert.Equal("品P01", (string)month["fullname"]);
			// 20 is the cost 15 of the 3 sold plus the cost 5 of the 1 sent back.
			Assert.Equal(20m, (decimal)month["total"]);
		}

		/// <summary>A company that bought, then sold 3 of P01 (cost 15) and sent 1 back to the supplier (cost 5) this month.</summary>
		internal static Client SoldAndSentBack(HostFixture host)
		{
			Client c = BillTests.OpenCompany(host);
			BillTests.Buy(c);
			JToken ktypeid = c.Open("Bill/SaleBill.gspx")["bill"]["ktypeid"];
			Assert.Equal("ok", BillTests.Post(c, "Bill/SaleBill.gspx", BillTests.NewBill(c, "Bill/SaleBill.gspx", BillTests.Line(BillTests.Goods(c, "Bill/SaleBill.gspx", "P01", ktypeid), 3, 8))));
			const string back = "Bill/StockBackBill.gspx";
			// The return line takes 1 P01 at 5, its purchase cost.
			Assert.Equal("ok", BillTests.Post(c, back, BillTests.NewBill(c, back, BillTests.Line(BillTests.Goods(c, back, "P01", ktypeid), 1, 5))));
			return c;
		}

		/// <summary>Buys 62 from the customer, sells it 24 on credit and pays it 50 (30 cash, 20 bank).</summary>
		Client BuySellAndPay()
		{
			Client c = BillTests.OpenCompany(host);
			BillTests.Buy(c);
			JToken ktypeid = c.Open("Bill/SaleBill.gspx")["bill"]["ktypeid"];
			Assert.Equal("ok", BillTests.Post(c, "Bill/SaleBill.gspx", BillTests.NewBill(c, "Bill/SaleBill.gspx", BillTests.Line(BillTests.Goods(c, "Bill/SaleBill.gspx", "P01", ktypeid), 3, 8))));
			const string page = "Bill/PaymentBill.gspx";
			// The two account and amount pairs make up the 50 paid.
			BillTests.MoneyBill(c, page, 0, BillTests.Account(c, page, "现金", "Money"), 30m, BillTests.Account(c, page, "支付宝", "Money"), 20m);
			return c;
		}

		[Fact]
		public void InStockPanelTakesThePaymentsFromTheMonthsPayable()
		{
			Client c = BuySellAndPay();
			// a gathering from the same customer pays nothing
			BillTests.MoneyBill(c, "Bill/GatheringBill.gspx", 0, BillTests.Account(c, "Bill/GatheringBill.gspx", "现金", "Money"), 20m);
			JObject row = (JObject)((JArray)c.Call("adminNavigator/leftInStockPanel.gspx", "doChangePayBtype", new { key = "0" })).Single();
			// The payable is the 62 bought less the 50 paid, which leaves 12; as the only row it
			// carries 100 percent.
			Assert.Equal(12m, (decimal)row["aptotal"]);
			Assert.Equal(100m, (decimal)row["proportion"]);
		}

		[Fact]
		public void SalePanelReceivableLeavesOutThePayments()
		{
			Client c = BuySellAndPay();
			JObject row = (JObject)((JArray)c.Call("adminNavigator/leftSalePanel.gspx", "doQueryPayBtype", new { key = "0" })).Single();
			// The receivable is the full 24 sold on credit; the 50 paid does not reduce it.
			Assert.Equal(24m, (decimal)row["artotal"]);
			Assert.Equal(100m, (decimal)row["proportion"]);
		}

		[Fact]
		public void ShopDataUpgradeRebuildsProductsBeforeTheBooksAreOpened()
		{
			Client c = host.NewCompany();
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			foreach (string code in new[] { "U1", "U2" })
				c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = new
				{
					fullname = "货" + code, name = "货" + code, usercode = code, namepy = "", standard = "", type = "", area = "", supplyinfo = "", comment = "", prop1_enabled = false, prop2_enabled = false, prop3_enabled = false, taobao_cid = 0, createtype = 0, pic_url = "",
					unit1 = "个", preprice = 10, units = new object[] { new { ucode = 1, uname = "个", urate = 1, barcode = "", preprice = 10, preprice2 = 0, preprice3 = 0, preprice4 = 0 } }
				}, selectedTypeId = "" });
			c.Open("Assistant/Eshop5Upgrade.gspx");
			// The upgrade runs while the opening period is still open, and both inserted products
			// are still listed after it.
			c.Call("Assistant/Eshop5Upgrade.gspx", "Upgrade", new { delStopPtype = false });
			Assert.Equal(2, (int)c.Pager((string)c.Open("BaseInfo/PTypeList.gspx")["dataSource"])["count"]);
			// Closing the opening period as of yesterday makes the next upgrade fail with the
			// given message.
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = DateTime.Today.AddDays(-1) });
			Assert.Equal("系统升级之前请先进行年节存操作!", c.CallError("Assistant/Eshop5Upgrade.gspx", "Upgrade", new { delStopPtype = false }));
		}

		[Fact]
		public void ShopDataUpgradeKeepsEveryPartnersOpeningConsignmentOfAProperty()
		{
			Client c = host.NewCompany();
			string red, shirt = IniPeriodTests.RedShirt(c, out red);
			var agents = new[] { new { name = "代销甲", qty = 3 }, new { name = "代销乙", qty = 2 } };
			var ids = new Dictionary<string, string>();
			foreach (var agent in agents)
			{
				string id = ids[agent.name] = IniPeriodTests.NewCustomer(c, agent.name);
				c.Open("IniPeriod/CommissionIniInput.gspx?type=1&ptypeid=" + shirt + "&btypeid=" + id);
				// Each partner's opening consignment is all of the red property, valued at 10
				// apiece, e.g. 3 for 30.
				c.Call("IniPeriod/CommissionIniInput.gspx", "Save", new { data = new { ptypeid = shirt, btypeid = id, initype = 1, qty = agent.qty, price = 0, taxtotal = agent.qty * 10, costtotal = agent.qty * 10, details = new[] { new { prop1 = red, prop2 = "0", prop3 = "0", qty = agent.qty } } } });
			}
			c.Open("Assistant/Eshop5Upgrade.gspx");
			c.Call("Assistant/Eshop5Upgrade.gspx", "Upgrade", new { delStopPtype = false });
			// the red T恤 is now a product of its own under the class T恤, and each partner keeps what it holds
			foreach (var agent in agents)
			{
				// The list is filtered by partner, and its single shirt row must hold exactly that
				// partner's quantity, 3 or 2.
				JToken row = c.Pager((string)c.Open("IniPeriod/IniCommission.gspx?type=1")["list"], 0, 50, new { btypeid = ids[agent.name] })["rows"].Single(r => (string)r["fullname"] == "T恤");
				Assert.Equal(agent.qty, (decimal)row["qty"]);
			}
		}

		[Fact]
		public void MonitorAndAdminServiceAnswerWithoutLogin()
		{
			// A company is registered first, then a client with no session reads both pages.
			host.NewCompany();
			Client c = host.NewClient();
			Assert.Equal("1", c.Text("Monitor.gspx"));
			string status = (string)c.Call("AdminService.gspx", "GetServerStatus");
			// The status text is two whole numbers after fixed labels.
			Assert.Matches(@"^在线 \d+，最高 \d+$", status);
		}
	}
}
