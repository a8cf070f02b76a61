/*
 * Lets the user take on-sale shop items off sale in bulk. The page publishes the user's shops, a
 * seller-category list that holds only a catch-all entry, and a paging data source that starts
 * with no shop and so returns no rows. Once query parameters are set, the data source downloads
 * the shop's on-sale item digests once, caches them, and serves pages from that cache. DoDelisting
 * sends the chosen item ids to the gateway and stores any per-item error messages in the session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.EShop2
{
	public class DownLoadPtypeHint : Page
	{
		public override void Initialize()
		{
			base.Initialize();
		}
	}

    [NeedLogin]
    public class DelistingItems : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            IHashObjectList eshops = EShopUtils.GetTaobaoEShops(DbHelper);
            Context["eshops"] = eshops;

            //数据源
            IHashObjectList list = new HashObjectList();
            // The placeholder category uses id "0", and it is the only option until GetSellerCids
            // is called for a shop.
            HashObject newItem = new HashObject();
            newItem["sellercname"] = "所有";
            newItem["sellercid"] = "0";
            list.Add(newItem);
            Context["sellerCids"] = list;

            //查询参数
            TaobaoPtypesParams queryParams = new TaobaoPtypesParams();

            //数据集
            Context["dataSource"] = new DelistingItemsDataSource(queryParams);
        }

        [WebMethod]
        public IHashObjectList GetSellerCids(ulong eshopId)
        {
            TaobaoGateway gw = EShopUtils.CreateTaobaoGateway(DbHelper, eshopId);
            return gw.GetSellerClass();
        }

        [WebMethod]
        public bool DoDelisting(ulong eshopId, HashObject[] items)
        {
            ArrayList listingErrors = new ArrayList();

            TaobaoGateway gw = EShopUtils.CreateTaobaoGateway(DbHelper, eshopId);
            List<long> iids = new List<long>();
            foreach (HashObject item in items)
            {
                // Repeated iids are sent only once. For example, items with iids 1, 1 and 2 send
                // [1, 2], and a non-numeric iid throws here.
                if(!iids.Contains(long.Parse(item["iid"].ToString())))
                    iids.Add(long.Parse(item["iid"].ToString()));
            }
            
            //商品下架
            ArrayList listRet_downItem = gw.DelistingItems(iids);
            // Each result entry is matched to the first item with the same id, giving "title:msg".
            // A result with no matching item adds nothing.
            for (int i = 0; i < listRet_downItem.Count; i++)
            {
                HashObject item_d = listRet_downItem[i] as HashObject;
                foreach (HashObject item in items)
                {
                    if (item["iid"].ToString() == item_d["id"].ToString())
                    {
                        listingErrors.Add(item["title"].ToString() +":"+item_d["msg"].ToString());
                        break;
                    }
                }
            }
            

            // The return value is true when errors were recorded, and those errors are stored in
            // the session under ListingGoodsError.
            if (listingErrors.Count > 0)
            {
                Session["ListingGoodsError"] = listingErrors;
                return true;
            }
            else
                return false;
        }

    }

    [Serializable]
    public class TaobaoPtypesParams
    {
        public string sellerCid;
        public ulong eshopId = 0;
        public string filterName = "";
        public string ktypeId = "";
    }

    [Serializable]
    public class DelistingItemsDataSource : PagerDataSource<TaobaoPtypesParams>
    {
        /// <summary>
        /// Holds the downloaded rows between page requests. It is null until the first load or
        /// SetDataSource, and it is cleared whenever the query parameters change.
        /// </summary>
        IHashObjectList queryCache = null;

        public DelistingItemsDataSource()
        { }

        public DelistingItemsDataSource(TaobaoPtypesParams queryParams)
        {
            this.queryParams = queryParams;
        }

        /// <summary>
        /// 数据集存入缓存
        /// </summary>
        public void SetDataSource(IHashObjectList list)
        {
            queryCache = list;
        }

        /// <summary>
        /// 取出数据集
        /// </summary>
        public IHashObjectList GetDataSourece()
        {
            return queryCache;
        }

        public override void SetQueryParams(IHashObject queryParams)
        {
            // Clearing the cache here makes the next QueryData read download again with the new
            // parameters.
            queryCache = null;
            this.queryParams = ConvertToType<TaobaoPtypesParams>(queryParams);
        }

        private IHashObjectList GetQueryData()
        {
            DataOrder[] orders = this.Orders;

            if (queryCache == null)
            {
                queryCache = GetListData();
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
        /// Reads the cache directly, so the count covers only rows already loaded through QueryData
        /// or SetDataSource.
        /// </summary>
        public override int GetItemCount()
        {
            return queryCache.Count;
        }

        /// <summary>
        /// 返回结果集
        /// </summary>
        /// <param name="first">第1行</param>
        /// <param name="count">行数</param>
        private IHashObjectList GetResultList(IHashObjectList table, int first, int count)
        {
            IHashObjectList result = new HashObjectList();
            // The end is clamped to the table size. For example, first 20 and count 20 on 35 rows
            // return rows 20 to 34, and a first past the end returns an empty list.
            int end = Math.Min(first + count, table.Count);
            for (int i = first; i < end; i++)
            {
                result.Add(table[i]);
            }
            return result;
        }

        public override object GetItemList(int first, int count)
        {
            return GetResultList(QueryData, first, count);
        }

        /// <summary>
        /// 取得查询结果
        /// </summary>
        private IHashObjectList GetListData()
        {
            // No shop chosen (eshopId 0) gives an empty list without calling the gateway.
            if (queryParams.eshopId == 0)
                return new HashObjectList();

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                TaobaoGateway gw = EShopUtils.CreateTaobaoGateway(dbHelper, queryParams.eshopId);

                List<EShopPType> digests = gw.DownloadPTypeDigests("onsale", queryParams.filterName, queryParams.sellerCid);
                IHashObjectList rets = new HashObjectList();
                // Each digest becomes a row with iid, title and qty. DoDelisting later relies on
                // the iid and title keys.
                foreach (EShopPType digest in digests)
                {
                    HashObject newItem = new HashObject();
                    newItem["iid"] = digest.Num_Iid;
                    newItem["title"] = digest.Name;
                    newItem["qty"] = digest.Num;
                    rets.Add(newItem);
                }
                return rets;
            }
        }

    }

}
