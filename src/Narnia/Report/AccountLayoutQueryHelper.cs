/*
 * Builds a DataTable summing dlya records for accounts whose typeid starts with 0000400003, split
 * by employee, btype or department according to queryParam.mode. Query sets the mode's field,
 * table and caption, then loads the account rows, the counterpart rows plus a synthetic id-0 row,
 * and the grouped sums for the date range. AssemblyData makes one row per account and one column
 * per counterpart, adds each sum to every ancestor account row, drops zero columns judged by the
 * 0000400003 row, and publishes the surviving columns through ExpandColumns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Carpa.Web.Script;
using Carpa.Web;
using System.Xml.XPath;
using System.Data;

namespace Narnia.Report
{
	/// <summary>
	/// 科目分类统计表的后台运行的功能类，主要是与数据库的交互
	/// </summary>
	public class AccountLayoutQueryHelper
	{
		private DbHelper dbHelper;

		public AccountLayoutQueryHelper(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
		}

		/// <summary>
		/// 查询
		/// </summary>
		public DataTable Query(AccountLayoutQueryParam queryParam)
		{
			// Descriptions from an earlier call are dropped, so ExpandColumns reflects only the
			// last Query.
			expandColumns.Clear();

			// Must run before the three queries, which splice the mode's field name, table and
			// caption into their SQL; an unknown mode throws before any query runs.
			InitParams(queryParam);

			IHashObjectList atypeList = QueryATypes();

			IHashObjectList xtypeList = QueryXTypes();

			IHashObjectList dataList = QueryDlyaData(queryParam);

			return AssemblyData(atypeList, xtypeList, dataList);
		}

		#region 组装动态表格
		private List<ColumnInfo> expandColumns = new List<ColumnInfo>();

		public List<ColumnInfo> ExpandColumns
		{
			get { return expandColumns; }
		}

		/// <summary>
		/// 组装动态的科目分类统计表，设置biReportType的值，不同类型单据将要关联的不同的对方单位分类、资金账户、二级科目等
		/// </summary>
		private DataTable AssemblyData(IHashObjectList atypeList, IHashObjectList xtypeList,
			IHashObjectList dataList)
		{
			//我们将要返回的表格
			DataTable table = new DataTable();

			//表格的列映射表
			Dictionary<ulong, DataColumn> xtypeIndexes = new Dictionary<ulong, DataColumn>();

			//其它对方单位额外列ups
			Dictionary<ulong, ColumnInfo> expandColIndexes =
				new Dictionary<ulong, ColumnInfo>();

			//表格的行映射表
			Dictionary<string, DataRow> atypeIndexes = new Dictionary<string, DataRow>();

			//创建表格的默认列
			DataColumn colTotal = CreateDefaultColumns(table);

			//创建动态表格的列
			CreateColumns(xtypeList, table, xtypeIndexes, expandColIndexes);

			//创建动态表格的行
			DataRow totalRow = CreateRows(atypeList, table, atypeIndexes);

			//重置值
			FillRowData(dataList, colTotal, xtypeIndexes, atypeIndexes);

			//清除全0列，如果行合计是0，那么清空除合计列外的列，若行合计不为0，那么清空0列

			ClearZeroColumns(table, xtypeIndexes, expandColIndexes, totalRow);

			// Only counterpart columns that survived ClearZeroColumns are published.
			expandColumns.AddRange(expandColIndexes.Values);
			return table;
		}

		/// <summary>
		/// 首先创建默认的列
		/// </summary>
		private static DataColumn CreateDefaultColumns(DataTable table)
		{
			table.Columns.Add("fullname", typeof(string)).MaxLength = 512;
			DataColumn total = table.Columns.Add("total", typeof(decimal));
			// DefaultValue 0m makes every new row start at zero, so FillRowData can cast and add
			// without meeting DBNull.
			total.DefaultValue = 0m;
			return total;
		}

		/// <summary>
		/// 根据对方单位的结果集创建列，并返回其他对方单位的额外列ID
		/// </summary>
		private void CreateColumns(IHashObjectList xtypeList, DataTable table, Dictionary<ulong, DataColumn> xtypeIndexes,
			Dictionary<ulong, ColumnInfo> expandColIndexes)
		{
			foreach (var xrow in xtypeList)
			{
				//创建表格的列
				ulong xtypeid = Convert.ToUInt64(xrow[typeidFieldName]);
				// Column names are the id plus "__total", e.g. id 15 gives "15__total"; the
				// caption carries the counterpart's full name.
				var col = table.Columns.Add(xtypeid + "__total", typeof(decimal));
				col.DefaultValue = 0m;
				col.Caption = (string)xrow["fullname"];

				var colInfo = new ColumnInfo();
				colInfo.caption = col.Caption;
				colInfo.fieldName = col.ColumnName;

				expandColIndexes.Add(xtypeid, colInfo);
				xtypeIndexes[xtypeid] = col;
			}
		}

		/// <summary>
		/// 根据科目的结果集创建行，并返回总成本的行引用
		/// </summary>
		private static DataRow CreateRows(IHashObjectList atypeList, DataTable table, Dictionary<string, DataRow> atypeIndexes)
		{
			DataRow totalRow = null;
			foreach (var row in atypeList)
			{
				//创建表格的行
				var newrow = table.NewRow();
				newrow["fullname"] = row["fullname"];
				table.Rows.Add(newrow);
				// The account whose typeid is exactly 0000400003 heads the queried range; its row
				// is the one ClearZeroColumns inspects.
				string typeid = (string)row["typeid"];
				atypeIndexes[typeid] = newrow;
				if (typeid == "0000400003")
					totalRow = newrow;
			}
			return totalRow; //返回总成本的行引用
		}

		/// <summary>
		/// 重置表格的值
		/// </summary>
		private void FillRowData(IHashObjectList dataList, DataColumn colTotal, Dictionary<ulong, DataColumn> xtypeIndexes,
			Dictionary<string, DataRow> atypeIndexes)
		{
			//重置各行的指定列的值
			foreach (var row in dataList)
			{
				ulong atypeid = (ulong)row["atypeid"];
				ulong xtypeid = (ulong)row[typeidFieldName];
				decimal xsum = (decimal)row["total"];
				string atypetypeid = (string)row["atypetypeid"];

				//算出要变更数值的行
				List<DataRow> destRows = new List<DataRow>();
				// Each account row whose typeid prefixes the record's account typeid receives the
				// sum, e.g. a record under 000040000301 adds to rows 0000400003 and 000040000301,
				// so parents accumulate their children.
				foreach (KeyValuePair<string, DataRow> atyperow in atypeIndexes)
				{
					if (atypetypeid.StartsWith(atyperow.Key))
						destRows.Add(atyperow.Value);
				}

				//算出要变更数值的列
				List<DataColumn> destCols = new List<DataColumn>();

				// A data row whose x-type id has no column of its own goes to id 0, the synthetic
				// 'other' column.
				DataColumn xcol;
				if (!xtypeIndexes.TryGetValue(xtypeid, out xcol))
					xcol = xtypeIndexes[0];
				// Each sum goes into exactly two columns: its counterpart (or other) column and
				// the row total.
				destCols.Add(xcol);
				destCols.Add(colTotal);

				//改变这些行列的值
				foreach (DataRow row2 in destRows)
				{
					foreach (DataColumn col in destCols)
					{
						row2[col] = (decimal)row2[col] + xsum;
					}
				}
			}
		}

		/// <summary>
		/// 清除值为全0的列，如果最合计为0，那么清除全部为0的列（包括其他列），如果合计不为0，那么清除除其他列之外的0列
		/// </summary>
		private static void ClearZeroColumns(DataTable table, Dictionary<ulong, DataColumn> xtypeIndexes,
			Dictionary<ulong, ColumnInfo> expandColIndexes, DataRow totalRow)
		{
			foreach (var item in xtypeIndexes)
			{
				if (item.Key == 0)//如果是其他列，那么特殊处理
				{
					decimal rowTotal = (decimal)totalRow["total"];
					// The other column survives whenever the top row's total is positive;
					// otherwise it, like every column, is dropped when its value in the top row is
					// zero.
					if (rowTotal > 0)
					{
						continue;
					}
				}

				DataColumn col = item.Value;
				decimal sumcol = (decimal)totalRow[col];
				if (sumcol == 0)
				{
					table.Columns.Remove(col);
					expandColIndexes.Remove(item.Key);
				}
			}
		}

		#endregion 组装动态表格


		private IHashObjectList QueryDlyaData(AccountLayoutQueryParam queryParam)
		{

			// Grouping by account and counterpart gives one sum per pair over the inclusive date
			// range; the mode's field name fills both the select and the group by.
			string sqlsum = "select atypeid,{0},sum(a.total) total,b.typeid atypetypeid from dlya a left join atype b on a.atypeid=b.id \r\n\t                where a.profileid=@profileid and b.typeid like '0000400003%' and b.profileid=@profileid and \r\n                    `date` between @begindate and @enddate group by atypeid,{0}";
			sqlsum = string.Format(sqlsum, typeidFieldName);

			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

			dbHelper.AddParameter("@begindate", queryParam.beginDate);
			dbHelper.AddParameter("@enddate", queryParam.endDate);

			return dbHelper.Select(sqlsum);
		}

		private IHashObjectList QueryXTypes()
		{
			//查询职员
			string sqlXTypes = @"select id {1},fullname from {2} where profileid=@profileid and sonnum=0 and deleted=0
		                union all
		                select 0, '{0}'";
			// {1} aliases the id as the mode's field name so later steps read one key; the union
			// adds the id-0 row captioned otherName, and only undeleted leaf records (sonnum=0)
			// get their own column.
			sqlXTypes = string.Format(sqlXTypes, otherName, typeidFieldName, typeTable);

			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

			return dbHelper.Select(sqlXTypes);
		}

		/// <summary>
		/// Names are indented by leveal: level 2 gets 0 spaces, level 3 gets 5, level 4 gets 10;
		/// ordering by typeid puts each child after its parent.
		/// </summary>
		private IHashObjectList QueryATypes()
		{
			//查询会计科目
			string sqlATypes = @"select typeid,CONCAT(SPACE((leveal-1)*5-5),fullname) fullname 
                            from atype where typeid like '0000400003%' and 
                                 profileid=@profileid and deleted=0
                            order by typeid";

			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

			return dbHelper.Select(sqlATypes);
		}

		private string otherName;
		private string typeidFieldName;
		private string typeTable;
		/// <summary>
		/// 初始化参数
		/// </summary>
		private void InitParams(AccountLayoutQueryParam queryParam)
		{
			// Any other mode, including null, throws.
			if (queryParam.mode == "etype")
			{
				otherName = "其他职员";
				typeidFieldName = "etypeid";
				typeTable = "employee";
			}
			else if (queryParam.mode == "btype")
			{
				otherName = "其他单位";
				typeidFieldName = "btypeid";
				typeTable = "btype";
			}
			else if (queryParam.mode == "dept")
			{
				otherName = "其他部门";
				typeidFieldName = "deptid";
				typeTable = "department";
			}
			else
			{
				throw new Exception("未知的查询类型！");
			}
		}
	}
}
