/*
 * Wraps Taobao TOP item calls for one shop session: bulk delisting, SKU lookup, stock updates,
 * item downloads and outer-id or price edits. Each public batch method builds one TaskParam per
 * request and hands the array to a TaskDispatcher with a per-task callback. The callbacks call
 * topClient and write into the shared tempTaoBaoData map and errors list. Downloads first read a
 * total with a one-row request, split it into 200-item pages, collect the pages into
 * tempTaoBaoData keyed by NumIid, and only then convert them to EShopPType objects. Several
 * methods clear those shared collections, so two batches running at once on one instance would mix
 * their results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using Carpa.Logging;
using Carpa.Web;
using Carpa.Web.Script;
using Narnia.Common;
using Taobao.Top.Api;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Response;

namespace Narnia.EShop2
{
    /// <summary>
    /// Adds item-level batch operations on top of TaobaoAccessor, whose topClient, SessionKey,
    /// VisitorNick, errors and tempTaoBaoData it uses throughout; results and failures of every
    /// batch pass through those shared members.
    /// </summary>
    public class TaobaoPTypesAccessor : TaobaoAccessor
    {
        #region 构造函数
        /// <summary>
        /// Retry ceiling for the outer-id write-back checks in ModifySkuInfo and ModifyPtypeInfo;
        /// the guard fires when the counter exceeds it, so a counter starting at 0 allows attempts
        /// at 0, 1 and 2.
        /// </summary>
        const int maxRetryCount = 2;

        /// <summary>
        /// Counts items newly inserted into tempTaoBaoData by the on-sale and inventory page
        /// callbacks; the download methods compare it with the map size and reject the result on a
        /// mismatch. It is raised with Interlocked.Increment so overlapping callbacks each count
        /// once.
        /// </summary>
        int resultCount = 0;

        /// <summary>
        /// Number of requested NumIids that ItemsListGet did not return; reset at the start of the
        /// filtered DownLoadPtypeList and subtracted there from the expected item count.
        /// </summary>
        int errorCount = 0;

        /// <summary>
        /// Passes the gateway, app credentials, shop account and session key straight to the base
        /// accessor; nothing else is set up here.
        /// </summary>
        public TaobaoPTypesAccessor(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret,
            string eshopAccount, string sessionKey)
            : base(taobaoGetway, taobaoAppKey, taobaoAppSecret, eshopAccount, sessionKey)
        {
        }
        #endregion

        #region 批量下架
        /// <summary>
        /// 批量下架商品
        /// </summary>
        /// <param name="num_iids"></param>
        /// <returns></returns>
        public ArrayList ItemsDelisting(List<long> num_iids)
        {

            // One delisting request is built per NumIid; an empty input list builds no tasks and
            // the dispatcher is never started.
            ArrayList tasks = new ArrayList();

            foreach (long num_iid in num_iids)
            {
                TaskParam param = new TaskParam();

                ItemUpdateDelistingRequest request = new ItemUpdateDelistingRequest
                {
                    NumIid = num_iid,
                };
                param.requestParam = request;

                tasks.Add(param);
            }

            if (tasks.Count != 0)
            {
                // DelistingItem runs once per task; each failure it hits is appended to errors,
                // which is the list this method hands back.
                TaskDispatcher dispatcher = new TaskDispatcher(DelistingItem, 10, tasks.ToArray());
                dispatcher.Execute();
            }

            return errors;
        }

        /// <summary>
        /// 下架商品
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool DelistingItem(object task)
        {
            TaskParam param = (TaskParam)task;
            ItemUpdateDelistingRequest request = param.requestParam as ItemUpdateDelistingRequest;
            try
            {
                // The returned Item is not used; reaching the next line is what counts as success.
                Item res = topClient.ItemUpdateDelisting(request, SessionKey);
                return true;
            }
            catch (Exception ex)
            {
                // Each failure becomes a HashObject with the NumIid under id and the exception
                // message under msg, the same id/msg keys the quantity and SKU lookups use.
                HashObject error = new HashObject();
                error["id"] = request.NumIid.ToString();
                error["msg"] = ex.Message;
                errors.Add(error);
                return false;
            }
        }
        #endregion

        #region 获取商品
        /// <summary>
        /// 获取商品的SKU信息列表[批量]
        /// </summary>
        /// <param name="num_iids"></param>
        /// <returns></returns>
        public List<Sku> GetItemSkusList(string[] num_iids)
        {
            // newNums will hold comma-joined groups of at most 40 NumIids, one ItemSkusGet request
            // per group.
            ArrayList tasks = new ArrayList();
            List<string> newNums = new List<string>();
            int number = 0;

            // Ceiling division by 40: for 85 ids, 85 % 40 = 5 is above zero, so number = 85 / 40 +
            // 1 = 3 groups covering 0–39, 40–79 and 80–84.
            if (num_iids.Length % 40 > 0)
                number = num_iids.Length / 40 + 1;
            else
                number = num_iids.Length / 40;

            for (int i = 0; i < number; i++)
            {
                int Start = i * 40;
                int End = (i + 1) * 40;
                // End is turned into the group length rather than an end index: for the last group
                // of 85 ids it is min(120, 85) - 80 = 5, which is the count string.Join takes.
                End = Math.Min(End, num_iids.Length) - Start;

                string str = string.Join(",", num_iids, Start, End);
                newNums.Add(str);
            }

            foreach (string nums in newNums)
            {
                string num_iid = nums;
                TaskParam param = new TaskParam();


                // Each request asks only for num_iid, sku_id and properties of up to 40 items,
                // scoped to VisitorNick.
                ItemSkusGetRequest request = new ItemSkusGetRequest
                {
                    Fields = "num_iid,sku_id,properties",
                    NumIids = num_iid,
                    Nick = VisitorNick
                };


                param.requestParam = request;

                tasks.Add(param);
            }

            if (tasks.Count != 0)
            {
                // Both shared collections are cleared before dispatch so the list built below
                // reflects only this call's groups and errors.
                errors.Clear();
                tempTaoBaoData.Clear();
                TaskDispatcher dispatcher = new TaskDispatcher(GetItemSku, 10, tasks.ToArray());
                dispatcher.Execute();
            }

            List<Sku> list = new List<Sku>();

            // The result holds every SKU any group managed to store; a group that failed
            // contributes nothing and shows up only in errors.
            foreach (Sku itm in tempTaoBaoData.Values)
            {
                list.Add(itm);
            }

            return list;
        }


        /// <summary>
        /// 获取商品SKU信息
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool GetItemSku(object task)
        {
            TaskParam param = (TaskParam)task;
            ItemSkusGetRequest request = param.requestParam as ItemSkusGetRequest;

            PageList<Sku> res;

            try
            {
                res = topClient.ItemSkusGet(request, SessionKey);

                foreach (Sku sku in res.Content)
                {
                    // SKUs are keyed by SkuId, so SKUs from different groups land in one map.
                    tempTaoBaoData.Add(sku.SkuId, sku);
                }
                return true;
            }
            catch (Exception ex)
            {
                HashObject error = new HashObject();
                // For a failed group the id is the whole comma-joined list of up to 40 NumIids,
                // since the single request covers them all.
                error["id"] = request.NumIids.ToString();
                error["msg"] = ex.Message;
                errors.Add(error);
                return false;
            }
        }
        #endregion

        #region 批量改变商品库存
        /// <summary>
        /// 批量更改商品（SKU）库存
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public ArrayList UpdateItemsQty(HashObjectList data)
        {
            ArrayList tasks = new ArrayList();

            // Each row is one item: a row with a skus array yields one SKU-level request per
            // entry, otherwise a single item-level request.
            foreach (HashObject hmo in data)
            {

                object[] skus = null;
                if (hmo.GetValue<object>("skus") != null)
                {
                    // The skus value must be an object[] whose entries are HashObjects; each SKU
                    // supplies skuid and localqty while iid comes from the parent row.
                    skus = (object[])hmo["skus"];
                    foreach (HashObject sku in skus)
                    {
                        TaskParam param = new TaskParam();

                        QuantityUpdateRequest request = new QuantityUpdateRequest();
                        // long.Parse throws on an absent or non-numeric value, and that exception
                        // leaves this method before any request has been dispatched.
                        request.Numiid = long.Parse(hmo["iid"].ToString());
                        request.SkuId = long.Parse(sku["skuid"].ToString());
                        request.Quantity = long.Parse(sku["localqty"].ToString());
                        param.requestParam = request;
                        tasks.Add(param);
                    }
                }
                else
                {
                    TaskParam param = new TaskParam();

                    QuantityUpdateRequest request = new QuantityUpdateRequest();
                    request.Numiid = long.Parse(hmo["iid"].ToString());
                    // Without SKUs the row's own localqty is sent and SkuId is left unset, so the
                    // quantity applies to the item itself.
                    request.Quantity = long.Parse(hmo["localqty"].ToString());
                    param.requestParam = request;

                    tasks.Add(param);
                }
            }

            if (tasks.Count != 0)
            {
                TaskDispatcher dispatcher = new TaskDispatcher(ThreadUpdateQuantity, 10, tasks.ToArray());
                dispatcher.Execute();
            }

            // Returns errors, where ThreadUpdateQuantity adds one id/msg entry per failed request.
            return errors;
        }

        /// <summary>
        /// 更改商品（SKU）库存 Thread
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool ThreadUpdateQuantity(object task)
        {
            TaskParam param = (TaskParam)task;
            QuantityUpdateRequest request = param.requestParam as QuantityUpdateRequest;

            try
            {
                // Success is judged only by the call not throwing; the returned Item is ignored.
                Item res = topClient.QuantityUpdate(request, SessionKey);
                return true;
            }
            catch (Exception ex)
            {
                HashObject error = new HashObject();
                // Only the NumIid is reported, so several failing SKUs of one item produce entries
                // with the same id.
                error["id"] = request.Numiid.ToString();
                error["msg"] = ex.Message;
                errors.Add(error);
                return false;
            }
        }
        #endregion

        #region 获取同步淘宝

        /// <summary>
        /// 下载淘宝商品[上架、下架、所有 + 选择条件]
        /// </summary>
        /// <param name="approveStatus">审核状态 onsale,onstock,all</param>
        /// <param name="filterstr_name">搜索条件</param>
        /// <param name="sellercids">卖家自定义 id</param>
        /// <returns></returns>
        public List<EShopPType> DownloadPTypeDisgests(string approveStatus, string filterstr_name, string sellercids)
        {
            try
            {
                //1，获取指定的商品列表
                List<Item> list_Items = new List<Item>();
                List<Item> list_items2 = new List<Item>();

                // approveStatus picks the source: onsale reads the on-sale listing, onstock walks
                // six inventory banners, and any other value, including all, reads the all-items
                // listing.
                if (approveStatus == "onsale")//在架商品
                {
                    list_Items = DoDownloadItemDigests_OnSale(filterstr_name, sellercids);
                }
                else if (approveStatus == "onstock")
                {
                    string[] inventorys = { "regular_shelved", "never_on_shelf", "sold_out", "off_shelf", "for_shelved", "violation_off_shelf" };

                    foreach (string banner in inventorys)
                    {
                        // The three-argument inventory download returns everything in
                        // tempTaoBaoData at that moment, and nothing in this loop clears the map,
                        // so later banners hand back items from earlier ones as well; the Contains
                        // check keeps each instance once.
                        list_items2 = DoDownloadItemDigests_Inventory(filterstr_name, sellercids, banner);
                        foreach (Item item in list_items2)
                        {
                            Item item2 = item;
                            if (!list_Items.Contains(item2))
                                list_Items.Add(item2);
                        }
                    }
                }
                else //所有商品
                {
                    list_Items = DoDownloadItemDigests_All(filterstr_name, sellercids);
                }

                //获取Cids
                StringBuilder strCids = new StringBuilder();
                // hsCids records cids already appended so each category id goes into the query
                // once; the built string keeps a trailing comma, e.g. items in cids 50, 16 and 50
                // give "50,16,".
                IHashObject hsCids = new HashObject();

                foreach (Item item in list_Items)
                {
                    Item iTmp = item;
                    if (!string.IsNullOrEmpty(iTmp.Cid.ToString()) && !hsCids.ContainsKey(iTmp.Cid.ToString()))
                    {
                        strCids.Append(iTmp.Cid.ToString() + ",");
                        hsCids[iTmp.Cid.ToString()] = iTmp.Cid.ToString();
                    }

                }

                string cids = strCids.ToString();

                //根据Cids，获取相应的CatName
                IHashObjectList itemCats = GetItemCats(cids);

                return ConvertItemDigestsToEShopPType(list_Items, itemCats);
            }
            catch (Exception ex)
            {
                // Known failure texts in the message are mapped to user-facing Chinese messages
                // through AppUtils.CheckError; otherwise throw; rethrows the original exception
                // with its stack trace intact.
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid signature"), "请检查此店铺淘宝AppKey，AppSecret是否正确!");
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid app Key"), "请检查此店铺淘宝AppKey，AppSecret是否正确!");

                throw;
            }
        }

        /// <summary>
        /// 根据类别CID获取类名称
        /// </summary>
        /// <param name="cids"></param>
        /// <returns></returns>
        private IHashObjectList GetItemCats(string cids)
        {
            // An empty cid list skips the API call and returns null rather than an empty list;
            // GetItemCatName accepts both.
            if (string.IsNullOrEmpty(cids))
                return null;

            IHashObjectList list = new HashObjectList();

            ItemcatsGetRequest request = new ItemcatsGetRequest();
            request.Fields = "cid,name";
            request.Cids = cids;

            // cid and name are fetched for every id in the comma list in a single call.
            PageList<ItemCat> res = topClient.ItemcatsGet(request, SessionKey);
            List<ItemCat> cats = new List<ItemCat>();
            cats = res.Content;

            // A response with no content yields an empty list, not null.
            if (cats == null)
                return list;

            foreach (ItemCat cat in cats)
            {
                HashObject hmo = new HashObject();
                //taobao_cname 设置成cat.Name.Trim()，没有trim空格，会导致和中文站，cname在做对照时找不到。
                hmo["taobao_cname"] = cat.Name.Trim(); 
                // taobao_cid holds the raw Cid value; GetItemCatName compares its string form with
                // the item's cid string.
                hmo["taobao_cid"] = cat.Cid;
                list.Add(hmo);
            }

            return list;
        }

        /// <summary>
        /// 转换商品数据EShopPType
        /// </summary>
        /// <param name="items"></param>
        /// <param name="itemCats"></param>
        /// <returns></returns>
        private List<EShopPType> ConvertItemDigestsToEShopPType(List<Item> items, IHashObjectList itemCats)
        {
            List<EShopPType> list = new List<EShopPType>();

            //插入商品
            foreach (Item item in items)
            {
                EShopPType epType = new EShopPType();
                epType.Num_Iid = item.NumIid.ToString();
                epType.Name = item.Title;
                epType.Cid = item.Cid.ToString();
                // Each item does a linear scan over itemCats, so cost grows with the number of
                // items times the number of distinct categories.
                epType.Cname = GetItemCatName(item.Cid.ToString(), itemCats);
                // Num is converted to decimal by way of its string form.
                epType.Num = decimal.Parse(item.Num.ToString());
                epType.OutId = item.OuterId;
                epType.Pic_Url = item.PicUrl;
                // SellerCids arrive as a comma-delimited list; an empty value becomes "0" and
                // outer commas are stripped, so ",12,34," becomes "12,34".
                if (string.IsNullOrEmpty(item.SellerCids))
                    epType.SellerCID = "0";
                else
                    epType.SellerCID = item.SellerCids.Trim(',');

                list.Add(epType);
            }

            return list;
        }

        /// <summary>
        /// 根据Cid获取类名称
        /// </summary>
        /// <param name="cid"></param>
        /// <param name="itemCats"></param>
        /// <returns></returns>
        private string GetItemCatName(string cid, IHashObjectList itemCats)
        {
            // A missing cid or a null category list gives an empty name instead of throwing.
            if (string.IsNullOrEmpty(cid) || itemCats == null)
                return string.Empty;

            string cname = string.Empty;

            foreach (IHashObject catItem in itemCats)
            {
                // The first entry whose cid string matches wins; with no match the empty string is
                // returned.
                if (catItem["taobao_cid"].ToString().Equals(cid))
                {
                    cname = catItem["taobao_cname"].ToString();
                    break;
                }
            }

            return cname;
        }

        #region 获取指定的全部商品列表
        /// <summary>
        /// 获取指定的全部商品列表
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercids"></param>
        /// <returns></returns>
        private List<Item> DoDownloadItemDigests_All(string filterstr_name, string sellercids)
        {
            // taskCount is the number of 200-item pages for this filter; page numbers sent to the
            // API start at 1.
            int taskCount = GetPTypeTaskCount_All(filterstr_name, sellercids);
            ArrayList listParam = new ArrayList();

            //一次最多下载商品200个
            for (int pageCount = 1; pageCount <= taskCount; pageCount++)
            {
                TaskParam param = new TaskParam();
                param.topClient = topClient;
                // Each page request carries topClient in its TaskParam, so the callback reads the
                // client from the task rather than from the accessor.
                param.requestParam = new ItemsAllGetRequest()
                {
                    Fields = "num_iid,title,nick,cid,seller_cids,outer_id,pic_url",
                    Q = filterstr_name,
                    SellerCids = sellercids,
                    PageNo = pageCount,
                    PageSize = 200
                };

                listParam.Add(param);
            }

            if (listParam.Count != 0)
            {
                TaskDispatcher dispatcher = new TaskDispatcher(ThreadDownloadPTypeDigest_All, listParam.ToArray());
                dispatcher.Execute();
                Log.Info(string.Format("实际下载商品数量{0}", tempTaoBaoData.Count));
            }

            List<Item> list = new List<Item>();

            // Every value in tempTaoBaoData is returned cast to Item; this path makes no
            // resultCount or errors check, so a failed page simply leaves its items out.
            foreach (var value in tempTaoBaoData.Values)
            {
                list.Add((Item)value);
            }

            return list;
        }

        /// <summary>
        /// 获取指定的全部商品量
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercid"></param>
        /// <returns></returns>
        private int GetPTypeTaskCount_All(string filterstr_name, string sellercid)
        {
            ItemsAllGetRequest request = new ItemsAllGetRequest();
            request.Fields = "num_iid";
            request.SellerCids = sellercid;
            request.Q = filterstr_name;
            // Only TotalResults is read, so one num_iid per page keeps the counting request small.
            request.PageSize = 1;

            PageList<Item> iresp = topClient.ItemsAllGet(request, SessionKey);
            Log.Info(string.Format("当前条件需要下载商品数量{0}", iresp.TotalResults));
            int taskCount = 0;
            // Ceiling division by the 200-item page size: 401 results give 2 + 1 = 3 pages, 400
            // give 2, and 0 gives 0 so no download runs.
            if ((iresp.TotalResults % 200) > 0)
            {
                taskCount = Convert.ToInt32(iresp.TotalResults) / 200 + 1;
            }
            else
            {
                taskCount = Convert.ToInt32(iresp.TotalResults) / 200;
            }
            return taskCount;
        }

        /// <summary>
        /// 获取指定的全部商品列表 Thread
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
            private bool ThreadDownloadPTypeDigest_All(object task)
            {
                try
                {
                    TaskParam param = (TaskParam)task;
                    ItemsAllGetRequest request = param.requestParam as ItemsAllGetRequest;


                    PageList<Item> response = param.topClient.ItemsAllGet(request);
                    foreach (Item item in response.Content)
                    {
                        // As in the on-sale and inventory paths, a NumIid repeated across pages
                        // is skipped rather than added twice.
                        if (!tempTaoBaoData.ContainsKey(item.NumIid))
                            tempTaoBaoData.Add(item.NumIid, item);
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Failures are logged and stored as Exception objects in errors; this path
                    // makes no retry.
                    Log.Info(ex);
                    errors.Add(ex);
                    return false;
                }
            }
        #endregion

        #region 获取指定的出售商品列表
        /// <summary>
        /// 获取指定的出售商品列表
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercids"></param>
        /// <returns></returns>
        private List<Item> DoDownloadItemDigests_OnSale(string filterstr_name, string sellercids)
        {
            // The page count comes through DoGetItemsOnsaleNumiids, which retries retryable errors
            // before the total is read.
            int taskCount = GetPTypeTaskCount_OnSale(filterstr_name, sellercids);
            ArrayList listParam = new ArrayList();

            //一次最多下载商品200个
            for (int pageCount = 1; pageCount <= taskCount; pageCount++)
            {
                TaskParam param = new TaskParam();
                param.topClient = topClient;
                // Unlike the all-items and inventory page requests, num is fetched here, so the
                // conversion gets a real stock figure.
                param.requestParam = new ItemsOnsaleGetRequest()
                {
                    Fields = "num_iid,title,nick,cid,seller_cids,outer_id,pic_url,num",
                    Q = filterstr_name,
                    SellerCids = sellercids,
                    PageNo = pageCount,
                    PageSize = 200
                };

                listParam.Add(param);
            }

            if (listParam.Count != 0)
            {
                TaskDispatcher dispatcher = new TaskDispatcher(ThreadDownloadPTypeDigest_OnSale, 5, listParam.ToArray());
                dispatcher.Execute();
                Log.Info(string.Format("实际下载商品数量{0}", tempTaoBaoData.Count));
            }
            // A page that failed with a non-retryable error fails the whole download.
            if (errors.Count > 0) throw (Exception)errors[0];

            // Every insertion on this path raises resultCount, so a map size that differs from it
            // means the map and the counter disagree; the whole download is then rejected with a
            // retry message.
            if (tempTaoBaoData.Values.Count != resultCount)
                throw new Exception("淘宝Api读取数据错误，请重新开始！");

            List<Item> list = new List<Item>();

            foreach (var value in tempTaoBaoData.Values)
            {
                list.Add((Item)value);
            }

            return list;
        }

        /// <summary>
        /// 获取指定的出售商品列表Thread
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool ThreadDownloadPTypeDigest_OnSale(object task)
        {
            TaskParam param = (TaskParam)task;
            ItemsOnsaleGetRequest request = param.requestParam as ItemsOnsaleGetRequest;
            // Each page starts its own retry counter at zero, so one page's retries do not use up
            // another's.
            int retryCount = 0;
            return DoDownloadPTypeDigest_OnSale(param, request, ref retryCount);
        }

        /// <summary>
        /// 下载出售商品Digests
        /// </summary>
        /// <param name="param"></param>
        /// <param name="request"></param>
        /// <param name="retryCount"></param>
        /// <returns></returns>
        private bool DoDownloadPTypeDigest_OnSale(TaobaoAccessor.TaskParam param
            , ItemsOnsaleGetRequest request, ref int retryCount)
        {
            // The guard trips once retryCount reaches 6, i.e. after six failed attempts at counts
            // 0 through 5; it returns true with nothing stored for that page.
            if (retryCount > 5)
            {
                return true;
            }

            try
            {
                PageList<Item> response = param.topClient.ItemsOnsaleGet(request, SessionKey);

                foreach (Item item in response.Content)
                {
                    // Only a NumIid not yet in the map is added and counted, which keeps
                    // resultCount in step with the map size.
                    if(!tempTaoBaoData.ContainsKey(item.NumIid))
                    {
                        tempTaoBaoData.Add(item.NumIid, item);
                        Interlocked.Increment(ref resultCount);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Errors that EShopUtils classifies as retryable recurse with the same request and
                // the counter raised by one.
                if (EShopUtils.IsTaobaoApiRetryError(ex))
                {
                    retryCount++;
                    Log.Info("方法（DoDownloadPTypeDigest_OnSale）------" + ex);
                    return DoDownloadPTypeDigest_OnSale(param, request, ref retryCount);
                }
                Log.Info("方法（DoDownloadPTypeDigest_OnSale）------" + ex);
                // Other errors are recorded as the Exception itself and the page still returns
                // true; DoDownloadItemDigests_OnSale then throws the first recorded error after
                // dispatch.
                errors.Add(ex);
                return true;
            }


        }

        /// <summary>
        /// Same one-row count request and 200-per-page ceiling as the all-items path, but retryable
        /// errors are retried through DoGetItemsOnsaleNumiids.
        /// </summary>
        private int GetPTypeTaskCount_OnSale(string filterstr_name, string sellercids)
        {
            ItemsOnsaleGetRequest request = new ItemsOnsaleGetRequest();
            request.Fields = "num_iid";
            request.SellerCids = sellercids;
            request.Q = filterstr_name;
            request.PageSize = 1;

            PageList<Item> iresp = new PageList<Item>();

            int RetryCount = 0;
            iresp = DoGetItemsOnsaleNumiids(request, SessionKey, ref RetryCount);

            Log.Info(string.Format("当前条件需要下载商品数量{0}", iresp.TotalResults));
            int taskCount = 0;
            if ((iresp.TotalResults % 200) > 0)
            {
                taskCount = Convert.ToInt32(iresp.TotalResults) / 200 + 1;
            }
            else
            {
                taskCount = Convert.ToInt32(iresp.TotalResults) / 200;
            }
            return taskCount;
        }

        /// <summary>
        /// 获取出售商品的Digests
        /// </summary>
        /// <param name="request"></param>
        /// <param name="sessionKey"></param>
        /// <param name="reTryCount"></param>
        /// <returns></returns>
        public PageList<Item> DoGetItemsOnsaleNumiids(ItemsOnsaleGetRequest request, string sessionKey, ref int reTryCount)
        {
            // After six failed retryable attempts an empty PageList is returned in place of an
            // error.
            if (reTryCount > 5)
            {
                return new PageList<Item>();
            }


            try
            {
                return topClient.ItemsOnsaleGet(request, SessionKey);

            }
            catch (Exception ex)
            {
                if (EShopUtils.IsTaobaoApiRetryError(ex))
                {
                    reTryCount++;
                    return DoGetItemsOnsaleNumiids(request, sessionKey, ref reTryCount);
                }
                else
                {
                    // An invalid session is raised as a re-authorisation message; any other
                    // non-retryable error is logged and yields an empty PageList, so the caller
                    // reads its total from that empty list.
                    if (ex.Message.Contains("Invalid session"))
                        throw new Exception("淘宝授权过期，请重新授权！");
                    Log.Info(string.Format("方法：DoGetItemsOnsaleNumiids-----{0}",ex.Message));
                    return new PageList<Item>();
                }

            }
        }
        #endregion

        #region 获取指定的仓库商品列表

        /// <summary>
        /// 获取指定的仓库商品列表
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercids"></param>
        /// <returns></returns>
        private List<Item> DoDownloadItemDigests_Inventory(string filterstr_name, string sellercids)
        {
            List<Item> list = new List<Item>();
            // Only three banners are read here, fewer than the six used by the onstock branch of
            // DownloadPTypeDisgests.
            string[] inventorys = { "sold_out", "for_shelved", "violation_off_shelf" };

            foreach (string banner in inventorys)
            {
                List<Item> list2 = DoDownloadItemDigests_Inventory(filterstr_name, sellercids, banner);
                foreach (Item item in list2)
                {
                    // Items already present are skipped via Contains, which also absorbs the
                    // repeated instances the shared map returns from one banner to the next.
                    if (!list.Contains(item))
                        list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// 获取指定的仓库商品列表
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercids"></param>
        /// <param name="banner"></param>
        /// <returns></returns>
        private List<Item> DoDownloadItemDigests_Inventory(string filterstr_name, string sellercids, string banner)
        {
            // taskCount covers this banner alone, and each page request below repeats the same
            // banner, filter and seller cids.
            int taskCount = GetPTypeTaskCount_Inventory(filterstr_name, sellercids, banner);
            ArrayList listParam = new ArrayList();

            //一次最多下载商品200个
            for (int pageCount = 1; pageCount <= taskCount; pageCount++)
            {
                TaskParam param = new TaskParam();
                param.topClient = topClient;
                param.requestParam = new ItemsInventoryGetRequest()
                {
                    Fields = "num_iid,title,nick,cid,seller_cids,outer_id,pic_url",
                    Banner = banner,
                    Q = filterstr_name,
                    SellerCids = sellercids,
                    PageNo = pageCount,
                    PageSize = 200
                };

                listParam.Add(param);
            }

            if (listParam.Count != 0)
            {
                TaskDispatcher dispatcher = new TaskDispatcher(ThreadDownloadPTypeDigest_Inventory, listParam.ToArray());
                dispatcher.Execute();
                Log.Info(string.Format("实际下载商品数量{0}", tempTaoBaoData.Count));
            }
            // A non-retryable page failure aborts the download with the first recorded exception;
            // the counter check after it mirrors the on-sale path.
            if (errors.Count > 0) throw (Exception)errors[0];

            if (resultCount != tempTaoBaoData.Values.Count)
                throw new Exception("淘宝Api读取数据错误，请重新开始！");

            List<Item> list = new List<Item>();

            foreach (var value in tempTaoBaoData.Values)
            {
                list.Add((Item)value);
            }

            return list;
        }

        /// <summary>
        /// Counting uses the same banner, filter and seller cids as the page requests, so the page
        /// count matches what the pages will cover.
        /// </summary>
        private int GetPTypeTaskCount_Inventory(string filterstr_name, string sellercids, string banner)
        {
            ItemsInventoryGetRequest request = new ItemsInventoryGetRequest();
            request.Fields = "num_iid";
            request.Banner = banner;
            request.SellerCids = sellercids;
            request.Q = filterstr_name;
            request.PageSize = 1;


            PageList<Item> iresp = new PageList<Item>();

            int RetryCount = 0;
            iresp = DoGetItemsInventoryGetNumIids(request, SessionKey, ref RetryCount);

            int taskCount = 0;
            if ((iresp.TotalResults % 200) > 0)
            {
                taskCount = Convert.ToInt32(iresp.TotalResults) / 200 + 1;
            }
            else
            {
                taskCount = Convert.ToInt32(iresp.TotalResults) / 200;
            }
            return taskCount;
        }

        /// <summary>
        /// Same retry pattern as DoGetItemsOnsaleNumiids; non-retryable errors other than an
        /// invalid session return an empty PageList without logging.
        /// </summary>
        public PageList<Item> DoGetItemsInventoryGetNumIids(ItemsInventoryGetRequest request, string sessionKey, ref int reTryCount)
        {
            if (reTryCount > 5)
            {
                return new PageList<Item>();
            }


            try
            {
                return topClient.ItemsInventoryGet(request, SessionKey);

            }
            catch (Exception ex)
            {
                if (EShopUtils.IsTaobaoApiRetryError(ex))
                {
                    reTryCount++;
                    return DoGetItemsInventoryGetNumIids(request, sessionKey, ref reTryCount);
                }
                else
                {
                    if (ex.Message.Contains("Invalid session"))
                        throw new Exception("淘宝授权过期，请重新授权！");

                    return new PageList<Item>();
                }

            }
        }



        /// <summary>
        /// Each inventory page gets a fresh retry counter.
        /// </summary>
        private bool ThreadDownloadPTypeDigest_Inventory(object task)
        {
            TaskParam param = (TaskParam)task;
            ItemsInventoryGetRequest request = param.requestParam as ItemsInventoryGetRequest;
            int retryCount = 0;
            return DoDownloadPTypeDigest_Inventory(param, request, ref retryCount);
        }

        private bool DoDownloadPTypeDigest_Inventory(TaobaoAccessor.TaskParam param
            , ItemsInventoryGetRequest request, ref int retryCount)
        {
            // Six failed retryable attempts end with true and no items stored for that page.
            if (retryCount > 5)
            {
                return true;
            }

            try
            {
                PageList<Item> response = param.topClient.ItemsInventoryGet(request, SessionKey);

                foreach (Item item in response.Content)
                {
                    if (!tempTaoBaoData.ContainsKey(item.NumIid))
                    {
                        tempTaoBaoData.Add(item.NumIid, item);
                        // Incremented only for a new NumIid, matching the on-sale path so the
                        // map-size check in DoDownloadItemDigests_Inventory holds.
                        Interlocked.Increment(ref resultCount);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                if (EShopUtils.IsTaobaoApiRetryError(ex))
                {
                    retryCount++;
                    return DoDownloadPTypeDigest_Inventory(param, request, ref retryCount);
                }
                // Other failures are logged and stored as exceptions for
                // DoDownloadItemDigests_Inventory to rethrow.
                Log.Info(ex);
                errors.Add(ex);
                return true;
            }
        }
        #endregion

        #region 根据NumIid下载商品明细
        /// <summary>
        /// Fetches only num_iid, sku and outer_id for the given ids in groups of 20 and maps each
        /// item to an EShopPType carrying its SKU list; the result is not checked against the
        /// number of ids requested.
        /// </summary>
        public List<EShopPType> DownLoadPtypeList(List<string> num_iids)
        {
            List<string> nums = new List<string>();
            int groupSize = 0;
            // Groups of 20 plus a remainder group: 45 ids give i = 0..2 with sizes 20, 20 and 45 -
            // 40 = 5, passed to string.Join as a start index and count.
            for (int i = 0; i <= num_iids.Count / 20; i++)
            {
                if ((i + 1) * 20 < num_iids.Count)
                    groupSize = 20;
                else
                {
                    if (i == 0)
                        groupSize = num_iids.Count;
                    else
                        groupSize = num_iids.Count - i * 20;
                }

                string str = string.Join(",", num_iids.ToArray(), i * 20, groupSize);
                nums.Add(str);
            }
            ArrayList tasks = new ArrayList();
            //代入数据  num_iid
            foreach (string nstr in nums)
            {
                TaskParam param = new TaskParam();
                param.topClient = topClient;
                param.requestParam = new ItemsListGetRequest()
                {
                    Fields = "num_iid,sku,outer_id",
                    Num_Iids = nstr
                };
                tasks.Add(param);
            }
            // Both shared collections are cleared before dispatch so only this batch's items and
            // errors remain.
            errors.Clear();
            tempTaoBaoData.Clear();
            //启动多线程去取淘宝数据
            if (tasks.Count != 0)
            {
                tempTaoBaoData.Clear();
                TaskDispatcher dispatcher = new TaskDispatcher(ThreadDownloadPTypeList, 10, tasks.ToArray());
                dispatcher.Execute();
            }
            //最后处理数据
            List<EShopPType> types = new List<EShopPType>();
            foreach (object obj in tempTaoBaoData.Values)
            {
                Item itm = obj as Item;
                EShopPType type = new EShopPType();
                type.Num_Iid = itm.NumIid.ToString();
                type.OutId = itm.OuterId;
                List<EShopPTypeSku> skus = new List<EShopPTypeSku>();
                // Items without SKUs get an empty Skus list rather than null.
                if (itm.Skus != null)
                {
                    foreach (Sku sku in itm.Skus)
                    {
                        EShopPTypeSku eSku = new EShopPTypeSku();
                        // The SKU's NumIid is converted to long by way of its string form.
                        eSku.NumIId = long.Parse(sku.NumIid.ToString());
                        eSku.OuterSkuId = sku.OuterId;
                        eSku.Properties = sku.Properties;
                        eSku.SkuId = sku.SkuId;
                        skus.Add(eSku);
                    }
                }
                type.Skus = skus;
                types.Add(type);
            }
            return types;
        }

        /// <summary>
        /// 编写思路为：先下载在架商品和仓库商品  （其他状态的不用下载）
        /// 方法一：
        /// 然后将NumIID提取出来，作为ItemGetRequest参数去
        /// 线程取得单个商品的SKU市场价格，记录至SKU中  <类似AddPtype的方法>
        /// 方法二:
        /// 或者线程取得单个商品的SKU市场价格，记录至SKU中  <类似AddPtype的方法前面部分>
        /// </summary>
        /// <param name="sellerCid"></param>
        /// <param name="filterName"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        ///
        public List<EShopPType> DownLoadPtypeList(string sellerCid, string filterName, string status)
        {
            // errorCount is reset here because DoDownloadPTypeList only ever adds to it.
            errorCount = 0;
            List<string> numIids = new List<string>();
            // Status is compared case-insensitively with onsale; every other value reads the three
            // inventory banners.
            if (status.ToLower().Equals("onsale"))
                numIids = GetOnsalePtypeCount(sellerCid, filterName);
            else
                numIids = GetInventoryPtypeCount(sellerCid, filterName);

            #region 数组分成[n*20+other]个 String类型数字
            List<string> nums = new List<string>();
            int groupSize = 0;
            // Same 20-per-group split as the id-list overload: 45 ids give groups of 20, 20 and 5.
            for (int i = 0; i <= numIids.Count / 20; i++)
            {
                if ((i + 1) * 20 < numIids.Count)
                    groupSize = 20;
                else
                {
                    if (i == 0)
                        groupSize = numIids.Count;
                    else
                        groupSize = numIids.Count - i * 20;
                }

                string str = string.Join(",", numIids.ToArray(), i * 20, groupSize);
                nums.Add(str);
            }
            #endregion
            ArrayList tasks = new ArrayList();
            //代入数据  num_iid
            #region  添加任务
            foreach (string nstr in nums)
            {
                TaskParam param = new TaskParam();
                param.topClient = topClient;
                param.requestParam = new ItemsListGetRequest()
                {
                    Fields = "num_iid,title,sku,num,outer_id,cid,property_alias,seller_cids,pic_url,prop_img,price",
                    Num_Iids = nstr
                };
                tasks.Add(param);
            }
            #endregion
            // The digest download above already filled tempTaoBaoData and may have recorded
            // errors; both are cleared so the count check below sees only ItemsListGet results.
            errors.Clear();
            tempTaoBaoData.Clear();
            //启动多线程去取淘宝数据
            if (tasks.Count != 0)
            {
                tempTaoBaoData.Clear();
                TaskDispatcher dispatcher = new TaskDispatcher(ThreadDownloadPTypeList, 5, tasks.ToArray());
                dispatcher.Execute();
            }
            // Expected count is the ids found by the digest minus those ItemsListGet left out: 45
            // ids with one missing must leave 44 items, otherwise the download is rejected.
            if (tempTaoBaoData.Values.Count != numIids.Count - errorCount)
                throw new Exception("淘宝Api读取数据错误，请重新开始！");
            #region 处理数据  ItemsListGetRequest()返回的ItemList结构分析
            List<EShopPType> types = new List<EShopPType>();
            foreach (object obj in tempTaoBaoData.Values)
            {
                Item itm = obj as Item;
                EShopPType type = new EShopPType();
                type.Num_Iid = itm.NumIid.ToString();
                type.Name = itm.Title;
                type.Num = (decimal)itm.Num;
                type.OutId = itm.OuterId;
                type.Cid = itm.Cid.ToString();
                type.propAlias = itm.PropertyAlias;
                // A null SellerCids stays null here, whereas the digest conversion turns an empty
                // value into "0".
                type.SellerCID = itm.SellerCids == null ? null : itm.SellerCids.Trim(',');
                type.Pic_Url = itm.PicUrl;
                type.Price = Convert.ToDecimal(itm.Price);
                List<EShopPTypeSku> skus = new List<EShopPTypeSku>();
                if (itm.Skus != null)
                {
                    foreach (Sku sku in itm.Skus)
                    {
                        EShopPTypeSku eSku = new EShopPTypeSku();
                        eSku.NumIId = long.Parse(sku.NumIid.ToString());
                        eSku.OuterSkuId = sku.OuterId;
                        // decimal.Parse on the SKU's price string throws on an empty or
                        // non-numeric price, which aborts the whole conversion.
                        eSku.Price = decimal.Parse(sku.Price);
                        eSku.Properties = sku.Properties;
                        eSku.Quantity = sku.Quantity;
                        eSku.SkuId = sku.SkuId;
                        skus.Add(eSku);
                    }
                }
                type.Skus = skus;


                List<EShopPtypePropImage> PropImages = new List<EShopPtypePropImage>();
                if (itm.PropImgs != null)
                {
                    // Property images are copied with their Id, URL and property string; items
                    // without images get an empty list.
                    foreach (global::Taobao.Top.Api.Domain.PropImg prop in itm.PropImgs)
                    {
                        EShopPtypePropImage ePropImage = new EShopPtypePropImage();
                        ePropImage.NumIid = prop.Id.ToString();
                        ePropImage.Pic_url = prop.Url;
                        ePropImage.Properties = prop.Properties;
                        PropImages.Add(ePropImage);
                    }
                }

                type.PropImages = PropImages;

                types.Add(type);
            }
            #endregion
            return types;
        }

        /// <summary>
        /// Each 20-id group gets a fresh retry counter.
        /// </summary>
        private bool ThreadDownloadPTypeList(object task)
        {
            TaskParam param = (TaskParam)task;
            ItemsListGetRequest request = param.requestParam as ItemsListGetRequest;
            int retryCount = 0;
            return DoDownloadPTypeList(request, ref retryCount);
        }

        private bool DoDownloadPTypeList(ItemsListGetRequest request, ref int retryCount)
        {
            // After six failed retryable attempts this returns true with none of the group's items
            // stored and errorCount unchanged, so the count check in the filtered
            // DownLoadPtypeList then fails.
            if (retryCount > 5)
            {
                return true;
            }
            try
            {
                PageList<Item> respContent = topClient.ItemsListGet(request, SessionKey);
                // The requested count is the number of comma-separated ids: for "1,2,3" it is 3,
                // and a response with 2 items adds 1 to errorCount.
                int itemNums = request.Num_Iids.Split(',').Length;
                if (respContent.Content.Count != itemNums)
                {
                    errorCount += itemNums - respContent.Content.Count;
                }
                foreach (Item item in respContent.Content)
                {
                    tempTaoBaoData.Add(item.NumIid, item);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (EShopUtils.IsTaobaoApiRetryError(ex))
                {
                    retryCount++;
                    return DoDownloadPTypeList(request, ref retryCount);
                }
                else
                {
                    // Non-retryable errors are not recorded anywhere; in the filtered overload the
                    // missing items surface only through its count check.
                    return true;
                }
            }
        }

        /// <summary>
        /// Runs the full on-sale digest download, including its count checks and possible
        /// exceptions, and keeps each item's NumIid as a string.
        /// </summary>
        private List<string> GetOnsalePtypeCount(string sellerCid, string filterName)
        {
            List<Item> items = DoDownloadItemDigests_OnSale(filterName, sellerCid);
            List<string> list = new List<string>();
            foreach (Item itm in items)
            {
                list.Add(itm.NumIid.ToString());
            }
            return list;
        }

        /// <summary>
        /// Runs the three-banner inventory download and keeps each item's NumIid as a string.
        /// </summary>
        private List<string> GetInventoryPtypeCount(string sellerCid, string filterName)
        {
            List<Item> items = DoDownloadItemDigests_Inventory(filterName, sellerCid);
            List<string> list = new List<string>();
            foreach (Item itm in items)
            {
                list.Add(itm.NumIid.ToString());
            }
            return list;
        }
        #endregion

        #endregion

        #region 批量修改和搬家相关代码

        /// <summary>
        /// 批量修改skus信息,目前能做修改的是outerid
        /// </summary>
        /// <returns></returns>
        public ArrayList ModifySkuInfos(List<EShopPTypeSku> skus, bool updatePrice)
        {
            // errors is cleared first, so the returned list holds only this batch's failures.
            errors.Clear();
            ArrayList tasks = new ArrayList();

            foreach (EShopPTypeSku sku in skus)
            {
                TaskParam param = new TaskParam();
                ItemSkuUpdateRequest request = new ItemSkuUpdateRequest();

                // The update targets the SKU by NumIid and Properties; price is sent only when
                // updatePrice is set and is otherwise left unset.
                request.NumIid = sku.NumIId;
                request.Properties = sku.Properties;
                if (updatePrice)
                    request.Price = sku.Price.ToString();
                request.OuterId = sku.OuterSkuId;
                param.requestParam = request;
                // SkuId rides in tempData for the read-back check below, and the whole SKU in
                // tempData2 for error reports.
                param.tempData = sku.SkuId;//没办法传给Param里面。。。
                param.tempData2 = sku;
                tasks.Add(param);
            }
            if (tasks.Count != 0)
            {
                TaskDispatcher dispatcher = new TaskDispatcher(ThreadModifySkuInfo, 5, tasks.ToArray());
                dispatcher.Execute();
            }

            return errors;
        }

        private bool ThreadModifySkuInfo(object task)
        {
            TaskParam param = (TaskParam)task;
            ItemSkuUpdateRequest request = param.requestParam as ItemSkuUpdateRequest;
            // Each SKU update starts its own retry counter at zero.
            int retryCount = 0;
            return ModifySkuInfo(request, param, ref retryCount);
        }

        private bool ModifySkuInfo(ItemSkuUpdateRequest request, TaskParam taskParam, ref int retryCount)
        {
            try
            {
                // Once retryCount passes maxRetryCount the exception thrown here goes to the catch
                // below, which records it unless it is classed as retryable.
                if (retryCount > maxRetryCount)
                    throw new Exception("更新商家编码失败，请重试！");
                Sku sResp = topClient.ItemSkuUpdate(request, SessionKey);

                long currentid = (long)taskParam.tempData;
                // A SkuId of 0 skips the read-back, so the first successful update counts as done.
                if (currentid == 0)
                    return true;
                ItemSkuGetRequest iskg = new ItemSkuGetRequest();
                iskg.NumIid = request.NumIid;
                iskg.SkuId = currentid;
                iskg.Fields = "sku_id,outer_id";
                // Reads the SKU back with only sku_id and outer_id to confirm the new OuterId took
                // effect.
                Sku resp = topClient.ItemSkuGet(iskg, SessionKey);

                // A different OuterId means the write did not stick; the whole update is sent
                // again with the counter raised.
                if (resp.OuterId != request.OuterId)
                {
                    retryCount++;
                    return ModifySkuInfo(request, taskParam, ref retryCount);
                }

                return true;
            }
            catch (Exception ex)
            {
                if (EShopUtils.IsTaobaoApiRetryError(ex))
                {
                    retryCount++;
                    return ModifySkuInfo(request, taskParam, ref retryCount);
                }

                // Each error entry carries the product name, the SKU object, the NumIid and the
                // attempted OuterId prefixed to the message.
                HashObject error = new HashObject();
                EShopPTypeSku ept = (EShopPTypeSku)taskParam.tempData2;
                error["pname"] = ept.Name;
                error["sku"] = ept;
                error["id"] = request.NumIid.ToString();
                error["msg"] = request.OuterId + ex.Message;
                errors.Add(error);
                // Returns true even on failure; the outcome is reported only through errors.
                return true;
            }
        }
        /// <summary>
        /// type 需要带上NumiId 和 OutID
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        public ArrayList ModifyPtypeInfos(List<EShopPType> items, bool updatePrice)
        {
            // errors is cleared first, so the returned list holds only this batch's failures.
            errors.Clear();
            ArrayList tasks = new ArrayList();
            foreach (EShopPType type in items)
            {
                TaskParam param = new TaskParam();
                // The EShopPType rides in tempData so a failure entry can report its name and the
                // item itself.
                param.tempData = type;
                ItemUpdateRequest request = new ItemUpdateRequest();
                // Num_Iid must parse as a long; a bad value throws before any task is dispatched.
                request.NumIid = long.Parse(type.Num_Iid);
                // Price is sent only when updatePrice is set; OuterId is always sent.
                if (updatePrice)
                    request.Price = type.Price.ToString();
                request.OuterId = type.OutId;
                param.requestParam = request;
                tasks.Add(param);
            }
            if (tasks.Count != 0)
            {
                TaskDispatcher dispatcher = new TaskDispatcher(ThreadModifyPtypeInfo, 5, tasks.ToArray());
                dispatcher.Execute();
            }
            return errors;
        }

        private bool ThreadModifyPtypeInfo(object task)
        {
            TaskParam param = (TaskParam)task;
            ItemUpdateRequest request = param.requestParam as ItemUpdateRequest;
            int retryCount = 2;
            return ModifyPtypeInfo(request, param, ref retryCount);
        }

        private bool ModifyPtypeInfo(ItemUpdateRequest request, TaskParam taskParam, ref int retryCount)
        {

            try
            {
                if (retryCount > maxRetryCount)
                    throw new Exception("更新商家编码失败，请重试！");
                Item iResp = topClient.ItemUpdate(request, SessionKey);
                ItemGetRequest igr = new ItemGetRequest();
                igr.NumIid = request.NumIid;
                igr.Fields = "outer_id";
                // Reads back only outer_id and compares it with the requested OuterId; every item
                // is verified, with no zero-id shortcut as in ModifySkuInfo.
                Item resp = topClient.ItemGet(igr, SessionKey);
                if (resp.OuterId != request.OuterId)
                {
                    retryCount++;
                    return ModifyPtypeInfo(request, taskParam, ref retryCount);
                }
                return true;
            }
            catch (Exception ex)
            {
                if (EShopUtils.IsTaobaoApiRetryError(ex))
                {
                    retryCount++;
                    return ModifyPtypeInfo(request, taskParam, ref retryCount);
                }
                // Failure entries use the same pname/id/msg keys as the SKU path, with the
                // EShopPType under item instead of sku.
                HashObject error = new HashObject();
                EShopPType ept = (EShopPType)taskParam.tempData;
                error["pname"] = ept.Name;
                error["item"] = ept;
                error["id"] = request.NumIid.ToString();
                error["msg"] = request.OuterId + ex.Message;
                errors.Add(error);
                return true;
            }
        }

        #endregion

    }
}
