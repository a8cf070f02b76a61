/*
 * Drives the program's report screens through a Client on a shared HostFixture and checks their
 * figures against bills the tests post themselves. Most tests start from Trade, so the expected
 * numbers come from its purchase and sale plus whatever the test adds. PostWith builds a bill from
 * the blank bill the screen returns on open. It fills in the customer found by BType and one line
 * per product, then saves and expects "ok" as the last message. Each screen returns a pager id in
 * "datasource" or "list", and Pager or Rows then reads rows, count and footer summary from that
 * id.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace Narnia.Tests
{
	/// <summary>Reports A to O: account, customer, employee, commission, current-account, order and stock-check screens over bills the program posted.</summary>
	[Collection("host")]
	public class Report1Tests
	{
		/// <summary>
		/// The shared host injected by xunit for the "host" collection; tests get their company
		/// from it, directly or through BillTests.OpenCompany.
		/// </summary>
		readonly HostFixture host;
		/// <summary>
		/// The report window is the 30 days up to today, formatted yyyy-MM-dd as the screens and
		/// query strings take dates.
		/// </summary>
		static readonly string D0 = DateTime.Today.AddDays(-30).ToString("yyyy-MM-dd"), D1 = DateTime.Today.ToString("yyyy-MM-dd");

		public Report1Tests(HostFixture host)
		{
			this.host = host;
		}

		/// <summary>
		/// Looks up the one customer the tests trade with by its exact name through the given
		/// screen; the result supplies the id and fullname used on bills and as a report filter.
		/// </summary>
		static JObject BType(Client c, string page)
		{
			return (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "btype", filterstr = "淘宝客户", info = new { } });
		}

		/// <summary>Posts a bill of the screen (the customer 淘宝客户) with lines of (product code, qty, price[, more line fields]).</summary>
		static JArray Post(Client c, string page, params object[][] lines)
		{
			return PostWith(c, page, new { }, lines);
		}

		/// <summary>Posts as Post does, with the bill fields given (e.g. preference) set over the defaults.</summary>
		static JArray PostWith(Client c, string page, object billFields, params object[][] lines)
		{
			// Starts from the blank bill the screen returns, so the store (ktypeid) and other
			// defaults come from the program; that store is reused below to look up each product.
			JObject bill = (JObject)c.Open(page)["bill"];
			JObject btype = BType(c, page);
			bill["btypeid"] = btype["id"];
			bill["bfullname"] = btype["fullname"];
			// Sets the payment, preference and freight fields to 0 and the text fields to empty,
			// so a saved bill carries only its lines; Merge then lets billFields override any of
			// them, as preference = 2 does in the month-compare test.
			foreach (string name in new[] { "atypeid", "atypetotal", "preference", "freightatypeid", "freightfee", "freightatypetotal" }) bill[name] = 0;
			foreach (string name in new[] { "atypetypeid", "freightatypetypeid", "summary", "comment" }) bill[name] = "";
			bill.Merge(JObject.FromObject(billFields));
			JArray details = new JArray();
			foreach (object[] l in lines)
			{
				// Finds the product by its user code in the bill's store; each line array holds
				// the code in l[0], the quantity in l[1] and the price in l[2].
				JObject goods = (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "ptype", filterstr = l[0], info = new { mode = "usercode", ktypeid = bill["ktypeid"], btypeid = 0, vchtype = 0 } });
				decimal qty = Convert.ToDecimal(l[1]), price = Convert.ToDecimal(l[2]);
				// Every price column (base, discounted, taxed) is the given price, with discount 1
				// and tax 0, so each total is qty × price: 3 P01 at 8 gives 24.
				JObject line = JObject.FromObject(new
				{
					ptypeid = goods["id"], pfullname = goods["fullname"], ptypeunit = "个", unit = 1, unitrate = 1, qty = qty, assqty = qty,
					price = price, assprice = price, total = qty * price, discount = 1, dpprice = price, assdpprice = price, dptotal = qty * price,
					tpprice = price, asstpprice = price, tptotal = qty * price, tax = 0, taxtotal = 0, pstatus = false, comment = "", prop1 = 0, prop2 = 0, prop3 = 0
				});
				// An optional fourth element overrides line fields; the order test uses it to tie
				// a sale line to an order line through ordercode and orderdlycode.
				if (l.Length > 3) line.Merge(JObject.FromObject(l[3]));
				details.Add(line);
			}
			bill["details"] = details;
			// The bill total is the sum of its line totals; the purchase in Trade comes to 10 × 5
			// + 4 × 3 = 62.
			bill["total"] = details.Sum(d => (decimal)d["total"]);
			// Save returns a list of messages, and the last one must be typed "ok"; callers read
			// vchcode from that same last entry.
			JArray result = (JArray)c.Call(page, "Save", new { bill = bill });
			Assert.Equal("ok", (string)result.Last["type"]);
			return result;
		}

		/// <summary>Buys 10 P01 at 5 and 4 P02 at 3 (62 payable), then sells 3 P01 at 8 and 1 P02 at 6 (30 receivable).</summary>
		Client Trade()
		{
			// The goods sold cost 3 × 5 + 1 × 3 = 18 against income of 30, which gives the profit
			// of 12 that several tests expect; 62 bought against 30 sold leaves the net 32 the
			// receivable grid shows.
			Client c = BillTests.OpenCompany(host);
			Post(c, "Bill/StockBill.gspx", new object[] { "P01", 10, 5 }, new object[] { "P02", 4, 3 });
			Post(c, "Bill/SaleBill.gspx", new object[] { "P01", 3, 8 }, new object[] { "P02", 1, 6 });
			return c;
		}

		/// <summary>
		/// Reads the rows of a pager with Pager's default paging arguments.
		/// </summary>
		static JArray Rows(Client c, JToken pagerId)
		{
			return (JArray)c.Pager((string)pagerId)["rows"];
		}

		/// <summary>
		/// The receivable grid nets the 62 purchase against the 30 sale for the one customer:
		/// arTotal stays 0 and apTotal is 32, whether the screen is opened with parid "0" or
		/// without it.
		/// </summary>
		[Fact]
		public void ReceivableGridNetsTheCustomerAndAccountDetailRunsTheBalance()
		{
			Client c = Trade();
			JObject screen = c.Open("Report/AccountReceivableQuery.gspx", new { bfullname = "", parid = "0" });
			JObject grid = c.Pager((string)screen["datasource"]);
			Assert.Equal(0m, (decimal)grid["summary"]["arTotal"]);
			Assert.Equal(32m, (decimal)grid["summary"]["apTotal"]);
			// opened without a parent, as the menu opens it
			Assert.Equal(32m, (decimal)c.Pager((string)c.Open("Report/AccountReceivableQuery.gspx", new { bfullname = "" })["datasource"])["summary"]["apTotal"]);

			JToken btypeid = BType(c, "Bill/SaleBill.gspx")["id"];
			// The account detail runs a balance over the window: the purchase takes it to −62, and
			// the sale adds 30 to reach −32.
			JObject detail = c.Open("Report/AtypeAccountDetail.gspx?id=" + screen["recAtypeid"] + "&btypeid=" + btypeid + "&begindate=" + D0 + "&enddate=" + D1);
			Assert.Equal(new[] { -62m, -32m }, Rows(c, detail["datasource"]).Select(r => (decimal)r["total"]));
			// from tomorrow on, the customer's receivable detail opens on the balance the bills left
			string tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
			// preTotal comes back as a string; with both dates set to tomorrow no bill falls in
			// the range, so the detail opens on the −32 the two bills left.
			Assert.Equal("-32", (string)c.Open("Report/AccountDetail.gspx?id=" + screen["recAtypeid"] + "&btypeid=" + btypeid + "&begindate=" + tomorrow + "&enddate=" + tomorrow + "&op=ar&direct=ar")["preTotal"]);
		}

		/// <summary>
		/// There is one customer row: 3 + 1 = 4 units sold for 30, so the average price is 30 / 4 =
		/// 7.5; the buy query's footer sums the 62 bought.
		/// </summary>
		[Fact]
		public void CustomerSaleAndSupplierBuyQueriesTotalTheBills()
		{
			Client c = Trade();
			JObject sale = c.Open("Report/BTypeSaleQuery.gspx", new { StartDate = D0, EndDate = D1, mode = "0", dlytype = new[] { 0, 1 }, leveal = "1", filter = "0", reporttype = "0", querytype = "1" });
			JObject row = (JObject)Rows(c, sale["datasource"]).Single();
			Assert.Equal(4m, (decimal)row["outqty"]);
			Assert.Equal(7.5m, (decimal)row["price"]);
			JObject buy = c.Open("Report/BTypeInQuery.gspx", new { StartDate = D0, EndDate = D1, mode = "0", dlytype = new[] { 0, 1 }, leveal = "1", filter = "0", reporttype = "0", querytype = "0" });
			Assert.Equal(62m, (decimal)c.Pager((string)buy["datasource"])["summary"]["intotal"]);
		}

		/// <summary>
		/// The bills land in the row named 其它, with income 30 and profit 30 − 18 = 12; the
		/// department report's footer earntotal matches the 12.
		/// </summary>
		[Fact]
		public void EmployeeAndDepartmentReportsWorkOutTheSaleProfit()
		{
			Client c = Trade();
			JObject employees = c.Open("Report/EmployeeSaleStatistics.gspx?beginDate=" + D0 + "&endDate=" + D1);
			JObject other = (JObject)Rows(c, employees["datasource"]).Single(r => (string)r["fullname"] == "其它");
			Assert.Equal(30m, (decimal)other["income"]);
			Assert.Equal(12m, (decimal)other["profit"]);
			JObject business = c.Open("Report/DepartmentSale.gspx?begindate=" + D0 + "&enddate=" + D1);
			Assert.Equal(12m, (decimal)c.Pager((string)business["datasource"])["summary"]["earntotal"]);
		}

		/// <summary>
		/// There is one row per sale line in bill order, 3 × 8 = 24 then 1 × 6 = 6, each typed 销售;
		/// passing both paper filters as false to the pager leaves no rows.
		/// </summary>
		[Fact]
		public void SaleDetailListsEachBillLine()
		{
			Client c = Trade();
			JObject screen = c.Open("Report/KTypeSaleDetails.gspx", new { StartDate = D0, EndDate = D1 });
			JArray rows = Rows(c, screen["datasource"]);
			Assert.Equal(new[] { 24m, 6m }, rows.Select(r => (decimal)r["total"]));
			Assert.All(rows, r => Assert.Equal("销售", (string)r["vchtypename"]));
			// neither sales nor sale returns ticked
			Assert.Empty(c.Pager((string)screen["datasource"], 0, 50, new { salePaper = false, saleAndOutPaper = false })["rows"]);
		}

		/// <summary>
		/// The ledger holds one row per bill line: two purchase lines, two sale lines and the new 2
		/// × 8 = 16 sale, five in all. Pager(id, 4, 2) returns only the fifth row, the −16 sale,
		/// while count and footer span every row: addcol is 30 + 16 = 46 and deccol is the 62
		/// purchase.
		/// </summary>
		[Fact]
		public void CurrentAccountPagesTheLedgerAndSumsItOverAllPages()
		{
			Client c = Trade();
			Post(c, "Bill/SaleBill.gspx", new object[] { "P01", 2, 8 });
			// The condition screen's end date defaults to today.
			JObject condition = c.Open("Report/CurrentAccountCondition.gspx?BtypeId=0&BtypeName=x");
			Assert.Equal(DateTime.Today, DateTime.Parse((string)condition["params"]["end"]));

			JToken btypeid = BType(c, "Bill/SaleBill.gspx")["id"];
			JObject screen = c.Open("Report/CurrentAccount.gspx?id=" + btypeid + "&begindate=" + D0 + "&enddate=" + D1 + "&selectedclass=false");
			JObject page = c.Pager((string)screen["datasource"], 4, 2);
			Assert.Equal(5, (int)page["count"]);
			Assert.Equal(-16m, (decimal)((JArray)page["rows"]).Single()["total"]);
			Assert.Equal(46m, (decimal)page["summary"]["addcol"]);
			Assert.Equal(62m, (decimal)page["summary"]["deccol"]);
		}

		/// <summary>
		/// The consignment sends 2 P01 at 9 (18) and the commission bill 1 P02 at 4.
		/// CommissionBtype with type=1 totals the 18, and the two balance screens give nowtotal 4
		/// for P02 and 18 for P01.
		/// </summary>
		[Fact]
		public void CommissionAndConsignmentBalancesCountTheGoodsSentOut()
		{
			Client c = Trade();
			Post(c, "Bill/ConsignBill.gspx", new object[] { "P01", 2, 9 });
			Post(c, "Bill/CommissionBill.gspx", new object[] { "P02", 1, 4 });
			JObject customers = c.Open("Report/CommissionBtype.gspx?type=1");
			Assert.Equal(18m, (decimal)c.Pager((string)customers["list"])["summary"]["total"]);
			JObject balance = c.Open("Report/CommissionBalance.gspx?btypeid=" + BType(c, "Bill/SaleBill.gspx")["id"] + "&btypename=x&beginDate=" + D0 + "&endDate=" + D1);
			Assert.Equal(4m, (decimal)Rows(c, balance["list"]).Single(r => (string)r["usercode"] == "P02")["nowtotal"]);
			JObject consign = c.Open("Report/ConsignBalance.gspx?btypeid=" + BType(c, "Bill/SaleBill.gspx")["id"] + "&btypename=x&beginDate=" + D0 + "&endDate=" + D1);
			Assert.Equal(18m, (decimal)Rows(c, consign["list"]).Single(r => (string)r["usercode"] == "P01")["nowtotal"]);
		}

		/// <summary>
		/// Adds a class C1 under the root "00000", then P03 inside C1. The commission bill holds
		/// P01 and P03, so listing with partypeid set to C1 must return only P03.
		/// </summary>
		[Fact]
		public void CommissionBalanceListKeepsToTheChosenClass()
		{
			Client c = Trade();
			string classTypeId = "00000";
			foreach (string code in new[] { "C1", "P03" })
			{
				c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=" + classTypeId);
				string typeid = (string)c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = new
				{
					fullname = "品" + code, name = "品" + code, usercode = code, namepy = "", standard = "", type = "", area = "", supplyinfo = "", comment = "", prop1_enabled = false, prop2_enabled = false, prop3_enabled = false, taobao_cid = 0, createtype = 0, pic_url = "",
					unit1 = "个", preprice = 10, units = new object[] { new { ucode = 1, uname = "个", urate = 1, barcode = "", preprice = 10, preprice2 = 0, preprice3 = 0, preprice4 = 0 } }
				}, selectedTypeId = "" });
				// classTypeId switches to C1's id after the first insert, so the second pass opens
				// the add screen with C1 as P03's parent; C1 has to be inserted first for this to
				// work.
				if (code == "C1") classTypeId = typeid;
			}
			Post(c, "Bill/CommissionBill.gspx", new object[] { "P01", 2, 4 }, new object[] { "P03", 1, 4 });
			JObject list = c.Open("Report/CommissionBalanceList.gspx?btypeid=" + BType(c, "Bill/SaleBill.gspx")["id"] + "&btypename=x&beginDate=" + D0 + "&endDate=" + D1 + "&listtype=1&partypeid=" + classTypeId);
			Assert.Equal("P03", (string)Rows(c, list["list"]).Single()["usercode"]);
		}

		/// <summary>
		/// Orders 5 P01 at 9, then sells 2 at 9 linked to the order by its vchcode and by the
		/// line's dlyorder, read back from the saved order. The execution screen shows that sale's
		/// 2 × 9 = 18.
		/// </summary>
		[Fact]
		public void OrderExecutionListsTheSaleMadeFromTheOrder()
		{
			Client c = Trade();
			// The condition screen titles itself from vchtype=saleorder.
			Assert.Equal("销售订单统计条件", (string)c.Open("Report/OrderStatisticCondition.gspx?vchtype=saleorder")["title"]);
			JToken order = Post(c, "Bill/SaleOrderBill.gspx", new object[] { "P01", 5, 9 }).Last["vchcode"];
			JToken orderLine = c.Open("Bill/SaleOrderBill.gspx?Vchcode=" + order)["bill"]["details"][0]["dlyorder"];
			Post(c, "Bill/SaleBill.gspx", new object[] { "P01", 2, 9, new { ordercode = order, orderdlycode = orderLine } });
			JObject screen = c.Open("Report/OrderExecInfo.gspx", new { vchcode = order });
			Assert.Equal(18m, (decimal)Rows(c, screen["datasource"]).Single()["total"]);
		}

		/// <summary>
		/// On a company with no bills, Mode=area is not a kind the fee layout accepts, so opening
		/// the screen throws PageException with the program's message.
		/// </summary>
		[Fact]
		public void FeeLayoutOfAnUnknownKindIsRefused()
		{
			Client c = host.NewCompany();
			PageException refused = Assert.Throws<PageException>(() => c.Open("Report/AccountLayoutQuery.gspx?Mode=area&BeginDate=" + D0 + "&EndDate=" + D1));
			Assert.Equal("未知的查询类型！", refused.Message);
		}

		/// <summary>
		/// Imports one customer with an opening receivable of 300 from a generated xls whose
		/// headers follow the import layout, with bchecked set. The balance sheet in asset mode
		/// then shows the 300 on the row coded 105.
		/// </summary>
		[Fact]
		public void BalanceSheetBeforeTheBooksAreOpenedShowsTheOpeningFigures()
		{
			Client c = host.NewCompany();
			string[] headers = { "一级类别", "二级类别", "三级类别", "四级类别", "往来单位编号", "往来单位全名", "联系人", "简名", "电话", "手机", "地址", "电子邮件", "开户行及账号", "备注", "税号", "期初应收款" };
			byte[] customers = BaseInfoTests.Workbook("往来单位", headers, new[] { "", "", "", "", "C1", "欠款户", "", "", "", "", "", "", "", "", "", "300" });
			c.Upload("BaseInfo/ImportBaseInfo.gspx", "SaveFile", "customers.xls", customers, new { fileInfo = new { loadfile = "loadfile", pchecked = false, bchecked = true } });
			c.Pager((string)c.Open("IniPeriod/IniAsset.gspx")["datasource"]);
			// Asks for up to 100 rows from offset 0, so the row coded 105 is within the page read.
			JObject sheet = c.Pager((string)c.Open("Report/ProfitAndLoss.gspx?mode=asset")["datasource"], 0, 100);
			Assert.Equal(300m, (decimal)sheet["rows"].Single(r => (string)r["usercode"] == "105")["total"]);
		}

		/// <summary>
		/// The extra sale carries a preference of 2. The fee comparison counts it under 销售优惠 in
		/// month01, and the chart in the same mode plots 2 as its first coordinate. Mode Cash is
		/// refused with the unknown-kind message.
		/// </summary>
		[Fact]
		public void MonthCompareSumsTheFeeAccountsOfThePeriodAndRefusesAnUnknownMode()
		{
			Client c = Trade();
			PostWith(c, "Bill/SaleBill.gspx", new { preference = 2 }, new object[] { "P01", 1, 8 });
			// Month NN is accounting period NN; the company is in its first period (this month).
			JObject screen = c.Open("Report/ComparePerMonth.gspx?mode=Fee");
			Assert.Equal("费用支出", (string)screen["caption"]);
			Assert.Equal(2m, (decimal)screen["datasource"].Single(r => (string)r["fullname"] == "销售优惠")["month01total"]);
			JObject chart = c.Open("Report/ComparePerMonthChart.gspx?mode=Fee");
			Assert.Equal(2.0, (double)chart["chartDataSource"]["ChartItems"].Single(i => (string)i["Title"] == "销售优惠")["Coordinates"][0]["Value"]);
			Assert.Equal("未知的查询类型！", Assert.Throws<PageException>(() => c.Open("Report/ComparePerMonth.gspx?mode=Cash")).Message);
		}

		/// <summary>
		/// An expense of 8 on 运费 and other income of 20 on 运费收入 appear in the fee layout, in both
		/// month comparisons and in the 其它 row, which also shows the whole 30 sale as
		/// salenopaytotal.
		/// </summary>
		[Fact]
		public void FeeAndIncomeReportsCountTheExpenseAndOtherIncomeBills()
		{
			Client c = Trade();
			BillTests.MoneyBill(c, "Bill/ExpenseBill.gspx", 8, BillTests.Account(c, "Bill/ExpenseBill.gspx", "运费", "Fee"), 8m);
			BillTests.MoneyBill(c, "Bill/OtherIncome.gspx", 20, BillTests.Account(c, "Bill/OtherIncome.gspx", "运费收入", "OtherIncome"), 20m);
			JObject layout = c.Open("Report/AccountLayoutQuery.gspx?Mode=etype&BeginDate=" + D0 + "&EndDate=" + D1);
			// The fullname is trimmed before it is compared.
			Assert.Equal(8m, (decimal)Rows(c, layout["list"]).Single(r => ((string)r["fullname"]).Trim() == "运费")["total"]);
			Assert.Equal(8m, (decimal)c.Open("Report/ComparePerMonth.gspx?mode=Fee")["datasource"].Single(r => (string)r["fullname"] == "运费")["month01total"]);
			Assert.Equal(20m, (decimal)c.Open("Report/ComparePerMonth.gspx?mode=OtherIncome")["datasource"].Single(r => (string)r["fullname"] == "运费收入")["month01total"]);
			JObject other = (JObject)Rows(c, c.Open("Report/EmployeeSaleStatistics.gspx?beginDate=" + D0 + "&endDate=" + D1)["datasource"]).Single(r => (string)r["fullname"] == "其它");
			Assert.Equal(8m, (decimal)other["fee"]);
			Assert.Equal(20m, (decimal)other["otherincome"]);
			Assert.Equal(30m, (decimal)other["salenopaytotal"]);
			// the sale's profit of 12, plus the income of 20, less the fee of 8
			Assert.Equal(24m, (decimal)c.Pager((string)c.Open("Report/DepartmentSale.gspx?begindate=" + D0 + "&enddate=" + D1)["datasource"])["summary"]["earntotal"]);
		}

		/// <summary>
		/// A gathering of 20 in cash shows as 20 on each back-money view: the biller footer, the
		/// employee column keyed "total" plus the account id, the cash totals, the per-customer
		/// detail, 其它's backtotal and admin's 1month cell.
		/// </summary>
		[Fact]
		public void BackMoneyReportsCountTheGathering()
		{
			Client c = Trade();
			JObject cash = BillTests.Account(c, "Bill/GatheringBill.gspx", "现金", "Money");
			BillTests.MoneyBill(c, "Bill/GatheringBill.gspx", 0, cash, 20m);
			JObject biller = c.Open("Report/BillerBackMoney.gspx?beginDate=" + D0 + "&endDate=" + D1);
			JObject billers = c.Pager((string)biller["datasource"]);
			Assert.Equal(20m, (decimal)billers["summary"]["total"]);
			// every account column has its footer sum
			Assert.All(((JObject)billers["rows"][0]).Properties().Where(p => p.Name.EndsWith("__total")), p => Assert.NotNull(billers["summary"][p.Name]));
			JObject employees = c.Pager((string)c.Open("Report/EmployeeRecvedCash.gspx")["datasource"], 0, 50, new { begindate = D0, enddate = D1 });
			Assert.Equal(20m, (decimal)employees["summary"]["total" + cash["id"]]);
			Assert.Equal(20m, (decimal)c.Pager((string)c.Open("Report/EmployeeBackMoney.gspx?beginDate=" + D0 + "&endDate=" + D1)["datasource"])["summary"]["cashtotal"]);
			Assert.Equal(20m, (decimal)c.Pager((string)c.Open("Report/EmployeeBackMoneyDetail.gspx?bid=" + BType(c, "Bill/SaleBill.gspx")["id"] + "&eid=0&begindate=" + D0 + "&enddate=" + D1)["datasource"])["summary"]["total"]);
			Assert.Equal(20m, (decimal)c.Pager((string)c.Open("Report/BTypeBackCashReport.gspx?begindate=" + D0 + "&enddate=" + D1)["datasource"])["summary"]["cashtotal"]);
			Assert.Equal(20m, (decimal)Rows(c, c.Open("Report/EmployeeSaleStatistics.gspx?beginDate=" + D0 + "&endDate=" + D1)["datasource"]).Single(r => (string)r["fullname"] == "其它")["backtotal"]);
			Assert.Equal(20m, (decimal)c.Open("Report/EmployeeCashMonth.gspx")["employeelist"].Single(e => (string)e["fullname"] == "admin")["1month"]);
		}

		/// <summary>
		/// Buys 10 P01 at 5 and sells 3 at 10, which is 30 on credit. A gathering of 20 is saved,
		/// then the one unsettled sale loaded for the customer is given 20 and saved as the
		/// gathering's balance against that sale.
		/// </summary>
		[Fact]
		public void UnpaidSaleLeavesOutTheGatheringSettledAgainstIt()
		{
			Client c = BillTests.OpenCompany(host);
			Post(c, "Bill/StockBill.gspx", new object[] { "P01", 10, 5 });
			Post(c, "Bill/SaleBill.gspx", new object[] { "P01", 3, 10 });
			JToken btypeid = BType(c, "Bill/GatheringBill.gspx")["id"];
			string gathering = BillTests.MoneyBill(c, "Bill/GatheringBill.gspx", 0, BillTests.Account(c, "Bill/GatheringBill.gspx", "现金", "Money"), 20m);
			JObject sale = (JObject)c.Call("Bill/GatheringBill.gspx", "LoadUngatheringBills", new { btypeid = btypeid }).Single();
			sale["total"] = 20;
			c.Call("Bill/GatheringBill.gspx", "SaveBalance", new { bill = new { vchcode = gathering, btypeid = btypeid, gatheringdlys = new[] { sale } } });
			// the sale's 30 on credit, less the 20 gathered against it
			Assert.Equal(10m, (decimal)c.Pager((string)c.Open("Report/DepartmentSale.gspx?begindate=" + D0 + "&enddate=" + D1)["datasource"])["summary"]["salenopaytotal"]);
			Assert.Equal(10m, (decimal)Rows(c, c.Open("Report/EmployeeSaleStatistics.gspx?beginDate=" + D0 + "&endDate=" + D1)["datasource"]).Single(r => (string)r["fullname"] == "其它")["salenopaytotal"]);
			Assert.Equal(10m, (decimal)c.Pager((string)c.Open("Report/BTypeSale.gspx?begindate=" + D0 + "&enddate=" + D1)["datasource"])["summary"]["salenopaytotal"]);
		}

		/// <summary>
		/// The payment splits 30 cash and 20 支付宝 into the paymoney "50", and the gathering of 20
		/// becomes backmoney "20". On open, the screen gives the expense 8 as moneytotal and the
		/// other income 5 as othermoney, both as strings. The doQueryHot calls with type 9 and type
		/// 10 each return one row of 20, and the chart plots 20.
		/// </summary>
		[Fact]
		public void BusinessReportCountsTheMoneyBills()
		{
			Client c = Trade();
			const string report = "Assistant/BusinessReprot.gspx";
			BillTests.MoneyBill(c, "Bill/GatheringBill.gspx", 0, BillTests.Account(c, "Bill/GatheringBill.gspx", "现金", "Money"), 20m);
			BillTests.MoneyBill(c, "Bill/PaymentBill.gspx", 0, BillTests.Account(c, "Bill/PaymentBill.gspx", "现金", "Money"), 30m, BillTests.Account(c, "Bill/PaymentBill.gspx", "支付宝", "Money"), 20m);
			BillTests.MoneyBill(c, "Bill/ExpenseBill.gspx", 8, BillTests.Account(c, "Bill/ExpenseBill.gspx", "运费", "Fee"), 8m);
			BillTests.MoneyBill(c, "Bill/OtherIncome.gspx", 5, BillTests.Account(c, "Bill/OtherIncome.gspx", "运费收入", "OtherIncome"), 5m);
			Assert.Equal("50", (string)c.Call(report, "DoGetInstockAndSaveInfo", new { type = 1 })["paymoney"]);
			Assert.Equal("20", (string)c.Call(report, "DoGetInstockAndSaveInfo", new { type = 2 })["backmoney"]);
			JObject screen = c.Open(report);
			Assert.Equal(new[] { "8", "5" }, new[] { (string)screen["moneytotal"], (string)screen["othermoney"] });
			Assert.Equal(20m, (decimal)c.Call(report, "doQueryHot", new { type = 9, outtype = 0 }).Single()["total"]);
			Assert.Equal(20m, (decimal)c.Call(report, "doQueryHot", new { type = 10, outtype = 0 }).Single()["total"]);
			Assert.Equal(20.0, (double)c.Call(report, "doQuerySaleAndBackMoney", new { type = 2 })["ChartItems"][0]["Coordinates"][0]["Value"]);
		}

		/// <summary>
		/// Two identical lines of 1 P01 at 9 in one consignment bill stay two rows (count 2), with
		/// a footer total of 2 × 9 = 18.
		/// </summary>
		[Fact]
		public void ConsignmentDetailListsTwoEqualLinesOfOneBill()
		{
			Client c = Trade();
			Post(c, "Bill/ConsignBill.gspx", new object[] { "P01", 1, 9 }, new object[] { "P01", 1, 9 });
			JObject p01 = BillTests.Goods(c, "Bill/ConsignBill.gspx", "P01", 0);
			JObject screen = c.Open("Report/ConsignStockDetail.gspx?showtype=1&ptypeid=" + p01["id"] + "&ptypename=x&typeid=" + p01["typeid"] + "&beginDate=" + D0 + "&endDate=" + D1);
			JObject grid = c.Pager((string)screen["list"]);
			Assert.Equal(2, (int)grid["count"]);
			Assert.Equal(18m, (decimal)grid["summary"]["total"]);
		}

		/// <summary>
		/// The screen is opened before SetWarnUP and its rows are read after, so the pager shows
		/// the new limits. The call with id 0, the window dates and relation 1 sets R 100 and P 50
		/// on the customer.
		/// </summary>
		[Fact]
		public void WarningLimitsAreSetOnEveryCustomerWithBillsInThePeriod()
		{
			Client c = Trade();
			string btypeid = (string)BType(c, "Bill/SaleBill.gspx")["id"];
			JObject screen = c.Open("Report/BtypeAnalyse.gspx");
			c.Call("Report/BtypeAnalyse.gspx", "SetWarnUP", new { id = 0, R_WarnUP = 100, P_WarnUP = 50, queryParams = new { begin = D0, end = D1, relation = 1 } });
			JObject row = (JObject)Rows(c, screen["datasource"]).Single(r => (string)r["id"] == btypeid);
			Assert.Equal(100m, (decimal)row["r_warnup"]);
			Assert.Equal(50m, (decimal)row["p_warnup"]);
		}

		/// <summary>
		/// With querytype "1" over the window, the in-and-out list and the sale-and-out list each
		/// hold exactly one row; the opening-stock screen only has to open without throwing.
		/// </summary>
		[Fact]
		public void InAndSaleListsAndOpeningStockOpenForTheAdmin()
		{
			Client c = Trade();
			object list = new { StartDate = D0, EndDate = D1, dlytype = new[] { 0, 1 }, querytype = "1" };
			Assert.Single(Rows(c, c.Open("Report/BTypeInAndOutList.gspx", list)["datasource"]));
			Assert.Single(Rows(c, c.Open("Report/BTypeSaleAndOutList.gspx", list)["datasource"]));
			c.Open("Report/GoodsEachStockState.gspx?ini=true&pid=0&sonnum=0&goodsname=x");
		}

		/// <summary>
		/// Exports the stock check of the default store and edits the counts: P01 goes from 7 (10
		/// bought − 3 sold) to 9, and the second S1 row is set to 2. The workbook is then imported
		/// back into the same pager and the result is built into a draft.
		/// </summary>
		[Fact]
		public void StockCheckIsExportedEditedAndImportedIntoAGainBill()
		{
			Client c = Trade();
			string red;
			// Sets up the T恤 coded S1 that appears later in the export.
			IniPeriodTests.RedShirt(c, out red, "蓝");
			JObject store = (JObject)c.Open("Bill/StockBill.gspx")["bill"];
			object stock = new { ktypeid = (string)store["ktypeid"], stockname = "默认仓库" };
			JObject screen = c.Open("Report/AutoCheckStockQty.gspx", new { stock = stock, queryCondition = new { } });
			string pagerId = (string)screen["datasource"];

			// Download returns the bytes of an .xls workbook, read with NPOI's HSSF classes.
			MemoryStream file = new MemoryStream(c.Download("Report/AutoCheckStockQtyExport.gspx?pagerId=" + pagerId + "&ktypeid=" + store["ktypeid"] + "&kfullname=x"));
			HSSFWorkbook book = new HSSFWorkbook(file);
			ISheet sheet = book.GetSheetAt(0);
			IRow header = sheet.GetRow(0);
			// The two columns are found by their header text, not by position.
			int code = header.Cells.First(h => h.StringCellValue == "商品编号(禁改)").ColumnIndex, real = header.Cells.First(h => h.StringCellValue == "商品实际数量").ColumnIndex;
			// Enumerable.Range(1, LastRowNum) yields rows 1 to the last row index, which skips the
			// header at row 0.
			IRow p01 = Enumerable.Range(1, sheet.LastRowNum).Select(sheet.GetRow).Single(r => r.GetCell(code).StringCellValue == "P01");
			Assert.Equal(7m, decimal.Parse(p01.GetCell(real).ToString()));
			p01.GetCell(real).SetCellValue("9");
			// only the second colour of the T恤 is counted other than its stock
			Enumerable.Range(1, sheet.LastRowNum).Select(sheet.GetRow).Where(r => r.GetCell(code).StringCellValue == "S1").ElementAt(1).GetCell(real).SetCellValue("2");

			// Writes the edited workbook to a new stream and uploads it against the same pagerId;
			// a null "error" means the import was accepted.
			file = new MemoryStream();
			book.Write(file);
			Assert.Null(c.Upload("Report/AutoCheckStockQtyImport.gspx", "SaveFile", "check.xls", file.ToArray(), new { fileInfo = new { loadfile = "loadfile", pagerId = pagerId } })["error"]);

			// The pager now holds P01's book quantity 7 next to the counted 9, and S1's state is
			// "update".
			JObject row = (JObject)Rows(c, pagerId).Single(r => (string)r["usercode"] == "P01");
			Assert.Equal(7m, (decimal)row["qty"]);
			Assert.Equal(9m, (decimal)row["checkqty"]);
			Assert.Equal("update", (string)Rows(c, pagerId).Single(r => (string)r["usercode"] == "S1")["state"]);
			// Turns the counted quantities of the pager into a draft for the chosen store; the
			// test only requires that the call does not throw.
			c.Call("Report/AutoCheckStockQty.gspx", "BuildCheckQtyToDraft", new { pagerId = pagerId, pageParams = new { stock = stock } });
		}
	}
}
