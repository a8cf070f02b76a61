/*
 * Downloads seller items from the Taobao TOP API for one session and turns them into EShopPType
 * records with shop category, item category and SKU details. List downloads first send a count
 * query with a page size of 1, split the total into 200-item pages and run one task per page
 * through a TaskDispatcher. Per-item downloads do the same with one ItemGet task per num_iid.
 * Every task handler writes into the tempTaoBaoData store and the errors list held by the base
 * class, so each download clears or reads them around its dispatch, and two downloads running at
 * once on the same instance would mix their results. While each Item is converted, seller
 * categories from GetSellerClass and category names from GetItemCats are looked up in it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Taobao.Top.Api;
using Carpa.Web.Script;
using Taobao.Top.Api.Request;
using Narnia.Common;
using Taobao.Top.Api.Response;
using Narnia.EShop2;
using Carpa.Logging;
using Taobao.Top.Api.Domain;
using Narnia.Utils;

namespace Narnia.EShop
{
    /// <summary>
    /// The TaobaoAccessor base supplies topClient, SessionKey, VisitorNick, errors and
    /// tempTaoBaoData. The task handlers read SessionKey from this instance, not from the task.
    /// </summary>
    public class TaobaoPTypesAccessor : TaobaoAccessor
    {
        /// <summary>
        /// Passes all connection and account settings unchanged to TaobaoAccessor.
        /// </summary>
        public TaobaoPTypesAccessor(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret,string eshopAccount,string sessionKey)
            : base(taobaoGetway, taobaoAppKey, taobaoAppSecret,eshopAccount,sessionKey)
        { }

        #region 下载商品列表数据
        /// <summary>
        /// 下载商品列表摘要数据（返回数据只包含商品ID、商品名称、分类、图片等信息，不包含库存和规格等相当详细的大量信息）
        /// </summary>
        /// <param name="approveStatus">上下架状态：on_sale表示已上架，否则为下架状态中的商品！</param>
        /// <param name="filterstr_name">过滤条件：商品标题</param>
        /// <param name="filterstr_sellercname">过滤条件：店铺分类名称</param>
        /// <returns></returns>
        public List<EShopPType> DownloadPTypeDisgests(string approveStatus,string filterstr_name, string filterstr_sellercname)
        {
            // Any exception from the category download, the page downloads or the conversion ends
            // up here. Whether its message contains "Invalid session" is passed to
            // AppUtils.CheckError along with a re-authorization message. If CheckError returns,
            // `throw;` rethrows the original exception.
            try
            {
                //下载卖家店铺分类
                IHashObjectList sellercatlist = this.GetSellerClass(this.VisitorNick);
                //'进行卖家店铺分类、筛选
                string filterstr_sellercids = this.GetFilterSellerCids(filterstr_sellercname, sellercatlist);
                // An empty category filter yields an empty cid list, and nothing is filtered. A
                // non-empty filter that matches no shop category name returns an empty list at
                // once rather than downloading the shop unfiltered.
                if (string.IsNullOrEmpty(filterstr_sellercids) && !string.IsNullOrEmpty(filterstr_sellercname))
                    return new List<EShopPType>();//没有匹配分类的情况下，直接返回空数据。
                //'根据商品标题、卖家店铺分类等条件下载商品摘要数据
                List<Item> items=new List<Item>();
                List<Item> tempItems=new List<Item>();
                // approveStatus chooses the API. "onsale" uses the on-sale list, "onstock" walks
                // six inventory banners, and any other value, null included, uses the all-items
                // list.
                if (approveStatus == "onsale")
                {
                    //已上架
                    items = this.DoDownloadItemDigests_OnSale(filterstr_name,filterstr_sellercids);
                }
                else if(approveStatus=="onstock")
                {
                    //下架
                    string[] tbbanners = { "regular_shelved", "never_on_shelf", "sold_out", "off_shelf", "for_shelved","violation_off_shelf" };
                    // Each banner is counted and paged on its own. The inventory download does not
                    // clear tempTaoBaoData, so each call also returns the items gathered by
                    // earlier banners in this loop.
                    foreach (string banner in tbbanners)
                    {
                        tempItems = DoDownloadItemDigests_Inventory(filterstr_name, filterstr_sellercids, banner);
                        foreach (Item it in tempItems)
                        { 
                            Item curItem=it;
                            // Items from earlier banners come back again, so Contains (using the
                            // Item's Equals) keeps each one only once. The check scans items
                            // linearly.
                            if(!items.Contains(curItem))
                                items.Add(curItem);
                        }
                    }
                }
                else
                {
                    items = this.DoDownloadItemDigests_All(filterstr_name, filterstr_sellercids);
                }
                //生成cid列表
                StringBuilder cids = new StringBuilder();
                // distinctObj records the cid strings already appended, so each category is
                // requested once. For example, items with cids 5, 8, 5 give "5,8," with a trailing
                // comma.
                IHashObject distinctObj = new HashObject();
                foreach (Item itm in items)
                {
                    Item curItm = itm;
                    if (!string.IsNullOrEmpty(curItm.Cid.ToString()) && !distinctObj.ContainsKey(curItm.Cid.ToString()))
                    {
                        cids.Append(curItm.Cid.ToString() + ",");
                        distinctObj[curItm.Cid.ToString()] = curItm.Cid.ToString();
                    }
                }
                string strCids = cids.ToString();
                // With no items, strCids is empty and GetItemCats returns null. GetItemCatName
                // then gives an empty name for every item.
                IHashObjectList itemCats = this.GetItemCats(strCids);
                return this.ConvertItemDigestsToEShopPType(items, sellercatlist, itemCats);
            }
            catch (Exception e)
            {
                // A session failure is reported as an expired authorization; the rethrow keeps the
                // original stack trace.
                AppUtils.CheckError(e.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                throw;
            }
        }

        /// <summary>
        /// 下载商品类目信息数据
        /// </summary>
        /// <param name="cid"></param>
        /// <returns></returns>
        private IHashObjectList GetItemCats(string cids)
        {
            // Empty input gives null, not an empty list. GetItemCatName checks for null.
            if (string.IsNullOrEmpty(cids))
                return null;
            IHashObjectList catlist = new HashObjectList();
            ItemcatsGetRequest getItemCats = new ItemcatsGetRequest();
            getItemCats.Fields = "cid,name";
            getItemCats.Cids = cids;
            // All cids go into one ItemcatsGet call as a single comma-separated string, trailing
            // comma included.
            PageList<ItemCat> pagelist_cat = this.topClient.ItemcatsGet(getItemCats, this.SessionKey);
            List<ItemCat> itemcats = new List<ItemCat>();
            itemcats = pagelist_cat.Content;
            // A response with no content yields an empty list, unlike the null returned for empty
            // input.
            if (itemcats == null)
                return catlist;
            HashObject curHashObject;
            foreach (ItemCat item in itemcats)
            {
                curHashObject = new HashObject();
                // The name is trimmed and stored under taobao_cname, with the cid under
                // taobao_cid; GetItemCatName reads both keys.
                curHashObject["taobao_cname"] = item.Name.Trim();
                curHashObject["taobao_cid"] = item.Cid;
                catlist.Add(curHashObject);
            }
            return catlist;
        }
        #endregion


        /// <summary>
        /// 下载单个商品的部分基本信息
        /// </summary>
        /// <param name="num_iids"></param>
        /// <returns></returns>
        public List<Narnia.EShop2.EShopPType> GetSinglePtypeDigest(string[] num_iids)
        {
            // Builds one ItemGet task per num_iid, asking only for num_iid, outer_id and sku.
            // Convert.ToInt64 throws on a non-numeric id before anything is dispatched.
            List<Narnia.EShop2.EShopPType> result = new List<Narnia.EShop2.EShopPType>();
            string session = this.SessionKey;
            ArrayList tasks = new ArrayList();
            //'生成任务
            foreach (string num_iid in num_iids)
            {
                TaobaoAccessor.TaskParam task = new TaobaoAccessor.TaskParam();
                task.topClient = this.topClient;
                ItemGetRequest proGet = new ItemGetRequest();
                proGet.Fields = "num_iid,outer_id,sku";
                proGet.NumIid = Convert.ToInt64(num_iid);
                task.requestParam = proGet;
                tasks.Add(task);
            }
            // Both shared collections are emptied before dispatch, so the result and errors hold
            // only this call's items and failures.
            this.errors.Clear();
            this.tempTaoBaoData.Clear();
            if (tasks.Count > 0)
            {
                // The store is read as soon as Execute returns.
                TaskDispatcher dispatcher = new TaskDispatcher(new TaskHandler(ThreadLoadPtypeDigest), 10, tasks.ToArray());
                dispatcher.Execute();
            }
            // Results come out in the order tempTaoBaoData.Values gives, which need not be the
            // order of num_iids. An item whose download failed is simply missing from the result.
            foreach (Object temp in tempTaoBaoData.Values)
            {
                Narnia.EShop2.EShopPType one = (Narnia.EShop2.EShopPType)temp;
                result.Add(one);
            }
            return result;
        }

        /// <summary>
        /// Task handler for GetSinglePtypeDigest. It fetches one item and stores an
        /// EShop2.EShopPType keyed by its num_iid string. On failure it records the exception in
        /// errors and still returns true.
        /// </summary>
        private bool ThreadLoadPtypeDigest(Object task)
        {
            try
            {
                TaskParam taskParam = (TaskParam)task;
                ItemGetRequest itemGetRequest = (ItemGetRequest)taskParam.requestParam;
                Item item = taskParam.topClient.ItemGet(itemGetRequest, this.SessionKey);
                Narnia.EShop2.EShopPType enity = new Narnia.EShop2.EShopPType();
                enity.OutId = item.OuterId;
                enity.Num_Iid = item.NumIid.ToString();
                // An item without SKUs leaves Skus unset. Each SKU keeps its raw properties
                // string, outer id and num_iid, without parsing.
                if (item.Skus != null && item.Skus.Count > 0)
                {
                    List<Narnia.EShop2.EShopPTypeSku> _skus = new List<Narnia.EShop2.EShopPTypeSku>();
                    foreach (Sku sku in item.Skus)
                    {
                        Narnia.EShop2.EShopPTypeSku _sku = new Narnia.EShop2.EShopPTypeSku();
                        _sku.Properties = sku.Properties;
                        _sku.OuterSkuId = sku.OuterId;
                        _sku.NumIId = sku.NumIid;
                        _skus.Add(_sku);
                    }
                    enity.Skus = _skus;
                }
                // A num_iid that appears twice in the input reaches Add a second time. Any
                // exception from that Add is caught below and recorded in errors.
                tempTaoBaoData.Add(enity.Num_Iid, enity);
                return true;
            }
            catch (Exception e)
            {
                errors.Add(e);
                return true;
            }
        }
        /// <summary>
        /// 下载单个宝贝对应货品信息，返回第一个货品（自动核对当前淘宝用户授权）
        /// num_iid:  淘宝的商品的唯一标示
        /// nick:     指定的一个卖家昵称
        /// </summary>
        /// <param name="num_iids"></param>
        /// <returns></returns>
        public List<EShopPType> DownloadSingelPType(string num_iid,string nick)
        {
            try
            {
                // The inner try catches every failure of the download and adds it to errors, which
                // is not cleared here. In that case the caller gets an empty list instead of an
                // exception.
                List<EShopPType> result = new List<EShopPType>();
                try
                {
                    //'获取当前session
                    string session = this.SessionKey;

                    //'还得取出缓冲备用
                    IHashObjectList tempData = this.GetSellerClass(this.VisitorNick);

                    ItemGetRequest itemgetRequest = new ItemGetRequest();
                    // The field list includes sku, but ConvertItemDigestsToEShopPType reads no SKU
                    // data, so the returned entry has no Skus.
                    itemgetRequest.Fields = "num_iid,title,nick,cid,seller_cids,outer_id,pic_url,sku,props_name,property_alias,price";
                    itemgetRequest.NumIid = Convert.ToInt64(num_iid);
                    // A null nick leaves Nick unset on the request.
                    if (nick != null)
                        itemgetRequest.Nick = nick;
                    Item item = this.topClient.ItemGet(itemgetRequest, this.SessionKey);

                    //下载分类信息
                    StringBuilder catIds = new StringBuilder();
                    // Only this item's cid is looked up, so the category name comes from a single
                    // ItemcatsGet call.
                    catIds.Append(item.Cid);
                    string cids = catIds.ToString();
                    IHashObjectList itemCats = this.GetItemCats(cids);

                    List<Item> items = new List<Item>();
                    items.Add(item);
                    // The item is wrapped in a list to reuse the list conversion, which returns
                    // one entry.
                    result = this.ConvertItemDigestsToEShopPType(items, tempData,itemCats);
                }
                catch (Exception e)
                {
                    errors.Add(e);
                }
                return result;
            }
            catch (Exception e)
            {
                // Same session check and rethrow as in DownloadPTypeDisgests.
                AppUtils.CheckError(e.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                throw;
            }
        }
        /// <summary>
        /// 下载多个个宝贝对应货品信息，（自动核对当前淘宝用户授权）
        /// num_iids:  淘宝的商品的唯一标示
        /// nick:      指定的一个卖家昵称
        /// errors:    保存批量任务执行时的出错信息
        /// </summary>
        /// <param name="num_iids"></param>
        /// <returns></returns>
        public List<EShopPType> DownloadPTypes(string[] num_iids,string nick,out ArrayList errorMsg)
        {
            try
            {
                // done stays empty, or holds only part of the batch, if setup or collection
                // throws.
                List<EShopPType> done = new List<EShopPType>();
                try
                {
                    //'获取当前session
                    string session = this.SessionKey;

                    //'还得取出缓冲备用
                    IHashObjectList tempData = this.GetSellerClass(this.VisitorNick);

                    //'生成下载任务
                    ArrayList tasks = new ArrayList();
                    // One task per num_iid. A non-numeric id makes Convert.ToInt64 throw inside
                    // this loop. The catch below records it, and no task is dispatched.
                    foreach (string temp in num_iids)
                    {
                        TaobaoAccessor.TaskParam task = new TaobaoAccessor.TaskParam();
                        task.topClient = this.topClient;
                        task.tempData = tempData;
                        ItemGetRequest itemgetReqest = new ItemGetRequest();
                        itemgetReqest.Fields = "num_iid,title,nick,cid,seller_cids,outer_id,pic_url,sku,props_name,property_alias,price";
                        itemgetReqest.NumIid = Convert.ToInt64(temp);
                        if (nick != null)
                            itemgetReqest.Nick = nick;
                        task.requestParam = itemgetReqest;
                        tasks.Add(task);
                    }

                    //'开始出动大部队下载了
                    this.errors.Clear();
                    this.tempTaoBaoData.Clear();
                    if (tasks.Count != 0)
                    {
                        Narnia.Common.TaskDispatcher dispatcher = new Narnia.Common.TaskDispatcher(new Narnia.Common.TaskHandler(ThreadDownloadPTypeFullInfo), 10, tasks.ToArray());
                        dispatcher.Execute();
                    }

                    //'整理下载结果
                    foreach (Object temp in tempTaoBaoData.Values)
                    {
                        EShopPType one = (EShopPType)temp;
                        done.Add(one);
                    }
                }
                catch (Exception e)
                {
                    // Any failure in task setup or dispatch is logged and recorded in errors, and
                    // the items collected so far are still returned.
                    Log.Info(e);
                    errors.Add(e);
                }
                // The caller receives the accessor's own errors collection, which holds the
                // per-item failures from the threads and any setup failure.
                errorMsg = this.errors;
                return done;
            }
            catch (Exception e)
            {
                AppUtils.CheckError(e.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                throw;
            }
        }
        /// <summary>
        /// 批量加载商品信息
        /// </summary>
        /// <param name="num_iids"></param>
        /// <returns></returns>
        public List<EShopPType> DownloadPTypes(string[] num_iids)
        {
            // Calls the full overload with no nick. The out argument is replaced by this.errors,
            // and this overload returns only the items, so failures remain in this.errors.
            ArrayList errors = ArrayList.Synchronized(new ArrayList());
            return this.DownloadPTypes(num_iids, null, out errors);
        }
        /// <summary>
        /// 线程下载商品信息
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool ThreadDownloadPTypeFullInfo(Object task)
        {
            // Task handler for DownloadPTypes. It fetches one item with the full field list and
            // stores an EShopPType keyed by IID. On failure it records the exception in errors and
            // still returns true.
            try
            {
                TaskParam taskParam = (TaskParam)task;
                ItemGetRequest itemGetRequest = (ItemGetRequest)taskParam.requestParam;
                IHashObjectList tempData = (HashObjectList)taskParam.tempData;
                Item item = taskParam.topClient.ItemGet(itemGetRequest, this.SessionKey);

                //组装返回数据
                EShopPType enity = new EShopPType();
                enity.IID = item.NumIid.ToString();
                enity.Name = item.Title;
                enity.CID = item.Cid.ToString();
                // decimal.Parse throws on a missing or non-numeric price. The item is then dropped
                // and the exception lands in errors.
                enity.Price = decimal.Parse(item.Price);

                //'处理店铺内分类
                string usingSellerCid = this.GetSellerCid(item.SellerCids, tempData);
                string usingSellerCName = this.GetSellerCname(usingSellerCid, tempData);
                if (string.IsNullOrEmpty(usingSellerCName))
                    usingSellerCid = string.Empty;
                enity.SellerCID = usingSellerCid;
                enity.SellerCName = usingSellerCName;
                enity.OutId = item.OuterId;
                enity.Pic_Url = item.PicUrl;
                // Each SKU is parsed against the item's props_name and property_alias, and that
                // SKU's own price is carried into each of its property entries.
                if (item.Skus != null && item.Skus.Count > 0)
                {
                    string propsName = item.PropsName;
                    string cid = item.Cid.ToString();
                    //成批获取sku_properties
                    List<EShopPTypeSku> _skus = new List<EShopPTypeSku>();
                    foreach (Sku sku in item.Skus)
                    {
                        EShopPTypeSku _sku = GetValidSkuInfos(item.PropsName, sku.Properties, item.PropertyAlias,sku.Price);
                        _skus.Add(_sku);
                    }
                    enity.Skus = _skus;
                }
                tempTaoBaoData.Add(enity.IID, enity);
                return true;
            }
            catch (Exception e)
            {
                errors.Add(e);
                return true;
            }
        }

        #region 私有方法
        /// <summary>
        /// Collects the cid of every shop category whose name contains the filter text, in list
        /// order, joined with commas. For example, filter "shoe" with categories "shoes"=11 and
        /// "kids shoes"=12 gives "11,12". An empty filter returns an empty string without scanning.
        /// </summary>
        private string GetFilterSellerCids(string filterstr_sellercname, IHashObjectList sellercItems)
        {
            string result = string.Empty;
            if (!string.IsNullOrEmpty(filterstr_sellercname))
            {
                string curName;
                foreach (var curItem in sellercItems)
                {
                    curName = curItem.GetValue<string>("sellercname");
                    if (curName.Contains(filterstr_sellercname))
                    {
                        if (result.Length > 0)
                            result += ",";
                        result += curItem.GetValue<string>("sellercid");
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Converts digest items one to one, in input order. It fills in category name, resolved
        /// shop category, property strings, outer id, picture and price, and sets no SKU data. A
        /// bad price makes decimal.Parse throw, which aborts the whole conversion.
        /// </summary>
        private List<EShopPType> ConvertItemDigestsToEShopPType(List<Item> items, IHashObjectList sellercatlist, IHashObjectList itemCats)
        {
            List<EShopPType> result = new List<EShopPType>();//存储转换结果
            EShopPType enity;
            string curSellerCid;
            string curSellerCName;
            foreach (Item item in items)
            {
                enity = new EShopPType();
                enity.IID = item.NumIid.ToString();
                enity.Name = item.Title;
                enity.CID = item.Cid.ToString();
                //保存商品分类名称
                enity.Cname = GetItemCatName(item.Cid.ToString(), itemCats);
                //'处理店铺内分类
                curSellerCid = this.GetSellerCid(item.SellerCids, sellercatlist);
                // When no listed shop cid has a known name, GetSellerCid still returns the first
                // one. The empty name found here then blanks that cid.
                curSellerCName = this.GetSellerCname(curSellerCid, sellercatlist);
                if (string.IsNullOrEmpty(curSellerCName))
                    curSellerCid = string.Empty;
                enity.SellerCID = curSellerCid;
                enity.SellerCName = curSellerCName;
                enity.Property_Alias = item.PropertyAlias;
                enity.Props_Name = item.PropsName;
                enity.OutId = item.OuterId;
                enity.Pic_Url = item.PicUrl;

                //最终的价格以商品的价格为准
                enity.Price = decimal.Parse(item.Price);
                result.Add(enity);
            }
            return result;
        }
        /// <summary>
        /// 根据商品标题、卖家店铺等条件下载商品列表汇总
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercids"></param>
        /// <returns></returns>
        private List<Item> DoDownloadItemDigests_All(string filterstr_name, string sellercids)
        {
            // taskCount is the number of 200-item pages, so pages 1 to taskCount cover all
            // matches. Zero matches means no tasks and an empty result.
            int taskCount = GetPTypeTaskCount_All(filterstr_name, sellercids);
            //'生成下载任务
            ArrayList tasks = new ArrayList();
            for (int i = 1; i <=  taskCount; i++)
            {
                TaobaoAccessor.TaskParam task = new TaobaoAccessor.TaskParam();
                task.topClient = this.topClient;
                ItemsAllGetRequest digestListRequest = new ItemsAllGetRequest();
                digestListRequest.Fields = "num_iid,title,nick,cid,seller_cids,outer_id,pic_url,props_name,property_alias,price";
                digestListRequest.Q = filterstr_name;
                digestListRequest.SellerCids = sellercids;
                digestListRequest.PageNo = i;
                digestListRequest.PageSize = 200;
                task.requestParam = digestListRequest;
                tasks.Add(task);
            }

            //'开始出动大部队下载
            this.tempTaoBaoData.Clear();
            if (tasks.Count != 0)
            {
                // The logged count is the number of distinct num_iids received. It can fall short
                // of the counted total when a page fails or items change between the count query
                // and the page requests.
                Narnia.Common.TaskDispatcher dispatcher = new Narnia.Common.TaskDispatcher(new Narnia.Common.TaskHandler(ThreadDownloadPTypeDigest_All), tasks.ToArray());
                dispatcher.Execute();
                Log.Info(string.Format("实际下载商品数量{0}", tempTaoBaoData.Count));
            }
            //'整理下载结果
            List<Item> digests = new List<Item>();
            // The result is every value in tempTaoBaoData, which this method clears before
            // dispatching.
            foreach (Object temp in tempTaoBaoData.Values)
            {
                digests.Add((Item)temp);
            }
            return digests;
        }
        /// <summary>
        /// 得到根据条件下载的商品满足条件的记录条数，从而可以根据商品总量(每页展开最大数200)计算出页数
        /// </summary>
        /// <returns></returns>
        private int GetPTypeTaskCount_All(string filterstr_name, string sellercid)
        {
            // Asks for one num_iid per page, and uses the response only to read TotalResults,
            // counted under the same filters as the page requests.
            ItemsAllGetRequest digestListRequest = new ItemsAllGetRequest();
            digestListRequest.Fields = "num_iid";
            digestListRequest.SellerCids = sellercid;
            digestListRequest.Q = filterstr_name;
            digestListRequest.PageSize = 1;
            PageList<Item> pageList = topClient.ItemsAllGet(digestListRequest, this.SessionKey);
            Log.Info(string.Format("当前条件需要下载商品数量{0}", pageList.TotalResults));

            int num = 0;
            // Rounds up to whole 200-item pages. 401 results give 401/200 = 2, plus 1 for the
            // remainder, making 3. Exactly 400 gives 2, and 0 gives 0.
            if (pageList.TotalResults % 200 > 0)
            {
                num = Convert.ToInt32(pageList.TotalResults) / 200 + 1;
            }
            else
            {
                num = Convert.ToInt32(pageList.TotalResults) / 200;
            }
            return num;
        }
        private bool ThreadDownloadPTypeDigest_All(Object task)
        {
            try
            {
                // Each task carries its own request with its own page number, so handlers share
                // only topClient, SessionKey, the store and errors.
                TaskParam taskParam = (TaskParam)task;
                ItemsAllGetRequest itemsListReq = (ItemsAllGetRequest)taskParam.requestParam;
                PageList<Item> pageItems = taskParam.topClient.ItemsAllGet(itemsListReq, this.SessionKey);
                foreach (Item item in pageItems.Content)
                {
                    // Page items go into the shared tempTaoBaoData keyed by num_iid; a num_iid
                    // repeated across pages is skipped rather than added twice. A failed page
                    // is logged and recorded, and the handler returns false.
                    if (!tempTaoBaoData.ContainsKey(item.NumIid))
                        tempTaoBaoData.Add(item.NumIid, item);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Info(e);
                errors.Add(e);
                return false;
            }
        }

        /// <summary>
        /// 根据商品标题、卖家店铺等条件下载商品列表汇总
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercids"></param>
        /// <returns></returns>
        private List<Item> DoDownloadItemDigests_OnSale(string filterstr_name, string sellercids)
        {
            // Same paging scheme as DoDownloadItemDigests_All, but against the on-sale list.
            // Results come back in the store's order, not page order.
            int taskCount = GetPTypeTaskCount_OnSale(filterstr_name, sellercids);
            //'生成下载任务
            ArrayList tasks = new ArrayList();
            for (int i = 1; i <= taskCount; i++)
            {
                TaobaoAccessor.TaskParam task = new TaobaoAccessor.TaskParam();
                task.topClient = this.topClient;
                ItemsOnsaleGetRequest digestListRequest = new ItemsOnsaleGetRequest();
                digestListRequest.Fields = "num_iid,title,nick,cid,seller_cids,outer_id,pic_url,props_name,property_alias,price";
                digestListRequest.Q = filterstr_name;
                digestListRequest.SellerCids = sellercids;
                digestListRequest.PageNo = i;
                digestListRequest.PageSize = 200;
                task.requestParam = digestListRequest;
                tasks.Add(task);
            }

            //'开始出动大部队下载
            this.tempTaoBaoData.Clear();
            if (tasks.Count != 0)
            {
                Narnia.Common.TaskDispatcher dispatcher = new Narnia.Common.TaskDispatcher(new Narnia.Common.TaskHandler(ThreadDownloadPTypeDigest_OnSale), tasks.ToArray());
                dispatcher.Execute();
                Log.Info(string.Format("实际下载商品数量{0}", tempTaoBaoData.Count));
            }
            //'整理下载结果
            List<Item> digests = new List<Item>();
            // The result is every value in tempTaoBaoData, which this method clears before
            // dispatching.
            foreach (Object temp in tempTaoBaoData.Values)
            {
                digests.Add((Item)temp);
            }
            return digests;
        }
        /// <summary>
        /// 得到根据条件下载的商品满足条件的记录条数，从而可以根据商品总量(每页展开最大数200)计算出页数
        /// </summary>
        /// <returns></returns>
        private int GetPTypeTaskCount_OnSale(string filterstr_name, string sellercids)
        {
            // Count query for the on-sale list, with the same title and category filters the page
            // requests use. It rounds up to pages exactly as GetPTypeTaskCount_All does.
            ItemsOnsaleGetRequest digestListRequest = new ItemsOnsaleGetRequest();
            digestListRequest.Fields = "num_iid";
            digestListRequest.SellerCids = sellercids;
            digestListRequest.Q = filterstr_name;
            digestListRequest.PageSize = 1;
            PageList<Item> pageList = topClient.ItemsOnsaleGet(digestListRequest, this.SessionKey);
            Log.Info(string.Format("当前条件需要下载商品数量{0}", pageList.TotalResults));

            int num = 0;
            if (pageList.TotalResults % 200 > 0)
            {
                num = Convert.ToInt32(pageList.TotalResults) / 200 + 1;
            }
            else
            {
                num = Convert.ToInt32(pageList.TotalResults) / 200;
            }
            return num;
        }
        private bool ThreadDownloadPTypeDigest_OnSale(Object task)
        {
            // Shared by DoDownloadItemDigests_OnSale and GetOnSaleItems. Items are deduplicated by
            // num_iid across pages, and a failed page is logged, recorded in errors and reported
            // with false.
            try
            {
                TaskParam taskParam = (TaskParam)task;
                ItemsOnsaleGetRequest itemsListReq = (ItemsOnsaleGetRequest)taskParam.requestParam;
                PageList<Item> pageItems = taskParam.topClient.ItemsOnsaleGet(itemsListReq, this.SessionKey);
                foreach (Item item in pageItems.Content)
                {
                    if (!tempTaoBaoData.ContainsKey(item.NumIid))
                        tempTaoBaoData.Add(item.NumIid, item);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Info(e);
                errors.Add(e);
                return false;
            }
        }

        /// <summary>
        /// 下载下架商品下载
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercids"></param>
        /// <returns></returns>
        private List<Item> DoDownloadItemDigests_Inventory(string filterstr_name, string sellercids,string banner)
        {
            // Counts and pages a single inventory banner. Each page request carries the banner, so
            // only items in that state come back.
            int taskCount = GetPTypeTaskCount_Inventory(filterstr_name, sellercids, banner);
            //'生成下载任务
            ArrayList tasks = new ArrayList();
            for (int i = 1; i <= taskCount; i++)
            {
                TaobaoAccessor.TaskParam task = new TaobaoAccessor.TaskParam();
                task.topClient = this.topClient;
                ItemsInventoryGetRequest digestListRequest = new ItemsInventoryGetRequest();
                digestListRequest.Fields = "num_iid,title,nick,cid,seller_cids,outer_id,pic_url,props_name,property_alias,price";
                digestListRequest.Banner = banner;
                digestListRequest.Q = filterstr_name;
                digestListRequest.SellerCids = sellercids;
                digestListRequest.PageNo = i;
                digestListRequest.PageSize = 200;
                task.requestParam = digestListRequest;
                tasks.Add(task);
            }

            //'开始出动大部队下载
            if (tasks.Count != 0)
            {
                // tempTaoBaoData is not cleared before this dispatch, so the digests built below
                // include items stored by earlier banners. The logged count is the store's running
                // total.
                Narnia.Common.TaskDispatcher dispatcher = new Narnia.Common.TaskDispatcher(new Narnia.Common.TaskHandler(ThreadDownloadPTypeDigest_Inventory), tasks.ToArray());
                dispatcher.Execute();
                Log.Info(string.Format("实际下载商品数量{0}", tempTaoBaoData.Count));
            }
            //'整理下载结果
            List<Item> digests = new List<Item>();
            foreach (Object temp in tempTaoBaoData.Values)
            {
                digests.Add((Item)temp);
            }
            return digests;
        }
        /// <summary>
        /// 得到根据条件下载的商品满足条件的记录条数，从而可以根据商品总量(每页展开最大数200)计算出页数
        /// </summary>
        /// <returns></returns>
        private int GetPTypeTaskCount_Inventory(string filterstr_name, string sellercids,string banner)
        {
            // Count query for a single banner, with the same filters as its page requests. Each
            // banner gets its own page count.
            ItemsInventoryGetRequest digestListRequest = new ItemsInventoryGetRequest();
            digestListRequest.Fields = "num_iid";
            digestListRequest.Banner = banner;
            digestListRequest.SellerCids = sellercids;
            digestListRequest.Q = filterstr_name;
            digestListRequest.PageSize = 1;
            PageList<Item> pageList = topClient.ItemsInventoryGet(digestListRequest, this.SessionKey);
            Log.Info(string.Format("当前条件需要下载商品数量{0}", pageList.TotalResults));

            int num = 0;
            if (pageList.TotalResults % 200 > 0)
            {
                num = Convert.ToInt32(pageList.TotalResults) / 200 + 1;
            }
            else
            {
                num = Convert.ToInt32(pageList.TotalResults) / 200;
            }
            return num;
        }
        private bool ThreadDownloadPTypeDigest_Inventory(Object task)
        {
            // Same per-page handling as the other digest handlers: deduplicate by num_iid, and on
            // failure log, record and return false.
            try
            {
                TaskParam taskParam = (TaskParam)task;
                ItemsInventoryGetRequest itemsListReq = (ItemsInventoryGetRequest)taskParam.requestParam;
                PageList<Item> pageItems = taskParam.topClient.ItemsInventoryGet(itemsListReq, this.SessionKey);
                foreach (Item item in pageItems.Content)
                {
                    if (!tempTaoBaoData.ContainsKey(item.NumIid))
                        tempTaoBaoData.Add(item.NumIid, item);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Info(e);
                errors.Add(e);
                return false;
            }
        }

        /// <summary>
        /// 下载卖家所有的店铺分类
        /// </summary>
        /// <param name="nick"></param>
        /// <returns></returns>
        public IHashObjectList GetSellerClass(string nick)
        {
            // Downloads every shop category of nick into rows keyed sellercname and sellercid, the
            // keys GetFilterSellerCids and GetSellerCname read. A response with no content yields
            // an empty list.
            try
            {
                IHashObjectList results = new HashObjectList();
                SellercatsListGetRequest BuyerCatItem = new SellercatsListGetRequest();
                BuyerCatItem.Nick = nick;
                PageList<SellerCat> pagelist = topClient.SellercatsListGet(BuyerCatItem, this.SessionKey);
                List<SellerCat> sellerclasses = new List<SellerCat>();
                sellerclasses = pagelist.Content;
                if (sellerclasses == null)
                    return results;
                //当前卖家所有的店铺分类
                HashObject curHashObject;
                foreach (SellerCat item in sellerclasses)
                {
                    curHashObject = new HashObject();
                    curHashObject["sellercname"] = item.Name;
                    curHashObject["sellercid"] = item.Cid;
                    results.Add(curHashObject);
                }
                results.Find("sellercid", "x");
                return results;
            }
            catch (Exception e)
            {
                // A message containing "Remote service error" is reported through
                // AppUtils.CheckError as a shop that can't be found. If CheckError returns, the
                // original exception is rethrown.
                AppUtils.CheckError(e.Message.ToString().Contains("Remote service error"), "找不到该网店相关信息,请确认网店名称填写正确!");
                throw;
            }
        }
        /// <summary>
        /// 根据当前的propAlias和propStr计算出有效的sku信息
        /// </summary>
        /// <param name="propsNameStr"></param>
        /// <param name="propStr"></param>
        /// <param name="propAlias"></param>
        /// <returns></returns>
        private EShopPTypeSku GetValidSkuInfos(string propsNameStr, string propStr, string propAlias, string price)
        {
            // Builds one EShopPTypeSku from a SKU's properties string. It keeps the props_name
            // entries that string names, attaches their alias when there is one, and gives each
            // entry the SKU price.
            try
            {
                //处理property_alias
                IDictionary<string, string> prop_aliases = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(propAlias))
                {
                    // property_alias is read as pid:vid:alias entries separated by ';'. For
                    // example, "1:10:Sky" maps key "1:10" to "Sky". An entry with fewer than three
                    // parts makes the indexing throw.
                    string[] alias_array = propAlias.Split(';');
                    foreach (string alias in alias_array)
                    {
                        string[] alias_detail_array = alias.Split(':');
                        string pid = alias_detail_array[0];
                        //'提取rid
                        string vid = alias_detail_array[1];
                        string palias = alias_detail_array[2];
                        string findKey = BuildFindKey(pid, vid);
                        // A later alias for the same pid:vid overwrites an earlier one.
                        prop_aliases[findKey] = palias;
                    }
                }
                //处理props_name
                EShopPTypeSku _sku = new EShopPTypeSku(true);
                // A SKU with no properties gets an empty EShopPTypeSku before props_name is split.
                if (string.IsNullOrEmpty(propStr))
                {
                    return _sku;
                }
                string[] propsNameArr = propsNameStr.Split(';');
                // Wrapping the string in ';' makes each pid:vid match only as a whole entry.
                // "1:10;2:20" becomes ";1:10;2:20;", so "1:10" matches but "1:1" does not.
                propStr = string.Format(";{0};", propStr);
                // Entries come out in props_name order, and each props_name entry must have at
                // least four ':' parts.
                foreach (string table in propsNameArr)
                {
                    string[] tableDetailArr = table.Split(':');
                    string pid = tableDetailArr[0];
                    string vid = tableDetailArr[1];
                    string pName = tableDetailArr[2];
                    string vName = tableDetailArr[3];
                    string findPV = string.Format("{0}:{1}", pid, vid);
                    if (!propStr.Contains(";" + findPV + ";"))
                    {
                        continue;
                    }
                    EShopPTypeSkuItem _skuItem = new EShopPTypeSkuItem();
                    _skuItem.PID = pid;
                    _skuItem.VID = vid;
                    _skuItem.PName = pName;
                    _skuItem.VName = vName;
                    //价格未定，此处要特别注意，
                    _skuItem.Price = decimal.Parse(price);
                    string findKey = BuildFindKey(pid, vid);
                    if (prop_aliases.ContainsKey(findKey))
                        _skuItem.VAlias = prop_aliases[findKey];
                    _sku.Items.Add(_skuItem);
                }
                return _sku;
            }
            catch (Exception ex)
            {
                // The failure is logged at debug level and thrown on to the calling handler. That
                // handler records it in errors and drops the item.
                Log.Debug("sss", ex);
                throw ex;
            }
        }

        /// <summary>
        /// The alias table and the props_name lookup both build their keys here, so the two always
        /// agree on the pid:vid format.
        /// </summary>
        private string BuildFindKey(string pid, string vid)
        {
            return string.Format("{0}:{1}", pid, vid);
        }

        /// <summary>
        /// 根据商品的sellercids计算出店主自定义分类cid，多个的时候请按顺序检查对应的sellerclasslist然后取出第一个有效的信息
        /// </summary>
        /// <param name="sellerCids"></param>
        /// <param name="sellercatlist"></param>
        /// <returns></returns>
        private string GetSellerCid(string sellerCids, IHashObjectList sellercatlist)
        {
            // Example: ",5,7," becomes ["5","7"]. If 5 has no known name but 7 does, "7" is
            // returned. If neither has one, the first, "5", is returned, and callers blank it
            // after their own name lookup.
            if (string.IsNullOrEmpty(sellerCids))
                return string.Empty;
            //'将开头和末尾的“,”clear掉
            sellerCids = sellerCids.Trim(',');
            string[] tempcids = sellerCids.Split(',');
            string usingSellerCid = tempcids[0];
            foreach (string temp in tempcids)
            {
                if (!string.IsNullOrEmpty(this.GetSellerCname(temp, sellercatlist)))
                {
                    usingSellerCid = temp;
                    break;
                }
            }
            // A chosen cid of "-1" is returned as empty.
            if (usingSellerCid == "-1")
                usingSellerCid = string.Empty;
            return usingSellerCid;
        }

        private string GetSellerCname(string sellercid, IHashObjectList sellercatlist)
        {
            if (string.IsNullOrEmpty(sellercid))
                return string.Empty;
            // Matches against the sellercid stored by GetSellerClass. A cid with no row yields an
            // empty name, which callers treat as having no shop category.
            IHashObject curItem = sellercatlist.Find("sellercid", sellercid);
            if (curItem == null)
                return string.Empty;
            return (string)curItem["sellercname"];
        }
        private string GetItemCatName(string cid, IHashObjectList itemCats)
        {
            // Scans linearly and returns the first row whose taobao_cid, as a string, equals cid.
            // A null itemCats or an unknown cid gives an empty name.
            if (string.IsNullOrEmpty(cid) || itemCats==null)
                return string.Empty;
            string cname = string.Empty;
            foreach(IHashObject catItem in itemCats)
            {
                if (catItem["taobao_cid"].ToString().Equals(cid))
                {
                    cname = catItem["taobao_cname"].ToString();
                    break;
                }
            }
            return cname;
        }
        #endregion

        public List<Item> GetOnSaleItems()
        {
            // Pages through every on-sale item with no title or category filter, asking only for
            // num_iid and props. It returns the deduplicated Items in store order.
            int taskCount = GetPTypeTaskCount_OnSale("","");
            //'生成下载任务
            ArrayList tasks = new ArrayList();
            for (int i = 1; i <= taskCount; i++)
            {
                TaobaoAccessor.TaskParam task = new TaobaoAccessor.TaskParam();
                task.topClient = this.topClient;
                ItemsOnsaleGetRequest digestListRequest = new ItemsOnsaleGetRequest();
                digestListRequest.Fields = "num_iid,props";
                digestListRequest.PageNo = i;
                digestListRequest.PageSize = 200;
                task.requestParam = digestListRequest;
                tasks.Add(task);
            }

            //'开始出动大部队下载
            this.tempTaoBaoData.Clear();
            if (tasks.Count != 0)
            {
                // Reuses the on-sale digest handler, so failed pages go into errors, which this
                // method does not clear.
                Narnia.Common.TaskDispatcher dispatcher = new Narnia.Common.TaskDispatcher(new Narnia.Common.TaskHandler(ThreadDownloadPTypeDigest_OnSale), tasks.ToArray());
                dispatcher.Execute();
            }
            //'整理下载结果
            List<Item> digests = new List<Item>();
            // The result is every value in tempTaoBaoData, which this method clears before
            // dispatching.
            foreach (Object temp in tempTaoBaoData.Values)
            {
                digests.Add((Item)temp);
            }
            return digests;
        }
    }
}
