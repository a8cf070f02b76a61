/*
 * Pages the seller's shop products for the download-products page, loading them only after a query
 * is flagged. SetQueryParams stores the filter and clears the cache. The first count or page read
 * then calls getListData, which fetches the products, marks each one unchecked and, when asked,
 * drops those whose name already exists as a live local ptype full name. Later pages and the
 * page's web methods share that one cached list.
 */
namespace Narnia.EShop
{
    using System;
    using System.Data;
    using System.Collections;
    using System.Collections.Generic;
    using Carpa.Web;
    using Carpa.Web.Ajax;
    using Carpa.Web.Script;
    using Narnia.TaoBaoApis;

    /// <summary>
    /// Query filter sent from the client: notexist hides products already imported, ptypename and
    /// catid go to the API, and isquery must be true before any fetch happens.
    /// </summary>
    [Serializable]
    public class Params
    {
        public bool notexist = false;
        public string ptypename = string.Empty;
        public string catid = string.Empty;
        public bool isquery = false;
    }
    /// <summary>
    /// 淘宝商品分页查询
    /// </summary>
    [Serializable]
    public class DownLoadTaoBaoPtypeHelper : PagerDataSource<Params>
    {
        /// <summary>
        /// The only cache that paging and GetDataSourece read, whatever the name says; null means
        /// the next read fetches again.
        /// </summary>
        private IHashObjectList queryCacheForTestOnly = null;

        public DownLoadTaoBaoPtypeHelper() 
        {
        }

        public IHashObjectList GetDataSourece()
        {
            return queryCacheForTestOnly;    
        }

        public override void SetQueryParams(IHashObject queryParams) 
        {
            // Resetting the cache forces the next read to use the new filter. It also drops any
            // checked flags and cid rewrites left on the old list.
            queryCacheForTestOnly = null;
            this.queryParams = ConvertToType<Params>(queryParams);
        }

        private IHashObjectList GetQueryData()
        {
            // Only a null cache triggers a fetch. An empty result, including the one returned
            // while isquery is false, is cached until SetQueryParams runs.
            IHashObjectList tmpValue = QueryCache;
            if (tmpValue == null)
            {
                tmpValue = getListData();
                queryCacheForTestOnly = tmpValue;
            }
            return tmpValue;
        }

        public IHashObjectList QueryCache
        {
            get { return queryCacheForTestOnly; }
        }

        public IHashObjectList QueryData 
        {
            get 
            {
                return GetQueryData();
            }
        }

        public override int GetItemCount() 
        {
            return QueryData.Count;
        }

        public override object GetItemList(int first, int count) 
        {
            return GetResultList(QueryData, first, count);
        }

        private IHashObjectList GetResultList(IHashObjectList table, int first, int count) 
        {
            IHashObjectList tmpList = new HashObjectList();
            // Clamps to the list end. For example, first=0, count=20 and 7 products copy indexes 0
            // to 6.
            int last = Math.Min(first + count, table.Count);
            for (int i = first; i < last; ++i) 
            {
                tmpList.Add(table[i]);
            }
            return tmpList;
        }

        private IHashObjectList getListData()
        {
            // Lets the page show an empty grid on first load without calling the API.
            if (!queryParams.isquery)
                return (new HashObjectList());
            IEshopApi api = AppUtils.CurrentEShopApi;
            IHashObjectList list = api.DownAllProducts(queryParams.ptypename,queryParams.catid);
            
            foreach (HashObject obj in list)
            {
                // Every product starts unchecked, which DownLoadData's (bool) casts on "checked"
                // rely on.
                obj["checked"] = false;
            }
            //剔除已下载的商品
            if (queryParams.notexist)
            {
                using (DbHelper db = AppUtils.CreateDbHelper())
                {
                    db.AddParameter("@profileid", AppUtils.GetProfileId());
                    // Loads the full names of all live ptype rows for this profile, to compare
                    // against product names.
                    DataTable existptype = db.ExecuteSQL("select fullname from ptype where profileid=@profileid and deleted=0  ");
                    HashObject exist = new HashObject();
                    foreach (DataRow dr in existptype.Rows)
                    {
                       
                        exist.Add((string)dr["fullname"], "");
                    }
                    // Walks backwards so RemoveAt does not shift unvisited indexes. A product is
                    // dropped only when its name exactly equals an existing full name.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        if (exist.ContainsKey((string)((HashObject)list[i])["name"]))
                        {
                            list.RemoveAt(i);
                        }
                    }
                }
            }
           return list; 
        }
    }
}
