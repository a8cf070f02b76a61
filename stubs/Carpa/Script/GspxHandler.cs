// Stand-in for the Carpa browser runtime and its *.gspx markup, which are missing: the handler
// that maps /{Folder}/{Class}.gspx to the page class Narnia.{Folder}.{Class} and answers the
// page protocol: GET shows a screen (its Context as JSON and a form per web method),
// POST ?method=Name calls a [WebMethod] with a JSON body of named arguments,
// POST ?pager=ID&first=N&count=M pages a grid kept in the session.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Ajax;
using Newtonsoft.Json.Linq;

namespace Carpa.Web.Script
{
	public class GspxHandler : IHttpHandler, IRequiresSessionState
	{
		/// <summary>The namespace the page classes live under.</summary>
		public const string RootNamespace = "Narnia";

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			context.Response.ContentEncoding = Encoding.UTF8;
			try
			{
				if (context.Request.AppRelativeCurrentExecutionFilePath.Equals("~/VerificationCode.gspx", StringComparison.OrdinalIgnoreCase))
				{
					context.Response.ContentType = "text/plain";
					context.Response.Write(UI.VerificationCode.MakeNew());
					return;
				}
				if (context.Request.QueryString["pager"] != null)
				{
					WriteJson(context, 200, ServePager(context));
					return;
				}
				Type type = FindPageType(context.Request.AppRelativeCurrentExecutionFilePath);
				if (type == null)
				{
					WriteJson(context, 404, new JObject(new JProperty("error", "找不到页面：" + context.Request.Path)));
					return;
				}
				CheckAttributes(context, type);
				string method = context.Request.QueryString["method"];
				if (method != null)
					WriteJson(context, 200, new JObject(new JProperty("result", JToken.Parse(ValueBinder.ToJson(CallMethod(context, type, method))))));
				else
					ShowPage(context, type);
			}
			catch (System.Threading.ThreadAbortException)
			{
				throw;
			}
			catch (Exception e)
			{
				while ((e is TargetInvocationException || e is HttpUnhandledException) && e.InnerException != null) e = e.InnerException;
				int status = e is PageRefusedException ? ((PageRefusedException)e).Status : 500;
				WriteJson(context, status, new JObject(new JProperty("error", e.Message)));
			}
		}

		private static void WriteJson(HttpContext context, int status, JToken body)
		{
			context.Response.StatusCode = status;
			context.Response.ContentType = "application/json; charset=utf-8";
			context.Response.Write(body.ToString(Newtonsoft.Json.Formatting.None));
		}

