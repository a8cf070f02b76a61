// Stand-in for the Carpa page framework: the DbPagerDataSource member the online-shop pagers call
// (all the rows of the query, for totals over every row).
using System.Data;

namespace Carpa.Web.Script
{
	public abstract partial class DbPagerDataSource
	{
		protected DataTable GetQueryData()
		{
			return GetDataTable();
		}
	}
}
