/*
 * Checks the product, stock, profit, comparison, month, discount, invoice, alarm and balance
 * reports against trades of known size. Trade's purchase comes to 62 and its sale to 30, and most
 * expected figures are derived from these. Report screens are opened with page parameters. Grid
 * follows the pager name a screen returns to read its rows, row count and a summary over all rows.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Narnia.Tests
{
	/// <summary>Reports, part two: product sale, purchase, in/out, stock, price, profit, compare and month reports.</summary>
	[Collection("host")]
	public class Report2Tests
	{
		readonly HostFixture host;

		public Report2Tests(HostFixture host)
		{
			this.host = host;
		}

		/// <summary>A company past its opening that bought 10 P01 at 5 and 4 P02 at 3, and sold 3 P01 at 8 and 1 P02 at 6.</summary>
		Client Trade()
		{
			Client c = BillTests.OpenCompany(host);
			Post(c, "Bill/StockBill.gspx", 10, 5, 4, 3);
			Post(c, "Bill/SaleBill.gspx", 3, 8, 1, 6);
			return c;
		}

		/// <summary>Posts a bill of qty1 P01 at price1 and qty2 P02 at price2 to the customer, through the bill screen.</summary>
		static void Post(Client c, string page, decimal qty1, decimal price1, decimal qty2, decimal price2)
		{
			JObject bill = (JObject)c.Open(page)["bill"];
			// The counterpart is found by exact search on its full name, and its id and name are
			// copied into the bill.
			JObject btype = (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "btype", filterstr = "淘宝客户", info = new { } });
			bill["btypeid"] = btype["id"];
			bill["bfullname"] = btype["fullname"];
			// Account, discount and freight amounts are zeroed and text fields blanked, so only
			// the goods lines make up the bill.
			foreach (string key in new[] { "atypeid", "atypetotal", "preference", "freightatypeid", "freightfee", "freightatypetotal" }) bill[key] = 0;
			foreach (string key in new[] { "atypetypeid", "freightatypetypeid", "summary", "comment" }) bill[key] = "";
			bill["details"] = new JArray(Line(c, page, bill["ktypeid"], "P01", qty1, price1), Line(c, page, bill["ktypeid"], "P02", qty2, price2));
			// The total is the sum of both lines, e.g. 10 × 5 + 4 × 3 = 62 for Trade's purchase.
			bill["total"] = qty1 * price1 + qty2 * price2;
			// Save answers with a list of messages; the last one must be of type ok.
			Assert.Equal("ok", (string)((JArray)c.Call(page, "Save", new { bill = bill })).Last["type"]);
		}

		static JObject Line(Client c, string page, JToken ktypeid, string code, decimal qty, decimal price)
		{
			// The goods are looked up by user code in the bill's stock, with partner and bill type
			// given as 0.
			JObject goods = (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "ptype", filterstr = code, info = new { mode = "usercode", ktypeid = ktypeid, btypeid = 0, vchtype = 0 } });
			// Every price field holds the same price, discount is 1 and tax is 0, so total,
			// dptotal and tptotal all equal qty × price.
			return JObject.FromObject(new
			{
				ptypeid = goods["id"], pfullname = goods["fullname"], ptypeunit = "个", unit = 1, unitrate = 1, qty = qty, assqty = qty,
				price = price, assprice = price, total = qty * price, discount = 1, dpprice = price, assdpprice = price, dptotal = qty * price,
				tpprice = price, asstpprice = price, tptotal = qty * price, tax = 0, taxtotal = 0, pstatus = false, comment = "", prop1 = 0, prop2 = 0, prop3 = 0
			});
		}

		static JObject Row(JObject page, string field, string value)
		{
			// Single throws unless exactly one row has the value, so a missing or duplicated row
			// fails the test.
			return (JObject)((JArray)page["rows"]).Single(r => (string)r[field] == value);
		}

		/// <summary>The page parameters a report screen gets for today's sale (querytype 1) or buy (0) bills.</summary>
		static object Today(int querytype, int reporttype)
		{
			string today = DateTime.Today.ToString("yyyy-MM-dd");
			// Start and end are both today, so the range covers only bills posted today.
			return new { mode = "", dlytype = new[] { 0, 1 }, StartDate = today, EndDate = today, filter = 0, leveal = 1, querytype = querytype, reporttype = reporttype };
		}

		static JObject Grid(Client c, string page, object pageParams)
		{
			// The opened screen returns the name of a pager, which Pager reads for the grid's
			// rows, count and summary.
			return c.Pager((string)c.Open(page, pageParams)["datasource"]);
		}

		[Fact]
		public void ProductsSaleReportTotalsTheSoldGoods()
		{
			Client c = Trade();
			JObject condition = (JObject)c.Open("Report/ProductsSaleQueryCondition.gspx")["params"];
			// The date range comes from the condition screen's defaults.
			JObject rows = Grid(c, "Report/ProductsSale.gspx", new { dlytype = new[] { 0, 1 }, StartDate = condition["StartDate"], EndDate = condition["EndDate"], filter = 0, leveal = 1, querytype = 1, reporttype = 0 });
			// P01 sold 3 at 8 = 24; adding P02's 6 makes the summary 30.
			Assert.Equal(24m, (decimal)Row(rows, "pusercode", "P01")["total"]);
			Assert.Equal(3m, (decimal)Row(rows, "pusercode", "P01")["qty"]);
			Assert.Equal(30m, (decimal)rows["summary"]["total"]);
			// Details opened for P01 echo its full name back in their parameters.
			JObject details = c.Open("Report/ProductsSaleDetails.gspx", new { pTypeid = Row(rows, "pusercode", "P01")["ptypeid"], bTypeid = 0, eTypeid = 0, kTypeid = 0, dlytype = new[] { 0, 1 }, StartDate = condition["StartDate"], EndDate = condition["EndDate"], filter = 0, pfullname = "品P01" });
			Assert.Equal("品P01", (string)details["params"]["fullname"]);
		}

		[Fact]
		public void PurchaseReportTotalsTheBoughtGoods()
		{
			Client c = Trade();
			JObject rows = Grid(c, "Report/ProductsIn.gspx", Today(0, 0));
			// P01 bought 10 at 5 = 50; the whole purchase is 62.
			Assert.Equal(50m, (decimal)Row(rows, "pusercode", "P01")["intotal"]);
			Assert.Equal(62m, (decimal)rows["summary"]["total"]);
		}

		[Fact]
		public void InAndOutReportsShowWhatWentOutAndCameIn()
		{
			Client c = Trade();
			JObject condition = (JObject)c.Open("Report/ProductsInAndOutCondition.gspx")["params"];
			JObject rows = Grid(c, "Report/ProductsInAndOut.gspx", new { dlytype = new[] { 0, 1 }, StartDate = condition["StartDate"], EndDate = condition["EndDate"], filter = 0, leveal = 1, querytype = 1, reporttype = 0 });
			// 3 P01 went out in the sale, and the list view shows the 10 that came in.
			Assert.Equal(3m, (decimal)Row(rows, "pusercode", "P01")["outqty"]);
			Assert.Equal(10m, (decimal)Row(Grid(c, "Report/ProductsInAndOutList.gspx", Today(1, 0)), "pusercode", "P01")["inqty"]);
		}

		[Fact]
		public void StockReportsShowWhatIsLeftAndItsCost()
		{
			Client c = Trade();
			JToken ktypeid = c.Open("Bill/StockBill.gspx")["bill"]["ktypeid"];
			// The line is built only to look up P01's id; its quantity and price are not used.
			JToken ptypeid = Line(c, "Bill/StockBill.gspx", ktypeid, "P01", 1, 1)["ptypeid"];
			JObject details = c.Open("Report/StockGoodsDetailsQuery.gspx", new { ptypeid = ptypeid, ktypeid = ktypeid, usercode = "P01", pfullname = "品P01" });
			// 10 bought less 3 sold leaves 7.
			Assert.Equal(7m, (decimal)details["datasource"][0]["qty"]);

			JObject state = Grid(c, "Report/StockStateReport.gspx", null);
			// At cost, P01's 7 × 5 = 35 and P02's 3 × 3 = 9, which makes 44 in all.
			Assert.Equal(35m, (decimal)Row(state, "usercode", "P01")["total"]);
			Assert.Equal(44m, (decimal)state["summary"]["total"]);
		}

		[Fact]
		public void StockAlarmReportShowsHowFarTheStockIsOverItsLimit()
		{
			Client c = Trade();
			JToken ktypeid = c.Open("Bill/StockBill.gspx")["bill"]["ktypeid"];
			JToken ptypeid = Line(c, "Bill/StockBill.gspx", ktypeid, "P01", 1, 1)["ptypeid"];
			// With an upper limit of 5, the 7 P01 in stock are 2 over.
			c.Call("Assistant/GoodsStockWarn.gspx", "SetWarn", new { warn = new { ptypeid = ptypeid, ktypeid = ktypeid, warnup = 5, warndown = 1 } });
			JObject rows = Grid(c, "Report/StockAlarmReport.gspx", new { querytype = "warnup", ktypeid = (string)ktypeid, stockname = "" });
			Assert.Equal(2m, (decimal)Row(rows, "usercode", "P01")["adjustqty"]);
		}

		[Fact]
		public void PriceReportListsEachSalePriceOfTheGoods()
		{
			Client c = Trade();
			string today = DateTime.Today.ToString("yyyy-MM-dd");
			JObject rows = Grid(c, "Report/ProductsAnalysePrice.gspx", new { querytype = 1, pricesort = 0, pTypeid = "00001", StartDate = today, EndDate = today });
			// The query returns a single row, and that row holds the sale price 8.
			Assert.Equal(8m, (decimal)((JArray)rows["rows"]).Single()["aprice"]);
		}

		[Fact]
		public void ProfitAndLossTakesTheCostOfSalesFromTheIncome()
		{
			Client c = Trade();
			// The three rows checked hold the income 30, the cost of sales 18 (3 × 5 + 1 × 3) and
			// the profit 30 − 18 = 12.
			JObject rows = Grid(c, "Report/ProfitAndLoss.gspx?mode=profit", null);
			Assert.Equal(30m, (decimal)Row(rows, "usercode", "301")["total"]);
			Assert.Equal(18m, (decimal)Row(rows, "usercode", "401")["total"]);
			Assert.Equal(12m, (decimal)Row(rows, "usercode", "502")["total"]);
		}

		[Fact]
		public void SaleCompareReportPutsTheSalesInTheirMonth()
		{
			Client c = Trade();
			Assert.Equal("品P01", (string)c.Open("Report/ProductsSaleCompareCondition.gspx", new { fullname = "品P01", isnullflag = 0 })["productName"]);
			JObject rows = Grid(c, "Report/ProductsSaleCompare.gspx", Today(1, 3));
			// This month's column holds the 30 sold and a quantity of 3 + 1 = 4.
			Assert.Equal(30m, (decimal)Row(rows, "project", "销售金额")["month1"]);
			Assert.Equal(4m, (decimal)Row(rows, "project", "销售数量")["month1"]);
		}

		[Fact]
		public void MonthReportsAndChartsSumTheSalesByMonth()
		{
			Client c = Trade();
			JObject condition = (JObject)c.Open("Report/ProductsMonthCondition.gspx?mode=psale")["params"];
			// The condition defaults are kept, with only dlytype overridden to [0, 1] as in the
			// other report calls.
			condition["dlytype"] = new JArray(0, 1);
			JObject month = Grid(c, "Report/ProductsSaleMonth.gspx", condition);
			Assert.Equal(24m, (decimal)Row(month, "pfullname", "品P01")["total1"]);
			Assert.Equal(30m, (decimal)month["summary"]["sumtotal"]);

			// The year report's gain is the 30 sold less the 18 cost, 12; the chart's first value
			// is the 30 sold.
			Assert.Equal(12m, (decimal)Grid(c, "Report/SaleYearReport.gspx", new { monthZero = false })["summary"]["GainTotal"]);
			JObject chart = c.Open("Report/SaleChartView.gspx", new { mode = "Y", monthZero = false });
			Assert.Equal(30m, (decimal)chart["chartDataSource"]["ChartItems"][0]["Coordinates"][0]["Value"]);
		}

		[Fact]
		public void ProductReportsOpenWithTheirConditionsDefaults()
		{
			Client c = Trade();
			JObject sale = (JObject)c.Open("Report/ProductsInAndSaleCondition.gspx?mode=psale")["params"];
			// Each report run only with its condition screen's defaults still finds today's
			// trades.
			Assert.Equal(30m, (decimal)Grid(c, "Report/ProductsSale.gspx", sale)["summary"]["total"]);
			JObject buy = (JObject)c.Open("Report/ProductsInAndSaleCondition.gspx?mode=pbuy")["params"];
			Assert.Equal(62m, (decimal)Grid(c, "Report/ProductsIn.gspx", buy)["summary"]["total"]);
			JObject month = (JObject)c.Open("Report/ProductsMonthCondition.gspx?mode=psale")["params"];
			Assert.Equal(30m, (decimal)Grid(c, "Report/ProductsSaleMonth.gspx", month)["summary"]["sumtotal"]);
		}

		[Fact]
		public void GridIsPagedAndItsSummaryCoversEveryRow()
		{
			Client c = Trade();
			string pager = (string)c.Open("Report/ProductsSale.gspx", Today(1, 0))["datasource"];
			// The second page holds one row and is ordered by pusercode. The count still reports
			// both rows, the page holds P02, and the summary totals 24 + 6 = 30 over both rows.
			JObject second = c.Pager(pager, 1, 1, null, "pusercode");
			Assert.Equal(2, (int)second["count"]);
			Assert.Equal("P02", (string)((JArray)second["rows"]).Single()["pusercode"]);
			Assert.Equal(30m, (decimal)second["summary"]["total"]);
		}

		/// <summary>Saves a gathering from the customer with the discount, then settles the amounts against its open sales in the order listed.</summary>
		static void Gathering(Client c, decimal preference, params decimal[] settled)
		{
			const string page = "Bill/GatheringBill.gspx";
			JObject btype = BillTests.BType(c, page);
			// The cash received is the settled amount less the discount, e.g. 5 + 6 − 1 = 10.
			string vchcode = BillTests.MoneyBill(c, page, 0, preference, new object[] { BillTests.Account(c, page, "现金", "Money"), settled.Sum() - preference });
			// The open sales are listed in order, and the first settled.Length of them get the
			// given amounts. Those sales are then saved as the gathering's balance.
			JArray sales = (JArray)c.Call(page, "LoadUngatheringBills", new { btypeid = btype["id"] });
			for (int i = 0; i < settled.Length; i++) sales[i]["total"] = settled[i];
			c.Call(page, "SaveBalance", new { bill = new { vchcode = vchcode, btypeid = btype["id"], gatheringdlys = new JArray(sales.Take(settled.Length)) } });
		}

		[Fact]
		public void SalePreferentialReportAddsEachGatheringDiscountOnce()
		{
			Client c = BillTests.OpenCompany(host);
			Post(c, "Bill/StockBill.gspx", 10, 5, 4, 3);
			Post(c, "Bill/SaleBill.gspx", 1, 8, 1, 6);
			Post(c, "Bill/SaleBill.gspx", 1, 8, 1, 6);
			// a discount of 1 on a gathering that settles both sales, and one of 2 on a gathering that settles one
			Gathering(c, 1, 5, 6);
			Gathering(c, 2, 3);
			string today = DateTime.Today.ToString("yyyy-MM-dd");
			JObject units = Grid(c, "Report/SalePreferentialQuery.gspx", new { page = 0, begin = today, end = today, etypeid = "", btypeid = "", efullname = "", bfullname = "" });
			JObject unit = Row(units, "fullname", "淘宝客户");
			Assert.Equal(28m, (decimal)unit["total"]);
			Assert.Equal(3m, (decimal)unit["preferentialtotal"]);
			Assert.Equal(25m, (decimal)unit["afterpreferentialtotal"]);
		}

		[Fact]
		public void SaleInvoiceQueryListsEverySoldLine()
		{
			Client c = Trade();
			string today = DateTime.Today.ToString("yyyy-MM-dd");
			JObject rows = Grid(c, "Report/ProductsSaleInvoiceQuery.gspx", new { btypeid = 0, begin = today, end = today, invoiceflag = 0, bfullname = "" });
			// Two sold lines, P01 and P02, totalling 30.
			Assert.Equal(2, (int)rows["count"]);
			Assert.Equal(30m, (decimal)rows["summary"]["total"]);
		}

		[Fact]
		public void AlarmCenterShowsNoAlarmWhenNoGoodsPassTheirLimits()
		{
			Client c = Trade();
			// No stock limits are set in this test, so nothing raises an alarm.
			Assert.False((bool)c.Open("Report/XAlermCenter.gspx", new { querytype = "warnup", ktypeid = "", stockname = "" })["hasalarm"]);
		}

		[Theory]
		[InlineData("ConsignBill", "ConsignBackBill", "ConsignBalanceList")]
		[InlineData("CommissionBill", "CommissionBackBill", "CommissionBalanceList")]
		public void BalanceListDropsOrKeepsTheGoodsAllReturned(string bill, string backBill, string screen)
		{
			Client c = Trade();
			// Everything sent out, 2 P01 and 1 P02, comes back, so both goods end at zero.
			Post(c, "Bill/" + bill + ".gspx", 2, 9, 1, 6);
			Post(c, "Bill/" + backBill + ".gspx", 2, 9, 1, 6);
			string today = DateTime.Today.ToString("yyyy-MM-dd");
			JToken btypeid = BillTests.BType(c, "Bill/SaleBill.gspx")["id"];
			string list = (string)c.Open("Report/" + screen + ".gspx?btypeid=" + btypeid + "&btypename=x&beginDate=" + today + "&endDate=" + today + "&listtype=0&partypeid=")["list"];
			// Showtype 1 leaves out both goods fully returned, and showtype 2 lists them both.
			Assert.Equal(0, (int)c.Pager(list, 0, 50, new { showtype = "1" })["count"]);
			Assert.Equal(2, (int)c.Pager(list, 0, 50, new { showtype = "2" })["count"]);
		}

		[Fact]
		public void ConsignBalanceLeavesOutOfTheZeroListTheGoodsBroughtBackBeforeTheRange()
		{
			Client c = Trade();
			Post(c, "Bill/ConsignBill.gspx", 2, 9, 1, 6);
			Post(c, "Bill/ConsignBackBill.gspx", 2, 9, 1, 6);
			string tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
			JToken btypeid = BillTests.BType(c, "Bill/SaleBill.gspx")["id"];
			// The range starts tomorrow, after the goods went out and came back today, so even the
			// showtype 2 list is empty.
			string list = (string)c.Open("Report/ConsignBalance.gspx?btypeid=" + btypeid + "&btypename=x&beginDate=" + tomorrow + "&endDate=" + tomorrow)["list"];
			Assert.Equal(0, (int)c.Pager(list, 0, 50, new { showtype = "2" })["count"]);
		}

		[Fact]
		public void SaleReportRefusesAMonthNotYetOpen()
		{
			Client c = host.NewCompany();
			// Month 1 passes while month 5 is refused with the given message.
			c.Call("Report/SaleReportCondition.gspx", "CheckMonth", new { month = 1 });
			Assert.Equal("请输入合法的月份！", c.CallError("Report/SaleReportCondition.gspx", "CheckMonth", new { month = 5 }));
		}
	}
}
