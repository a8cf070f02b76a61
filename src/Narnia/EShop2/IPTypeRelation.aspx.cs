/*
 * Pages the shop product rows from PTypeRelationHelper in memory. The first data request fetches
 * the whole list through GetListData and caches it; later page requests slice that cache. Setting
 * new query parameters drops the cache, so the next request fetches again. SetDataSource lets a
 * caller replace the cached list directly.
 */
using System;
using Carpa.Data;
using Carpa.Data.Schema;
using Carpa.Data.SqlClient;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Validation.Validators;
using Carpa.Web.Script;
using Carpa.Web.UI.WebControls.Interface;
using Narnia.Bill;
using Narnia.Common;
using Narnia.Component;
using Narnia.Report;
using Narnia.Report.Component;
using Narnia.Report.Export;
using Smartac;
using Taobao.Top.Api.Domain;

namespace Narnia.EShop2
{
    [System.Serializable]
    public class EShopProductPagerDataSource : PagerDataSource<EShopProductParams>
    {
        private IHashObjectList queryCache = null;     // 本地缓存数据列表， 只读模式， 不要更改它
        /// <summary>
        /// 起始查询
        /// </summary>
        public EShopProductPagerDataSource()
        {
        }
        /// <summary>
        /// 加载查询，查询数据被常驻内存，除非被清除
        /// </summary>
        public EShopProductPagerDataSource(EShopProductParams queryParams)
        {
            this.queryParams = queryParams;
        }

        public void SetDataSource(IHashObjectList list)
        {
            this.queryCache = list;
        }

        public IHashObjectList GetDataSourece()
        {
            return queryCache;
        }
        public override void SetQueryParams(IHashObject queryParams)
        {
            // Clearing the cache here forces the next page request to reload with the new
            // parameters.
            this.queryCache = null;     // 改变查询参数，， 数据被清理
            this.queryParams = ConvertToType<EShopProductParams>(queryParams);
        }
      
        private IHashObjectList GetQueryData()
        {
            DataOrder[] orders = this.Orders;                   // 一定要实例化才会有排序
            if (this.queryCache == null)     // 如果不缓存查询状态，再次获取， 会清除之前排序状态。
            {
                this.queryCache = GetListData();
            }

            if (Orders != null)                             // 进行排序
            {
                // Sorts the cached list in place by the current Order, so later page slices keep
                // that order.
                HashObjectListSorter sorter = new HashObjectListSorter((HashObjectList)this.queryCache);
                sorter.Sort(Order.DataField, Order.Ascending);
            }
            return this.queryCache;
        }

        public IHashObjectList QueryData
        {
            get
            {
                return GetQueryData();
            }
        }

        /// <summary>
        /// 获取记录数量
        /// </summary>
        public override Int32 GetItemCount()
        {
            // Counts the cached list, so QueryData, GetItemList or SetDataSource must have filled
            // the cache first.
            return queryCache.Count;
        }

        private IHashObjectList GetResultList(IHashObjectList table, Int32 first, Int32 count)
        {
            IHashObjectList newlist = new HashObjectList();
            // Copies indices from first up to first+count, clipped to the list size. With first
            // 20, count 10 and 25 rows, it returns rows 20 to 24.
            for (int i = Math.Min(first + count, table.Count), j = first; j < i; j++)
                newlist.Add(table[j]);
            return newlist;
        }

        /// <summary>
        /// 获取结果集
        /// </summary>
        /// <param name="first">起始下标</param>
        /// <param name="count">数量</param>
        public override object GetItemList(Int32 first, Int32 count)
        {
           
            return GetResultList(QueryData, first, count);
        }

        private IHashObjectList GetListData()
        {
                // The DbHelper is disposed once the list is fetched; only the returned list is
                // kept, as the cache.
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    PTypeRelationHelper helper = new PTypeRelationHelper(dbHelper);
                    return helper.GetEShopProdcutList(queryParams);
                }
          
        }
    }   // end of EShopProductPagerDataSource     
}
