/*
 * Runs the web program once for every class in the host collection. It creates two uniquely named
 * databases with the db setup script, then copies web/ to a temp directory. It rewrites the copy's
 * Web.config to name those databases and a free loopback port, starts WebHost.exe under mono and
 * waits until the host reports that it is listening. Tests get clients from NewCompany or
 * NewClient, and Dispose kills the host and drops both databases.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Narnia.Tests
{
	/// <summary>
	/// Starts the program once for all tests: fresh master and company databases made from db/,
	/// a copy of web/ whose Web.config names them, and the host on a free loopback port.
	/// </summary>
	public class HostFixture : IDisposable
	{
		public static readonly string RepoRoot = FindRepoRoot();
		public string BaseUrl { get; private set; }
		public string WebDir { get; private set; }
		public string MasterDb { get; private set; }
		public string CompanyDb { get; private set; }
		private readonly Process host;
		private static int companyCounter;

		public HostFixture()
		{
			// Time of day plus process id keeps the database and directory names apart between
			// runs, e.g. 142501 and process 812 give tmaster142501812.
			string suffix = DateTime.Now.ToString("HHmmss") + Process.GetCurrentProcess().Id;
			MasterDb = "tmaster" + suffix;
			CompanyDb = "tcompany" + suffix;
			Run("bash", Path.Combine(RepoRoot, "db", "setup.sh") + " " + MasterDb + " " + CompanyDb);

			WebDir = Path.Combine(Path.GetTempPath(), "narniaweb" + suffix);
			CopyDirectory(Path.Combine(RepoRoot, "web"), WebDir);
			string config = File.ReadAllText(Path.Combine(WebDir, "Web.config"));
			int port = FreePort();
			BaseUrl = "http://127.0.0.1:" + port + "/";
			// The \b anchor matches only the whole name, so Database=narniamaster; is rewritten
			// while a longer name that starts with it is left alone.
			config = Regex.Replace(config, @"Database=narniamaster\b", "Database=" + MasterDb);
			config = config.Replace("http://127.0.0.1:8080/", BaseUrl);
			File.WriteAllText(Path.Combine(WebDir, "Web.config"), config);
			// the copy brings the shipped shop store (the platform's area list, no shops); shop tests write stores of their own with the same areas

			ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(WebDir, "bin", "WebHost.exe") + " " + WebDir + " " + BaseUrl);
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			host = Process.Start(start);
			host.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine("[host] " + e.Data); };
			host.BeginErrorReadLine();
			string line;
			// Blocks until a line containing listening appears; if stdout closes first, line is
			// null and the fixture fails.
			while ((line = host.StandardOutput.ReadLine()) != null && !line.Contains("listening")) { }
			if (line == null) throw new Exception("the host did not start");
			// Stdout keeps being drained afterwards so the host never stalls on a full pipe.
			new Thread(() => { while (host.StandardOutput.ReadLine() != null) { } }) { IsBackground = true }.Start();
		}

		/// <summary>A new company registered through Home/Try, its admin logged in again through Login, as later logins are.</summary>
		public Client NewCompany(string prefix = "公司")
		{
			// Interlocked keeps n unique across tests running at the same time, so company name
			// and password never repeat within a run.
			int n = Interlocked.Increment(ref companyCounter);
			Client client = new Client(BaseUrl);
			client.CompanyName = prefix + DateTime.Now.Ticks + "_" + n;
			client.AdminName = "admin";
			client.Password = "pw" + n;
			client.Register(client.CompanyName, client.AdminName, client.Password);
			// A second client, with no session from the registration, logs in as a returning user
			// would, and it is the one returned.
			Client later = new Client(BaseUrl) { CompanyName = client.CompanyName, AdminName = client.AdminName, Password = client.Password };
			later.Call("Login.gspx", "UserLogin", new { user = new { corpname = later.CompanyName, name = later.AdminName, password = later.Password, verificationCode = later.VerificationCode() } });
			return later;
		}

		public Client NewClient()
		{
			return new Client(BaseUrl);
		}

		public void Dispose()
		{
			// Each cleanup step swallows its own failure, so a host that already exited does not
			// stop the databases from being dropped.
			try { if (!host.HasExited) host.Kill(); } catch (Exception) { }
			try { Run("mysql", "-uroot -e \"drop database if exists " + MasterDb + "; drop database if exists " + CompanyDb + "\""); } catch (Exception) { }
		}

		public static void Run(string file, string arguments)
		{
			ProcessStartInfo start = new ProcessStartInfo(file, arguments);
			start.UseShellExecute = false;
			start.RedirectStandardError = true;
			using (Process p = Process.Start(start))
			{
				// Stderr is read to the end before waiting so a chatty process cannot block on a
				// full pipe; a non-zero exit throws with that output.
				string error = p.StandardError.ReadToEnd();
				p.WaitForExit();
				if (p.ExitCode != 0) throw new Exception(file + " " + arguments + " failed: " + error);
			}
		}

		private static int FreePort()
		{
			// Port 0 lets the system choose a free port, which is released at once for the host to
			// bind.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		private static void CopyDirectory(string from, string to)
		{
			Directory.CreateDirectory(to);
			foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
			foreach (string dir in Directory.GetDirectories(from)) CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
		}

		private static string FindRepoRoot()
		{
			string dir = Path.GetDirectoryName(typeof(HostFixture).Assembly.Location);
			while (dir != null && !File.Exists(Path.Combine(dir, "Narnia.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			if (dir == null) throw new Exception("Narnia.sln not found above the test assembly");
			return dir;
		}
	}

	/// <summary>
	/// Classes marked with the host collection share this single fixture, and xUnit runs them one
	/// after another.
	/// </summary>
	[CollectionDefinition("host")]
	public class HostCollection : ICollectionFixture<HostFixture>
	{
	}
}
