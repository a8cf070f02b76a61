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
			Client c = host.NewCompany();
			c.Call("IniPeriod/IniOver.gspx", "SetIniOver", new { over = true, iniDate = DateTime.Today.AddDays(-1) });
			c.Open("BaseInfo/PTypeEdit.gspx?Mode=Add&ParTypeId=00000");
			foreach (string code in new[] { "P01", "P02" })
				c.Call("BaseInfo/PTypeEdit.gspx", "InsertPType", new { ptype = new
				{
					fullname = "品" + code, name = "品" + code, usercode = code, namepy = "", standard = "", type = "", area = "", supplyinfo = "", comment = "", prop1_enabled = false, prop2_enabled = false, prop3_enabled = false, taobao_cid = 0, createtype = 0, pic_url = "",
					unit1 = "个", preprice = 10, units = new object[] { new { ucode = 1, uname = "个", urate = 1, barcode = "", preprice = 10, preprice2 = 0, preprice3 = 0, preprice4 = 0 } }
				}, selectedTypeId = "" });
			Post(c, "Bill/StockBill.gspx", 10, 5, 4, 3);
			Post(c, "Bill/SaleBill.gspx", 3, 8, 1, 6);
			return c;
		}

		/// <summary>Posts a bill of qty1 P01 at price1 and qty2 P02 at price2 to the customer, through the bill screen.</summary>
		static void Post(Client c, string page, decimal qty1, decimal price1, decimal qty2, decimal price2)
		{
			JObject bill = (JObject)c.Open(page)["bill"];
			JObject btype = (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "btype", filterstr = "淘宝客户", info = new { } });
			bill["btypeid"] = btype["id"];
			bill["bfullname"] = btype["fullname"];
			foreach (string key in new[] { "atypeid", "atypetotal", "preference", "freightatypeid", "freightfee", "freightatypetotal" }) bill[key] = 0;
			foreach (string key in new[] { "atypetypeid", "freightatypetypeid", "summary", "comment" }) bill[key] = "";
			bill["details"] = new JArray(Line(c, page, bill["ktypeid"], "P01", qty1, price1), Line(c, page, bill["ktypeid"], "P02", qty2, price2));
			bill["total"] = qty1 * price1 + qty2 * price2;
			Assert.Equal("ok", (string)((JArray)c.Call(page, "Save", new { bill = bill })).Last["type"]);
		}

		static JObject Line(Client c, string page, JToken ktypeid, string code, decimal qty, decimal price)
		{
			JObject goods = (JObject)c.Call(page, "ExactSearchBaseInfo", new { baseInfoType = "ptype", filterstr = code, info = new { mode = "usercode", ktypeid = ktypeid, btypeid = 0, vchtype = 0 } });
			return JObject.FromObject(new
			{
				ptypeid = goods["id"], pfullname = goods["fullname"], ptypeunit = "个", unit = 1, unitrate = 1, qty = qty, assqty = qty,
				price = price, assprice = price, total = qty * price, discount = 1, dpprice = price, assdpprice = price, dptotal = qty * price,
				tpprice = price, asstpprice = price, tptotal = qty * price, tax = 0, taxtotal = 0, pstatus = false, comment = "", prop1 = 0, prop2 = 0, prop3 = 0
			});
		}

		static JObject Row(JObject page, string field, string value)
		{
			return (JObject)((JArray)page["rows"]).Single(r => (string)r[field] == value);
		}

		/// <summary>The condition screen's dates and the report's page parameters for today.</summary>
		static object Params(int querytype, int reporttype)
		{
			return new { mode = "", dlytype = new[] { 0, 1 }, StartDate = DateTime.Today.ToString("yyyy-MM-dd"), EndDate = DateTime.Today.ToString("yyyy-MM-dd"), filter = 0, leveal = 1, querytype = querytype, reporttype = reporttype };
		}

		[Fact]
		public void ProductsSaleReportTotalsTheSoldGoods()
		{
			Client c = Trade();
			JObject condition = c.Open("Report/ProductsSaleQueryCondition.gspx");
			Assert.Equal(DateTime.Now.ToShortDateString(), (string)condition["params"]["EndDate"]);
			JObject report = c.Open("Report/ProductsSale.gspx", Params(1, 0));
			JObject rows = c.Pager((string)report["datasource"]);
			Assert.Equal(24m, (decimal)Row(rows, "usercode", "P01")["total"]);
			Assert.Equal(30m, (decimal)rows["summary"]["total"]);
		}
	}
}
