// Stand-in for the Carpa grid data sources: the grid's sort as a DataView sort ("field" or
// "field desc"), null when the grid is not sorted.
namespace Carpa.Web.Script
{
	public abstract partial class PagerDataSource
	{
		protected string GetDataViewSort()
		{
			string clause = GetOrderClause();
			return clause.Length == 0 ? null : clause.Replace(" order by ", string.Empty);
		}
	}
}
