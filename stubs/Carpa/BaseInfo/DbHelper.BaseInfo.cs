// Stand-in for the Carpa page framework: DbHelper members the base-information code calls
// (rows as records, an insert given as parallel field and value arrays).
using System;
using System.Collections.Generic;
using System.Data;

namespace Carpa.Web.Script
{
	public partial class DbHelper
	{
		public static HashObject DataRowToObject(DataRow row)
		{
			return DataRowToHashObject(row);
		}

		public static HashObjectList DataTableToObjectList(DataTable table)
		{
			return DataTableToHashObjectList(table);
		}

		/// <summary>Inserts a row of the fields (those the table holds), each with the value at the same place.</summary>
		public int Insert(string table, string[] fields, object[] values)
		{
			return Insert(table, fields, (IDictionary<string, object>)new HashObject(fields, values));
		}
	}
}
