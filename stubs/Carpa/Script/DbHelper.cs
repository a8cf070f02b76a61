// Stand-in for the Carpa page framework: DbHelper, which runs the program's SQL. It hands the SQL
// to MariaDB through MySqlConnector, with the parameters added before each statement.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using MySqlConnector;

namespace Carpa.Web.Script
{
	public partial class DbHelper : IDisposable
	{
		private static readonly object cuidLock = new object();
		private static ulong lastCuid;
		private static readonly Dictionary<string, HashSet<string>> columnsCache = new Dictionary<string, HashSet<string>>();

		private readonly string connectionString;
		private MySqlConnection connection;
		private MySqlTransaction transaction;
		private readonly List<MySqlParameter> parameters = new List<MySqlParameter>();

		public DbHelper(string connectionString)
		{
			this.connectionString = CleanConnectionString(connectionString);
		}

		public DbHelper(string connectionString, bool keepConnection) : this(connectionString)
		{
		}

		/// <summary>The code's connection strings carry OldSyntax=true, which MySqlConnector does not know; the code uses @name parameters only.</summary>
		private static string CleanConnectionString(string connectionString)
		{
			MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
			foreach (string part in (connectionString ?? string.Empty).Split(';'))
			{
				int eq = part.IndexOf('=');
				if (eq <= 0) continue;
				string key = part.Substring(0, eq).Trim();
				if (key.Equals("OldSyntax", StringComparison.OrdinalIgnoreCase) || key.Equals("Old Syntax", StringComparison.OrdinalIgnoreCase)) continue;
				builder[key] = part.Substring(eq + 1).Trim();
			}
			builder.ConvertZeroDateTime = true;
			builder.AllowUserVariables = true;
			return builder.ConnectionString;
		}

		public DbConnection Connection
		{
			get
			{
				if (connection == null)
				{
					connection = new MySqlConnection(connectionString);
					connection.Open();
				}
				return connection;
			}
		}

		public DbTransaction Transaction
		{
			get { return transaction; }
		}

		public ulong LastInsertedId { get; private set; }

		public void AddParameter(string name, object value)
		{
			if (!name.StartsWith("@")) name = "@" + name;
			parameters.RemoveAll(p => string.Equals(p.ParameterName, name, StringComparison.OrdinalIgnoreCase));
			if (value is Enum) value = Convert.ToInt32(value);
			parameters.Add(new MySqlParameter(name, value ?? DBNull.Value));
		}

		public void ClearParameters()
		{
			parameters.Clear();
		}

		private MySqlCommand CreateCommand(string sql)
		{
			MySqlCommand command = new MySqlCommand(WrapUnionMembers(sql), (MySqlConnection)Connection, transaction);
			command.CommandTimeout = 600;
			foreach (MySqlParameter parameter in parameters)
				command.Parameters.Add(parameter);
			parameters.Clear();
			return command;
		}

