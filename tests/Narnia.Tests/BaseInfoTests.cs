/*
 * Tests the base-information pages of a freshly made company by driving them through a Client
 * taken from the shared "host" fixture: open a page, call its server methods, read the rows of the
 * pager the page names, and compare answers and error messages with the expected ones. Every test
 * begins with host.NewCompany, so no test sees another's products, customers or stores. Most tests
 * follow the same order: open the Add page with its parent before an insert, reopen a list after a
 * change before reading it again, and pass the list's pager id to delete and status calls.
 * Workbook builds in-memory .xls files that the Excel import test uploads.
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
	/// <summary>Base information: products, customers, stores, their lists and selectors, and the Excel import.</summary>
	[Collection("host")]
	public class BaseInfoTests
	{
		/// <summary>
		/// Handed in by xUnit, which shares one fixture across the classes of the "host"
		/// collection; it only hands out new companies and clients here.
		/// </summary>
		readonly HostFixture host;

		public BaseInfoTests(HostFixture host)
		{
			this.host = host;
		}

		/// <summary>
		/// The page names its pager under "dataSource", and the rows come from a separate Pager
		/// call on that id. UserPowerInfo spells the key "datasource", so those tests read it
		/// directly instead of calling this helper.
		/// </summary>
		static JArray Rows(Client c, JObject page)
		{
			return (JArray)c.Pager((string)page["dataSource"])["rows"];
		}

		/// <summary>
		/// Returns null when no row has that full name; tests use the null to check that a deleted
		/// or moved record is gone from a list.
		/// </summary>
		static JObject Row(JArray rows, string fullname)
		{
			return rows.Cast<JObject>().FirstOrDefault(r => (string)r["fullname"] == fullname);
		}

		/// <summary>
		/// A product with two units: "个" at rate 1 and price 10, and "箱" (12 of them) at price 100.
		/// All three properties are off and have no values. The full name also serves as the short
		/// name, so only the name and the code differ between calls.
		/// </summary>
		static object PType(string fullname, string usercode)
		{
			return new
			{
				fullname = fullname, name = fullname, usercode = usercode, namepy = "", standard = "S", type = "T", area = "A", supplyinfo = "", comment = "", prop1_enabled = false, prop2_enabled = false, prop3_enabled = false, taobao_cid = 0, createtype = 0, pic_url = "", prop1values = new object[0], prop2values = new object[0], prop3values = new object[0],
				unit1 = "个", preprice = 10, units = new object[] { new { ucode = 1, uname = "个", urate = 1, barcode = "", preprice = 10, preprice2 = 0, preprice3 = 0, preprice4 = 0 },
					new { ucode = 2, uname = "箱", urate = 12, barcode = "", preprice = 100, preprice2 = 0, preprice3 = 0, preprice4 = 0 } }
			};
		}

		[Fact]
		public void ProductsAreAddedChangedStoppedAndDeleted()
		{
			Client c = host.NewCompany();
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			string typeid = (string)c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = PType("苹果", "P01"), selectedTypeId = "" });
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = PType("梨", "P02"), selectedTypeId = "" });
			// Products are unique by code: "桃" reuses P01 and is refused even though its name is
			// new.
			Assert.Equal("编号不能完全相同，请修改！", c.CallError("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = PType("桃", "P01"), selectedTypeId = "" }));

			JObject list = c.Open("BaseInfo/PTypeList.gspx");
			JObject apple = Row(Rows(c, list), "苹果");
			Assert.Equal(typeid, (string)apple["typeid"]);
			Assert.NotNull(Row(Rows(c, list), "梨"));
			Assert.Null(Row(Rows(c, list), "桃"));
			JArray units = (JArray)c.Call("BaseInfo/PTypeEdit.gspx", "GetUnits", new { ptypeid = (string)apple["id"] });
			// urate arrives as a decimal, so it is cast to int for the comparison, giving "箱:12"
			// from 12.0. Only the first two units are compared, so extra units in the answer would
			// not fail the test.
			Assert.Equal(new[] { "个:1", "箱:12" }, units.Take(2).Select(u => (string)u["uname"] + ":" + (int)(decimal)u["urate"]).ToArray());

			// a product under the apple makes the apple a class, which can't be deleted
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParId=" + apple["id"] + "&ParTypeId=" + typeid);
			// Because the Add page was opened with the apple's id and typeid as parent, 红苹果 is
			// stored under the apple. That makes the apple a class, and the following DeleteType
			// on it is refused.
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = PType("红苹果", "P03"), selectedTypeId = "" });
			Assert.Equal("此记录为一个类信息，不能删除！", c.CallError("BaseInfo/PTypeList.gspx", "DeleteType", new { pagerId = (string)list["dataSource"], id = (string)apple["id"], typeId = typeid }));

			JObject selector = c.Open("Selector/PTypeSelector.gspx?FilterStr=" + Uri.EscapeDataString("苹果"));
			// The filter text "苹果" also appears in the class name, yet only the leaf 红苹果 is
			// expected, so the selector leaves out classes.
			Assert.Equal(new[] { "红苹果" }, Rows(c, selector).Select(r => (string)r["fullname"]).ToArray());

			JObject pear = Row(Rows(c, list), "梨");
			JObject changed = JObject.FromObject(PType("雪梨", "P02"));
			changed["id"] = (string)pear["id"];
			// The update goes through UpdatePType with a whole product whose id is the pear's; the
			// name changes to 雪梨 and the code P02 stays the same.
			c.Call("BaseInfo/PTypeEdit.gspx", "UpdatePType", new { ptype = changed });
			c.Call("BaseInfo/PTypeList.gspx", "ModifyStatus", new { pagerId = (string)list["dataSource"], data = new { id = (string)pear["id"], isstop = true } });
			// Reopened because the rows read before the rename and the stop still show the old
			// state.
			list = c.Open("BaseInfo/PTypeList.gspx");
			Assert.Equal("停用", (string)Row(Rows(c, list), "雪梨")["state"]);

			// Deleting needs both the row id and the typeid from the freshly read row; afterwards
			// the list is reopened to show that 雪梨 is gone.
			c.Call("BaseInfo/PTypeList.gspx", "DeleteType", new { pagerId = (string)list["dataSource"], id = (string)pear["id"], typeId = (string)pear["typeid"] });
			list = c.Open("BaseInfo/PTypeList.gspx");
			Assert.Null(Row(Rows(c, list), "雪梨"));
		}

		/// <summary>
		/// Stops the 水果 class with ModifyBatchStatus and checks that only 水果 and its children
		/// change state, while 蔬菜 and its child keep theirs.
		/// </summary>
		[Fact]
		public void AProductClassIsStoppedWithItsOwnBranchOnly()
		{
			Client c = host.NewCompany();
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = PType("水果", "F"), selectedTypeId = "" });
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = PType("蔬菜", "V"), selectedTypeId = "" });
			JObject list = c.Open("BaseInfo/PTypeList.gspx");
			JObject fruit = Row(Rows(c, list), "水果"), vegetable = Row(Rows(c, list), "蔬菜");
			// Puts one child under each class, in the same way as a root insert but with the
			// parent's id and typeid in the Add page address.
			foreach (var child in new[] { new { parent = fruit, name = "苹果" }, new { parent = vegetable, name = "白菜" } })
			{
				// Each child's name is also its code, which keeps the codes distinct without a
				// separate list.
				c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParId=" + child.parent["id"] + "&ParTypeId=" + child.parent["typeid"]);
				c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = PType(child.name, child.name), selectedTypeId = "" });
			}
			// the codes start with zeros: 00001 and its 0000100001, 00002 and its 0000200001
			c.Call("BaseInfo/PTypeList.gspx", "ModifyBatchStatus", new { pagerId = (string)list["dataSource"], data = new { id = (string)fruit["id"], typeid = (string)fruit["typeid"], isstop = true } });
			// The children of a class are read from the same list pager, filtered by parid; the 0
			// and 50 arguments go to Pager along with that filter. The row's state is "停用" when
			// the record is stopped and empty when it is not.
			Func<JObject, string, string> state = (parent, name) => (string)Row((JArray)c.Pager((string)list["dataSource"], 0, 50, new { parid = (string)parent["id"] })["rows"], name)["state"];
			Assert.Equal("停用", state(fruit, "苹果"));
			// The empty state of 白菜 shows that stopping 00001 left the branch of 00002 untouched.
			Assert.Equal("", state(vegetable, "白菜"));
			JArray top = Rows(c, c.Open("BaseInfo/PTypeList.gspx"));
			// Read again from a fresh top-level list: the class itself is stopped along with its
			// branch.
			Assert.Equal(new[] { "停用", "" }, new[] { "水果", "蔬菜" }.Select(n => (string)Row(top, n)["state"]).ToArray());
		}

		/// <summary>
		/// Customer payload with a contact person and phone; changerate 100 and changeday 0 are
		/// passed as given.
		/// </summary>
		static object BType(string fullname, string usercode)
		{
			return new
			{
				fullname = fullname, name = fullname, usercode = usercode, area = "", bankandacount = "", comment = "", person = "张三", taxnumber = "",
				telandaddress = "", namepy = "", phone = "123", email = "", changeday = 0, changerate = 100, isfreight = false
			};
		}

		[Fact]
		public void CustomersAreAddedChangedStoppedAndDeleted()
		{
			Client c = host.NewCompany();
			c.Open("BaseInfo/BTypeInfo.gspx?Mode=Add&parTypeId=00000&ParId=0");
			c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = BType("甲公司", "B01"), selectedTypeId = "" });
			c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = BType("乙公司", "B02"), selectedTypeId = "" });
			// Unlike products, customers are unique by full name: a new code (B03) does not make
			// the repeated name 甲公司 acceptable.
			Assert.Equal("单位全名不能重复！", c.CallError("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = BType("甲公司", "B03"), selectedTypeId = "" }));

			JObject list = c.Open("BaseInfo/BTypeList.gspx");
			JObject first = Row(Rows(c, list), "甲公司");
			Assert.Equal("张三", (string)first["person"]);
			Assert.NotNull(Row(Rows(c, list), "乙公司"));

			// Opening the page in Modify mode with an Id returns the stored record under
			// "btypeinfo".
			Assert.Equal("甲公司", (string)c.Open("BaseInfo/BTypeInfo.gspx?Mode=Modify&Id=" + first["id"])["btypeinfo"]["fullname"]);
			JObject changed = JObject.FromObject(BType("甲有限公司", "B01"));
			changed["id"] = (string)first["id"];
			c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = changed, selectedTypeId = "" });
			c.Call("BaseInfo/BTypeList.gspx", "ModifyStatus", new { pagerId = (string)list["dataSource"], data = new { id = (string)first["id"], isstop = true } });
			list = c.Open("BaseInfo/BTypeList.gspx");
			Assert.Equal("停用", (string)Row(Rows(c, list), "甲有限公司")["state"]);

			c.Call("BaseInfo/BtypeSetMail.gspx", "Save", new { data = new { id = (string)first["id"], mail = "jia@mail.test", phone = "456" } });
			// The saved mail is read back from the page opened with the customer's id.
			Assert.Equal("jia@mail.test", (string)c.Open("BaseInfo/BtypeSetMail.gspx?id=" + first["id"])["mail"]["mail"]);
			// The first delete answers true. Repeating it with the same id and typeid is refused
			// as already deleted, so callers can't rely on a repeated delete being harmless.
			Assert.True((bool)c.Call("BaseInfo/BTypeList.gspx", "DeleteType", new { pagerId = (string)list["dataSource"], id = (string)first["id"], typeid = (string)first["typeid"] }));
			Assert.Equal("该往来单位已经被删除，操作失败，请刷新数据后再操作！", c.CallError("BaseInfo/BTypeList.gspx", "DeleteType", new { pagerId = (string)list["dataSource"], id = (string)first["id"], typeid = (string)first["typeid"] }));
			list = c.Open("BaseInfo/BTypeList.gspx");
			Assert.Null(Row(Rows(c, list), "甲有限公司"));
		}

		/// <summary>
		/// Moves two customers in one call under a third one, which becomes their class.
		/// </summary>
		[Fact]
		public void CustomersMoveUnderAClass()
		{
			Client c = host.NewCompany();
			c.Open("BaseInfo/BTypeInfo.gspx?Mode=Add&parTypeId=00000&ParId=0");
			foreach (string name in new[] { "批发类", "甲商行", "乙商行" })
				c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = BType(name, name), selectedTypeId = "" });
			JArray rows = Rows(c, c.Open("BaseInfo/BTypeList.gspx"));
			JObject wholesale = Row(rows, "批发类");
			// The move sends only the id and full name of each customer, wrapped as ids.items.
			object items = new[] { Row(rows, "甲商行"), Row(rows, "乙商行") }.Select(r => new { id = r["id"], fullname = r["fullname"] });
			JToken moved = c.Call("BaseInfo/BTypeMoveTo.gspx", "MoveTotarget", new { ids = new { items = items }, parId = wholesale["id"], parTypeId = wholesale["typeid"] });
			// The answer names the target classes in classNames and lists failures in err_list;
			// here that list is expected to be empty.
			Assert.Equal(new[] { "批发类" }, moved["classNames"].Select(n => (string)n).ToArray());
			Assert.Empty(moved["err_list"]);
			// The quick query on "商行" finds both moved customers, and each row's parid is now the
			// id of 批发类.
			JArray all = (JArray)c.Pager((string)c.Open("BaseInfo/BTypeQuery.gspx")["dataSource"], 0, 50, new { filtermode = "quickquery", filterstr = "商行" })["rows"];
			Assert.Equal(new[] { (string)wholesale["id"], (string)wholesale["id"] }, all.Select(r => (string)r["parid"]).ToArray());
		}

		static string AddStore(Client c, string fullname, string usercode, string parId, string parTypeId)
		{
			c.Open("BaseInfo/KTypeEdit.gspx?Mode=Add&ParId=" + parId + "&ParTypeId=" + parTypeId);
			return (string)c.Call("BaseInfo/KTypeEdit.gspx", "InsertKType", new { KType = new { fullname = fullname, name = fullname, usercode = usercode, comment = "", namepy = "", address = "", zip = "", contactor = "", phone = "" }, selectedTypeId = "" });
		}

		[Fact]
		public void StoresAreAddedChangedAndDeletedAndSelectedByFilter()
		{
			Client c = host.NewCompany();
			string north = AddStore(c, "北京仓", "K1", "0", "00000");
			AddStore(c, "上海仓", "K2", "0", "00000");
			// A repeated full name is refused even though this payload leaves out most fields and
			// carries a new code, K9.
			Assert.Equal("仓库全名不能重复！", c.CallError("BaseInfo/KTypeEdit.gspx", "InsertKType", new { KType = new { fullname = "上海仓", name = "x", usercode = "K9" }, selectedTypeId = "" }));

			JObject list = c.Open("BaseInfo/KTypeList.gspx");
			JObject store = Row(Rows(c, list), "北京仓");
			Assert.Equal(north, (string)store["typeid"]);
			AddStore(c, "北京东仓", "K3", (string)store["id"], north);
			Assert.Equal("此记录为一个类信息，不能进行此操作！", c.CallError("BaseInfo/KTypeList.gspx", "DeleteType", new { pagerId = (string)list["dataSource"], id = (string)store["id"], typeId = north }));

			JObject selector = c.Open("Selector/KTypeSelector.gspx?FilterStr=" + Uri.EscapeDataString("北京"));
			// As with products, only the leaf 北京东仓 is returned for "北京"; its parent 北京仓 is left
			// out.
			Assert.Equal(new[] { "北京东仓" }, Rows(c, selector).Select(r => (string)r["fullname"]).ToArray());

			JObject shanghai = Row(Rows(c, list), "上海仓");
			c.Call("BaseInfo/KTypeEdit.gspx", "UpdateKType", new { KType = new { id = (string)shanghai["id"], fullname = "上海新仓", name = "沪", usercode = "K2", comment = "", namepy = "", address = "", zip = "", contactor = "", phone = "" } });
			c.Call("BaseInfo/KTypeList.gspx", "DeleteType", new { pagerId = (string)list["dataSource"], id = (string)shanghai["id"], typeId = (string)shanghai["typeid"] });
			list = c.Open("BaseInfo/KTypeList.gspx");
			// The top-level list starts with 默认仓库, which the new company already holds. 北京东仓 sits
			// under 北京仓, and the renamed 上海新仓 has been deleted, so neither is listed.
			Assert.Equal(new[] { "默认仓库", "北京仓" }, Rows(c, list).Select(r => (string)r["fullname"]).ToArray());
		}

		[Fact]
		public void BankAccountsAreAddedSelectedAndDeletedButSystemAccountsStay()
		{
			Client c = host.NewCompany();
			// Bank accounts are added under the fixed parent type 0000100004. The list and
			// selector for that type already hold the built-in 支付宝 account.
			c.Open("BaseInfo/ATypeEdit.gspx?Mode=Add&ParId=0&ParTypeId=0000100004");
			c.Call("BaseInfo/ATypeEdit.gspx", "InsertAType", new { AType = new { fullname = "工商银行", name = "工行", usercode = "10402", comment = "", namepy = "" }, selectedTypeId = "" });
			// Account full names must be unique; a new code (10403) does not help.
			Assert.Equal("科目全名重复", c.CallError("BaseInfo/ATypeEdit.gspx", "InsertAType", new { AType = new { fullname = "工商银行", name = "工行", usercode = "10403", comment = "", namepy = "" }, selectedTypeId = "" }));

			JObject list = c.Open("BaseInfo/ATypeList.gspx?ParTypeId=0000100004&Name=" + Uri.EscapeDataString("银行存款"));
			Assert.Equal(new[] { "支付宝", "工商银行" }, Rows(c, list).Select(r => (string)r["fullname"]).ToArray());
			// The selector in bank mode returns the same two accounts as the list, in the same
			// order.
			Assert.Equal(new[] { "支付宝", "工商银行" }, Rows(c, c.Open("Selector/ATypeSelector.gspx?Mode=bank")).Select(r => (string)r["fullname"]).ToArray());
			JObject alipay = Row(Rows(c, list), "支付宝"), icbc = Row(Rows(c, list), "工商银行");
			// The built-in account is refused deletion, while the added 工商银行 on the next line is
			// deleted.
			Assert.Equal("此记录为系统内置，不能删除！", c.CallError("BaseInfo/ATypeList.gspx", "DeleteType", new { pagerId = (string)list["dataSource"], id = (string)alipay["id"], typeId = (string)alipay["typeid"] }));
			c.Call("BaseInfo/ATypeList.gspx", "DeleteType", new { pagerId = (string)list["dataSource"], id = (string)icbc["id"], typeId = (string)icbc["typeid"] });
			Assert.Equal(new[] { "支付宝" }, Rows(c, c.Open("BaseInfo/ATypeList.gspx?ParTypeId=0000100004")).Select(r => (string)r["fullname"]).ToArray());
		}

		[Fact]
		public void ProductsMoveUnderAClassAndBackAndBaseInfoIsFoundByQueries()
		{
			Client c = host.NewCompany();
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = PType("水果", "P1"), selectedTypeId = "" });
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = PType("西瓜", "P2"), selectedTypeId = "" });
			JObject list = c.Open("BaseInfo/PTypeList.gspx");
			JObject fruit = Row(Rows(c, list), "水果"), melon = Row(Rows(c, list), "西瓜");
			object move = new { id = (string)melon["id"], parId = (string)fruit["id"], parTypeId = (string)fruit["typeid"] };
			// Moves the melon under 水果. The same move object is sent twice, and the second time it
			// is refused because the melon is already in that class.
			c.Call("BaseInfo/PTypeMoveTo.gspx", "MoveTotarget", move);
			Assert.Equal("所搬移的商品已在目标商品类中！", c.CallError("BaseInfo/PTypeMoveTo.gspx", "MoveTotarget", move));
			// After the move only 水果 is left at the top level.
			Assert.Equal(new[] { "水果" }, Rows(c, c.Open("BaseInfo/PTypeList.gspx")).Select(r => (string)r["fullname"]).ToArray());
			c.Call("BaseInfo/PTypeMoveTo.gspx", "MoveToTop", new { id = (string)melon["id"] });
			// After MoveToTop both products are at the top again; the names are sorted so the test
			// doesn't depend on the list order.
			Assert.Equal(new[] { "水果", "西瓜" }, Rows(c, c.Open("BaseInfo/PTypeList.gspx")).Select(r => (string)r["fullname"]).OrderBy(n => n).ToArray());

			c.Open("BaseInfo/BTypeInfo.gspx?Mode=Add&parTypeId=00000&ParId=0");
			c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = BType("东方商行", "B1"), selectedTypeId = "" });
			c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = BType("西方商行", "B2"), selectedTypeId = "" });
			JObject customers = c.Open("BaseInfo/BTypeQuery.gspx");
			// The quick-query pages take a filtermode and filterstr in their Pager filter; "东方"
			// matches only 东方商行.
			Assert.Equal(new[] { "东方商行" }, c.Pager((string)customers["dataSource"], 0, 50, new { filtermode = "quickquery", filterstr = "东方" })["rows"].Select(r => (string)r["fullname"]).ToArray());
			AddStore(c, "一号仓", "K1", "0", "00000");
			JObject stores = c.Open("BaseInfo/KTypeQuery.gspx");
			Assert.Equal(new[] { "一号仓" }, c.Pager((string)stores["dataSource"], 0, 50, new { filtermode = "quickquery", filterstr = "一号" })["rows"].Select(r => (string)r["fullname"]).ToArray());
			JObject employees = c.Open("BaseInfo/ETypeQuery.gspx");
			// A filter that matches no employee gives an empty rows array, not a missing one.
			Assert.Empty(c.Pager((string)employees["dataSource"], 0, 50, new { filtermode = "quickquery", filterstr = "无此人" })["rows"]);
		}

		[Fact]
		public void ProductPropertiesAndTheirValuesAreSetAndValuesInUseStay()
		{
			Client c = host.NewCompany();
			// Property 1 (颜色) is enabled and property 2 (尺码) is disabled for classid "1"; the
			// config page then reports prop1check as true.
			c.Call("BaseInfo2/PtypePropConfig.gspx", "SetPtypeProp", new { obj = new { classid = "1", prop1 = "颜色", enable1 = 1, prop2 = "尺码", enable2 = 0 } });
			JObject config = c.Open("BaseInfo2/PtypePropConfig.gspx");
			Assert.True((bool)config["prop1check"]);
			Assert.Equal("颜色", (string)config["ptypepropinfo"]["prop1"]);

			c.Call("BaseInfo2/PTypeCustomFeature.gspx", "SaveFeatureName", new { featurename = "customfeature1", featurevalue = "款式" });
			// The name saved for customfeature1 shows up on the product list page under the same
			// key.
			Assert.Equal("款式", (string)c.Open("BaseInfo2/PTypeList.gspx")["customfeature1"]);
			c.Call("BaseInfo2/PTypePropValueEdit.gspx", "Save", new { data = new { name = "红", barcode = "R1", remark = "" }, propid = 1, mode = 1 });
			c.Call("BaseInfo2/PTypePropValueEdit.gspx", "Save", new { data = new { name = "蓝", barcode = "B1", remark = "" }, propid = 1, mode = 1 });
			// Value names are unique within a property: 红 is refused the second time even with a
			// different barcode.
			Assert.Equal("已存在相同的属性名称,不允许重复!", c.CallError("BaseInfo2/PTypePropValueEdit.gspx", "Save", new { data = new { name = "红", barcode = "R2", remark = "" }, propid = 1, mode = 1 }));
			JObject values = c.Open("BaseInfo2/PTypePropValueList.gspx?propid=1&title=" + Uri.EscapeDataString("颜色"));
			JArray rows = Rows(c, values);
			JToken red = rows.First(r => (string)r["name"] == "红"), blue = rows.First(r => (string)r["name"] == "蓝");

			JObject shirt = JObject.FromObject(PType("T恤", "S1"));
			shirt["prop1_enabled"] = true;
			// The product refers to the value only by its id, inside prop1values, with prop1
			// switched on.
			shirt["prop1values"] = new JArray(new JObject(new JProperty("id", (string)red["id"])));
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = shirt, selectedTypeId = "" });
			// A value that a product uses can't be deleted. 红 stays, and the selector for this
			// product's property 1 shows it as the only value.
			Assert.Equal("此属性已经被商品使用，不能删除！", c.CallError("BaseInfo2/PTypePropValueList.gspx", "DeleteProp", new { pagerId = (string)values["dataSource"], id = (string)red["id"] }));
			JObject tshirt = Row(Rows(c, c.Open("BaseInfo/PTypeList.gspx")), "T恤");
			Assert.Equal("红", (string)c.Open("Selector/PTypePropSelector.gspx?PropId=1&PTypeId=" + tshirt["id"])["dataSource"].Single()["propname"]);
			// 蓝 is used by no product, so it is deleted.
			c.Call("BaseInfo2/PTypePropValueList.gspx", "DeleteProp", new { pagerId = (string)values["dataSource"], id = (string)blue["id"] });
			// The title parameter only labels the page; with "x" the list is still the values of
			// property 1.
			Assert.Equal(new[] { "红" }, Rows(c, c.Open("BaseInfo2/PTypePropValueList.gspx?propid=1&title=x")).Select(r => (string)r["name"]).ToArray());
		}

		[Fact]
		public void EmployeesAndLoginUsersAreListedAndTheTrialAllowsNoMoreUsers()
		{
			Client c = host.NewCompany();
			c.Open("BaseInfo/ETypeInfo.gspx?Mode=Add&parTypeId=00000&ParId=0");
			object employee = new { fullname = "王五", name = "王五", usercode = "E1", comment = "", tel = "", namepy = "", deptname = "" };
			c.Call("BaseInfo/ETypeInfo.gspx", "SaveETypeInfo", new { hashValue = employee, selectedTypeId = "" });
			// Employees are unique by full name; the same payload sent twice is refused the second
			// time.
			Assert.Equal("已经存在同名的职员！", c.CallError("BaseInfo/ETypeInfo.gspx", "SaveETypeInfo", new { hashValue = employee, selectedTypeId = "" }));
			JObject list = c.Open("BaseInfo/ETypeList.gspx");
			JObject wang = Row(Rows(c, list), "王五");

			JObject users = c.Open("BaseInfo/UserPowerInfo.gspx");
			// The users page names its pager "datasource", so Rows isn't used here. The new
			// company has admin as its only login user.
			JObject admin = (JObject)c.Pager((string)users["datasource"])["rows"].Single();
			Assert.Equal("admin", (string)admin["fullname"]);
			// A new company on trial may add no operators, so turning the employee into a user is
			// refused with a limit of 0.
			Assert.Equal("操作员数量不能大于0！", c.CallError("BaseInfo/UserPowerInfo.gspx", "AddUser", new { user = new { id = (string)wang["id"], fullname = "王五" }, pagerId = (string)users["datasource"] }));
			// admin is the user logged in through c, so it can't delete itself.
			Assert.Equal("不能删除当前登录的用户！", c.CallError("BaseInfo/UserPowerInfo.gspx", "DeleteUser", new { user = new { id = (string)admin["id"], fullname = "admin" }, pagerId = (string)users["datasource"] }));
			Assert.NotEmpty(c.Open("BaseInfo/UserPowerList.gspx?userid=" + admin["id"] + "&fullname=admin")["datasource"]);

			// A deleted employee answers true, like customers, and is gone from the reopened list.
			Assert.True((bool)c.Call("BaseInfo/ETypeList.gspx", "DeleteType", new { pagerId = (string)list["dataSource"], id = (string)wang["id"], typeid = (string)wang["typeid"] }));
			Assert.Null(Row(Rows(c, c.Open("BaseInfo/ETypeList.gspx")), "王五"));
		}

		[Fact]
		public void PasswordAndEmailAreChanged()
		{
			Client c = host.NewCompany();
			c.Open("BaseInfo/ChangePassword.gspx");
			Assert.False((bool)c.Call("BaseInfo/ChangePassword.gspx", "CheckOldPassword", new { password = "wrong" }));
			// c.Password still holds the first password here and after SetPassword, which is why
			// the first login by d with it fails.
			Assert.True((bool)c.Call("BaseInfo/ChangePassword.gspx", "CheckOldPassword", new { password = c.Password }));
			c.Call("BaseInfo/ChangePassword.gspx", "SetPassword", new { password = "newpw" });
			// A second client logs in on its own, so that c's session plays no part in the login
			// check; each login attempt asks for a new verification code.
			Client d = host.NewClient();
			Assert.Equal("密码不正确！", d.CallError("Login.gspx", "UserLogin", new { user = new { corpname = c.CompanyName, name = c.AdminName, password = c.Password, verificationCode = d.VerificationCode() } }));
			d.Call("Login.gspx", "UserLogin", new { user = new { corpname = c.CompanyName, name = c.AdminName, password = "newpw", verificationCode = d.VerificationCode() } });

			c.Call("BaseInfo/UpdateEmail.gspx", "DoUpdate", new { data = new { email = "new@mail.test" } });
			// The page reports the stored address as "oldemail".
			Assert.Equal("new@mail.test", (string)c.Open("BaseInfo/UpdateEmail.gspx")["oldemail"]);
		}

		[Fact]
		public void DepartmentsAndAreasAreAddedChangedAndKeptWhileInUse()
		{
			Client c = host.NewCompany();
			c.Open("BaseInfo/DepartmentEdit.gspx?Mode=Add&ParId=0&ParTypeId=00000");
			c.Call("BaseInfo/DepartmentEdit.gspx", "Insert", new { department = new { fullname = "销售部", name = "销售", usercode = "D1", comment = "", namepy = "" }, selectedTypeId = "" });
			// Departments are unique by code: D1 is refused for a new name.
			Assert.Equal("编号不能重复，请修改！", c.CallError("BaseInfo/DepartmentEdit.gspx", "Insert", new { department = new { fullname = "采购部", name = "采购", usercode = "D1", comment = "", namepy = "" }, selectedTypeId = "" }));
			JObject depts = c.Open("BaseInfo/DepartmentList.gspx");
			JObject sales = Row(Rows(c, depts), "销售部");
			c.Call("BaseInfo/DepartmentEdit.gspx", "Modify", new { department = new { id = (string)sales["id"], fullname = "销售一部", name = "销售", usercode = "D1", comment = "", namepy = "" } });
			c.Open("BaseInfo/ETypeInfo.gspx?Mode=Add&parTypeId=00000&ParId=0");
			c.Call("BaseInfo/ETypeInfo.gspx", "SaveETypeInfo", new { hashValue = new { fullname = "赵六", name = "赵六", usercode = "E2", comment = "", tel = "", namepy = "", deptid = (string)sales["id"], deptname = "销售一部" }, selectedTypeId = "" });
			// The department has an employee, so its delete is refused; the employee's row shows
			// the department's new name, 销售一部.
			Assert.Equal("此记录还有相关数据，不能删除！", c.CallError("BaseInfo/DepartmentList.gspx", "DeleteType", new { pagerId = (string)depts["dataSource"], id = (string)sales["id"], typeId = (string)sales["typeid"] }));
			Assert.Equal("销售一部", (string)Row(Rows(c, c.Open("BaseInfo/ETypeList.gspx")), "赵六")["deptname"]);

			c.Open("BaseInfo/AreaEdit.gspx?Mode=Add&ParId=0&ParTypeId=00000");
			c.Call("BaseInfo/AreaEdit.gspx", "Insert", new { areatype = new { fullname = "华东", name = "华东", usercode = "A1", comment = "", namepy = "" }, selectedTypeId = "" });
			c.Call("BaseInfo/AreaEdit.gspx", "Insert", new { areatype = new { fullname = "华南", name = "华南", usercode = "A2", comment = "", namepy = "" }, selectedTypeId = "" });
			JObject areas = c.Open("BaseInfo/AreaList.gspx");
			JObject east = Row(Rows(c, areas), "华东"), south = Row(Rows(c, areas), "华南");
			JObject customer = JObject.FromObject(BType("丁公司", "B09"));
			// The customer is tied to 华东 by areatypeid, which keeps that area from being deleted,
			// while the unused 华南 is deleted.
			customer["areatypeid"] = (string)east["id"];
			c.Open("BaseInfo/BTypeInfo.gspx?Mode=Add&parTypeId=00000&ParId=0");
			c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = customer, selectedTypeId = "" });
			Assert.Equal("此记录还有相关数据，不能删除！", c.CallError("BaseInfo/AreaList.gspx", "DeleteType", new { pagerId = (string)areas["dataSource"], id = (string)east["id"], typeId = (string)east["typeid"] }));
			c.Call("BaseInfo/AreaList.gspx", "DeleteType", new { pagerId = (string)areas["dataSource"], id = (string)south["id"], typeId = (string)south["typeid"] });
			Assert.Equal(new[] { "华东" }, Rows(c, c.Open("BaseInfo/AreaList.gspx")).Select(r => (string)r["fullname"]).ToArray());

			// Each selector's filter finds only the records left after the deletions: 华东, 销售一部 and
			// 赵六.
			Assert.Equal(new[] { "华东" }, Rows(c, c.Open("Selector/AreaSelector.gspx?FilterStr=" + Uri.EscapeDataString("华"))).Select(r => (string)r["fullname"]).ToArray());
			Assert.Equal(new[] { "销售一部" }, Rows(c, c.Open("Selector/DepartmentSelector.gspx?FilterStr=" + Uri.EscapeDataString("销售"))).Select(r => (string)r["fullname"]).ToArray());
			Assert.Equal(new[] { "赵六" }, Rows(c, c.Open("Selector/ETypeSelector.gspx?FilterStr=" + Uri.EscapeDataString("赵"))).Select(r => (string)r["fullname"]).ToArray());
		}

		[Fact]
		public void AHistoricalAccountSetKeepsItsWrappersAndUserSettings()
		{
			Client c = host.NewCompany();
			c.Call("BaseInfo/WrapperEdit.gspx", "InsertWrapper", new { Wrapper = new { name = "纸箱", weight = 1, remark = "" } });
			// The opening period is closed with a start date 40 days back, and the year-end run
			// after it makes a profile named 上年账套 that keeps the company's data.
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd") });
			c.Call("Assistant/YearProc.gspx", "YearProcExecute", new { config = new { deletedraft = true, autoiniover = true, promotionbilloption = 0, name = "上年账套" } });
			JToken last = ((JArray)c.Open("Assistant/ProfileList.gspx")["list"]).First(p => (string)p["name"] == "上年账套");
			// After switching to that profile, every change below is refused with the same
			// historical-profile message.
			c.Call("Assistant/ProfileList.gspx", "SwitchProfile", new { profileId = last["id"] });
			const string historical = "当前账套为历史账套，不能做任何数据修改！";
			// The wrapper added before the year-end run is the only row in the historical profile.
			JObject wrapper = (JObject)Rows(c, c.Open("BaseInfo/WrapperList.gspx")).Single();
			Assert.Equal(historical, c.CallError("BaseInfo/WrapperList.gspx", "DeleteWrapper", new { wrapperid = (string)wrapper["id"] }));
			string admin = (string)c.Pager((string)c.Open("BaseInfo/UserPowerInfo.gspx")["datasource"])["rows"].Single()["id"];
			// A valid login-time setting for admin, so that the refusal comes from the profile and
			// not from the data.
			object loginTime = new { id = admin, login_starttime = "08:00", login_endtime = "20:00", loginx_monday = true, loginx_tuesday = false, loginx_wednesday = false, loginx_thursday = false, loginx_friday = false, loginx_saturday = false, loginx_sunday = false };
			Assert.Equal(historical, c.CallError("BaseInfo/UserLoginTime.gspx", "Save", new { data = loginTime }));
			JArray stores = (JArray)c.Open("BaseInfo/SetBaseInfoForbid.gspx?xtype=0&fullname=admin&userid=" + admin)["datasource"];
			// One store is marked forbidden so that the forbid list actually differs from the
			// stored one.
			stores[0]["forbid"] = true;
			Assert.Equal(historical, c.CallError("BaseInfo/SetBaseInfoForbid.gspx", "SaveForbidList", new { xtype = "0", userId = admin, forbidLimits = stores }));
		}

		/// <summary>
		/// Writes an .xls workbook (NPOI's HSSF format) with the headers in row 0 and each data row
		/// below them. All cells are strings, including numbers such as "3.5", and rows may differ
		/// in length from the headers.
		/// </summary>
		internal static byte[] Workbook(string sheetName, string[] headers, params string[][] rows)
		{
			HSSFWorkbook book = new HSSFWorkbook();
			ISheet sheet = book.CreateSheet(sheetName);
			string[][] all = new[] { headers }.Concat(rows).ToArray();
			for (int r = 0; r < all.Length; r++)
			{
				IRow row = sheet.CreateRow(r);
				for (int i = 0; i < all[r].Length; i++) row.CreateCell(i).SetCellValue(all[r][i]);
			}
			// The bytes are taken only after Write has finished into the memory stream.
			using (MemoryStream stream = new MemoryStream())
			{
				book.Write(stream);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Imports products and then customers from generated workbooks and checks the typeids that
		/// the imported customers get.
		/// </summary>
		[Fact]
		public void ProductsAndCustomersAreImportedFromExcel()
		{
			Client c = host.NewCompany();
			// The downloaded template is uploaded back unchanged with both kinds checked, and the
			// test expects an empty result list.
			byte[] template = c.Download("BaseInfo/ImportBaseInfo.gspx?download=1");
			Assert.Empty((JArray)c.Upload("BaseInfo/ImportBaseInfo.gspx", "SaveFile", "template.xls", template, new { fileInfo = new { loadfile = "loadfile", pchecked = true, bchecked = true } })["result"]);
			string[] levels = { "一级类别", "二级类别", "三级类别", "四级类别" };
			// Four class-level columns come before nine product columns, 13 in all, and each row
			// has 13 values. Both products sit in the level-one class 水果.
			byte[] products = Workbook("商品", levels.Concat(new[] { "商品编号", "商品全名", "单位", "简名", "规格", "型号", "产地", "预设售价", "备注" }).ToArray(),
				new[] { "水果", "", "", "", "G1", "香蕉", "斤", "蕉", "", "", "", "3.5", "" },
				new[] { "水果", "", "", "", "G2", "橙子", "斤", "橙", "", "", "", "4", "" });
			JObject answer = c.Upload("BaseInfo/ImportBaseInfo.gspx", "SaveFile", "goods.xls", products, new { fileInfo = new { loadfile = "loadfile", pchecked = true, bchecked = false } });
			Assert.Empty((JArray)answer["result"]);
			JObject query = c.Open("BaseInfo/PTypeQuery.gspx");
			// An empty quick-query filter lists every product, which is why both imported names
			// are expected among them.
			string[] names = c.Pager((string)query["dataSource"], 0, 50, new { filtermode = "quickquery", filterstr = "" })["rows"].Select(r => (string)r["fullname"]).ToArray();
			Assert.Contains("香蕉", names);
			Assert.Contains("橙子", names);

			byte[] customers = Workbook("往来单位", levels.Concat(new[] { "往来单位编号", "往来单位全名", "联系人", "简名", "电话", "手机", "地址", "电子邮件", "开户行及账号", "备注", "税号", "期初应收款" }).ToArray(),
				new[] { "", "", "", "", "C1", "丙商行", "李四", "丙", "", "", "", "", "", "", "", "0" },
				new[] { "批发", "", "", "", "C2", "丁商行", "", "丁", "", "", "", "", "", "", "", "0" });
			// The same workbook bytes are refused when the file name ends in .txt, so the check
			// goes by the name.
			Assert.Contains("文件必须是Excel格式", (string)c.Upload("BaseInfo/ImportBaseInfo.gspx", "SaveFile", "customers.txt", customers, new { fileInfo = new { loadfile = "loadfile", pchecked = false, bchecked = true } })["error"]);
			// 丙商行 has no class columns and goes to the root; 丁商行 names 批发 at level one, which
			// creates that class.
			Assert.Empty((JArray)c.Upload("BaseInfo/ImportBaseInfo.gspx", "SaveFile", "customers.xls", customers, new { fileInfo = new { loadfile = "loadfile", pchecked = false, bchecked = true } })["result"]);
			JArray top = Rows(c, c.Open("BaseInfo/BTypeList.gspx"));
			Assert.Equal("李四", (string)Row(top, "丙商行")["person"]);
			// the imported codes follow the system class kept under the root
			Assert.Equal(new[] { "00001", "00002", "00003" }, new[] { "淘宝客户", "丙商行", "批发" }.Select(n => (string)Row(top, n)["typeid"]).ToArray());
			// a customer added at the root afterwards takes the next code
			c.Open("BaseInfo/BTypeInfo.gspx?Mode=Add&parTypeId=00000&ParId=0");
			c.Call("BaseInfo/BTypeInfo.gspx", "SaveBTypeInfo", new { hashValue = BType("戊商行", "C3"), selectedTypeId = "" });
			// The root already holds 淘宝客户 (00001), 丙商行 (00002) and 批发 (00003), so 戊商行 gets 00004.
			Assert.Equal("00004", (string)Row(Rows(c, c.Open("BaseInfo/BTypeList.gspx")), "戊商行")["typeid"]);
		}
	}
}
