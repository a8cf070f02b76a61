/*
 * Exercises the site's account entry points through HostFixture clients: trial registration,
 * login, expiry, the demo entry and card charging. NewCompany hands back a client whose company is
 * registered and whose admin is logged in. NewClient has no session, so tests that log in
 * themselves or expect a 403 start from it. Most checks compare the exact message that CallError
 * returns, so changing a server message breaks these tests.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Narnia.Tests
{
	/// <summary>Registration, login, the demo entry, charge and the session pages.</summary>
	[Collection("host")]
	public class FoundationTests
	{
		private readonly HostFixture host;

		public FoundationTests(HostFixture host)
		{
			this.host = host;
		}

		[Fact]
		public void TryRegistersCompanyWithThirtyDayTrialAndLogsItsAdminIn()
		{
			Client c = host.NewCompany();
			JObject session = c.Open("Test/Info.gspx");
			JArray rows = (JArray)session["ds"];
			// value returns the val of the row whose key matches; First throws if the session
			// lacks that key, which fails the test.
			Func<string, string> value = key => (string)((JObject)rows.Children().First(r => (string)r["key"] == key))["val"];
			Assert.Equal(c.AdminName, value("LoginUserName"));
			Assert.False(string.IsNullOrEmpty(value("ProfileId")));
			Assert.Contains("Database=", value("connectionString"));
			// The trial ends thirty days after registration. Only the date part of the stored
			// value is compared, so today plus 30 must match it.
			Assert.Equal(DateTime.Today.AddDays(30), DateTime.Parse(value("InvalidateDate")).Date);
		}

		[Fact]
		public void TryRefusesWrongVerificationCodeEmptyNameAndTakenName()
		{
			Client c = host.NewClient();
			// A code is requested first so the session holds one, and the literal "wrong" is then
			// checked against an issued code.
			c.VerificationCode();
			string wrong = c.CallError("Home/Try.gspx", "Register", new { info = new { name = "X公司" + DateTime.Now.Ticks, adminname = "a", adminpassword = "p", verifycode = "wrong" } });
			Assert.Equal("验证码不正确", wrong);
			// Each later attempt fetches a fresh code, so only the name check can fail.
			string empty = c.CallError("Home/Try.gspx", "Register", new { info = new { name = "", adminname = "a", adminpassword = "p", verifycode = c.VerificationCode() } });
			Assert.Equal("公司名不能为空！", empty);
			// A second registered company supplies a name that is already taken.
			Client first = host.NewCompany();
			string taken = c.CallError("Home/Try.gspx", "Register", new { info = new { name = first.CompanyName, adminname = "a", adminpassword = "p", verifycode = c.VerificationCode() } });
			Assert.Equal("该公司名" + first.CompanyName + "已经被注册！", taken);
		}

		[Fact]
		public void LoginChecksPasswordAndFillsTheSession()
		{
			Client registered = host.NewCompany();
			Client c = host.NewClient();
			c.VerificationCode();
			// The code check on this page runs before any password is compared.
			Assert.Equal("验证码不正确", c.CallError("UserLogin.gspx", "Login", new { companyName = registered.CompanyName, userName = registered.AdminName, password = registered.Password, verifycode = "wrong", max = false }));
			string wrong = c.CallError("Login.gspx", "UserLogin", new { user = new { corpname = registered.CompanyName, name = registered.AdminName, password = "bad", verificationCode = c.VerificationCode() } });
			Assert.Equal("密码不正确！", wrong);
			c.Call("Login.gspx", "UserLogin", new { user = new { corpname = registered.CompanyName, name = registered.AdminName, password = registered.Password, verificationCode = c.VerificationCode() } });
			JArray rows = (JArray)c.Open("Test/Info.gspx")["ds"];
			// After a good login the session's power string begins with 1111.
			Assert.Contains(rows, r => (string)r["key"] == "UserPowers" && ((string)r["val"]).StartsWith("1111"));
			// A client that is already logged in is refused, even with valid credentials.
			Assert.Equal("您已经登录，不能重复登录！要想更换公司或用户，请先退出或重新打开一个浏览器。",
				c.CallError("Login.gspx", "UserLogin", new { user = new { corpname = registered.CompanyName, name = registered.AdminName, password = registered.Password, verificationCode = c.VerificationCode() } }));
		}

		/// <summary>
		/// Logs c in as the registered company's admin through Login.gspx and returns the page's
		/// answer, which callers either compare or ignore.
		/// </summary>
		static JToken LoginThroughLoginPage(Client c, Client registered)
		{
			return c.Call("Login.gspx", "UserLogin", new { user = new { corpname = registered.CompanyName, name = registered.AdminName, password = registered.Password, verificationCode = c.VerificationCode() } });
		}

		[Fact]
		public void LoginThroughLoginPageSavesSaleBill()
		{
			// OpenCompany and Buy set up the goods. Selling 3 of P01 must leave 7, so P01 starts
			// with 10 on hand.
			Client registered = BillTests.OpenCompany(host);
			BillTests.Buy(registered);
			Client c = host.NewClient();
			LoginThroughLoginPage(c, registered);
			const string page = "Bill/SaleBill.gspx";
			// The bill's default store id is reused for the goods lookups, so quantities come from
			// the same store the bill draws on.
			JToken ktypeid = c.Open(page)["bill"]["ktypeid"];
			JObject p01 = BillTests.Goods(c, page, "P01", ktypeid), p02 = BillTests.Goods(c, page, "P02", ktypeid);
			Assert.Equal("ok", BillTests.Post(c, page, BillTests.NewBill(c, page, BillTests.Line(p01, 3, 8), BillTests.Line(p02, 1, 6))));
			Assert.Equal(7m, (decimal)BillTests.Goods(c, page, "P01", ktypeid)["qty"]);
		}

		[Fact]
		public void ExpiredCompanyLoginAnswersExpiredAndStaysOut()
		{
			Client registered = host.NewCompany("expired");
			// Backdates two values by a day: the company's trial end in the master database, and
			// the admin's expiry in the company database, found through the master profile and
			// company rows. Login then sees the account as expired.
			HostFixture.Run("mysql", "-uroot -e \"update " + host.MasterDb + ".company set invalidatedate = now() - interval 1 day where name = '" + registered.CompanyName + "';"
				+ " update " + host.CompanyDb + ".loginuser u join " + host.MasterDb + ".profile p on p.id = u.profileid join " + host.MasterDb + ".company m on m.id = p.companyid"
				+ " set u.expiredate = now() - interval 1 day where m.name = '" + registered.CompanyName + "'\"");
			Client c = host.NewClient();
			Assert.Equal("expired", (string)LoginThroughLoginPage(c, registered));
			// The expired login leaves no session, so a page that needs login answers 403.
			Assert.Equal(403, Assert.Throws<PageException>(() => c.Open("NavigatorG5.gspx")).Status);
		}

		[Fact]
		public void PagesThatNeedLoginAreRefusedWithoutSession()
		{
			// A client with no session is refused with 403.
			PageException e = Assert.Throws<PageException>(() => host.NewClient().Open("ExternalPortal/Demo.gspx"));
			Assert.Equal(403, e.Status);
		}

		[Fact]
		public void DemoEntryChecksCodeAndHasNoDemoCompany()
		{
			Client c = host.NewCompany();
			Assert.False(string.IsNullOrEmpty((string)c.Open("ExternalPortal/Demo.gspx")["ProductName"]));
			c.Open("Home/Demo.gspx");
			Assert.Equal("验证码不正确", c.CallError("Home/Demo.gspx", "LoginDemo", new { verifycode = "x" }));
			// With a correct code the call passes the check and is then refused because no demo
			// company exists.
			Assert.Equal("演示账套功能还没有实现，请稍晚些时候再试！", c.CallError("ExternalPortal/Demo.gspx", "LoginDemo", new { verifycode = c.VerificationCode() }));
		}

		[Fact]
		public void ChargeRefusesCardTheDatabaseDoesNotHold()
		{
			Client c = host.NewCompany();
			// An unknown card number is refused before the password is looked at.
			Assert.Equal("指定的充值卡卡号不存在！", c.CallError("Login.gspx", "Charge", new { cardno = "NO-SUCH-CARD", cardpass = "x" }));
		}
	}
}
