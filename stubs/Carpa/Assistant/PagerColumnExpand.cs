// Stand-in for the Carpa pager: the rows a DbPagerDataSource keeps from its query.
using System.Data;

namespace Carpa.Web.Script
{
	public partial class DbPagerDataSource
	{
		/// <summary>The rows of the query, run once and kept.</summary>
		public DataTable QueryCache
		{
			get { return GetDataTable(); }
		}
	}
}
