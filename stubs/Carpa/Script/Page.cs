// Stand-in for the Carpa page framework: the screen base classes (Page, Page<T>, DbPage,
// DbPage<T>), their context, the session gateway and the attributes the pages carry.
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Validation;

namespace Carpa.Web.Ajax
{
	/// <summary>Marks a page method that the browser may call; NeedLogin refuses it to a session without a logged-in user.</summary>
	[AttributeUsage(AttributeTargets.Method)]
	public class WebMethodAttribute : Attribute
	{
		public WebMethodAttribute()
		{
		}

		/// <summary>The format of the answer; the page protocol always answers JSON.</summary>
		public WebMethodAttribute(string format)
		{
		}

		public bool NeedLogin { get; set; }
	}
}

namespace Carpa.Web.Script
{
	/// <summary>A page marked so is refused to a session without a logged-in user.</summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true)]
	public class NeedLoginAttribute : Attribute
	{
	}

	public interface ISessionGateway
	{
		object this[string key] { get; set; }
	}

	/// <summary>Reads and writes the values of the request's session.</summary>
	public class SessionGateway : ISessionGateway
	{
		private readonly HttpSessionState session;

		public SessionGateway(HttpSessionState session)
		{
			this.session = session;
		}

		public object this[string key]
		{
			get { return session == null ? null : session[key]; }
			set { session[key] = value; }
		}
	}

	/// <summary>The values a screen shows, filled by Initialize().</summary>
	public partial class ScriptContext : HashObject
	{
		private readonly List<ValidationRule> validationRules = new List<ValidationRule>();

		public IList<ValidationRule> ValidationRules
		{
			get { return validationRules; }
		}

		public void AddValidationRule(ValidationRule rule)
		{
			validationRules.Add(rule);
		}
	}

	public partial class Page
	{
		private readonly ScriptContext context = new ScriptContext();

		public ScriptContext Context
		{
			get { return context; }
		}

		public HttpRequest Request
		{
			get { return HttpContext.Current.Request; }
		}

		public HttpResponse Response
		{
			get { return HttpContext.Current.Response; }
		}

		public HttpSessionState Session
		{
			get { return HttpContext.Current.Session; }
		}

		public HttpServerUtility Server
		{
			get { return HttpContext.Current.Server; }
		}

		/// <summary>A value of the page's own store, kept in the session per page class (not the session's own keys).</summary>
		public object this[string key]
		{
			get { return Session[GetType().FullName + "." + key]; }
			set { Session[GetType().FullName + "." + key] = value; }
		}

		public virtual void Initialize()
		{
		}

		/// <summary>Sends the browser to another URL ("~/" is the site root).</summary>
		public void Redirect(string url)
		{
			Response.Redirect(url, false);
		}

		/// <summary>Called by the handler when the request ends.</summary>
		public virtual void Dispose()
		{
		}

		public PagerDataSource GetPagerDataSource(string pagerId)
		{
			return PagerStore.Get(pagerId);
		}

		public DataTable GetDbPagerDataTable(string pagerId)
		{
			return ((DbPagerDataSource)PagerStore.Get(pagerId)).GetDataTable();
		}

		public void ModifyRowInPagerDataSourceCache(string pagerId, string keyField, IDictionary<string, object> data)
		{
			DataTable table = GetDbPagerDataTable(pagerId);
			foreach (DataRow row in table.Select())
			{
				if (!Equals(Convert.ToString(row[keyField]), Convert.ToString(data[keyField]))) continue;
				foreach (KeyValuePair<string, object> pair in data)
					if (table.Columns.Contains(pair.Key))
						row[pair.Key] = pair.Value == null || pair.Value is DBNull ? DBNull.Value : Convert.ChangeType(pair.Value, table.Columns[pair.Key].DataType);
			}
		}

		public void DeleteRowInPagerDataSourceCache(string pagerId, string keyField, object keyValue)
		{
			DataTable table = GetDbPagerDataTable(pagerId);
			foreach (DataRow row in table.Select())
				if (Equals(Convert.ToString(row[keyField]), Convert.ToString(keyValue)))
					table.Rows.Remove(row);
		}

		public void AddRowToPagerDataSourceCache(string pagerId, IDictionary<string, object> data)
		{
			DataTable table = GetDbPagerDataTable(pagerId);
			DataRow row = table.NewRow();
			foreach (KeyValuePair<string, object> pair in data)
				if (table.Columns.Contains(pair.Key))
					row[pair.Key] = pair.Value == null || pair.Value is DBNull ? DBNull.Value : Convert.ChangeType(pair.Value, table.Columns[pair.Key].DataType);
			table.Rows.Add(row);
		}
	}

	/// <summary>A page whose parameters arrive as the query value "params".</summary>
	public class Page<T> : Page where T : new()
	{
		protected T pageParams = new T();

		public T PageParams
		{
			get { return pageParams; }
			set { pageParams = value; }
		}
	}

	/// <summary>A page with a DbHelper on the logged-in account set.</summary>
	public partial class DbPage : Page
	{
		private DbHelper dbHelper;

		public DbHelper DbHelper
		{
			get
			{
				if (dbHelper == null)
				{
					string connectionString = (string)Session["connectionString"];
					if (string.IsNullOrEmpty(connectionString)) throw new Exception("没有登录，连接账套失败！");
					dbHelper = new DbHelper(connectionString);
				}
				return dbHelper;
			}
		}

		public override void Dispose()
		{
			if (dbHelper != null) dbHelper.Dispose();
			dbHelper = null;
		}
	}

	public class DbPage<T> : DbPage where T : new()
	{
		protected T pageParams = new T();

		public T PageParams
		{
			get { return pageParams; }
			set { pageParams = value; }
		}
	}
}