		/// <summary>MariaDB refuses "select ... limit n union select ...": each member of such a union is put in parentheses.</summary>
		private static string WrapUnionMembers(string sql)
		{
			if (sql.IndexOf("union", StringComparison.OrdinalIgnoreCase) < 0) return sql;
			string[] parts = System.Text.RegularExpressions.Regex.Split(sql, @"(\bunion(?:\s+all)?\b)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			bool limited = false;
			for (int i = 0; i < parts.Length - 2; i += 2)
				limited |= System.Text.RegularExpressions.Regex.IsMatch(parts[i], @"\blimit\s+\d+\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			if (!limited) return sql;
			StringBuilder result = new StringBuilder();
			for (int i = 0; i < parts.Length; i++)
				result.Append(i % 2 == 0 ? "(" + parts[i].Trim() + ")" : " " + parts[i] + " ");
			return result.ToString();
		}

		public void BeginTransaction()
		{
			transaction = ((MySqlConnection)Connection).BeginTransaction();
		}

		public void CommitTransaction()
		{
			if (transaction == null) return;
			transaction.Commit();
			transaction = null;
		}

		public void RollbackTransaction()
		{
			if (transaction == null) return;
			try { transaction.Rollback(); }
			catch (Exception) { }
			transaction = null;
		}

		public DataTable ExecuteSQL(string sql)
		{
			using (MySqlCommand command = CreateCommand(sql))
			using (MySqlDataReader reader = command.ExecuteReader())
			{
				DataTable table = new DataTable();
				for (int i = 0; i < reader.FieldCount; i++)
				{
					string name = reader.GetName(i);
					while (table.Columns.Contains(name)) name += "1";
					table.Columns.Add(name, reader.GetFieldType(i));
				}
				object[] values = new object[reader.FieldCount];
				while (reader.Read()) { reader.GetValues(values); table.Rows.Add(values); }
				return table;
			}
		}

		public int ExecuteNonQuerySQL(string sql)
		{
			using (MySqlCommand command = CreateCommand(sql))
			{
				int count = command.ExecuteNonQuery();
				LastInsertedId = (ulong)Math.Max(0, command.LastInsertedId);
				return count;
			}
		}

		public object ExecuteScalerSQL(string sql)
		{
			using (MySqlCommand command = CreateCommand(sql))
				return command.ExecuteScalar();
		}

		public int ExecuteIntSQL(string sql)
		{
			object value = ExecuteScalerSQL(sql);
			return value == null || value is DBNull ? 0 : Convert.ToInt32(value);
		}

		/// <summary>Runs a script of several statements separated by semicolons.</summary>
		public void BatchExecute(string script)
		{
			ExecuteNonQuerySQL(script);
		}

		public HashObjectList Select(string sql)
		{
			return DataTableToHashObjectList(ExecuteSQL(sql));
		}

		public HashObject SelectFirstRow(string sql)
		{
			DataTable table = ExecuteSQL(sql);
			return table.Rows.Count == 0 ? null : DataRowToHashObject(table.Rows[0]);
		}

		/// <summary>The one row the query gives; null when it gives none.</summary>
		public HashObject SelectSingleRow(string sql)
		{
			return SelectFirstRow(sql);
		}

		public DataRow ExecuteFirstRowSQL(string sql)
		{
			DataTable table = ExecuteSQL(sql);
			return table.Rows.Count == 0 ? null : table.Rows[0];
		}

		public DataRow ExecuteSingleRowSQL(string sql)
		{
			return ExecuteFirstRowSQL(sql);
		}

		public static HashObjectList DataTableToHashObjectList(DataTable table)
		{
			HashObjectList list = new HashObjectList();
			foreach (DataRow row in table.Rows)
				list.Add(DataRowToHashObject(row));
			return list;
		}

		public static HashObject DataRowToHashObject(DataRow row)
		{
			HashObject item = new HashObject();
			foreach (DataColumn column in row.Table.Columns)
				item[column.ColumnName] = row[column];
			return item;
		}

		private HashSet<string> GetColumns(string table)
		{
			string key = Connection.Database + "." + table;
			lock (columnsCache)
			{
				HashSet<string> columns;
				if (columnsCache.TryGetValue(key, out columns)) return columns;
			}
			HashSet<string> found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			using (MySqlCommand command = new MySqlCommand("show columns from `" + table.Trim('`') + "`", (MySqlConnection)Connection, transaction))
			using (MySqlDataReader reader = command.ExecuteReader())
				while (reader.Read()) found.Add(reader.GetString(0));
			lock (columnsCache) columnsCache[key] = found;
			return found;
		}

		/// <summary>Keeps the given fields that are columns of the table; values come from the record.</summary>
		private List<string> TableFields(string table, IEnumerable<string> fields)
		{
			HashSet<string> columns = GetColumns(table);
			return fields.Where(f => columns.Contains(f.Trim('`'))).ToList();
		}

		private static string ParamName(string field, string prefix)
		{
			return "@" + prefix + field.Trim('`');
		}

		public int Insert(string table, IDictionary<string, object> data)
		{
			return Insert(table, data.Keys.ToArray(), data);
		}

		public int Insert(string table, string[] fieldNames, IDictionary<string, object> data)
		{
			List<string> fields = TableFields(table, fieldNames.Where(data.ContainsKey));
			foreach (string field in fields)
				AddParameter(ParamName(field, "ins_"), data[field]);
			string sql = string.Format("insert into {0} ({1}) values ({2})", table,
				string.Join(",", fields.Select(f => "`" + f.Trim('`') + "`")),
				string.Join(",", fields.Select(f => ParamName(f, "ins_"))));
			return ExecuteNonQuerySQL(sql);
		}

		/// <summary>Writes every other field of the record that the table holds, to the row whose key field matches the record.</summary>
		public int Update(string table, string keyField, IDictionary<string, object> data)
		{
			List<string> fields = new List<string> { keyField };
			fields.AddRange(data.Keys.Where(k => !k.Equals(keyField, StringComparison.OrdinalIgnoreCase)));
			return Update(table, fields.ToArray(), data);
		}

		/// <summary>The first field is the key; the others (those the table holds) are written from the record.</summary>
		public int Update(string table, string[] fieldNames, IDictionary<string, object> data)
		{
			string keyField = fieldNames[0];
			List<string> fields = TableFields(table, fieldNames.Skip(1));
			foreach (string field in fields.Concat(new string[] { keyField }))
			{
				object value;
				data.TryGetValue(field, out value);
				AddParameter(ParamName(field, "upd_"), value);
			}
			string sql = string.Format("update {0} set {1} where `{2}`={3}", table,
				string.Join(",", fields.Select(f => "`" + f.Trim('`') + "`=" + ParamName(f, "upd_"))),
				keyField.Trim('`'), ParamName(keyField, "upd_"));
			return ExecuteNonQuerySQL(sql);
		}

		public int Delete(string table, string keyField, object value)
		{
			AddParameter("@del_key", value);
			return ExecuteNonQuerySQL(string.Format("delete from {0} where `{1}`=@del_key", table, keyField.Trim('`')));
		}

		/// <summary>A new id, unique and rising, for the bigint unsigned id columns.</summary>
		public static ulong NewCuid()
		{
			lock (cuidLock)
			{
				ulong candidate = (ulong)(DateTime.UtcNow.Ticks / 10);
				lastCuid = candidate > lastCuid ? candidate : lastCuid + 1;
				return lastCuid;
			}
		}

		/// <summary>Reads an id from a value of any kind; null, DBNull and empty text give 0.</summary>
		public static ulong ParseCuid(object value)
		{
			if (value == null || value is DBNull) return 0;
			if (value is ulong) return (ulong)value;
			string text = value.ToString().Trim();
			if (text.Length == 0) return 0;
			return Convert.ToUInt64(text);
		}

		public void Dispose()
		{
			if (transaction != null) RollbackTransaction();
			if (connection != null)
			{
				connection.Dispose();
				connection = null;
			}
		}
	}
}
