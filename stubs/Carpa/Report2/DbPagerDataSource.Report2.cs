// Stand-in for the Carpa grid data sources: the rows a data-table pager holds, read at once
// (the query runs when they are first asked for).
using System.Data;

namespace Carpa.Web.Script
{
	public abstract partial class DbPagerDataSource
	{
		public DataTable QueryData
		{
			get { return GetDataTable(); }
		}
	}
}
