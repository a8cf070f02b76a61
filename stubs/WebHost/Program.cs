// Stand-in for the web server (IIS/xsp): serves the site folder through System.Web.
// Usage: mono web/bin/WebHost.exe SITEDIR http://127.0.0.1:PORT/
// It makes an ASP.NET application domain over SITEDIR, runs an HttpListener inside that domain
// and hands each request to HttpRuntime.ProcessRequest through a worker request.
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			string dir = Path.GetFullPath(args.Length > 0 ? args[0] : "web");
			string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8080/";
			Server server = (Server)ApplicationHost.CreateApplicationHost(typeof(Server), "/", dir);
			server.Run(prefix);
		}
	}

	public class Server : MarshalByRefObject
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public void Run(string prefix)
		{
			// The site's regional settings, as on the Chinese servers the program was written for
			// (its SQL compares dates as text); background tasks start on this culture too.
			CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("zh-CN");
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Console.WriteLine("listening on " + prefix);
			Console.Out.Flush();
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				ThreadPool.QueueUserWorkItem(state => Serve(context));
			}
		}

		private static void Serve(HttpListenerContext context)
		{
			try
			{
				HttpRuntime.ProcessRequest(new ListenerWorkerRequest(context));
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e);
				context.Response.StatusCode = 500;
				context.Response.Close();
			}
		}
	}

	public class ListenerWorkerRequest : SimpleWorkerRequest
	{
		private readonly HttpListenerContext context;
		private readonly HttpListenerRequest request;
		private readonly HttpListenerResponse response;
		private byte[] body;

		public ListenerWorkerRequest(HttpListenerContext context)
			: base(context.Request.Url.AbsolutePath.TrimStart('/'), context.Request.Url.Query.TrimStart('?'), TextWriter.Null)
		{
			this.context = context;
			request = context.Request;
			response = context.Response;
		}

		public override string GetHttpVerbName() { return request.HttpMethod; }
		public override string GetHttpVersion() { return "HTTP/" + request.ProtocolVersion; }
		public override string GetUriPath() { return request.Url.AbsolutePath; }
		public override string GetFilePath() { return request.Url.AbsolutePath; }
		/// <summary>
		/// Path info is always empty, so a URL with segments after a page is taken whole as the
		/// file path. IIS would hand the trailing part to the page as PATH_INFO.
		/// </summary>
		public override string GetPathInfo() { return ""; }
		public override string GetRawUrl() { return request.RawUrl; }
		public override string GetQueryString() { return request.Url.Query.TrimStart('?'); }
		public override string GetRemoteAddress() { return request.RemoteEndPoint.Address.ToString(); }
		public override int GetRemotePort() { return request.RemoteEndPoint.Port; }
		public override string GetLocalAddress() { return request.LocalEndPoint.Address.ToString(); }
		public override int GetLocalPort() { return request.LocalEndPoint.Port; }

		/// <summary>A gateway, as IIS reports: the listener frames a flushed body itself, so System.Web must not chunk it too.</summary>
		public override string GetServerVariable(string name)
		{
			return name == "GATEWAY_INTERFACE" ? "CGI/1.1" : base.GetServerVariable(name);
		}

		public override string GetKnownRequestHeader(int index)
		{
			return request.Headers[GetKnownRequestHeaderName(index)];
		}

		public override string GetUnknownRequestHeader(string name)
		{
			return request.Headers[name];
		}

		public override string[][] GetUnknownRequestHeaders()
		{
			List<string[]> headers = new List<string[]>();
			foreach (string name in request.Headers.AllKeys)
				if (GetKnownRequestHeaderIndex(name) < 0)
					headers.Add(new[] { name, request.Headers[name] });
			return headers.ToArray();
		}

		public override byte[] GetPreloadedEntityBody()
		{
			if (body == null)
			{
				MemoryStream buffer = new MemoryStream();
				if (request.HasEntityBody)
					request.InputStream.CopyTo(buffer);
				body = buffer.ToArray();
			}
			return body;
		}

		public override bool IsEntireEntityBodyIsPreloaded() { return true; }
		/// <summary>
		/// Every body is read whole up front in GetPreloadedEntityBody, so nothing is left to read
		/// here. IIS preloads only the first part of a large body and reads the rest on demand.
		/// </summary>
		public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

		public override void SendStatus(int statusCode, string statusDescription)
		{
			response.StatusCode = statusCode;
			response.StatusDescription = statusDescription;
		}

		public override void SendKnownResponseHeader(int index, string value)
		{
			SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
		}

		public override void SendUnknownResponseHeader(string name, string value)
		{
			if (string.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase))
				response.ContentLength64 = long.Parse(value);
			else if (string.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase))
				return;
			else
				response.AppendHeader(name, value);
		}

		public override void SendResponseFromMemory(byte[] data, int length)
		{
			response.OutputStream.Write(data, 0, length);
		}

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (FileStream file = File.OpenRead(filename))
			{
				file.Position = offset;
				byte[] data = new byte[length < 0 ? file.Length - offset : length];
				int read = file.Read(data, 0, data.Length);
				SendResponseFromMemory(data, read);
			}
		}

		public override void SendResponseFromFile(IntPtr handle, long offset, long length)
		{
			// Sending a response from a file handle throws here, where IIS's own worker request
			// writes such a file out.
			throw new NotSupportedException();
		}

		public override void FlushResponse(bool finalFlush)
		{
			response.OutputStream.Flush();
		}

		public override void EndOfRequest()
		{
			response.Close();
		}
	}
}
