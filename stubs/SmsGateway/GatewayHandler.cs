// Stand-in for the SMS gateway that the program's SOAP client (Narnia.AQSms.AQService2) calls. The
// gateway can't be had, so this handler of the same site answers the SOAP 1.1 calls the program makes
// (open an account, pay by card or directly, the remaining count, send to several mobiles) from a
// JSON file named by the appSetting SmsGatewayStoreFile, and writes back to it what changed and every
// message sent. The file holds "accounts" (name -> password, remain), "cards" (card number ->
// password, count, used) and the lists "payments" and "sent"; a missing file is an empty gateway.
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SmsGateway
{
	public class GatewayHandler : IHttpHandler
	{
		private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
		private static readonly object sync = new object();

		/// <summary>Characters of one message; a longer content costs one message more for each part.</summary>
		private const int MessageLength = 70;

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			XmlDocument request = new XmlDocument();
			request.Load(context.Request.InputStream);
			XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
			ns.AddNamespace("soap", SoapNs);
			XmlElement call = (XmlElement)request.SelectSingleNode("/soap:Envelope/soap:Body/*", ns);

			context.Response.ContentType = "text/xml; charset=utf-8";
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Encoding = new UTF8Encoding(false);
			using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream, settings))
			{
				writer.WriteStartElement("soap", "Envelope", SoapNs);
				writer.WriteStartElement("soap", "Body", SoapNs);
				try
				{
					string[] answer;
					lock (sync)
					{
						JObject store = Load();
						answer = Answer(store, call);
						File.WriteAllText(StoreFile, store.ToString(Newtonsoft.Json.Formatting.Indented), Encoding.UTF8);
					}
					writer.WriteStartElement(call.LocalName + "Response", call.NamespaceURI);
					for (int i = 0; i + 1 < answer.Length; i += 2)
						writer.WriteElementString(answer[i], call.NamespaceURI, answer[i + 1]);
					writer.WriteEndElement();
				}
				catch (Exception e)
				{
					context.Response.StatusCode = 500;
					writer.WriteStartElement("soap", "Fault", SoapNs);
					writer.WriteElementString("faultcode", "soap:Server");
					writer.WriteElementString("faultstring", e.Message);
					writer.WriteElementString("detail", string.Empty);
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.WriteEndElement();
			}
		}

		/// <summary>Runs one call on the store; answers the response's elements as name, value pairs.</summary>
		private static string[] Answer(JObject store, XmlElement call)
		{
			JObject accounts = Child(store, "accounts");
			string name = First(Arg(call, "Account"));
			string password = First(Arg(call, "Password"));
			if (call.LocalName == "AQAccApplyDirect")
			{
				if (string.IsNullOrEmpty(name)) throw new Exception("账户名不能为空");
				if (accounts[name] != null) throw new Exception("账户已存在：" + name);
				accounts[name] = new JObject(new JProperty("password", password), new JProperty("remain", 0));
				return new string[0];
			}

			string result = call.LocalName + "Result";
			JObject account = (JObject)accounts[name];
			if (account == null || (string)account["password"] != password)
				return Failed(call.LocalName, "账户或密码错误");
			switch (call.LocalName)
			{
				case "AQOperatorRemaining":
					return new[] { result, "true", "Remaining", (string)account["remain"], "LastError", "" };
				case "AQCardPayDirect":
					JObject card = (JObject)Child(store, "cards")[Arg(call, "CardNo")];
					if (card == null || (string)card["password"] != Arg(call, "CardPassword"))
						return Failed(call.LocalName, "充值卡号或密码错误");
					if ((bool?)card["used"] == true)
						return Failed(call.LocalName, "充值卡已使用");
					card["used"] = true;
					return Pay(store, account, name, (int)card["count"], "card " + Arg(call, "CardNo"), call.LocalName);
				case "AQPayDirect":
					return Pay(store, account, name, int.Parse(Arg(call, "count")), "direct " + Arg(call, "realQty") + " x " + Arg(call, "price"), call.LocalName);
				case "AQSendMulti":
					string[] mobiles = Arg(call, "RecvNo").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					string content = Arg(call, "Content");
					if (mobiles.Length == 0 || content.Length == 0)
						return Failed(call.LocalName, "收信号码或内容为空");
					int cost = mobiles.Length * ((content.Length + MessageLength - 1) / MessageLength);
					if ((int)account["remain"] < cost)
						return Failed(call.LocalName, "短信余额不足");
					account["remain"] = (int)account["remain"] - cost;
					List(store, "sent").Add(new JObject(
						new JProperty("account", name), new JProperty("mobiles", new JArray(mobiles)),
						new JProperty("content", content), new JProperty("cost", cost),
						new JProperty("time", DateTime.Now)));
					return new[] { result, "true", "LastError", "" };
			}
			throw new Exception("不支持的调用：" + call.LocalName);
		}

		private static string[] Pay(JObject store, JObject account, string name, int count, string way, string operation)
		{
			if (count <= 0) return Failed(operation, "充值条数必须大于0");
			account["remain"] = (int)account["remain"] + count;
			List(store, "payments").Add(new JObject(new JProperty("account", name), new JProperty("count", count),
				new JProperty("way", way), new JProperty("time", DateTime.Now)));
			return new[] { operation + "Result", "true", "LastError", "" };
		}

		private static string[] Failed(string operation, string message)
		{
			return new[] { operation + "Result", "false", "LastError", message };
		}

		/// <summary>The text of the call's argument; "" when absent.</summary>
		private static string Arg(XmlElement call, string name)
		{
			foreach (XmlNode node in call.ChildNodes)
				if (node.LocalName == name) return node.InnerText;
			return string.Empty;
		}

		/// <summary>The program sends account and password as "value;more": the gateway's account is the first part.</summary>
		private static string First(string value)
		{
			int i = value.IndexOf(';');
			return i < 0 ? value : value.Substring(0, i);
		}

		private static JObject Child(JObject owner, string name)
		{
			if (!(owner[name] is JObject)) owner[name] = new JObject();
			return (JObject)owner[name];
		}

		private static JArray List(JObject owner, string name)
		{
			if (!(owner[name] is JArray)) owner[name] = new JArray();
			return (JArray)owner[name];
		}

		private static string StoreFile
		{
			get
			{
				string path = ConfigurationManager.AppSettings["SmsGatewayStoreFile"];
				if (string.IsNullOrEmpty(path)) throw new Exception("the SMS gateway has no store file (appSetting SmsGatewayStoreFile)");
				return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
			}
		}

		private static JObject Load()
		{
			string path = StoreFile;
			return File.Exists(path) ? JObject.Parse(File.ReadAllText(path, Encoding.UTF8)) : new JObject();
		}
	}
}
