/*
 * Page for browsing downloaded shop products through a pager whose data source caches its list.
 * Initialize fills the context with the permission, the shop list, paging flags and a
 * DownLoadTaobaoPtypesPagerSource. That source is seeded from the "list" page parameter when page
 * parameters exist, and built with null query parameters otherwise. The source loads through
 * DownLoadTaobaoPtypesHelper only while its cache is null, and SetQueryParams clears the cache to
 * force a new load. The web methods reach the cached list by pager id and edit its rows in place.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.EShop.TaobaoPtypeDownLoad
{
	public class TaobaoPtypeQuery : DbPage
	{
		public override void Initialize()
		{
			base.Initialize();
			Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeDownload, LimitAction.ModifyOrDelete);
			DownLoadTaobaoPtypesHelper helper = new DownLoadTaobaoPtypesHelper(DbHelper);
			IHashObjectList eshops = helper.GetEShops();
			Context["eshops"] = eshops;
			// 0 selects the first shop; -1 means no selection because the list is empty.
			Context["selectedIndex"] = eshops.Count > 0 ? 0 : -1;
			Context["pre"] = false;   //前的标志默认为False
			Context["offset"] = 0;    //用一个变量存放输入框跳转页的初始值

			if (this.pageParams != null)
			{
				// Each element of the list parameter must be an IHashObject, or the cast throws.
				object[] objs = ((object[])pageParams["list"]);
				IHashObjectList hoList = new HashObjectList();
				foreach (object item in objs)
				{
					hoList.Add((IHashObject)item);
				}
				DownLoadTaobaoPtypesPagerSource ds = new DownLoadTaobaoPtypesPagerSource();
				ds.SetDataSource(hoList);

				Context["taobaoPtypeSource"] = ds;

				if (pageParams.ContainsKey("isDownLoadOrder"))
				{
					Context["isDownLoadOrder"] = bool.Parse(pageParams["isDownLoadOrder"].ToString());
					// offset becomes 73 only when isDownLoadOrder is true, and stays 0 otherwise.
					if (bool.Parse(pageParams["isDownLoadOrder"].ToString()))  //如果是从下载订单里面跳转过来的
						Context["offset"] = 73;
				}
				if (pageParams.ContainsKey("pre"))
					Context["pre"] = bool.Parse(pageParams["pre"].ToString());
			}
			else
			{
				// The cache starts null here, so the first data read loads through GetListData.
				Context["taobaoPtypeSource"] = new DownLoadTaobaoPtypesPagerSource(null);
				Context["isDownLoadOrder"] = false;
			}

			// combinCheck and cominEnable are always opposite: with UseOuterId on, merging is
			// checked and not enabled.
			bool usePtypeOuterID = AppUtils.GetUserConfig(UserConfigTypes.UseOuterId);
			//货号合并
			Context["combinCheck"] = usePtypeOuterID ? true : false;
			Context["cominEnable"] = usePtypeOuterID ? false : true;

			string runParams = (string)Context.RunParams;
			// A non-empty RunParams switches to nav mode, where width and height are read from the
			// comma-separated parameters and converted to ints.
			bool isNav = !string.IsNullOrEmpty(runParams);
			Context["isNav"] = isNav;
			if (isNav)
			{
				IDictionary<string, string> paramValues = AppUtils.ParseCustomParamsText(runParams, ',');
				Context["clientWidth"] = Convert.ToInt32(paramValues["width"]);
				Context["clientHeight"] = Convert.ToInt32(paramValues["height"]);
			}
		}

		/// <summary>
		/// Returns the cache object itself, so changes to its rows change what the pager shows.
		/// </summary>
		[WebMethod]
		public IHashObjectList GetCachedDataPtypesList(string pagerid)
		{
			return ((DownLoadTaobaoPtypesPagerSource)GetPagerDataSource(pagerid)).GetDataSourece();
		}

		/// <summary>
		/// Marks each cached row checked if its iid appears in selectedData; e.g. selected iids 1
		/// and 3 over rows 1, 2, 3 give true, false, true.
		/// </summary>
		[WebMethod]
		public void UpdataCachePtypeData(string pagerid, HashObjectList selectedData)
		{
			IHashObjectList ils = GetCachedDataPtypesList(pagerid);
			foreach (HashObject data in ils)
			{
				IHashObject item = (IHashObject)selectedData.Find("iid", data["iid"]);
				data["checked"] = item == null ? false : true;
			}
		}
	}

	[Serializable]
	public class TaobaoPtypesParams
	{
		public ulong eshopId;
		public string eshopName;
		public string status;
		public string name;
		public string outerId;
		public string sellerCName;
		public bool filterDownloaded;
	}

	[Serializable]
	public class DownLoadTaobaoPtypesPagerSource : PagerDataSource<TaobaoPtypesParams>
	{
		/// <summary>
		/// Null means the list has to be loaded by GetListData on the next read.
		/// </summary>
		private IHashObjectList queryCache = null;//查询缓存

		public DownLoadTaobaoPtypesPagerSource() { }

		public DownLoadTaobaoPtypesPagerSource(TaobaoPtypesParams queryParams)
		{
			this.queryParams = queryParams;
		}

		public void SetDataSource(IHashObjectList list)
		{
			queryCache = list;
		}

		public IHashObjectList GetDataSourece()
		{
			return queryCache;
		}

		public override void SetQueryParams(IHashObject queryParams)
		{
			queryCache = null;
			this.queryParams = ConvertToType<TaobaoPtypesParams>(queryParams);
		}

		private IHashObjectList GetQueryData()
		{
			DataOrder[] orders = Orders;
			//使用缓存
			if (queryCache == null)
			{
				queryCache = GetListData();
			}
			// When a sort order is set, the cache is sorted in place on Order.DataField; this
			// needs the cache to be a HashObjectList.
			if (Orders != null)
			{
				Common.HashObjectListSorter sorter = new Narnia.Common.HashObjectListSorter((HashObjectList)queryCache);
				sorter.Sort(Order.DataField, Order.Ascending);
			}
			return queryCache;
		}

		public IHashObjectList QueryData
		{
			get
			{
				return GetQueryData();
			}
		}

		/// <summary>
		/// Counts the cache without loading it, so the cache must already be filled by
		/// SetDataSource or an earlier QueryData read.
		/// </summary>
		public override int GetItemCount()
		{
			return queryCache.Count;
		}

		/// <summary>
		/// Copies rows from first up to first + count, clipped at the table end; e.g. 25 rows,
		/// first 20, count 10 give rows 20–24.
		/// </summary>
		private IHashObjectList GetResultList(IHashObjectList table, int first, int count)
		{
			IHashObjectList result = new HashObjectList();
			int end = Math.Min(first + count, table.Count);

			for (int i = first; i < end; i++)
			{
				result.Add(table[i]);
			}
			return result;
		}

		/// <summary>
		/// Goes through QueryData, so the cache is loaded and sorted before the slice is taken.
		/// </summary>
		public override object GetItemList(int first, int count)
		{
			return GetResultList(QueryData, first, count);
		}

		/// <summary>
		/// Each load opens its own DbHelper and disposes it afterwards.
		/// </summary>
		private IHashObjectList GetListData()
		{
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				DownLoadTaobaoPtypesHelper helper = new DownLoadTaobaoPtypesHelper(dbHelper);
				return helper.GetListData(queryParams);
			}
		}
	}
}
