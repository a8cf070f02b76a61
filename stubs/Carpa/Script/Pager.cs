// Stand-in for the Carpa page framework: the grid data sources (pagers) and their summary row.
// A pager lives in the session under its id; the handler pages it for "?pager=ID".
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web;

namespace Carpa.Web.Script
{
	[Serializable]
	public class SummaryItem
	{
		public string FieldName;

		public SummaryItem(string fieldName)
		{
			FieldName = fieldName;
		}
	}

	[Serializable]
	public partial class SummaryItemCollection : List<SummaryItem>
	{
		public void Add(string fieldName)
		{
			Add(new SummaryItem(fieldName));
		}
	}

	/// <summary>Keeps pagers in the session.</summary>
	public static class PagerStore
	{
		private const string Prefix = "__pager_";

		public static string Put(PagerDataSource source)
		{
			if (source.PagerId == null) source.PagerId = Guid.NewGuid().ToString("N");
			HttpContext.Current.Session[Prefix + source.PagerId] = source;
			return source.PagerId;
		}

		public static PagerDataSource Get(string pagerId)
		{
			PagerDataSource source = HttpContext.Current.Session[Prefix + pagerId] as PagerDataSource;
			if (source == null) throw new Exception("找不到分页数据源：" + pagerId);
			return source;
		}
	}

	[Serializable]
	public abstract partial class PagerDataSource
	{
		public string PagerId { get; set; }

		/// <summary>The grid's sort, as the browser set it ("field" or "field desc").</summary>
		public string OrderBy { get; set; }

		public abstract int GetItemCount();

		public abstract object GetItemList(int first, int count);

		public virtual void AddSummaryItems(SummaryItemCollection items)
		{
		}

		public virtual void SetQueryParams(IHashObject queryParams)
		{
		}

		public void Refresh()
		{
			DoRefresh();
		}

		protected virtual void DoRefresh()
		{
		}

		/// <summary>Totals of the summary items over every row; null when there are none.</summary>
		public virtual IHashObject GetSummary()
		{
			return null;
		}

		protected string GetOrderClause()
		{
			return GetOrderClause(string.Empty);
		}

		protected string GetOrderClause(string defaultClause)
		{
			if (string.IsNullOrEmpty(OrderBy)) return defaultClause ?? string.Empty;
			string[] parts = OrderBy.Trim().Split(' ');
			string field = new string(parts[0].Where(c => char.IsLetterOrDigit(c) || c == '_' || c == '.').ToArray());
			bool desc = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
			return " order by " + field + (desc ? " desc" : string.Empty);
		}

		protected SummaryItemCollection GetSummaryItems()
		{
			SummaryItemCollection items = new SummaryItemCollection();
			AddSummaryItems(items);
			return items;
		}

		/// <summary>Copies the named values onto the fields and properties of a parameters object.</summary>
		public static void CopyValues(IDictionary<string, object> values, object target)
		{
			if (values == null || target == null) return;
			foreach (KeyValuePair<string, object> pair in values)
			{
				FieldInfo field = target.GetType().GetField(pair.Key, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.IgnoreCase);
				if (field != null)
				{
					field.SetValue(target, ValueBinder.Bind(pair.Value, field.FieldType));
					continue;
				}
				PropertyInfo property = target.GetType().GetProperty(pair.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
				if (property != null && property.CanWrite)
					property.SetValue(target, ValueBinder.Bind(pair.Value, property.PropertyType), null);
			}
		}
	}

	[Serializable]
	public abstract class PagerDataSource<T> : PagerDataSource where T : new()
	{
		protected T queryParams = new T();

		public T QueryParams
		{
			get { return queryParams; }
		}

		public override void SetQueryParams(IHashObject values)
		{
			CopyValues(values, queryParams);
		}
	}

	/// <summary>A pager that runs its query once and pages the rows it keeps.</summary>
	[Serializable]
	public abstract partial class DbPagerDataSource : PagerDataSource
	{
		protected string connectionString;
		private DataTable table;

		protected DbPagerDataSource(string connectionString)
		{
			this.connectionString = connectionString;
		}

		protected abstract DataTable DoQuery(DbHelper dbHelper);

		public DataTable GetDataTable()
		{
			if (table == null)
			{
				using (DbHelper dbHelper = new DbHelper(connectionString))
					table = DoQuery(dbHelper);
			}
			return table;
		}

		protected override void DoRefresh()
		{
			table = null;
		}

		public override int GetItemCount()
		{
			return GetDataTable().Rows.Count;
		}

		public override object GetItemList(int first, int count)
		{
			HashObjectList list = new HashObjectList();
			DataTable data = GetDataTable();
			DataRow[] rows = string.IsNullOrEmpty(OrderBy) ? data.Select() : data.Select(null, GetOrderClause().Replace(" order by ", string.Empty));
			foreach (DataRow row in rows.Skip(first).Take(count))
				list.Add(DbHelper.DataRowToHashObject(row));
			return list;
		}

