/*
 * Supplies order rows for the posting page's pager. EShopOrderPostParam holds the filter values.
 * The data source loads rows either for a fixed set of product ids or for the current filter. It
 * keeps them in queryCache and serves counts and pages from that cache until SetQueryParams clears
 * it.
 */
using System;
using Carpa.Web.Script;
using Narnia.EShop;
using Narnia.Common;
using Carpa;
using Narnia.Other;
using Narnia.Bill;
namespace Narnia.EShop2 {
    [Serializable]
    public class EShopOrderPostParam {
        public ulong eshopid;
        public string ptypename = string.Empty;
        public string buyer = string.Empty;
        public DateTime begin;
        public DateTime end;
        public DateTime sendbegin;
        public DateTime sendend;
        public short poststate;
    }

    [Serializable]
    public class EShopOrderPostDataSource : PagerDataSource<EShopOrderPostParam> {
        string ptypeids = string.Empty;
        /// <summary>
        /// Null means not loaded yet. QueryData and QueryCache both fill and return this same list,
        /// and the page edits its rows in place.
        /// </summary>
        IHashObjectList queryCache = null;

        public EShopOrderPostDataSource(string ptypeids) { this.ptypeids = ptypeids; }

        /// <summary>
        /// Without filter parameters, loads return an empty list until SetQueryParams is called.
        /// </summary>
        public EShopOrderPostDataSource() { queryParams = null; }

        public IHashObjectList GetDataSourece() { return QueryData; }

        public override void SetQueryParams(IHashObject queryParams) {
            queryCache = null;
            this.queryParams = ConvertToType<EShopOrderPostParam>(queryParams);
        }

        private IHashObjectList GetQueryData() {
            DataOrder[] orders = this.Orders;            
            // The database is read once per filter; later reads, counts and pages reuse the cache.
            // When sort orders are set, sorting runs on the cached list on each read.
            if (queryCache == null) { queryCache = getListData(); }

            if (Orders != null) {
                HashObjectListSorter sorter = new HashObjectListSorter((HashObjectList)queryCache);
                sorter.Sort(Order.DataField, Order.Ascending);
            }
            return queryCache;
        }

        public IHashObjectList QueryCache { get { return GetQueryData(); } }

        public IHashObjectList QueryData { get { return GetQueryData(); } }

        public override int GetItemCount() { return QueryData.Count; }

        private IHashObjectList GetResultList(IHashObjectList table, int first, int count) {
            IHashObjectList result = new HashObjectList();
            // Pages are clamped to the list end: with 25 rows, first 20 and count 10 return rows
            // 20 to 24. A first at or past the end gives an empty page.
            int end = Math.Min(first + count, table.Count);
            for (int i = first; i < end; i++) { result.Add(table[i]); }
            return result;
        }

        public override object GetItemList(int first, int count) { 
            return GetResultList(QueryData, first, count); 
        }
        
        public  IHashObjectList getListData() {
            // A product-id filter takes precedence over queryParams. In that mode SetQueryParams
            // only forces a reload of the same ids.
            if (!string.IsNullOrEmpty(ptypeids)) {
                using (DbHelper db = AppUtils.CreateDbHelper()) {
                    EShopOrderPostPageHelper helper = new EShopOrderPostPageHelper(db);
                    return helper.GetOrdersByPtypeId(ptypeids);
                }
            } else if (queryParams == null) { return new HashObjectList(); } //查询参数无意义，则不做数据库访问
            using (DbHelper db = AppUtils.CreateDbHelper()) {
                EShopOrderPostPageHelper helper = new EShopOrderPostPageHelper(db);
                return helper.GetOrderList(queryParams);
            }        
        }        
    }
}
