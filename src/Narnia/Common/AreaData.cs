/*
 * Keeps a region tree of provinces, cities and districts in one static DataTable, downloaded
 * through the EShop gateway when GetAreas is first called. Every lookup reads that table. Children
 * are found by parentid and copied into a new table with the same columns. Lookups by name resolve
 * the parent row first and fall back to the type column when a name is shared.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Common
{
	public static class AreaData
	{
		/// <summary>
		/// Filled lazily by GetAreas and then kept for the life of the process; nothing here resets
		/// it.
		/// </summary>
		private static DataTable areaDataTable;

		#region 对外接口

		public static DataTable GetAreas()
		{
			if (areaDataTable == null)
				areaDataTable = CreateTable();
			return areaDataTable;
		}

		public static DataTable GetProvinces()
		{
			// Provinces are the children of area id 1.
			return GetChidrenById("1");
		}

		public static DataTable GetCitys(string provinceName)
		{
			return GetChildrenByName(provinceName, 2);
		}

		public static DataTable GetDistricts(string cityName)
		{
			return GetChildrenByName(cityName, 3);
		}

		public static string GetAreaName(string id)
		{
			DataTable table = GetAreas();
			// Exactly one row must match; both zero matches and several matches raise the same
			// error.
			DataRow[] rows = table.Select(String.Format("id={0}", id));
			AppUtils.CheckError(rows.Length == 0, "地区数据错误！");
			AppUtils.CheckError(rows.Length > 1, "地区数据错误！");
			return (string)rows[0]["name"];
		}

        public static DataTable GetChidrenById(string parent_id)
        {
            DataTable table = GetAreas();
            DataRow[] rows = table.Select(String.Format("parentid={0}", parent_id), "id");

            // Clone copies only the schema and key, so the result holds just the matched rows, in
            // id order.
            DataTable table2 = table.Clone();
            foreach (DataRow row in rows)
            {
                table2.ImportRow(row);
            }

            return table2;
        }


		#endregion

		#region 私有

		private static DataRow FindData(string name, int type)
		{
			DataTable table = GetAreas();
			DataRow[] rows = null;

			// A unique name wins outright; only when several areas share a name does type choose
			// between them, e.g. a city and a district with the same name.
			rows = table.Select(String.Format("name='{0}'", name));
			AppUtils.CheckError(rows.Length == 0, "地区数据错误！");
			if (rows.Length == 1) return rows[0];

			rows = table.Select(String.Format("name='{0}' and type={1}", name, type));
			AppUtils.CheckError(rows.Length != 1, "地区数据错误！");
			return rows[0];
		}

		private static DataTable GetChildrenByName(string parent_name, int parent_type)
		{
			DataRow row = FindData(parent_name, parent_type);
			string id = row["id"].ToString();
			return GetChidrenById(id);
		}

		private static DataTable GetTableFrame()
		{
			DataTable table = new DataTable();
			DataColumn column = table.Columns.Add("id", typeof(int));
			table.Columns.Add("name", typeof(string));
			table.Columns.Add("parentid", typeof(int));
			table.Columns.Add("type", typeof(int));
			table.PrimaryKey = new DataColumn[] { column };
			return table;
		}

		private static void AddRow(DataTable table, int id, string name, int parentid, int type)
		{
			DataRow row = table.NewRow();
			row["id"] = id;
			row["name"] = name;
			row["parentid"] = parentid;
			row["type"] = type;
			table.Rows.Add(row);
		}

		private static DataTable CreateTable()
		{
			DataTable table = GetTableFrame();

            Narnia.EShop.TaobaoGateway gate = new Narnia.EShop.TaobaoGateway();
            IHashObjectList datas = gate.DownloadAreas();
            foreach (IHashObject data in datas)
            {

                AddRow(table,
                    Convert.ToInt32(data["id"]),
                    (string)data["name"],
                    Convert.ToInt32(data["parentid"]),
                    Convert.ToInt32(data["type"])
                    );
            }

			return table;
		}

		#endregion
	}
}
