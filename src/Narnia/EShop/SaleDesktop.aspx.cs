/*
 * Serves the e-shop sales desktop page: it checks view permission, seeds the date range, the
 * current shop's details and the layout sizes, and exposes web methods that the page calls back.
 * Pending orders sit in a SaleDesktopDataSource whose cached list is looked up by pager id. Most
 * web methods edit that same list in place, so selections, edits and merges carry over between
 * calls until new query parameters clear it. Merging, bill creation, stock lookups and property
 * checks are handed to helper classes built on the page's DbHelper. A separate database-backed
 * pager supplies the buyer's sale history.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Data.Sql;
using Narnia.Common;
using System.Data;
using Narnia.EShop;

namespace Narnia.EShop
{
    [NeedLogin]
    public class SaleDesktop : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            // Permission is checked before any session data is read or any context value is set.
            UserLimitPower.CheckLoginUserPower(LimitName.EShopSale, LimitAction.View);

            // The default range runs from six days back to now, which is seven calendar days
            // counting today. begin/end and beginDate/endDate are separate keys that hold the same
            // values.
            Context["begin"] = DateTime.Now.AddDays(-6);
            Context["end"] = DateTime.Now;
            Context["beginDate"] = DateTime.Now.AddDays(-6);
            Context["endDate"] = DateTime.Now;
            Context["canDown"] = true;

            // Shop details come from the session entry currentEshopInfo; the stock id and name are
            // read from the shop's shopktypeid and kfullname fields.
            HashObject currentEshop = (HashObject)AppUtils.CurrentSession["currentEshopInfo"];
            Context["eshopkfullname"] = currentEshop["kfullname"]; 
            Context["eshopktypeid"] = currentEshop["shopktypeid"];
            Context["eshopname"] = currentEshop["fullname"];
            Context["eshopid"] = currentEshop["id"];

            SaleDesktopQueryParams queryParams = new SaleDesktopQueryParams();
            // nav=1 narrows both the shown range and the initial query to the last day.
            if (Request.QueryString["nav"] == "1")
            {
                Context["begin"] = DateTime.Now.AddDays(-1);
                Context["beginDate"] = DateTime.Now.AddDays(-1);
                queryParams.begin = DateTime.Now.AddDays(-1);
                queryParams.end = DateTime.Now;
            }
            else
            {
                // Otherwise the initial query uses the same fixed date for both begin and end,
                // while the shown range keeps the six-day default.
                queryParams.begin = DateTime.Parse("1900-01-01");
                queryParams.end = DateTime.Parse("1900-01-01");
            }

            // The web methods below get this source back by pager id and work on its cached list.
            Context["undoOrderList"] = new SaleDesktopDataSource(queryParams);
            // The history source starts from default params: bGet false and an empty account.
            Context["saleHistory"] = new HistoryPagerSource(AppUtils.ConnectionString, new HistoryQueryParams());
            
            AppUtils.PreparePTypePropInfosContext(Context);

            // Worked example: with a client height of 555, viewHeight = 555 - 154 = 401. Integer
            // division gives 200, so the order grid gets 164 and the details grid gets 236, which
            // moves 72 pixels toward the details grid.
            int clientHeight = Context.GetClientHeight(555);
            int tabTopHeight = 154; // 55 + 32 + 35 + 32
            int viewHeight = clientHeight - tabTopHeight;

            Context["gridHeight"] = viewHeight / 2 - 36;
            Context["gridDetailsHeight"] = viewHeight / 2 + 36;

            // With a width of 984: (984 - 60) / 2 = 462.
            int clientWidth = Context.GetClientWidth(984);
            int infoWidth = clientWidth - 60;
            Context["buyerInfoWidth"] = infoWidth / 2;
        }

        /// <summary>
        /// The unite helper receives the live cached list rather than a copy, because
        /// GetDataSourece returns the cache itself.
        /// </summary>
        [WebMethod]
        public void DoAllUnite(string pagerId, bool checkAll, string shippingtype, string customerAddress)
        {
            IHashObjectList orders = ((SaleDesktopDataSource)GetPagerDataSource(pagerId)).GetDataSourece();
            SaleDesktopUniteHelper unite = new SaleDesktopUniteHelper(DbHelper);
            unite.AutoUniteOrder(orders, checkAll, shippingtype, customerAddress);
        }

        /// <summary>
        /// The client sends a wrapper whose "data" entry holds the orders; CheckMergeOrderAddress
        /// passes a plain list to the same helper method.
        /// </summary>
        [WebMethod]
        public MergeOrderData CheckMergeOrder(HashObject orders)
        {
            SaleDesktopUniteHelper unite = new SaleDesktopUniteHelper(DbHelper);
            return unite.CheckMergeOrder((IList)orders["data"]);
        }

        [WebMethod]
        public MergeOrderData CheckMergeOrderAddress(HashObjectList list)
        {
            SaleDesktopUniteHelper unite = new SaleDesktopUniteHelper(DbHelper);
            return unite.CheckMergeOrder(list);
        }

        /// <summary>
        /// This needs post rights on sale bills, beyond the e-shop view right checked at load. The
        /// creator is given the cached list so it can take the confirmed order out of it after a
        /// successful save.
        /// </summary>
        [WebMethod]
        public void CreateSaleBill(string pagerId, IHashObject order)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.SaleBill, LimitAction.Post, "你没有网店订单确认的权限，请确保你有【销售类业务-销售单】过账的权限。");

            IHashObjectList cacheOrders = ((SaleDesktopDataSource)GetPagerDataSource(pagerId)).GetDataSourece();
            SaleDesktopSaleBillCreator creator = new SaleDesktopSaleBillCreator(DbHelper);
            creator.CreateSaleBill(cacheOrders, order);
            
        }

        /// <summary>
        /// Rows whose eshoporderno equals id get the flag, and a null or empty id sets the flag on
        /// every row.
        /// </summary>
        [WebMethod]
        public void UpdateItemChecked(string pagerid, bool selected, string id)
        {
            IHashObjectList caches = ((SaleDesktopDataSource)GetPagerDataSource(pagerid)).GetDataSourece();
            foreach (HashObject cache in caches)
            {
                if (cache.FetchValue<string>("eshoporderno") == id) cache["checked"] = selected;
                if (string.IsNullOrEmpty(id)) cache["checked"] = selected;
            }

        }

        [WebMethod]
        public IHashObjectList ShowStockInfo(string stockId, HashObjectList list)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.StockStateReport, LimitAction.View, "你没有库存状况的查看权限。");
            // An empty list is returned as is, with no query, once the permission check has
            // passed.
            if (list.Count == 0) return list;
            return new SaleDesktopHelper(DbHelper).GetStockInfo(stockId, list);
        }

        [WebMethod]
        public void BatchUpdateDataSourceCache(string pagerId, HashObject[] objs)
        {
            // Each item goes through UpdateDataSourceCache, which looks up the data source again
            // for every item.
            foreach (IHashObject obj in objs)
            {
                UpdateDataSourceCache(pagerId, obj);
            }
        }

        /// <summary>
        /// Orders are matched on eshoporderno read as ulong. Only the first matching cached row
        /// receives obj, and with no match the call changes nothing.
        /// </summary>
        [WebMethod]
        public void UpdateDataSourceCache(string pagerId, IHashObject obj)
        {
            IHashObjectList caches = ((SaleDesktopDataSource)GetPagerDataSource(pagerId)).GetDataSourece();
            ulong orderno = obj.GetValue<ulong>("eshoporderno");
            foreach (IHashObject cache in caches)
            {
                if (cache.GetValue<ulong>("eshoporderno") == orderno)
                {
                    obj.CopyTo(cache);
                    break;
                }
            }
        }

        /// <summary>
        /// Order matters here. NewestPtype is cleared on every cached row first, and the bill is
        /// written into the cache last, so only the bill's own row can end up with a NewestPtype
        /// value, and only one taken from the bill. The stock info returned is for the bill's
        /// detail lines, which are copied into a HashObjectList because LoadStockPtypeInfo takes
        /// that type.
        /// </summary>
        [WebMethod]
        public IHashObjectList DownloadPtype(HashObject bill, string pagerId)
        {
            IHashObjectList caches = ((SaleDesktopDataSource)GetPagerDataSource(pagerId)).GetDataSourece();
            foreach (IHashObject cache in caches)
            {
                cache["NewestPtype"] = false;
            }

            HashObjectList list = new HashObjectList();
            for (int i = 0; i < ((IList)bill["details"]).Count; i++)
                list.Add((IHashObject)((IList)bill["details"])[i]);

            IHashObjectList objs = LoadStockPtypeInfo(list);
            UpdateDataSourceCache(pagerId, bill);
            return objs;
        }

        // 查看商品库存信息
        [WebMethod]
        public IHashObjectList LoadStockPtypeInfo(HashObjectList list)
        {
            // An empty list is returned unchanged, with no helper call.
            if (list.Count == 0) return list;
            return new SaleDesktopHelper(DbHelper).LoadStockPtypeInfo(list);
        }
        
        [WebMethod]
        public IHashObject CheckPtypePropValue(IHashObject order)
        {
            SaleDesktopHelper helper = new SaleDesktopHelper(DbHelper);
            return helper.CheckPtypePropValue(order);
        }

        [WebMethod]
        public void AddPtypePropValue(IHashObject order)
        {
            SaleDesktopHelper helper = new SaleDesktopHelper(DbHelper);
            helper.AddPtypePropValue(order);
        }

        [WebMethod]
        public DataTable GetProvinces()
        {
            return AreaData.GetProvinces();
        }

        [WebMethod]
        public DataTable GetCitys(string provinceName)
        {
            return AreaData.GetCitys(provinceName);
        }

        [WebMethod]
        public DataTable GetDistricts(string cityName)
        {
            return AreaData.GetDistricts(cityName);
        }
    }

    /// <summary>
    /// Filter values for pending orders. By default state is "WAIT_SELLER_SEND_GOODS" and paytype
    /// is -1.
    /// </summary>
    [Serializable]
    public class SaleDesktopQueryParams
    {
        public DateTime begin;
        public DateTime end;
        public string eshoporderno;
        public string eshoporderinfo;
        public bool notexist = true; // 订单是否生成了销售单 
        public string ptypename = string.Empty;
        public string buyer = string.Empty;
        public string state = "WAIT_SELLER_SEND_GOODS";
        public int paytype = -1;
    }

    /// <summary>
    /// Pager source that loads the whole filtered order list once, keeps it in queryCache, and
    /// pages, sorts and edits it in memory.
    /// </summary>
    [Serializable]
    public class SaleDesktopDataSource : PagerDataSource<SaleDesktopQueryParams>
    {
        /// <summary>
        /// Null means not loaded. The first access fills it and SetQueryParams clears it.
        /// </summary>
        private IHashObjectList queryCache = null;

        public SaleDesktopDataSource()
        {
            
        }

        public SaleDesktopDataSource(SaleDesktopQueryParams queryParams)
        {
            this.queryParams = queryParams;
        }

        public IHashObjectList GetDataSourece()
        {
            return QueryData;
        }

        public override void SetQueryParams(IHashObject queryParams)
        {
            // Clearing the cache first makes the next access reload with the new params.
            queryCache = null;
            this.queryParams = ConvertToType<SaleDesktopQueryParams>(queryParams);
        }

        /// <summary>
        /// When an order is set, sorting runs on every access and rearranges the cached list in
        /// place, so later paging by index sees the sorted order.
        /// </summary>
        private IHashObjectList GetQueryData()
        {
            DataOrder[] orders = Orders;
            if (queryCache == null)
            {
                 queryCache = GetListData();
            }

            if (Orders != null)
            {
                HashObjectListSorter sortHelper = new HashObjectListSorter((HashObjectList)queryCache);
                sortHelper.Sort(Order.DataField, Order.Ascending);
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
        /// Counts the whole cached list, not a single page.
        /// </summary>
        public override int GetItemCount()
        {
            return QueryData.Count;
        }

        /// <summary>
        /// Example: with 25 rows, first 20 and count 10 give lastIndex 25 and return 5 rows. A
        /// first at or beyond Count returns an empty list. The rows added are the cached objects
        /// themselves.
        /// </summary>
        private IHashObjectList GetResultList(IHashObjectList table, int first, int count)
        {
            IHashObjectList objs = new HashObjectList();
            int lastIndex = Math.Min(first + count, table.Count);

            for (int i = first; i < lastIndex; i++)
            {
                objs.Add(table[i]);
            }

            return objs;
        }

        public override object GetItemList(int first, int count)
        {
            return GetResultList(QueryData, first, count);
        }

        private IHashObjectList GetListData()
        {        
            // Built without the page's DbHelper.
            SaleDesktopQueryHelper queryHelper = new SaleDesktopQueryHelper();
            return queryHelper.GetListData(queryParams);
        }
    }
    
    [Serializable]
    public class HistoryQueryParams
    {
        public string sortClause;
        public string customershopaccount = "";
        public bool bGet = false;
    }

    [Serializable]
    public class HistoryPagerSource : DbPagerDataSource<HistoryQueryParams>
    {
        /// <summary>
        /// Unlike the order source, this pager queries the database through DbPagerDataSource
        /// instead of keeping a list.
        /// </summary>
        public HistoryPagerSource(string connectionString, HistoryQueryParams param)
            : base(connectionString)
        {
            //对queryParams的赋值处理主要是为了让客户端检测参数的变化
            queryParams = new HistoryQueryParams();
            queryParams.bGet = param.bGet;
            queryParams.customershopaccount = param.customershopaccount;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            SaleDesktopHistoryQueryHelper queryHelper = new SaleDesktopHistoryQueryHelper(dbHelper);
            // The sort clause is taken from the pager's current view sort just before each query.
            queryParams.sortClause = GetDataViewSort();
            return queryHelper.Query(queryParams);
        }
    }
}