		public override IHashObject GetSummary()
		{
			SummaryItemCollection items = GetSummaryItems();
			if (items.Count == 0) return null;
			HashObject summary = new HashObject();
			DataTable data = GetDataTable();
			foreach (SummaryItem item in items)
			{
				if (item is SummaryValueItem)
				{
					summary[item.FieldName] = ((SummaryValueItem)item).Value;
					continue;
				}
				decimal total = 0;
				if (data.Columns.Contains(item.FieldName))
					foreach (DataRow row in data.Rows)
						if (!(row[item.FieldName] is DBNull)) total += Convert.ToDecimal(row[item.FieldName]);
				summary[item.FieldName] = total;
			}
			return summary;
		}
	}

	[Serializable]
	public abstract class DbPagerDataSource<T> : DbPagerDataSource where T : new()
	{
		protected T queryParams = new T();

		protected DbPagerDataSource(string connectionString) : base(connectionString)
		{
		}

		public T QueryParams
		{
			get { return queryParams; }
		}

		public override void SetQueryParams(IHashObject values)
		{
			CopyValues(values, queryParams);
			Refresh();
		}
	}

	/// <summary>The SQL a SqlPagerDataSource pages: its select and order clauses.</summary>
	public class SqlPagerParams
	{
		public string SelectClause = string.Empty;
		public string OrderClause = string.Empty;
		public string PrimaryField = string.Empty;
		public int RowStart;
		public int RowCount;
	}

	/// <summary>Called with each page of rows after it is read.</summary>
	public interface ISqlPagerDataAfterSelect
	{
		void AfterSelect(DbHelper dbHelper, SqlPagerParams pagerParams, IHashObjectList list);
	}

	/// <summary>A pager that asks the database for each page.</summary>
	[Serializable]
	public abstract partial class SqlPagerDataSource : PagerDataSource
	{
		protected string connectionString;

		protected SqlPagerDataSource(string connectionString)
		{
			this.connectionString = connectionString;
		}

		protected abstract void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams);

		/// <summary>Sets SelectClause to a query that counts the rows; by default counts the rows of DoPrepare's select.</summary>
		protected virtual void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams)
		{
			DoPrepare(dbHelper, pagerParams);
			pagerParams.SelectClause = "select count(*) from (" + pagerParams.SelectClause + ") pager_count";
		}

		public override int GetItemCount()
		{
			using (DbHelper dbHelper = new DbHelper(connectionString))
			{
				SqlPagerParams pagerParams = new SqlPagerParams();
				DoPrepareCount(dbHelper, pagerParams);
				return dbHelper.ExecuteIntSQL(pagerParams.SelectClause);
			}
		}

		public override object GetItemList(int first, int count)
		{
			using (DbHelper dbHelper = new DbHelper(connectionString))
			{
				SqlPagerParams pagerParams = new SqlPagerParams();
				pagerParams.RowStart = first;
				pagerParams.RowCount = count;
				DoPrepare(dbHelper, pagerParams);
				string sql = pagerParams.SelectClause + " " + pagerParams.OrderClause + " limit " + first + "," + count;
				DataTable table = dbHelper.ExecuteSQL(sql);

				ISqlPagerDataAfterLoad load = this as ISqlPagerDataAfterLoad;
				if (load != null) load.AfterLoad(dbHelper, pagerParams, table);
				HashObjectList list = DbHelper.DataTableToHashObjectList(table);
				ISqlPagerDataAfterSelect after = this as ISqlPagerDataAfterSelect;
				if (after != null) after.AfterSelect(dbHelper, pagerParams, list);
				return list;
			}
		}

		public override IHashObject GetSummary()
		{
			SummaryItemCollection items = GetSummaryItems();
			if (items.Count == 0) return null;
			using (DbHelper dbHelper = new DbHelper(connectionString))
			{
				SqlPagerParams pagerParams = new SqlPagerParams();
				DoPrepare(dbHelper, pagerParams);
				string sums = string.Join(",", items.Select(i => i is SummaryValueItem ? "null as " + i.FieldName : "sum(" + i.FieldName + ") as " + i.FieldName));
				HashObject summary = dbHelper.SelectFirstRow("select " + sums + " from (" + pagerParams.SelectClause + ") pager_sum");
				foreach (SummaryValueItem item in items.OfType<SummaryValueItem>()) summary[item.FieldName] = item.Value;
				return summary;
			}
		}
	}

	[Serializable]
	public abstract class SqlPagerDataSource<T> : SqlPagerDataSource where T : new()
	{
		protected T queryParams = new T();

		protected SqlPagerDataSource(string connectionString) : base(connectionString)
		{
		}

		public T QueryParams
		{
			get { return queryParams; }
		}

		public override void SetQueryParams(IHashObject values)
		{
			CopyValues(values, queryParams);
		}
	}
}
