/*
 * Lets the user push local warehouse stock counts to the on-sale items of a Taobao shop. The page
 * seeds its context with shop, warehouse and seller-category lists and a pager data source. The
 * data source downloads the shop's on-sale items, attaches each item's and SKU's local quantity
 * from the stock tables and caches the rows until the query parameters change. The two web methods
 * scale the local quantities by an integer factor, for rows sent by the client or for every row
 * cached in a pager, and hand them to the private UpdateItemsListQty, which calls the gateway and
 * records returned messages in the session.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Collections;

namespace Narnia.EShop2
{
    /// <summary>
    /// 批量更新库存
    /// </summary>
    [NeedLogin]
    public class UpdateItemsQty : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            IHashObjectList eshops = EShopUtils.GetTaobaoEShops(this.DbHelper);
            Context["eshops"] = eshops;
            // The warehouse list starts with an 所有 entry of id 0, and a ktypeId of 0 later means
            // no warehouse filter.
            Context["ktypes"] = GetKTypeList();
            // Seller categories start with only an 所有 entry with an empty id; GetSellerCids loads
            // the real list for a chosen shop.
            IHashObjectList sellerCids = new HashObjectList();
            HashObject item = new HashObject();
            item["sellercname"] = "所有";
            item["sellercid"] = "";
            sellerCids.Add(item);
            Context["sellerCids"] = sellerCids;
            UpdateItemQtyParams queryParams = new UpdateItemQtyParams();
            // The default parameters have eshopId 0, so the first listing is empty until a shop is
            // set.
            Context["dataSource"] = new UpdateItemsQtyDataSource(queryParams);
        }
        /// <summary>
        /// 获得店铺分类列表
        /// </summary>
        /// <param name="eshopId"></param>
        /// <returns></returns>
        [WebMethod]
        public IHashObjectList GetSellerCids(UInt64 eshopId)
        {
            TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(this.DbHelper, eshopId);
            return gateway.GetSellerClass();
        }
        /// <summary>
        /// 更新库存列表
        /// </summary>
        /// <param name="eshopId"></param>
        /// <param name="factor"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        [WebMethod]
        public bool UpdateItemsListQty(UInt64 eshopId,string factor,HashObject[] data)
        {
            HashObjectList newData = new HashObjectList();
            // factor must be an integer string; a value such as 1.5 makes int.Parse throw
            // FormatException before any update is sent.
            int factorNumber = int.Parse(factor);
            foreach (HashObject ho in data)
            {
                // Scales the client's rows in place and rounds through AppUtils.Round with 0
                // places, e.g. localqty 7 with factor 3 becomes 21. SKU quantities are scaled the
                // same way, separately from the item total.
                ho["localqty"] = AppUtils.Round(decimal.Parse(ho["localqty"].ToString()) * factorNumber, 0);
                if (ho.ContainsKey("skus"))
                {
                    foreach (HashObject sku in (IHashObjectList)ho["skus"])
                    {
                        sku["localqty"] = AppUtils.Round(decimal.Parse(sku["localqty"].ToString()) * factorNumber, 0);
                    }
                }
                newData.Add(ho);
            }
            return UpdateItemsListQty(eshopId, newData);
        }
        /// <summary>
        /// 更新所有商品库存
        /// </summary>
        /// <param name="eshopId"></param>
        /// <param name="factor"></param>
        /// <param name="pagerid"></param>
        /// <returns></returns>
        [WebMethod]
        public bool UpdateAllItemsListQty(UInt64 eshopId, string factor, string pagerid)
        {
            // Works on the rows the pager already loaded and cached, so the list must have been
            // queried under this pagerid before the call.
            IHashObjectList data = ((UpdateItemsQtyDataSource)GetPagerDataSource(pagerid)).GetDataSourece();
            HashObjectList newData = new HashObjectList();
            int factorNumber = int.Parse(factor);
            foreach (HashObject ho in data)
            {
                // Builds new rows from iid, title, qty, outerid and the scaled localqty, so the
                // cached rows keep their unscaled quantities and a repeat call with the same
                // factor gives the same result.
                HashObject row = new HashObject();
                row["iid"] = ho["iid"];
                row["title"] = ho["title"];
                row["qty"] = ho["qty"];
                row["outerid"] = ho["outerid"];
                row["localqty"] = AppUtils.Round(decimal.Parse(ho["localqty"].ToString()) * factorNumber, 0);
                if (ho.ContainsKey("skus"))
                {
                    HashObjectList skus = new HashObjectList();
                    foreach (HashObject sku in (IHashObjectList)ho["skus"])
                    {
                        HashObject s = new HashObject();
                        s["skuid"] = sku["skuid"];
                        s["outerskuid"] = sku["outerskuid"];
                        s["localqty"] = AppUtils.Round(decimal.Parse(sku["localqty"].ToString()) * factorNumber, 0);
                        skus.Add(s);
                    }
                    // Here the SKUs are passed on as an array.
                    row["skus"] = skus.ToArray();
                }
                newData.Add(row);
            }
            return UpdateItemsListQty(eshopId, newData);
        }
        private bool UpdateItemsListQty(UInt64 eshopId, HashObjectList data)
        {
            TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(this.DbHelper, eshopId);
            ArrayList itemids = new ArrayList();
            // Each result entry carries id and msg; it is matched to a sent row by iid to build a
            // title:msg string, and entries whose id matches no sent row are ignored.
            ArrayList itemIdResult = gateway.UpdateItemsQty(data);
            for (int i = 0; i < itemIdResult.Count; i++)
            {
                HashObject ho = itemIdResult[i] as HashObject;
                foreach (HashObject item in data)
                {
                    if (item["iid"].ToString() == ho["id"].ToString())
                    {
                        itemids.Add(item["title"].ToString() + ":" + ho["msg"].ToString());
                        break;
                    }

                }
            }
            // true means at least one message matched and the list was stored under the
            // ListingGoodsError session key; false means none matched.
            if (itemids.Count > 0)
            {
                this.Session["ListingGoodsError"] = itemids;
                return true;
            }
            return false;
        }
        private IHashObjectList GetKTypeList()
        {
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Lists only rows of the current profile with deleted=0 and sonnum=0.
            IHashObjectList ret = DbHelper.Select("select * from stock where profileid=@profileid and deleted=0 and sonnum=0");
            HashObject ho = new HashObject();
            ho["id"] = "0";
            ho["fullname"] = "所有";
            ret.Insert(0, ho);
            return ret;
        }
    }
    /// <summary>
    /// 参数类
    /// </summary>
    [Serializable]
    public class UpdateItemQtyParams
    {
        /// <summary>
        /// eshopId 0 yields an empty list, ktypeId 0 means stock from every warehouse, and
        /// sellerCid and filterName go to the download call as given.
        /// </summary>
        public string sellerCid;
        public UInt64 eshopId = 0;
        public string filterName = "";
        public UInt64 ktypeId = 0;
    }
    /// <summary>
    /// 库存更新数据源
    /// </summary>
    [Serializable]
    public class UpdateItemsQtyDataSource : PagerDataSource<UpdateItemQtyParams>
    {
        /// <summary>
        /// Rows downloaded for the current parameters, with null meaning not loaded yet; filled
        /// lazily by GetQueryData, replaced by SetDataSource and cleared by SetQueryParams.
        /// </summary>
        private IHashObjectList queryCache = null;
        public UpdateItemsQtyDataSource()
        {
        }
        public UpdateItemsQtyDataSource(UpdateItemQtyParams queryParams)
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
            // Dropping the cache makes the next page read download again with the new parameters.
            this.queryCache = null;
            this.queryParams = ConvertToType<UpdateItemQtyParams>(queryParams);
        }
        private IHashObjectList GetQueryData()
        {
            DataOrder[] orders = this.Orders;
            if (this.queryCache == null)
            {
                this.queryCache = GetListData();
            }
            return this.queryCache;
        }
        public IHashObjectList QueryData
        {
            get
            {
                return this.GetQueryData();
            }
        }
        /// <summary>
        /// Counts the cached rows directly without starting a load, so it reflects the most recent
        /// load.
        /// </summary>
        public override int GetItemCount()
        {
            return this.queryCache.Count;
        }
        private IHashObjectList GetResultList(IHashObjectList table, int first, int count)
        {
            IHashObjectList ret = new HashObjectList();
            // Clips the page to the end of the list: 25 rows with first 20 and count 10 give rows
            // 20 to 24, and a first at or past the end gives an empty page.
            int end = Math.Min(first + count, table.Count);
            for (int index = first; index < end; index++)
            {
                ret.Add(table[index]);
            }
            return ret;
        }
        public override object GetItemList(int first, int count)
        {
            return this.GetResultList(this.QueryData, first, count);
        }
        private IHashObjectList GetListData()
        {
            // With no shop chosen, an empty list is returned without contacting the gateway.
            if (queryParams.eshopId == 0)
                return new HashObjectList();
            try
            {
                // Opens its own DbHelper for the gateway and for every stock lookup, disposed when
                // the block ends.
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(dbHelper, queryParams.eshopId);
                    // Only items in the onsale state are downloaded.
                    System.Collections.Generic.List<EShopPType> list = gateway.DownLoadPtypeList(queryParams.sellerCid, queryParams.filterName, "onsale");
                    IHashObjectList ret = new HashObjectList();
                    foreach (EShopPType item in list)
                    {
                        HashObject ho = new HashObject();
                        ho["iid"] = item.Num_Iid;
                        ho["title"] = item.Name;
                        ho["qty"] = item.Num;
                        ho["outerid"] = item.OutId;
                        // For items with SKUs, the item's localqty is the sum of its SKUs'
                        // quantities, each looked up by the SKU's outer id; SKUs with 3 and 4.5
                        // give 7.5. Items without SKUs look up their own outer id.
                        if (item.Skus.Count > 0)
                        {
                            var skusData = new HashObjectList();
                            decimal localQty = 0;

                            foreach (var sku in item.Skus)
                            {
                                var h = new HashObject();
                                h["localqty"] = GetLocalQtyByOuterId(queryParams.ktypeId, sku.OuterSkuId, dbHelper);
                                h["skuid"] = sku.SkuId;
                                h["outerskuid"] = sku.OuterSkuId;
                                skusData.Add(h);
                                localQty += Convert.ToDecimal(h["localqty"]);
                            }
                            ho["skus"] = skusData;
                            ho["localqty"] = localQty;
                        }
                        else
                            ho["localqty"] = GetLocalQtyByOuterId(queryParams.ktypeId, item.OutId, dbHelper);
                        ret.Add(ho);
                    }
                    return ret;
                }
            }
            catch (Exception ex)
            {
                // CheckError receives whether the message contains Invalid signature, with a hint
                // to check the shop's AppKey and AppSecret; the original exception is then
                // rethrown with throw;, which keeps its stack trace.
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid signature"), "请检查此店铺淘宝AppKey，AppSecret是否正确!");
                throw;
            }
        }
        /// <summary>
        /// 获得外部编码对应的仓库库存
        /// </summary>
        /// <param name="outerid"></param>
        /// <returns></returns>
        private decimal GetLocalQtyByOuterId(UInt64 ktypeId, string outerId, DbHelper dbHelper)
        {
            // A missing outer id gives 0 without running a query.
            if (String.IsNullOrEmpty(outerId))
                return 0;
            // UNION ALL joins two sources matched by xcode: suite rows, where the stock of the
            // detail with isMain=1 is divided by its unit rate and then by det.qty, and SKU rows,
            // where stock is divided by the unit rate; a missing rate counts as 1. Example: stock
            // 20, urate 2 and det.qty 5 give 20/2/5 = 2.
            string sql = @"SELECT (gs.Qty/IFNULL(pc.urate,1)/det.qty) AS qty FROM ptype_suite suite 
                            LEFT JOIN ptype_suitedetail det ON det.profileid=suite.profileid AND det.suiteid=suite.id
                            LEFT JOIN goodsstocks_detail gs ON gs.profileid=det.profileid AND gs.PtypeId=det.ptypeid AND det.prop1=gs.prop1 AND det.prop2=gs.prop2 AND det.prop3=gs.prop3
                            LEFT JOIN unitprice pc ON pc.profileid=det.profileid AND pc.ptypeid=det.ptypeid AND det.ucode=pc.ucode
                            WHERE det.profileid=@profileid AND det.isMain=1 AND suite.xcode=@outerid {0}
                            UNION ALL
                            SELECT (IFNULL(gs.Qty,0)/IFNULL(pc.urate,1)) AS qty FROM ptype_sku sku
                            LEFT JOIN goodsstocks_detail gs ON sku.profileid=gs.profileid AND sku.ptypeid=gs.PtypeId AND sku.prop1=gs.prop1 AND sku.prop2=gs.prop2 AND sku.prop3=gs.prop3
                            LEFT JOIN unitprice pc ON pc.profileid=sku.profileid AND pc.ptypeid=sku.ptypeid AND pc.ucode=sku.unit
                            WHERE sku.profileid=@profileid AND sku.xcode=@outerid {0}";
            // The {0} slot appears in both branches, so the warehouse filter, or nothing when
            // ktypeId is 0, applies to each.
            if (ktypeId != 0)
            {
                sql = string.Format(sql, "AND gs.KtypeId=@ktypeid");
                dbHelper.AddParameter("@ktypeid", ktypeId);
            }
            else
                sql = string.Format(sql, "");
            dbHelper.AddParameter("profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@outerid", outerId);
            // All matching rows are summed, keeping any fractional quantity.
            IHashObjectList rows = dbHelper.Select(sql);
            // In the suite branch a missing stock row yields NULL instead of 0, and such rows are
            // skipped here.
            decimal num = 0;
            foreach (HashObject row in rows)
            {
                if (row["qty"] != null && !(row["qty"] is DBNull))
                    num += Convert.ToDecimal(row["qty"]);
            }
            return num;
        }
    }
}
