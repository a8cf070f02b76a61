// Stand-in for the Carpa grid data sources: the interfaces a pager carries to add columns to its
// grid at run time and to work over each page of rows after it is read.
using System.Data;

namespace Carpa.Web.Script
{
	/// <summary>A pager whose grid gets extra columns, named by ExpandColumn.</summary>
	public interface IPagerDataColumnExpand
	{
		void ExpandColumn(ColumnExpandInfo info);
	}

	/// <summary>Called by the SQL pager with each page of rows (as a DataTable) after it is read.</summary>
	public interface ISqlPagerDataAfterLoad
	{
		void AfterLoad(DbHelper dbHelper, SqlPagerParams pagerParams, DataTable table);
	}
}
