/*
 * Drives the opening-period pages of a freshly registered company, then checks how opening the
 * books locks them. Static helpers create products, customers and stores through the edit pages
 * and recover their ids by listing the matching grid with Row. A shared counter gives the items
 * made by NewProduct, NewCustomer and AddStore distinct user codes. Opening data goes in by Excel
 * upload or page calls and is read back through paged grids. OpenBooks then closes the opening
 * period, after which edits are expected to fail. The last tests walk the new-user navigator,
 * contacts and SMS, the password reset and several other pages.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace Narnia.Tests
{
	/// <summary>The opening period (stock, commission, lend/borrow, accounts, Excel import, opening the books), the new-user navigator, SMS and the other pages.</summary>
	[Collection("host")]
	public class IniPeriodTests
	{
		readonly HostFixture host;

		public IniPeriodTests(HostFixture host)
		{
			this.host = host;
		}

		/// <summary>
		/// Opens the page with pageParams and loads the first 200 rows of the named pager using
		/// queryParams. It returns the row whose fullname matches, or null. Items past row 200 are
		/// not found, and callers that index the result throw when it is null.
		/// </summary>
		static JObject Row(Client c, string page, string pager, string fullname, object queryParams = null, object pageParams = null)
		{
			JArray rows = (JArray)c.Pager((string)c.Open(page, pageParams)[pager], 0, 200, queryParams)["rows"];
			return rows.Cast<JObject>().FirstOrDefault(r => (string)r["fullname"] == fullname);
		}

		/// <summary>
		/// Shared by every test in the process. Interlocked keeps each increment atomic, so the P,
		/// B and K prefixed codes stay distinct across companies even if tests run concurrently.
		/// </summary>
		static int codes;

		static string NewProduct(Client c, string fullname)
		{
			// The add page is opened before InsertPType is called. The other creation helpers
			// follow the same order with their own edit pages.
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new
			{
				ptype = new
				{
					fullname = fullname, name = fullname, usercode = "P" + System.Threading.Interlocked.Increment(ref codes), namepy = "", standard = "", type = "", area = "", supplyinfo = "", comment = "", prop1_enabled = false, prop2_enabled = false, prop3_enabled = false, taobao_cid = 0, createtype = 0, pic_url = "",
					unit1 = "个", preprice = 10, units = new object[] { new { ucode = 1, uname = "个", urate = 1, barcode = "", preprice = 10, preprice2 = 0, preprice3 = 0, preprice4 = 0 } }
				},
				selectedTypeId = ""
			});
			// The id is read back from the product list by full name; if two products share the
			// name, the first listed match is returned.
			return (string)Row(c, "BaseInfo/PTypeList.gspx", "dataSource", fullname)["id"];
		}

		/// <summary>Turns on the colour property with the value 红 and adds the product T恤 (code S1) in that colour; returns its id.</summary>
		internal static string RedShirt(Client c, out string red, params string[] otherColors)
		{
			// Enables property 1 under the given name and leaves property 2 disabled. The values
			// below are saved against propid 1.
			c.Call("BaseInfo2/PtypePropConfig.gspx", "SetPtypeProp", new { obj = new { classid = "1", prop1 = "颜色", enable1 = 1, prop2 = "尺码", enable2 = 0 } });
			// 红 is always added first; any extra colours follow it.
			foreach (string color in new[] { "红" }.Concat(otherColors))
				c.Call("BaseInfo2/PTypePropValueEdit.gspx", "Save", new { data = new { name = color, barcode = color, remark = "" }, propid = 1, mode = 1 });
			JArray colors = (JArray)c.Pager((string)c.Open("BaseInfo2/PTypePropValueList.gspx?propid=1&title=x")["dataSource"])["rows"];
			// Single requires exactly one value named 红 in the listed values.
			red = (string)colors.Single(v => (string)v["name"] == "红")["id"];
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			// The product gets every listed colour value, not only red, and the fixed code S1,
			// which a second call in the same company would reuse.
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = new
			{
				fullname = "T恤", name = "T恤", usercode = "S1", namepy = "", standard = "", type = "", area = "", supplyinfo = "", comment = "", prop1_enabled = true, prop2_enabled = false, prop3_enabled = false, taobao_cid = 0, createtype = 0, pic_url = "",
				prop1values = colors.Select(v => new { id = (string)v["id"] }).ToArray(), unit1 = "件", preprice = 10, units = new object[] { new { ucode = 1, uname = "件", urate = 1, barcode = "", preprice = 10, preprice2 = 0, preprice3 = 0, preprice4 = 0 } }
			}, selectedTypeId = "" });
			return (string)Row(c, "BaseInfo/PTypeList.gspx", "dataSource", "T恤")["id"];
		}

		internal static string NewCustomer(Client c, string fullname)
		{
			c.Open("BaseInfo/BTypeInfo.gspx?Mode=Add&parTypeId=00000&ParId=0");
			c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new
			{
				hashValue = new { fullname = fullname, name = fullname, usercode = "B" + System.Threading.Interlocked.Increment(ref codes), area = "", bankandacount = "", comment = "", person = "", taxnumber = "", telandaddress = "", namepy = "", phone = "", email = "", changeday = 0, changerate = 100, isfreight = false },
				selectedTypeId = ""
			});
			// Like NewProduct, the new customer's id is found again by full name in the list.
			return (string)Row(c, "BaseInfo/BTypeList.gspx", "dataSource", fullname)["id"];
		}

		/// <summary>
		/// parId and parTypeId choose the parent. NewStore passes the values for the top level,
		/// while the navigator test passes a store's id and typeid to nest under it.
		/// </summary>
		static void AddStore(Client c, string fullname, string parId, string parTypeId)
		{
			c.Open("BaseInfo/KTypeEdit.gspx?Mode=Add&ParId=" + parId + "&ParTypeId=" + parTypeId);
			c.Call("BaseInfo/KTypeEdit.gspx", "InsertKType", new { KType = new { fullname = fullname, name = fullname, usercode = "K" + System.Threading.Interlocked.Increment(ref codes), comment = "", namepy = "", address = "", zip = "", contactor = "", phone = "" }, selectedTypeId = "" });
		}

		static string NewStore(Client c, string fullname)
		{
			AddStore(c, fullname, "0", "00000");
			return (string)Row(c, "BaseInfo/KTypeList.gspx", "dataSource", fullname)["id"];
		}

		/// <summary>
		/// Builds a one-sheet workbook under the template's four headers (id, name, quantity,
		/// average cost), with each row array filling those cells in order. It then uploads the
		/// workbook for the given store. The JSON answer holds error for a rejected file, or result
		/// with the rows that were skipped.
		/// </summary>
		JObject ImportStock(Client c, string store, string fileName, params string[][] rows)
		{
			byte[] book = BaseInfoTests.Workbook("库存期初", new[] { "商品ID(禁改)", "商品名称(禁改)", "商品数量", "成本均价" }, rows);
			return c.Upload("IniPeriod/ImportKtypeIni.gspx", "SaveFile", fileName, book, new { fileInfo = new { loadfile = "loadfile", ktypeid = store } });
		}

		static void OpenBooks(Client c)
		{
			// Opens the books dated today; from then on the opening pages refuse changes.
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = DateTime.Today.ToString("yyyy-MM-dd") });
		}

		[Fact]
		public void OpeningStockIsImportedFromExcel()
		{
			Client c = host.NewCompany();
			string apple = NewProduct(c, "苹果"), pear = NewProduct(c, "梨");
			string store = NewStore(c, "主仓");
			// The same workbook bytes are refused under a .txt name, so the file name decides
			// whether an upload is accepted.
			Assert.Contains("文件必须是Excel格式", (string)ImportStock(c, store, "stock.txt", new[] { apple, "苹果", "10", "2.5" })["error"]);

			// The negative pear row is reported and skipped while apple goes in: 10 at 2.5 gives a
			// total of 25.
			JArray errors = (JArray)ImportStock(c, store, "stock.xls", new[] { apple, "苹果", "10", "2.5" }, new[] { pear, "梨", "-1", "3" })["result"];
			Assert.Equal("【梨】的数量为负数，不会被导入", (string)errors.Single()["error"]);
			JObject row = Row(c, "IniPeriod/IniStockPtypeQuery.gspx", "dataSource", "苹果", new { filtermode = "fullname", filterstr = "", ktypeid = store }, new { qtyvisible = true });
			Assert.Equal(10m, (decimal)row["qty"]);
			Assert.Equal(25m, (decimal)row["total"]);

			// one product on two rows at different costs: every row's cost counts
			ImportStock(c, store, "stock2.xls", new[] { apple, "苹果", "4", "2" }, new[] { apple, "苹果", "6", "3" });
			row = Row(c, "IniPeriod/IniStockPtypeQuery.gspx", "dataSource", "苹果", new { filtermode = "fullname", filterstr = "", ktypeid = store }, new { qtyvisible = true });
			// Quantity stays 10 rather than 20, so this import replaces the earlier opening stock
			// instead of adding to it.
			Assert.Equal(10m, (decimal)row["qty"]);
			// Each row's own cost is summed, 4 × 2 + 6 × 3 = 26, whereas 10 at the averaged price
			// 2.5 would give 25.
			Assert.Equal(26m, (decimal)row["total"]);
		}

		[Fact]
		public void OpeningStockTemplateIsDownloadedAsAWorkbook()
		{
			Client c = host.NewCompany();
			string apple = NewProduct(c, "苹果");
			// The download is an .xls workbook. Row 1 is the first product row below the header,
			// with the name in cell 1 and the id in cell 2.
			ISheet sheet = new HSSFWorkbook(new MemoryStream(c.Download("IniPeriod/ImportKtypeIni.gspx?download=1"))).GetSheetAt(0);
			Assert.Equal("库存期初", sheet.SheetName);
			Assert.Equal(new[] { "苹果", apple }, new[] { sheet.GetRow(1).GetCell(1).ToString(), sheet.GetRow(1).GetCell(2).ToString() });
		}

		[Fact]
		public void OpeningStockIsShownByStore()
		{
			Client c = host.NewCompany();
			string apple = NewProduct(c, "苹果"), pear = NewProduct(c, "梨");
			string north = NewStore(c, "北仓"), south = NewStore(c, "南仓");
			ImportStock(c, north, "north.xls", new[] { apple, "苹果", "4", "5" }, new[] { pear, "梨", "2", "1" });
			ImportStock(c, south, "south.xls", new[] { apple, "苹果", "6", "5" });

			JObject page = c.Open("IniPeriod/IniStockPtypeQuery.gspx", new { qtyvisible = true });
			// ktypeid 0 sums all stores: 4 in the north plus 6 in the south gives 10.
			JArray all = (JArray)c.Pager((string)page["dataSource"], 0, 50, new { filtermode = "fullname", filterstr = "", ktypeid = 0 })["rows"];
			Assert.Equal(10m, (decimal)all.Single(r => (string)r["fullname"] == "苹果")["qty"]);
			JArray inSouth = (JArray)c.Pager((string)page["dataSource"], 0, 50, new { filtermode = "fullname", filterstr = "", ktypeid = south })["rows"];
			// A product is listed for a store even with no stock there, showing qty 0.
			Assert.Equal(0m, (decimal)inSouth.Single(r => (string)r["fullname"] == "梨")["qty"]);
			// An unknown filter mode makes the pager fail, and the page's message arrives in
			// PageException.
			Assert.Equal("无效的过滤模式！", Assert.Throws<PageException>(() => c.Pager((string)page["dataSource"], 0, 50, new { filtermode = "preprice", filterstr = "" })).Message);
		}

		[Fact]
		public void OpeningStockIsTypedIntoTheGridAndSaved()
		{
			Client c = host.NewCompany();
			string apple = NewProduct(c, "苹果"), store = NewStore(c, "主仓");
			object query = new { filtermode = "fullname", filterstr = "", ktypeid = store };
			string grid = (string)c.Open("IniPeriod/IniStockPtypeQuery.gspx", new { qtyvisible = true })["dataSource"];
			// The grid is paged once first, so the edit below targets a pager that already holds
			// this store's rows.
			c.Pager(grid, 0, 50, query);
			object edit = new { pagerId = grid, data = new { id = apple, fullname = "苹果", ktypeid = store, kfullname = "主仓", qty = 4, price = 2.5, total = 10 } };
			c.Call("IniPeriod/IniStockPtypeQuery.gspx", "ModifyInitCache", edit);
			// Reading the same pager again shows the edit straight away.
			Assert.Equal(4m, (decimal)c.Pager(grid)["rows"].Single(r => (string)r["fullname"] == "苹果")["qty"]);
			// A fresh page and pager prove the edit was saved, with a total of 4 × 2.5 = 10.
			JObject saved = Row(c, "IniPeriod/IniStockPtypeQuery.gspx", "dataSource", "苹果", query, new { qtyvisible = true });
			Assert.Equal(4m, (decimal)saved["qty"]);
			Assert.Equal(10m, (decimal)saved["total"]);
			OpenBooks(c);
			// The identical edit is refused once the books are open.
			Assert.Equal("已经开账，不能再修改期初！", c.CallError("IniPeriod/IniStockPtypeQuery.gspx", "ModifyInitCache", edit));
		}

		[Fact]
		public void OpeningCommissionIsEnteredAndListed()
		{
			Client c = host.NewCompany();
			string apple = NewProduct(c, "苹果"), pear = NewProduct(c, "梨");
			string agent = NewCustomer(c, "代销商");
			foreach (var line in new[] { new { p = apple, qty = 3, total = 30 }, new { p = pear, qty = 2, total = 8 } })
			{
				// Each line opens the input page for its product and agent before saving. Prop ids
				// are "0" where no property value applies, unlike the red id used in the property
				// test.
				c.Open("IniPeriod/CommissionIniInput.gspx?type=1&ptypeid=" + line.p + "&btypeid=" + agent);
				c.Call("IniPeriod/CommissionIniInput.gspx", "Save", new { data = new { ptypeid = line.p, btypeid = agent, initype = 1, qty = line.qty, price = 0, taxtotal = line.total, costtotal = line.total, details = new[] { new { prop1 = "0", prop2 = "0", prop3 = "0", qty = line.qty } } } });
			}
			JObject page = c.Open("IniPeriod/IniCommission.gspx?type=1");
			Assert.Equal("期初委托商品", (string)page["title"]);
			JObject list = c.Pager((string)page["list"]);
			Assert.Equal(3m, (decimal)list["rows"].Single(r => (string)r["fullname"] == "苹果")["qty"]);
			// costtotal sums both products: 30 + 8 = 38.
			Assert.Equal(38m, (decimal)list["summary"]["costtotal"]);

			OpenBooks(c);
			// Once the books are open, even a save with no detail rows is refused.
			Assert.Equal("已经开账，不能再修改期初！", c.CallError("IniPeriod/CommissionIniInput.gspx", "Save", new { data = new { ptypeid = apple, btypeid = agent, initype = 1, qty = 1, price = 0, taxtotal = 1, costtotal = 1, details = new object[0] } }));
		}

		[Fact]
		public void OpeningCommissionByPropertyIsKeptOnceWhenTheBooksAreReopened()
		{
			Client c = host.NewCompany();
			string red, shirt = RedShirt(c, out red);
			string agent = NewCustomer(c, "代销商");
			c.Open("IniPeriod/CommissionIniInput.gspx?type=1&ptypeid=" + shirt + "&btypeid=" + agent);
			c.Call("IniPeriod/CommissionIniInput.gspx", "Save", new { data = new { ptypeid = shirt, btypeid = agent, initype = 1, qty = 3, price = 0, taxtotal = 30, costtotal = 30, details = new[] { new { prop1 = red, prop2 = "0", prop3 = "0", qty = 3 } } } });

			// Opening, reopening and opening again must not duplicate the opening commission split
			// by colour; the report still shows one row of 3.
			OpenBooks(c);
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = false, iniDate = DateTime.Today.ToString("yyyy-MM-dd") });
			OpenBooks(c);
			JArray rows = (JArray)c.Open("Report/CommissionStockGoodsDetailsQuery.gspx", new { ptypeid = shirt, btypeid = agent, type = 1, usercode = "S1", pfullname = "T恤" })["datasource"];
			Assert.Equal(3m, (decimal)rows.Single()["qty"]);
			// the agent's goods detail closes on the opening quantity and value
			string today = DateTime.Today.ToString("yyyy-MM-dd");
			JObject detail = (JObject)c.Open("Report/CommissionBtypeAndPtypeGoodsDetails.gspx", new { ptypeid = shirt, btypeid = agent, type = "1", begindate = today, enddate = today, usercode = "S1", pfullname = "T恤" })["datasource"].Single();
			// For a range of today only, the closing quantity and value equal the opening 3 and
			// 30.
			Assert.Equal("3/30", (decimal)detail["endqty"] + "/" + (decimal)detail["endtotal"]);
		}

		[Fact]
		public void OpeningLendAndBorrowAreEnteredChangedAndDeleted()
		{
			Client c = host.NewCompany();
			string apple = NewProduct(c, "苹果"), pear = NewProduct(c, "梨");
			string friend = NewCustomer(c, "友商");
			foreach (string p in new[] { apple, pear })
				c.Call("IniPeriod/IniLendBorrow.gspx", "SaveLendBorrow", new { hashTable = new { id = "0", btypeid = friend, bfullname = "友商", ptypeid = p, pfullname = "", qty = 2, price = 3 }, mode = "Lend" });
			JObject page = c.Open("IniPeriod/IniLendBorrow.gspx?mode=Lend");
			Assert.Equal("借出商品", (string)page["caption"]);
			JObject list = c.Pager((string)page["datasource"]);
			Assert.Equal(12m, (decimal)list["summary"]["total"]);
			JToken lent = list["rows"].First(r => (string)r["pfullname"] == "梨");
			// Passing the existing id updates the pear line to 5 at 1 instead of adding a line.
			// With apple deleted, the list then holds a single line totalling 5.
			c.Call("IniPeriod/IniLendBorrow.gspx", "SaveLendBorrow", new { hashTable = new { id = (string)lent["id"], btypeid = friend, bfullname = "友商", ptypeid = pear, pfullname = "梨", qty = 5, price = 1 }, mode = "Lend" });
			c.Call("IniPeriod/IniLendBorrow.gspx", "deleteLend", new { id = (string)list["rows"].First(r => (string)r["pfullname"] == "苹果")["id"] });
			list = c.Pager((string)c.Open("IniPeriod/IniLendBorrow.gspx?mode=Lend")["datasource"]);
			Assert.Equal(5m, (decimal)list["rows"].Single()["total"]);
			// Lend records do not show up in Borrow mode.
			Assert.Empty(c.Pager((string)c.Open("IniPeriod/IniLendBorrow.gspx?mode=Borrow")["datasource"])["rows"]);

			OpenBooks(c);
			// The page itself reports that the opening data can no longer be changed.
			Assert.False((bool)c.Open("IniPeriod/IniLendBorrow.gspx?mode=Lend")["canModifyIni"]);
			Assert.Equal("已经开账，不能再修改期初！", c.CallError("IniPeriod/IniLendBorrow.gspx", "deleteLend", new { id = (string)lent["id"] }));
		}

		[Fact]
		public void OpeningAccountsShowStockLendAndReceivables()
		{
			Client c = host.NewCompany();
			string[] levels = { "一级类别", "二级类别", "三级类别", "四级类别" };
			// There are sixteen headers: four category levels followed by twelve customer fields,
			// ending with opening receivable. Each row fills them in order, so the first customer
			// owes 300 and the second nothing.
			byte[] customers = BaseInfoTests.Workbook("往来单位", levels.Concat(new[] { "往来单位编号", "往来单位全名", "联系人", "简名", "电话", "手机", "地址", "电子邮件", "开户行及账号", "备注", "税号", "期初应收款" }).ToArray(),
				new[] { "", "", "", "", "C1", "欠款户", "", "", "", "", "", "", "", "", "", "300" },
				new[] { "", "", "", "", "C2", "友商", "", "", "", "", "", "", "", "", "", "0" });
			// With bchecked set and pchecked clear, the upload is read as the customer sheet only.
			c.Upload("BaseInfo/ImportBaseInfo.gspx", "SaveFile", "customers.xls", customers, new { fileInfo = new { loadfile = "loadfile", pchecked = false, bchecked = true } });
			string apple = NewProduct(c, "苹果");
			string friend = (string)Row(c, "BaseInfo/BTypeList.gspx", "dataSource", "友商")["id"];
			ImportStock(c, NewStore(c, "主仓"), "stock.xls", new[] { apple, "苹果", "10", "2" });
			// Borrows 1 apple at 7 from the second customer.
			c.Call("IniPeriod/IniLendBorrow.gspx", "SaveLendBorrow", new { hashTable = new { id = "0", btypeid = friend, bfullname = "友商", ptypeid = apple, pfullname = "苹果", qty = 1, price = 7 }, mode = "Borrow" });

			JObject page = c.Open("IniPeriod/IniAsset.gspx");
			JArray rows = (JArray)c.Pager((string)page["datasource"], 0, 100)["rows"];
			// total reads total00 of the single row with that typeid; Single throws if the row is
			// absent.
			Func<string, decimal> total = typeid => (decimal)rows.Single(r => (string)r["typeid"] == typeid)["total00"];
			// The expected values follow from the setup: stock 10 × 2 = 20, receivable 300, borrow
			// 1 × 7 = 7, and the last row 313 = 20 + 300 − 7.
			Assert.Equal(20m, total("0000100001"));
			Assert.Equal(300m, total("0000100005"));
			Assert.Equal(7m, total("0000200002"));
			Assert.Equal(313m, total("0000500001"));
			Assert.Equal("300", (string)c.Open("IniPeriod/ModifyAccountReceivable.gspx?artotal00=300&aptotal00=0")["artotal00"]);

			JObject debtor = Row(c, "BaseInfo/BTypeList.gspx", "dataSource", "欠款户");
			// A customer that holds opening receivables cannot be deleted.
			Assert.Contains("存在期初数据", c.CallError("BaseInfo/BTypeList.gspx", "DeleteType", new { pagerId = (string)c.Open("BaseInfo/BTypeList.gspx")["dataSource"], id = (string)debtor["id"], typeid = (string)debtor["typeid"] }));
		}

		[Fact]
		public void BooksAreOpenedAndReopened()
		{
			Client c = host.NewCompany();
			Assert.False((bool)c.Open("IniPeriod/IniOver.gspx")["iniover"]);
			// Reopening books that were never opened is refused, and so, below, is opening them
			// twice.
			Assert.Equal("此帐套是未开账帐套，无需进行反开账！", c.CallError("IniPeriod/IniOver.gspx", "SetIniOver", new { over = false, iniDate = "2026-01-01" }));
			OpenBooks(c);
			Assert.True((bool)c.Open("IniPeriod/IniOver.gspx")["iniover"]);
			Assert.Equal("系统已经开账，可以作账了，不能再开账！", c.CallError("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = "2026-01-01" }));
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = false, iniDate = "2026-01-01" });
			Assert.False((bool)c.Open("IniPeriod/IniOver.gspx")["iniover"]);
		}

		[Fact]
		public void NewUserNavigatorStepsAreWalked()
		{
			Client c = host.NewCompany();
			const string nav = "Other/NavigatorNewUser/";
			c.Open(nav + "NavigatorNewUser.gspx");
			JObject shown = (JObject)c.Open(nav + "CompanyConfigNav.gspx")["userconfigs"];
			// Only these keys are copied from what the page shows. The save therefore sends their
			// current values and changes just the name and address.
			JObject configs = new JObject(new[] { "allowNegative", "showStockAlarm", "packageWeight", "verfiySendQty", "deListing", "simplifyProcess", "useOuterId", "autoBalance", "batchAlarmConfig" }.Select(k => new JProperty(k, shown[k])));
			configs["corpfullname"] = "新手商店";
			configs["corpaddress"] = "中山路1号";
			c.Call(nav + "CompanyConfigNav.gspx", "SaveUserConfig", new { configurations = configs });
			// The second navigator's config page reads the same saved settings.
			Assert.Equal("中山路1号", (string)c.Open("Other/NavigatorNewUser2/CompanyConfigNav.gspx")["userconfigs"]["corpaddress"]);

			string north = NewStore(c, "北仓");
			NewStore(c, "南仓");
			JObject store = Row(c, nav + "NavigatorNewUserKTypeInfo.gspx", "dataSource", "北仓");
			// Nests a child store under the north store using its id and typeid. Deleting the
			// north store is then refused because it has a child, while the childless south store
			// can be deleted.
			AddStore(c, "北仓一库", north, (string)store["typeid"]);
			JObject stores = c.Open(nav + "NavigatorNewUserKTypeInfo.gspx");
			Assert.Contains("类信息", c.CallError(nav + "NavigatorNewUserKTypeInfo.gspx", "DeleteType", new { pagerId = (string)stores["dataSource"], id = north, typeId = (string)store["typeid"] }));
			JObject south = Row(c, nav + "NavigatorNewUserKTypeInfo.gspx", "dataSource", "南仓");
			c.Call(nav + "NavigatorNewUserKTypeInfo.gspx", "DeleteType", new { pagerId = (string)stores["dataSource"], id = (string)south["id"], typeId = (string)south["typeid"] });
			Assert.Null(Row(c, nav + "NavigatorNewUserKTypeInfo.gspx", "dataSource", "南仓"));

			// Each remaining step page only has to open without error.
			foreach (string step in new[] { "NavigatorEmployeeInfo", "NavigetorPtypeProp", "NavigatorPtypeRelation", "PtypeRelationNav", "NavigatorInitInfo", "NavigatorDoInit" })
				c.Open(nav + step + ".gspx");
			c.Open("Other/NavigatorNewUser2/NavigatorInitInfo.gspx");
			Assert.True((bool)c.Open(nav + "IniPeriodNav.gspx")["power_IniPeriodManage"]);
			// Finishing the navigator sets fresherguide_finished to 1 in the company configs.
			c.Call(nav + "IniPeriodNav.gspx", "SetNavFinished");
			Assert.Equal("1", (string)c.Open(nav + "CompanyConfigNav.gspx")["userconfigs"]["fresherguide_finished"]);
			c.Open(nav + "IniOverNav.gspx");
		}

		[Fact]
		public void ContactsAreKeptAndSmsIsChargedAndSent()
		{
			Client c = host.NewCompany();
			c.Open("Sms/ContactorEdit.gspx");
			c.Call("Sms/ContactorEdit.gspx", "InsertContactor", new { data = new { fullname = "张三", mobile = "13800000001", remark = "", namepy = "ZS" } });
			c.Call("Sms/ContactorEdit.gspx", "InsertContactor", new { data = new { fullname = "李四", mobile = "13800000002", remark = "", namepy = "LS" } });
			// A second contact with an existing mobile number is refused.
			Assert.Equal("联系人手机号码不能重复！", c.CallError("Sms/ContactorEdit.gspx", "InsertContactor", new { data = new { fullname = "王五", mobile = "13800000002", remark = "", namepy = "" } }));
			JObject zhang = Row(c, "Sms/ContactorList.gspx", "dataSource", "张三");
			c.Call("Sms/ContactorEdit.gspx", "UpdateContactor", new { data = new { id = (string)zhang["id"], fullname = "张三", mobile = "13900000001", remark = "老客户", namepy = "ZS" } });
			// quickquery matches the pinyin initials, and the match shows the updated mobile
			// number.
			JObject found = c.Pager((string)c.Open("Sms/ContactorQuery.gspx")["dataSource"], 0, 50, new { filtermode = "quickquery", filterstr = "ZS" });
			Assert.Equal("13900000001", (string)found["rows"].Single()["mobile"]);
			c.Call("Sms/ContactorList.gspx", "DeleteContactor", new { id = (string)Row(c, "Sms/ContactorList.gspx", "dataSource", "李四")["id"] });
			Assert.Null(Row(c, "Sms/ContactorList.gspx", "dataSource", "李四"));

			// Adds a card worth 10 to the gateway file in the site directory, keeping whatever the
			// file already holds, so DoCharge can find the card. Sent messages are read back from
			// the same file.
			string storeFile = Path.Combine(host.WebDir, "smsgateway.json");
			string card = "CARD" + DateTime.Now.Ticks;
			JObject gateway = File.Exists(storeFile) ? JObject.Parse(File.ReadAllText(storeFile)) : new JObject();
			if (gateway["cards"] == null) gateway["cards"] = new JObject();
			gateway["cards"][card] = new JObject(new JProperty("password", "secret"), new JProperty("count", 10));
			File.WriteAllText(storeFile, gateway.ToString());

			// Before any charge, sending is refused and the balance is 0.
			Assert.Equal("请到在线支付购买系统进行充值！", c.CallError("Sms/Send.gspx", "SendSms", new { mobiles = new[] { "13900000001" }, content = "你好" }));
			Assert.Equal(0, (int)c.Call("Sms/Charge.gspx", "GetSmsRemain"));
			Assert.Equal("充值卡号或密码错误", c.CallError("Sms/Charge.gspx", "DoCharge", new { data = new { cardno = card, cardpassword = "wrong" } }));
			c.Call("Sms/Charge.gspx", "DoCharge", new { data = new { cardno = card, cardpassword = "secret" } });
			Assert.Equal(10, (int)c.Call("Sms/Send.gspx", "GetSmsRemain"));
			c.Call("Sms/Send.gspx", "SendSms", new { mobiles = new[] { "13900000001", "13800000003" }, content = "期初已录完" });
			// Each recipient costs one credit: 10 − 2 = 8.
			Assert.Equal(8, (int)c.Call("Sms/Send.gspx", "GetSmsRemain"));
			Assert.Equal("请提供收信人手机号码！", c.CallError("Sms/Send.gspx", "SendSms", new { mobiles = new string[0], content = "你好" }));
			// The last entry under sent holds the recipients and text passed to SendSms, in the
			// same order.
			JToken sent = JObject.Parse(File.ReadAllText(storeFile))["sent"].Last;
			Assert.Equal(new[] { "13900000001", "13800000003" }, sent["mobiles"].Select(m => (string)m).ToArray());
			Assert.Equal("期初已录完", (string)sent["content"]);
		}

		[Fact]
		public void BbsBindingNewPasswordAndOtherPagesAnswer()
		{
			Client c = host.NewCompany();
			Assert.False((bool)c.Open("Other/BBSBinding.gspx")["bind"]);
			// Binding a non-empty account fails with some message. Clearing both fields succeeds
			// and leaves bind false.
			Assert.NotEmpty(c.CallError("Other/BBSBinding.gspx", "SaveBBSAccountInfo", new { bbsAccount = "forum", bbsPassword = "pw" }));
			c.Call("Other/BBSBinding.gspx", "SaveBBSAccountInfo", new { bbsAccount = "", bbsPassword = "" });
			Assert.False((bool)c.Open("Other/BBSBinding.gspx")["bind"]);

			string applyTime = DateTime.Now.ToString("yyyy-MM-dd-HH:mm:ss");
			string sign;
			using (MD5 md5 = MD5.Create())
				sign = string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(c.CompanyName + applyTime + "YOUR_SIGN_KEY")).Select(b => b.ToString("x2")));
			string query = "?CompanyName=" + Uri.EscapeDataString(c.CompanyName) + "&ApplyTime=" + Uri.EscapeDataString(applyTime);
			Assert.Contains("URL已被修改", (string)c.Open("Other/NewPassword.gspx" + query + "&Sign=bad")["text"]);
			JObject reset = c.Open("Other/NewPassword.gspx" + query + "&Sign=" + sign);
			Assert.Contains("管理员密码已被修改", (string)reset["text"]);
			// After the page has been opened with a valid sign, ModifyPassword with the same data
			// answers with an error containing the same changed-password text.
			Assert.Contains("管理员密码已被修改", c.CallError("Other/NewPassword.gspx", "ModifyPassword", new { data = new { CompanyName = c.CompanyName, ApplyTime = applyTime, Sign = sign, password = "new" } }));

			Assert.Equal("密码错误！", c.CallError("Other/SystemLock.gspx", "UnLock", new { password = "wrong" }));
			// The company's login password unlocks the system lock.
			c.Call("Other/SystemLock.gspx", "UnLock", new { password = c.Password });
			Assert.Contains("自动锁定", (string)c.Open("Other/SystemLock.gspx?AutoLock=true")["hintTitle"]);
			Assert.Equal("输入", (string)c.Open("Other/Prompt.gspx")["title"]);
			Assert.StartsWith("http", (string)c.Open("Other/UserLoginUrl.gspx")["loginUrl"]);
			// RegisterLive answers with an empty string.
			Assert.Equal("", (string)c.Call("Other/VelmeLixService.gspx", "RegisterLive"));
		}
	}
}
