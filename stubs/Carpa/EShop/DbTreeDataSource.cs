// Stand-in for the Carpa page framework: DbTreeDataSource, the data of a tree control built from a
// table whose rows name their parent (the nodes under the root value, each with its children).
using System;
using System.Collections.Generic;
using System.Data;

namespace Carpa.Web.Script
{
	[Serializable]
	public class DbTreeDataSource
	{
		public DbTreeDataSource(DataTable table, string textField, string keyField, string parentField, object rootValue)
		{
			Nodes = Children(table, textField, keyField, parentField, Convert.ToString(rootValue), new HashSet<string>());
		}

		/// <summary>The nodes under the root: text, key and their own children.</summary>
		public List<Dictionary<string, object>> Nodes { get; private set; }

		private static List<Dictionary<string, object>> Children(DataTable table, string textField, string keyField, string parentField, string parent, HashSet<string> seen)
		{
			List<Dictionary<string, object>> nodes = new List<Dictionary<string, object>>();
			foreach (DataRow row in table.Rows)
			{
				string key = Convert.ToString(row[keyField]);
				if (Convert.ToString(row[parentField]) != parent || !seen.Add(key)) continue;
				Dictionary<string, object> node = new Dictionary<string, object>();
				node["text"] = Convert.ToString(row[textField]);
				node["key"] = key;
				node["children"] = Children(table, textField, keyField, parentField, key, seen);
				nodes.Add(node);
			}
			return nodes;
		}
	}
}
