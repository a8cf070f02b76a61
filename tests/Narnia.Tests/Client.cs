using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Narnia.Tests
{
	/// <summary>A browser session on the program: it keeps the session cookie and speaks the page protocol.</summary>
	public class Client
	{
		private readonly string baseUrl;
		private readonly CookieContainer cookies = new CookieContainer();
		private string location;
		public string CompanyName;
		public string AdminName;
		public string Password;

		public Client(string baseUrl)
		{
			this.baseUrl = baseUrl;
		}

		private string Send(string method, string url, string body, out int status)
		{
			return Send(method, url, body == null ? null : Encoding.UTF8.GetBytes(body), "application/json; charset=utf-8", out status);
		}

		private string Send(string method, string url, byte[] bytes, string contentType, out int status)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + url.TrimStart('/'));
			request.Method = method;
			request.CookieContainer = cookies;
			request.Timeout = 300000;
			request.AllowAutoRedirect = false;
			request.UserAgent = "Mozilla/5.0 (Windows NT 10.0) Chrome/120.0";
			if (bytes != null)
			{
				request.ContentType = contentType;
				using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
			}
			HttpWebResponse response;
			try { response = (HttpWebResponse)request.GetResponse(); }
			catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
			using (response)
			using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
			{
				status = (int)response.StatusCode;
				location = response.Headers[HttpResponseHeader.Location];
				return reader.ReadToEnd();
			}
		}

		/// <summary>Shows a screen (GET) and returns its Context values; throws PageException when refused.</summary>
		public JObject Open(string page, object pageParams = null)
		{
			string url = page + (pageParams == null ? "" : "?params=" + HttpUtility.UrlEncode(JsonConvert.SerializeObject(pageParams)));
			int status;
			string text = Send("GET", url, null, out status);
			if (status != 200) throw new PageException(status, (string)JObject.Parse(text)["error"]);
			int start = text.IndexOf("<pre id=\"context\">") + "<pre id=\"context\">".Length;
			return JObject.Parse(HttpUtility.HtmlDecode(text.Substring(start, text.IndexOf("</pre>", start) - start)));
		}

		/// <summary>Where a GET of the site's address sends the browser on to (its Location); null when it answers a page.</summary>
		public string Redirect(string url)
		{
			int status;
			Send("GET", url.StartsWith(baseUrl) ? url.Substring(baseUrl.Length) : url, null, out status);
			return status / 100 == 3 ? location : null;
		}

		/// <summary>Calls a [WebMethod] with named arguments; returns its result or throws PageException with the program's message.</summary>
		public JToken Call(string page, string method, object args = null, object pageParams = null)
		{
			string url = page + "?method=" + method + (pageParams == null ? "" : "&params=" + HttpUtility.UrlEncode(JsonConvert.SerializeObject(pageParams)));
			int status;
			string text = Send("POST", url, JsonConvert.SerializeObject(args ?? new object()), out status);
			JObject answer = JObject.Parse(text);
			if (status != 200) throw new PageException(status, (string)answer["error"]);
			return answer["result"];
		}

		/// <summary>The message of the error a call answers; fails when the call succeeds.</summary>
		public string CallError(string page, string method, object args = null, object pageParams = null)
		{
			try { Call(page, method, args, pageParams); }
			catch (PageException e) { return e.Message; }
			throw new Exception(page + " " + method + " did not fail");
		}

		/// <summary>A page of a grid's rows: {"count", "rows", "summary"}.</summary>
		public JObject Pager(string pagerId, int first = 0, int count = 50, object queryParams = null, string orderBy = null)
		{
			int status;
			JObject body = new JObject();
			if (queryParams != null) body["queryParams"] = JObject.FromObject(queryParams);
			if (orderBy != null) body["orderBy"] = orderBy;
			string text = Send("POST", "Login.gspx?pager=" + pagerId + "&first=" + first + "&count=" + count, body.ToString(), out status);
			if (status != 200) throw new PageException(status, (string)JObject.Parse(text)["error"]);
			return JObject.Parse(text);
		}

		/// <summary>Calls a web method with a file: a multipart form whose "body" holds the JSON arguments and whose file part is "loadfile"; answers {"result"} or {"error"}.</summary>
		public JObject Upload(string page, string method, string fileName, byte[] file, object args)
		{
			string boundary = "----b" + Guid.NewGuid().ToString("N");
			MemoryStream body = new MemoryStream();
			Action<string> write = s => { byte[] b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); };
			write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"body\"\r\n\r\n" + JObject.FromObject(args) + "\r\n");
			write("--" + boundary + "\r\nContent-Disposition: form-data; name=\"loadfile\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
			body.Write(file, 0, file.Length);
			write("\r\n--" + boundary + "--\r\n");
			int status;
			return JObject.Parse(Send("POST", page + "?method=" + method, body.ToArray(), "multipart/form-data; boundary=" + boundary, out status));
		}

		/// <summary>The bytes a GET answers (a file the program makes).</summary>
		public byte[] Download(string url)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + url.TrimStart('/'));
			request.CookieContainer = cookies;
			using (WebResponse response = request.GetResponse())
			using (MemoryStream file = new MemoryStream())
			{
				response.GetResponseStream().CopyTo(file);
				return file.ToArray();
			}
		}

		/// <summary>The plain answer of a GET (a page that writes its own content).</summary>
		public string Text(string url)
		{
			int status;
			string text = Send("GET", url, null, out status);
			if (status != 200) throw new PageException(status, text);
			return text;
		}

		/// <summary>The verification code the program made for this session.</summary>
		public string VerificationCode()
		{
			return Text("VerificationCode.gspx");
		}

		/// <summary>Registers a company through Home/Try (which logs its admin in).</summary>
		public void Register(string companyName, string adminName, string password)
		{
			Call("Home/Try.gspx", "Register", new { info = new
			{
				name = companyName, address = "地址", phone = "123", email = "a@b.c", contactor = "联系人", trade = "零售", qq = "1",
				adminname = adminName, adminpassword = password, adminpasswordconfirm = password, verifycode = VerificationCode()
			} });
		}
	}

	public class PageException : Exception
	{
		public int Status;

		public PageException(int status, string message) : base(message)
		{
			Status = status;
		}
	}
}
