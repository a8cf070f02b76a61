/*
 * Serves pages of rows that DownLoadTaobaoPtypesHelper loads from the database. The first count or
 * page request loads the whole list into queryCache, and later requests reuse it until
 * SetQueryParams clears it. Each read through QueryData also sorts the cached list when Orders is
 * set.
 */
using System;
using Narnia.Common;
using Carpa;
using Carpa.Web.Script;

namespace Narnia.EShop
{
	[Serializable()]
	public class DownLoadTaobaoPtypesPagerSource : PagerDataSource<TaobaoPtypesParams>
	{
		private IHashObjectList queryCache = null;

		public DownLoadTaobaoPtypesPagerSource()
		{
		}

		public DownLoadTaobaoPtypesPagerSource(TaobaoPtypesParams queryParams)
		{
			this.queryParams = queryParams;
		}
		
		public IHashObjectList GetDataSourece()
		{
			return QueryData;
		}				
		#region IPagerDataSource Members
		
		public override void SetQueryParams(IHashObject queryParams)
		{
			queryCache = null;
			this.queryParams = ConvertToType<TaobaoPtypesParams>(queryParams);
		}
		
		private IHashObjectList GetQueryData()
		{
			DataOrder[] orders = Orders;
			if (queryCache == null)
				queryCache = GetListData();
				
			if (Orders != null)
			{
				// The cast requires the cached list to be a HashObjectList.
				HashObjectListSorter sorter = new HashObjectListSorter((HashObjectList)queryCache);
				sorter.Sort(Order.DataField, Order.Ascending);				
			}
			
			return queryCache;
		}
		
		public IHashObjectList QueryData
		{
			get { return GetQueryData(); }
		}	
		
		public override int GetItemCount()
		{
			return QueryData.Count;
		}
		
		private IHashObjectList GetResultList(IHashObjectList table, int first, int count)
		{		
			IHashObjectList result = new HashObjectList();
			// The end is capped at the list size: first 20 and count 10 on 25 rows copies rows 20
			// to 24, and a first past the end gives an empty list.
			for (int i = first, end = Math.Min(first + count, table.Count); i < end; i++)
			{
				result.Add(table[i]);
			}		
			return result;
		}
		
		public override object GetItemList(int first, int count)
		{
			return GetResultList(QueryData, first, count);
		}
		
		private IHashObjectList GetListData()
		{
			// The connection is disposed once the helper has returned its list.
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				DownLoadTaobaoPtypesHelper helper = new DownLoadTaobaoPtypesHelper(dbHelper);								
				return helper.GetListData(queryParams);
			}
		}
		#endregion
	}
}