		/// <summary>~/Folder/Sub/Class.gspx is the type Narnia.Folder.Sub.Class.</summary>
		public static Type FindPageType(string appRelativePath)
		{
			string path = appRelativePath.TrimStart('~').Trim('/');
			if (!path.EndsWith(".gspx", StringComparison.OrdinalIgnoreCase)) return null;
			string name = RootNamespace + "." + path.Substring(0, path.Length - 5).Replace('/', '.');
			foreach (bool ignoreCase in new[] { false, true })
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					Type type = assembly.GetType(name, false, ignoreCase);
					if (type != null && typeof(Page).IsAssignableFrom(type) && !type.IsAbstract) return type;
				}
			return null;
		}

		private static void CheckAttributes(HttpContext context, Type type)
		{
			if (type.IsDefined(typeof(NeedLoginAttribute), true)) CheckLogin(context);
		}

		private static void CheckLogin(HttpContext context)
		{
			if (context.Session["LoginUserId"] == null)
				throw new PageRefusedException(403, "您还没有登录，或登录已经超时，请重新登录！");
		}

		private static Page CreatePage(HttpContext context, Type type)
		{
			Page page = (Page)Activator.CreateInstance(type);
			string parameters = context.Request.QueryString["params"];
			if (!string.IsNullOrEmpty(parameters))
			{
				FieldInfo field = type.GetField("pageParams", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if (field != null) field.SetValue(page, ValueBinder.Bind(JToken.Parse(parameters), field.FieldType));
			}
			return page;
		}

		private static void ShowPage(HttpContext context, Type type)
		{
			Page page = CreatePage(context, type);
			try
			{
				page.Initialize();
			}
			finally
			{
				page.Dispose();
			}
			if (context.Response.IsRequestBeingRedirected || page is BinaryContent) return;
			StringBuilder html = new StringBuilder();
			html.Append("<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>").Append(type.Name).Append("</title></head><body>\n");
			html.Append("<h1>").Append(HttpUtility.HtmlEncode(type.FullName)).Append("</h1>\n");
			html.Append("<pre id=\"context\">").Append(HttpUtility.HtmlEncode(ValueBinder.ToJson(page.Context))).Append("</pre>\n");
			foreach (MethodInfo method in WebMethods(type))
			{
				string names = string.Join(", ", method.GetParameters().Select(p => p.Name));
				html.AppendFormat("<form method=\"post\" action=\"?method={0}\" onsubmit=\"return call(this)\"><b>{0}</b>({1}) <textarea name=\"body\">{{}}</textarea> <button>{0}</button></form>\n",
					HttpUtility.HtmlEncode(method.Name), HttpUtility.HtmlEncode(names));
			}
			html.Append("<pre id=\"answer\"></pre>\n<script>function call(f){var x=new XMLHttpRequest();x.open('POST',f.getAttribute('action'));")
				.Append("x.setRequestHeader('Content-Type','application/json');x.onload=function(){document.getElementById('answer').textContent=x.responseText;};")
				.Append("x.send(f.body.value);return false;}</script>\n</body></html>");
			context.Response.ContentType = "text/html; charset=utf-8";
			context.Response.Write(html.ToString());
		}

		private static MethodInfo[] WebMethods(Type type)
		{
			return type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public)
				.Where(m => m.IsDefined(typeof(WebMethodAttribute), true)).ToArray();
		}

		private static JObject ReadBody(HttpContext context)
		{
			if (context.Request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
				return JObject.Parse(context.Request.Form["body"] ?? "{}");
			string body;
			using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();
			return string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body);
		}

		private static object CallMethod(HttpContext context, Type type, string name)
		{
			MethodInfo method = WebMethods(type).FirstOrDefault(m => m.Name == name);
			if (method == null) throw new PageRefusedException(404, "找不到方法：" + name);
			if (method.GetCustomAttribute<WebMethodAttribute>(true).NeedLogin) CheckLogin(context);
			JObject body = ReadBody(context);
			ParameterInfo[] parameters = method.GetParameters();
			object[] args = new object[parameters.Length];
			for (int i = 0; i < parameters.Length; i++)
			{
				JToken value = body.GetValue(parameters[i].Name, StringComparison.OrdinalIgnoreCase);
				args[i] = value == null && parameters[i].HasDefaultValue
					? parameters[i].DefaultValue
					: ValueBinder.Bind(value, parameters[i].ParameterType);
			}
			Page page = CreatePage(context, type);
			try
			{
				return method.Invoke(method.IsStatic ? null : page, args);
			}
			finally
			{
				page.Dispose();
			}
		}

		private static JToken ServePager(HttpContext context)
		{
			PagerDataSource source = PagerStore.Get(context.Request.QueryString["pager"]);
			JObject body = context.Request.HttpMethod == "POST" ? ReadBody(context) : new JObject();
			if (body["queryParams"] != null) source.SetQueryParams((IHashObject)ValueBinder.Bind(body["queryParams"], typeof(HashObject)));
			if (body["orderBy"] != null) source.OrderBy = (string)body["orderBy"];
			int first = Convert.ToInt32(context.Request.QueryString["first"] ?? "0");
			int count = Convert.ToInt32(context.Request.QueryString["count"] ?? "20");
			JObject answer = new JObject();
			JToken rows = JToken.Parse(ValueBinder.ToJson(source.GetItemList(first, count)));
			answer["count"] = source.GetItemCount();
			answer["rows"] = rows;
			answer["summary"] = JToken.Parse(ValueBinder.ToJson(source.GetSummary()));
			return answer;
		}
	}

	/// <summary>A request the handler refuses with an HTTP status of its own.</summary>
	public class PageRefusedException : Exception
	{
		public int Status { get; private set; }

		public PageRefusedException(int status, string message) : base(message)
		{
			Status = status;
		}
	}
}
