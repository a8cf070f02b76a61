using System;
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
				Assert.True((bool)context["power_BillInput"]["SaleBill"]);
				Assert.All(((JObject)context["power_ReportView"]).Properties(), p => Assert.True((bool)p.Value));
				Assert.True((bool)context["isAdmin"]);
			}
		}

		[Fact]
		public void SysinfoPanelListsUsersAndTheirLogins()
		{
			Client c = host.NewCompany();
			JObject context = c.Open("adminNavigator/leftSysinfo.gspx");
			Assert.Equal(c.AdminName, (string)context["list"].Single()["FullName"]);
			Assert.Equal("登陆", (string)context["userLoginLog"].First()["type"]);
		}

		[Fact]
		public void MonitorAndAdminServiceAnswerWithoutLogin()
		{
			host.NewCompany();
			Client c = host.NewClient();
			Assert.Equal("1", c.Text("Monitor.gspx"));
			string status = (string)c.Call("AdminService.gspx", "GetServerStatus");
			Assert.Matches(@"^在线 \d+，最高 \d+$", status);
		}
	}
}
