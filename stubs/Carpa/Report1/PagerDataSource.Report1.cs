// Stand-in for the Carpa grid data sources: the grid's sort as data orders (field and direction,
// taken from the sort the browser set), and query values turned into a parameters object.
using System;

namespace Carpa.Web.Script
{
	[Serializable]
	public class DataOrder
	{
		public string DataField;
		public bool Ascending;
	}

	public abstract partial class PagerDataSource
	{
		/// <summary>The grid's sort; null when the grid is not sorted.</summary>
		public DataOrder[] Orders
		{
			get
			{
				if (string.IsNullOrEmpty(OrderBy)) return null;
				string[] parts = GetOrderClause().Replace(" order by ", string.Empty).Split(' ');
				return new DataOrder[] { new DataOrder { DataField = parts[0], Ascending = parts.Length == 1 } };
			}
		}

		/// <summary>The first sort order; null when the grid is not sorted.</summary>
		public DataOrder Order
		{
			get { return Orders == null ? null : Orders[0]; }
		}

		protected T ConvertToType<T>(IHashObject values) where T : new()
		{
			T target = new T();
			CopyValues(values, target);
			return target;
		}
	}
}
