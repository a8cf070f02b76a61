/*
 * Connects the current web session's Taobao shop to the TOP REST API. It downloads areas,
 * categories, sale properties, products and sold trades, and sends delivery, close, listing,
 * delisting and SKU stock updates. Most calls build a new JSON or XML client from the configured
 * gateway, app key and secret, and take the shop's session key from the web session. Bulk
 * downloads first request a one-row page to read TotalResults and turn it into a page count. They
 * then give one TaskParam per page, item or trade to a TaskDispatcher, whose handlers fill the
 * shared tempTaoBaoData table and record failures in ErrorMsg for the caller to check afterwards.
 * Trades go from the count to the list pages, then full info per trade, then BuildTradeList;
 * products go from the count to the item pages, then per-item rows in ConvertItem.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Logging;
using Narnia.Beans;
using Narnia.Common;
using Narnia.EShop;
using NarniaUtils;
using Taobao.Top.Api;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Domain;
using System.Xml;
using Carpa;
using Carpa.Quequ.Task;
using Carpa.Web.UI.HtmlControls;
using System.Configuration;
namespace Narnia.TaoBaoApis
{
    /// <summary>
    /// An instance carries the keys read at construction and the scratch state (tempTaoBaoData,
    /// ErrorMsg) that each bulk download fills through its handler methods and then reads back.
    /// </summary>
    public sealed class TaoBaoApi : IEshopApi
    {
        /// <summary>
        /// Scratch table written by the dispatched handlers. It is keyed by NumIid for item pages,
        /// by Tid for trade pages and full trades, and by generated row id for converted products.
        /// Hashtable.Synchronized makes each single Add or lookup thread-safe. Add throws on a key
        /// already present, which is why ThreadDownProducts checks ContainsKey first. ConvertItem
        /// and DowloadOrderDetails clear the table before their phase, after the previous phase's
        /// values have been copied out.
        /// </summary>
        Hashtable tempTaoBaoData = Hashtable.Synchronized(new Hashtable());
        /// <summary>
        /// Holds the message of the most recent handler failure; a later failure overwrites an
        /// earlier one. Handlers only set it. GetTradeList and ConvertItem clear it before
        /// dispatching, and the download methods pass it to AppUtils.CheckError afterwards, where a
        /// non-empty value marks the phase as failed.
        /// </summary>
        private string ErrorMsg = string.Empty;

        /// <summary>
        /// Set once in the constructor from the taobaoAppkey and taobaoAppSecret settings, and read
        /// through AppKey and AppSecret by every client construction, AuthUrl and
        /// VerifyTopResponse.
        /// </summary>
        private string appKey = string.Empty;
        private string appSecret = string.Empty;


        /// <summary>
        /// Snapshot of VisitorSessionKey taken in the constructor. Only GetTaoBaoCat reads this
        /// field. The other methods read VisitorSessionKey again or declare a local of the same
        /// name, so they see a session key changed after construction.
        /// </summary>
        private string sessionkey = string.Empty;

        /// <summary>
        /// Construction order matters: the config check runs first, so an empty setting raises its
        /// specific message before any value is used; then the session gets the app key and secret
        /// if it has none, and the fields are filled from the same settings. A setting missing from
        /// the config entirely is null, so its ToString call throws NullReferenceException before
        /// the empty-string check can report it.
        /// </summary>
        public TaoBaoApi()
        {
            CheckTaobaoApiConfig();
            BuildTaobaoAppParams();//设置淘宝apikey和secretKey到Session
            appKey = System.Configuration.ConfigurationManager.AppSettings["taobaoAppkey"].ToString();
            appSecret = System.Configuration.ConfigurationManager.AppSettings["taobaoAppSecret"].ToString();
            sessionkey = VisitorSessionKey;
        }

        public string AuthUrl
        {
            get
            {
                string url = System.Configuration.ConfigurationManager.AppSettings["taobaoAppUrl"].ToString();
                // The configured taobaoAppUrl is concatenated directly with the app key and no
                // separator is added, so the setting has to end exactly where the key belongs in
                // the URL.
                return url + AppKey;
            }
        }

        /// <summary>
        /// 清除淘宝店铺信息
        /// </summary>
        public void ClearVisitorSession()
        {
            // The key is set to an empty string rather than removed. VisitorSessionKey maps both
            // null and empty to the same empty result, so later API calls go out with an empty
            // session key.
            AppUtils.CurrentSession["taoBaoKey"] = "";
        }

        /// <summary>
        /// 访问者的昵称
        /// </summary>
        public string VisitorNick
        {
            get
            {
                // Reads the session entry under the key visitorNnick as written. A missing entry
                // yields an empty string rather than null, so callers can concatenate or compare
                // it directly.
                string vnck = (string)AppUtils.CurrentSession["visitorNnick"];
                if (vnck == null) vnck = String.Empty;
                return vnck;
            }
        }


        /// <summary>
        /// 访问者的淘宝的SessionKey
        /// </summary>
        public string VisitorSessionKey
        {
            get
            {
                // Reads the session key stored under taoBaoKey, and a missing entry becomes an
                // empty string. Most methods read this getter again on each call, so it reflects
                // the session at the time of each request.
                string vsk = (string)AppUtils.CurrentSession["taoBaoKey"];
                if (vsk == null)
                    vsk = String.Empty;
                return vsk;
            }
        }
        /// <summary>
        /// 从淘宝网平台下载地区信息
        /// </summary>
        /// <returns>地区信息</returns>
        public IHashObjectList DownloadAreas()
        {
            // Areas are fetched with the visitor's session key and copied field by field into hash
            // rows, with parent_id exposed under the key parentid.
            TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            AreasGetRequest areareq = new AreasGetRequest();
            areareq.Fields = "id,name,parent_id,type";
            PageList<global::Taobao.Top.Api.Domain.Area> areas = client.AreasGet(areareq, VisitorSessionKey);
            IHashObjectList arearesult = new HashObjectList();
            foreach (global::Taobao.Top.Api.Domain.Area obj in areas.Content)
            {
                IHashObject areaitem = new HashObject();
                areaitem["id"] = obj.Id;
                areaitem["name"] = obj.Name;
                areaitem["parentid"] = obj.Parent_Id;
                areaitem["type"] = obj.Type;
                areaitem["zip"] = obj.Zip;
                arearesult.Add(areaitem);
            }
            return arearesult;
        }


        /// <summary>
        /// 下载所有商品记录
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercid"></param>
        /// <returns></returns>
        public IHashObjectList DownAllProducts(string filterstr_name, string sellercid)
        {
            // Exceptions from either step are logged and then inspected. If the message contains
            // Invalid session, AppUtils.CheckError is given true with the re-authorization text;
            // otherwise the method goes on to return null instead of passing the exception up.
            try
            {
                List<Item> items = GetAllProducts(filterstr_name, sellercid);
                return ConvertItem(items);
            }
            catch (Exception ex)
            {
                Log.Info(ex);
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                return null;
            }
        }

     

        /// <summary>
        /// 获取交易记录
        /// </summary>
        /// <param name="begindate"></param>
        /// <param name="enddate"></param>
        /// <param name="buyer"></param>
        /// <param name="itemname"></param>
        /// <param name="state"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public IHashObjectList GetTradeList(string begindate, string enddate, string buyer, string itemname, string state, TradeType type)
        {
            TopJsonRestClient topClient = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            string sessionkey = VisitorSessionKey;

            // The end date is moved one day forward so that trades created on the chosen end day
            // fall before EndCreated. The date is turned back into a short-date string because the
            // count and page requests parse it again with Convert.ToDateTime under the same
            // culture.
            DateTime date = Convert.ToDateTime(enddate);
            date = date.AddDays(1);
            enddate = date.ToShortDateString();
            Log.Debug("获取下载订单任务数");
            // Step order matters: the count must come first because it fixes how many pages
            // DownloadOrders dispatches. ErrorMsg is cleared only now, once, and each later
            // CheckError reads what the list and detail handlers left in it.
            int count = GetDowloadOrdersTaskCount(begindate, enddate, buyer, state, type, topClient, sessionkey);
            Log.Debug("下载订单");
            ErrorMsg = string.Empty;
            List<Trade> tradeList = DownloadOrders(begindate, enddate, buyer, state, type, topClient, sessionkey, count);
            AppUtils.CheckError(!string.IsNullOrEmpty(ErrorMsg), ErrorMsg);
            Log.Debug("下载订单明细");
            // Full info is fetched per Tid from the list phase. A trade whose detail call failed
            // is absent from tradelist2 and shows up only through ErrorMsg.
            List<Trade> tradelist2 = DowloadOrderDetails(topClient, sessionkey, tradeList);
            AppUtils.CheckError(!string.IsNullOrEmpty(ErrorMsg), ErrorMsg);
            Log.Debug("建立列表");
            return BuildTradeList(tradelist2, topClient);
        }

        /// <summary>
        /// 获取用户自定义卖家类目
        /// </summary>
        /// <param name="nick"></param>
        /// <returns></returns>
        public IHashObjectList GetSellerClass(string nick)
        {
            // Seller categories are requested by nick without a session key. The first row, named
            // 所有 with an empty cid, stands for all categories. GetSellerCatNames skips rows with
            // an empty cid, so this row never appears in a product's category names. When the
            // response has no content, only that row is returned.
            TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            IHashObjectList rs = new HashObjectList();
            SellercatsListGetRequest req = new SellercatsListGetRequest();
            req.Nick = nick;
            PageList<SellerCat> sellercats = client.SellercatsListGet(req);
            List<SellerCat> sellercatatts = new List<SellerCat>();
            sellercatatts = sellercats.Content;
            HashObject rec = new HashObject();
            rec["name"] = "所有";
            rec["cid"] = "";
            rec["pic_url"] = "";
            rs.Add(rec);
            if (sellercatatts == null) return rs;

            foreach (SellerCat attType in sellercatatts)
            {
                HashObject recs = new HashObject();
                recs["name"] = attType.Name;
                recs["cid"] = attType.Cid;
                recs["pic_url"] = attType.PicUrl;
                rs.Add(recs);
            }
            return rs;
        }



        /// <summary>
        /// 获取淘宝平台的类目信息
        /// </summary>
        /// <remarks>通过API获取，parent_id为空指当前位获取类目，否则获取对应的下一级类目</remarks>
        public DataTable GetTaoBaoStandardCat(long parent_id)
        {
            // Each category becomes a row with is_used and checked set to false. The cid and
            // parent cid are converted with Convert.ToInt32, which throws OverflowException for a
            // value beyond the int range. A response with no content returns the empty table with
            // its columns already defined.
            TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            ItemcatsGetRequest req = new ItemcatsGetRequest();
            req.Fields = "cid,parent_cid,name,is_parent,status";
            req.ParentCid = parent_id;
            PageList<ItemCat> itemcats = client.ItemcatsGet(req);
            DataTable dt = new DataTable();
            dt.Columns.Add("id", typeof(int));
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("parentid", typeof(int));
            dt.Columns.Add("is_used", typeof(bool));
            dt.Columns.Add("checked", typeof(bool));
            dt.Columns.Add("haschild", typeof(bool));
            if (itemcats.Content != null)
            {
                foreach (ItemCat item in itemcats.Content)
                {
                    DataRow dr = dt.NewRow();
                    dr["id"] = Convert.ToInt32(item.Cid);
                    dr["parentid"] = Convert.ToInt32(item.ParentCid);
                    dr["name"] = item.Name;
                    dr["haschild"] = item.IsParent;
                    dr["is_used"] = false;
                    dr["checked"] = false;
                    dt.Rows.Add(dr);
                }
            }
            return dt;
        }

        /// <summary>
        /// 获取淘宝平台类目
        /// </summary>
        /// <param name="cids"></param>
        /// <param name="approve_status"></param>
        /// <returns></returns>
        public IHashObject GetTaoBaoCat(string cids, string approve_status)
        {
            // Unlike the other calls, this one passes the sessionkey field captured at
            // construction. Only the first returned category is returned, as a hash with cid,
            // par_cid, name and is_parent. When the response has no content, an item whose
            // approve_status is onsale raises an error naming the cids, and any other status
            // yields null; ThreadDownItem treats that null as a reason to skip the item without a
            // row.
            TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            ItemcatsGetRequest req = new ItemcatsGetRequest();
            req.Fields = "cid,parent_cid,name,is_parent,status";
            req.Cids = cids;
            PageList<ItemCat> itemcats = client.ItemcatsGet(req, sessionkey);
            IHashObjectList arealist = new HashObjectList();
            if (itemcats.Content != null)
            {
                foreach (ItemCat item in itemcats.Content)
                {
                    HashObject listtag = new HashObject();
                    listtag["cid"] = item.Cid;
                    listtag["par_cid"] = item.ParentCid;
                    listtag["name"] = item.Name;
                    listtag["is_parent"] = item.IsParent;
                    arealist.Add(listtag);
                }
                return arealist[0];
            }
            else
            {
                if (approve_status.Trim() == "onsale") throw new Exception("商品处于上架状态，获取淘宝标准类目出错！此类目是：" + cids);
                return null;
            }
        }




        /// <summary>
        /// 获取子类目的销售属性
        /// </summary>
        /// <param name="cid"></param>
        /// <returns></returns>
        public IHashObjectList GetChildCatSkuProperty(long cid)
        {
            // Requests only the category's sale properties. Each property becomes a row with pid
            // and name, plus a nested list under propertyvalue holding one vid/name row per value,
            // in the order returned.
            TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            ItempropsGetRequest req = new ItempropsGetRequest();
            req.Fields = "pid,name,prop_values";
            req.IsSaleProp = true;
            req.Cid = cid;
            PageList<ItemProp> itemcats = client.ItempropsGet(req);
            IHashObjectList arealist = new HashObjectList();
            if (itemcats.Content != null)
            {
                foreach (ItemProp item in itemcats.Content)
                {

                    HashObject list = new HashObject();
                    list["pid"] = item.Pid;
                    list["name"] = item.Name;

                    IHashObjectList pvlist = new HashObjectList();
                    foreach (PropValue pv in item.PropValues)
                    {
                        HashObject pvitem = new HashObject();
                        pvitem["vid"] = pv.Vid;
                        pvitem["name"] = pv.Name;
                        pvlist.Add(pvitem);
                    }

                    list["propertyvalue"] = pvlist;
                    arealist.Add(list);

                }
            }
            return arealist;
        }


        /// <summary>
        /// Same request narrowed to one property id. The values of every returned property are
        /// flattened into a single list of vid/name rows with no pid attached.
        /// </summary>
        public IHashObjectList GetChildCatSkuProperty(long cid, long pid)
        {
            TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            ItempropsGetRequest req = new ItempropsGetRequest();
            req.Fields = "pid,name,prop_values";
            req.IsSaleProp = true;
            req.Cid = cid;
            req.Pid = pid;
            PageList<ItemProp> itemcats = client.ItempropsGet(req);
            IHashObjectList arealist = new HashObjectList();
            if (itemcats.Content != null)
            {
                foreach (ItemProp item in itemcats.Content)
                {
                    foreach (PropValue pv in item.PropValues)
                    {
                        HashObject pvitem = new HashObject();
                        pvitem["vid"] = pv.Vid;
                        pvitem["name"] = pv.Name;
                        arealist.Add(pvitem);
                    }

                }
            }
            return arealist;
        }


        /// <summary>
        /// 订单发货
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="company_code"></param>
        /// <param name="out_sid"></param>
        /// <param name="seller_name"></param>
        /// <param name="seller_area_id"></param>
        /// <param name="seller_address"></param>
        /// <param name="seller_zip"></param>
        /// <param name="seller_phone"></param>
        /// <param name="seller_mobile"></param>
        /// <param name="memo"></param>
        /// <returns></returns>
        public bool DeliverySend(string tid, string company_code, string out_sid, string seller_name, string seller_area_id, string seller_address, string seller_zip, string seller_phone, string seller_mobile, string memo)
        {
            // Sends a physical-goods delivery: the order type is delivery_needed and the carrier
            // code is upper-cased before sending. The tid must parse as a 64-bit integer or
            // Convert.ToInt64 throws. Only the IsSuccess flag of the returned Shipping is passed
            // back.
            TopJsonRestClient topClient = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            DeliverySendRequest req = new DeliverySendRequest();
            req.OrderType = "delivery_needed";//发货类型
            req.CompanyCode = company_code.ToUpper();//公司代码
            req.OutSid = out_sid;
            req.Memo = memo;
            req.Tid = Convert.ToInt64(tid);
            req.SellerPhone = seller_phone;
            req.SellerAddress = seller_address;
            req.SellerZip = seller_zip;
            req.SellerAreaId = seller_area_id;
            req.SellerName = seller_name;
            req.SellerMobile = seller_mobile;
            string sessionKey = VisitorSessionKey;
            Shipping shippings = topClient.DeliverySend(req, sessionKey);
            return shippings.IsSuccess;
        }



        /// <summary>
        /// Virtual-goods variant: only order type virtual_goods, tid and memo are set, with no
        /// carrier, tracking number or seller address.
        /// </summary>
        public bool DeliverySend(string tid, string memo)
        {
            TopJsonRestClient topClient = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            DeliverySendRequest req = new DeliverySendRequest();
            req.OrderType = "virtual_goods";
            req.Tid = Convert.ToInt64(tid);
            req.Memo = memo;
            string sessionKey = VisitorSessionKey;
            Shipping shippings = topClient.DeliverySend(req, sessionKey);
            return shippings.IsSuccess;
        }
        /// <summary>
        /// 关闭订单
        /// </summary>
        public void CloseOrder(IHashObjectList data, HashObjectList details, string closeReason)
        {
            // Works in two passes with the XML client. The first pass asks Taobao for each
            // detail's status (compared in lower case) and removes the closed, closed-by-Taobao
            // and finished ones from details itself, so the caller's list is shortened. Stepping i
            // back after RemoveAt keeps the loop on the element that slid into the freed slot.
            // With A, B, C where B is closed, B is removed at i = 1, i becomes 0 and then 1 again,
            // so C is still checked. The second pass sends a close request with the given reason
            // for each remaining entry.
            TopXmlRestClient topClient = new TopXmlRestClient(TaoBaoGetWay, AppKey, AppSecret);
            for (int i = 0; i < details.Count; i++)
            {
                //先去淘宝查询该订单是否已经关闭
                TradeGetRequest req_tradeget = new TradeGetRequest();
                req_tradeget.Fields = "status";
                req_tradeget.Tid = Convert.ToInt64(details[i]["eshoporderno"]);
                Trade trade = topClient.TradeGet(req_tradeget, VisitorSessionKey);
                string status = trade.Status.ToLower();
                if (status == "trade_closed" || status == "trade_finished" || status == "trade_closed_by_taobao")
                {
                    details.RemoveAt(i);//已经关闭的订单，从关闭介绍中直接移除
                    i--;
                }
            }
            foreach (var item in details)
            {
                TradeCloseRequest req = new TradeCloseRequest();
                req.CloseReason = closeReason;
                req.Tid = Convert.ToInt64(item["eshoporderno"]);
                topClient.TradeClose(req, VisitorSessionKey);
            }
        }


        /// <summary>
        /// 发送订购信息到淘宝
        /// </summary>
        /// <param name="nickName"></param>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <returns>订购链接</returns>
        public string SendShopRegisterInfo(string nickName, DateTime beginDate, DateTime endDate, string outer_tradeId)
        {
            // Calls the method taobao.tp.subsc.add through a DynamicTopRequest and reads the raw
            // XML reply. A status other than 1 is turned into an error; on success the
            // subscription link text is returned.
            TopXmlRestClient client = new TopXmlRestClient(TaoBaoGetWay, AppKey, AppSecret);
            DynamicTopRequest req = new DynamicTopRequest("taobao.tp.subsc.add");
            req.AddTextParameter("nick", nickName);
            req.AddTextParameter("order_start_time", beginDate);
            req.AddTextParameter("order_end_time", endDate);
            req.AddTextParameter("out_trade_no", outer_tradeId);
            try
            {
                string response = client.GetResponse(req);
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(response);
                // SelectSingleNode returns null when the path is absent, so a reply without
                // tp_user_subsc/status throws NullReferenceException here, and that exception then
                // goes through the catch below.
                string status = xml.SelectSingleNode("tp_subsc_add_response/tp_user_subsc/status").InnerText;
                if (status != "1") throw new Exception("发送淘宝订购信息失败，请重试！");
                return xml.SelectSingleNode("tp_subsc_add_response/tp_user_subsc/subsc_link").InnerText;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("有待处理或有效订购")) return "";//互通订单不重复发送
                // Any other exception, including the status check above, is rethrown as a plain
                // Exception that keeps only the message, so the original exception type and stack
                // trace are not passed on.
                throw new Exception(ex.Message);
            }
        }
        /// <summary>
        /// 上架淘宝商品
        /// </summary>
        /// <param name="num_iid"></param>
        /// <param name="num"></param>
        /// <param name="taobaoSessionKey"></param>
        /// <param name="dbHelper"></param>
        public void ItemsListing(long num_iid, int num, string taobaoSessionKey, DbHelper dbHelper)
        {
            // The session key comes from the argument rather than the web session, so the caller
            // chooses the shop; num is sent as the listing quantity.
            TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            ItemUpdateListingRequest req = new ItemUpdateListingRequest();
            req.NumIid = num_iid;
            req.Num = num;
            client.ItemUpdateListing(req, taobaoSessionKey);
        }
        /// <summary>
        /// 下架淘宝商品
        /// </summary>
        /// <param name="num_iid"></param>
        /// <param name="taobaoSessionKey"></param>
        /// <param name="dbHelper"></param>
        public void ItemsDelisting(long num_iid, string taobaoSessionKey, DbHelper dbHelper)
        {
            // Delists by item id with the session key passed in by the caller.
            TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            global::Taobao.Top.Api.Request.ItemUpdateDelistingRequest req = new global::Taobao.Top.Api.Request.ItemUpdateDelistingRequest();
            req.NumIid = num_iid;
            client.ItemUpdateDelisting(req, taobaoSessionKey);
        }

        /// <summary>
        /// 淘宝更新库存
        /// </summary>
        /// <param name="num_iid"></param>
        /// <param name="taobaoSessionKey"></param>
        /// <param name="qty"></param>
        /// <param name="properties"></param>
        public void ItemsUpdateSkuQty(long num_iid, string taobaoSessionKey, int qty, string properties)
        {
            // Identifies the SKU by its properties string within item num_iid and sends qty as its
            // quantity, using the caller's session key.
            TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            ItemSkuUpdateRequest req = new ItemSkuUpdateRequest();
            req.NumIid = num_iid;
            req.Properties = properties;
            req.Quantity = qty;
            client.ItemSkuUpdate(req, taobaoSessionKey);
        }
        /// <summary>
        /// 获取所有商品
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercid"></param>
        /// <returns></returns>
        private List<Item> GetAllProducts(string filterstr_name, string sellercid)
        {
            // begintick and the other TickCount readings in these download methods give elapsed
            // milliseconds for the log lines only.
            int begintick = Environment.TickCount;
            string sessionkey = VisitorSessionKey;
            TopJsonRestClient topClient = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            int count = GetProductTaskCount(filterstr_name, sellercid, sessionkey, topClient);
            ArrayList list = new ArrayList();
            // Pages are numbered from 1 and sized 200, matching the division in
            // GetProductTaskCount. Only num_iid and nick are requested because ConvertItem needs
            // just those to fetch each item in full. ThreadDownProducts stores items by NumIid, so
            // an item returned on more than one page is kept once.
            for (int i = 1; i <= count; i++)
            {
                TaskParam taskParam = new TaskParam();
                taskParam.topClient = topClient;
                taskParam.sessionKey = sessionkey;
                taskParam.requestParam = new ItemsAllGetRequest() { Fields = "num_iid,nick", Q = filterstr_name, SellerCids = sellercid, PageNo = i, PageSize = 200 };
                list.Add(taskParam);
            }
            // A count of zero leaves the task list empty and skips the dispatch.
            if (list.Count != 0)
            {
                TaskDispatcher disp = new TaskDispatcher(new TaskHandler(ThreadDownProducts), list.ToArray());
                disp.Execute();
                Log.Info(string.Format("淘宝账户【"+VisitorNick+"】 实际下载商品数量{0}", tempTaoBaoData.Count));
            }
            List<Item> rs = new List<Item>();
            // The values are copied into a new List, so ConvertItem can later clear tempTaoBaoData
            // without losing its input.
            foreach (Item item in tempTaoBaoData.Values)
            {
                rs.Add(item);
            }
            Log.Info(string.Format("淘宝账户【" + VisitorNick + "】 下载所有商品花费{0}", Environment.TickCount - begintick));
            // ErrorMsg is checked only after the copy and the timing log, so the count from the
            // pages that succeeded is logged before CheckError sees the failure.
            AppUtils.CheckError(!string.IsNullOrEmpty(ErrorMsg), ErrorMsg);

            Log.Info(string.Format("淘宝账户【" + VisitorNick + "】 再次确认实际下载商品数量{0}", rs.Count));
            return rs;
        }

        /// <summary>
        /// 获取下载所有商品需要访问的任务数，只有大于200个商品才访问多次
        /// </summary>
        /// <param name="filterstr_name"></param>
        /// <param name="sellercid"></param>
        /// <param name="sessionkey"></param>
        /// <param name="topClient"></param>
        /// <returns></returns>
        private int GetProductTaskCount(string filterstr_name, string sellercid, string sessionkey, TopJsonRestClient topClient)
        {
            ItemsAllGetRequest req = new ItemsAllGetRequest();
            req.Fields = "outer_id";
            req.SellerCids = sellercid;
            req.Q = filterstr_name;
            // A single row of the same query (same seller cids and keyword) is requested, so that
            // only TotalResults matters.
            req.PageSize = 1;
            int before = Environment.TickCount;
            PageList<Item> items = topClient.ItemsAllGet(req, sessionkey);
            Log.Info(string.Format("淘宝账户【" + VisitorNick + "】获取下载所有商品任务数花费{0}",Environment.TickCount-before));

            Log.Info(string.Format("淘宝账户【" + VisitorNick + "】当前条件需要下载商品数量{0}", items.TotalResults));
            int count = 0;
            // The page count is a ceiling division by 200. For example, 450 results give 450 / 200
            // = 2 plus 1 for the remainder 50, so 3 pages; 400 give exactly 2; 0 give 0.
            if (items.TotalResults % 200 > 0)
            {
                count = Convert.ToInt32(items.TotalResults) / 200 + 1;
            }
            else
            {
                count = Convert.ToInt32(items.TotalResults) / 200;
            }
            Log.Debug(string.Format("淘宝账户【" + VisitorNick + "】下载商品所需要的任务数{0}", count));
            return count;
        }


        /// <summary>
        /// Handler for one item page. Items already in the table by NumIid are skipped, so
        /// overlapping pages do not make Add throw. Any exception is logged, its message is stored
        /// in ErrorMsg and false is returned.
        /// </summary>
        private bool ThreadDownProducts(object task)
        {
            try
            {
                TaskParam taskParam = (TaskParam)task;
                ItemsAllGetRequest req = (ItemsAllGetRequest)taskParam.requestParam;
                PageList<Item> items = taskParam.topClient.ItemsAllGet(req, taskParam.sessionKey);
                if (items.Content != null)
                {
                    foreach (Item item in items.Content)
                    {
                        if (!tempTaoBaoData.ContainsKey(item.NumIid))
                            tempTaoBaoData.Add(item.NumIid, item);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Info(ex);
                ErrorMsg = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// 开始下载订单处理
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool TheradDownOrders(object task)
        {
            // Handler for one page of sold trades. tempData carries the requested status text and
            // tempData2 the TradeType, both set in DownloadOrders.
            try
            {
                TaskParam taskParam = (TaskParam)task;
                TradesSoldGetRequest req = (TradesSoldGetRequest)taskParam.requestParam;
                PageList<Trade> lists = taskParam.topClient.TradesSoldGet(req, taskParam.sessionKey);
                string state = taskParam.tempData.ToString();
                TradeType type = (TradeType)taskParam.tempData2;
                string currentStatus = string.Empty;
                if (lists.Content != null)
                {
                    foreach (Trade item in lists.Content)
                    {
                        currentStatus = item.Status.ToLower();
                        // A trade_closed request was sent with no status filter, so closed trades
                        // are picked out here: trade_closed and trade_closed_by_taobao are kept
                        // and everything else is skipped.
                        if (state.ToLower() == "trade_closed" && (currentStatus != "trade_closed" && currentStatus != "trade_closed_by_taobao"))
                        {
                            continue;
                        }
                        else if (state == "" && (currentStatus != "trade_closed" && currentStatus != "trade_closed_by_taobao" && currentStatus != "wait_seller_send_goods" && currentStatus != "trade_finished" && currentStatus != "wait_buyer_pay"))
                        {
                            continue;
                        }
                        else if (type == TradeType.Normal && item.Type.ToLower() == TradeType.Cod.ToString().ToLower())
                        {
                            //如是非代销，但是是COD模式，代表这个订单是代销的订单，需要移除
                            continue;
                        }
                        // Trades are keyed by Tid. A Tid already in the table makes Add throw; the
                        // catch records the message in ErrorMsg, and the rest of this page is not
                        // added.
                        tempTaoBaoData.Add(item.Tid, item);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Info(ex);
                ErrorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 开始下载订单明细
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool ThreadDownOrderDetails(object task)
        {
            // Handler for one trade's full info. The type is normalized so that later code sees
            // either the COD text as returned or TradeType.Normal's name, and the trade is stored
            // by Tid in the table that DowloadOrderDetails cleared.
            try
            {
                TaskParam taskParam = (TaskParam)task;
                TradeFullinfoGetRequest req = (TradeFullinfoGetRequest)taskParam.requestParam;
                Trade resultTrade = taskParam.topClient.TradeFullinfoGet(req, taskParam.sessionKey);
                //Type只有两种：分销（COD）和非分销（Normal）
                if (resultTrade.Type.ToLower() != TradeType.Cod.ToString().ToLower())
                {
                    resultTrade.Type = TradeType.Normal.ToString();
                }
                tempTaoBaoData.Add(resultTrade.Tid, resultTrade);
                return true;
            }
            catch (Exception ex)
            {
                Log.Info(ex);
                ErrorMsg = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 淘宝数据转换为共享数据
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        private IHashObjectList ConvertItem(List<Item> items)
        {
            // Two things are prepared once for all items: the seller category list, used for
            // category names, and the configured property map, which decides which property titles
            // become mapped properties. Both are handed to every task through tempData and
            // tempData2.
            IHashObjectList prolist = new HashObjectList();
            try
            {
                TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
                string sessionkey = VisitorSessionKey;
                IHashObjectList arealist = GetSellerClass(VisitorNick);
                HashObject tbproperty = TaoBaoPropertyHelper.GetProperty();
                int begintime = Environment.TickCount;
                ArrayList list = new ArrayList();
                foreach (Item item in items)
                {
                    TaskParam taskParam = new TaskParam();
                    taskParam.topClient = client;
                    taskParam.sessionKey = sessionkey;
                    taskParam.tempData = arealist;
                    taskParam.tempData2 = tbproperty;
                    // The field list includes sku and props_name, which ThreadDownItem needs to
                    // build SKU rows, plus outer_id and approve_status for the codes and the
                    // category check.
                    taskParam.requestParam = new ItemGetRequest() { Fields = "num_iid,title,nick,cid,seller_cids,outer_id,pic_url,approve_status,sku,props_name,property_alias", Nick = item.Nick, NumIid = item.NumIid };
                    list.Add(taskParam);
                }
                // ErrorMsg and the table are reset only after the tasks are built. The items list
                // was copied out of the table earlier, so clearing it here does not touch the
                // input.
                ErrorMsg = string.Empty;
                tempTaoBaoData.Clear();
                if (list.Count != 0)
                {
                    TaskDispatcher disp = new TaskDispatcher(new TaskHandler(ThreadDownItem), list.ToArray());
                    disp.Execute();
                }
                Log.Info(string.Format("淘宝账户【" + VisitorNick + "】转换下载的所有商品花费{0}", Environment.TickCount - begintime));
                // A failure in any ThreadDownItem task sets ErrorMsg and is raised here. Any
                // exception raised here is caught below, logged and rethrown.
                AppUtils.CheckError(!string.IsNullOrEmpty(ErrorMsg), ErrorMsg);
                // The result holds one row per item without SKUs and one or more rows per item
                // with SKUs, in hashtable order rather than download order.
                foreach (HashObject item in tempTaoBaoData.Values)
                {
                    prolist.Add(item);
                }

                Log.Info(string.Format("淘宝账户【" + VisitorNick + "】 第二次再次确认实际下载商品数量{0}", prolist.Count));
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown with throw, which keeps its original stack
                // trace.
                Log.Info(ex);
                throw;
            }
            return prolist;
        }


        /// <summary>
        /// aimstr is a props_name string of entries pid:vid:title:value separated by ';'. For every
        /// entry that contains proper (one pid:vid pair of the SKU) and whose normalized title is
        /// not in downLoadProperty, the method appends _value to result[0] and _pid_vid to
        /// result[1]. Example: with aimstr 10:1:Color:Red;20:5:Size:M, proper 20:5, Color
        /// configured and Size not, result[0] is _M and result[1] is _20_5. The match is a
        /// substring test; with no match both entries stay null, which adds nothing when the caller
        /// concatenates them.
        /// </summary>
        private string[] getLastSkuName(string aimstr, string proper, HashObject downLoadProperty)
        {
            string[] result = new string[2];
            string[] ary = aimstr.Split(new char[] { ';' });
            string[] ary2 = null;
            foreach (string s in ary)
            {
                ary2 = s.Split(new char[] { ':' });
                // Every entry, matched or not, must have at least three ':'-separated parts, since
                // index 2 is read before the match test.
                string tmp_titile = EShopUtils.FormatPropTitle(ary2[2]);
                if (downLoadProperty.ContainsKey(tmp_titile)) continue;
                if (s.Contains(proper))
                {
                    result[0] += "_" + ary2[3];
                    result[1] += "_" + ary2[0] + "_" + ary2[1];
                }
            }
            return result;
        }


        /// <summary>
        /// Counterpart of getLastSkuName: it keeps the SKU properties whose normalized title is in
        /// downLoadProperty and returns them as pid_vid_cid entries joined by ';', skipping
        /// qty-factor pids and repeated pid_vid pairs. prop is the SKU's properties string, pid:vid
        /// pairs separated by ';', and an empty prop yields an empty result. Example: with aimstr
        /// 10:1:Color:Red;20:5:Size:M, prop 10:1;20:5, cid 50 and Color configured, the result is
        /// 10_1_50.
        /// </summary>
        private string GetPropertySkuStr(string cid, string aimstr, string prop, HashObject downLoadProperty, HashObject qtyFactorPids, string propertyAlias)
        {
            string[] tarr = aimstr.Split(new char[] { ';' });
            string[] ary = null;
            string[] spids = null;
            HashObject pids = new HashObject();
            string rs = string.Empty;
            if (prop == "") return rs;
            foreach (string s in tarr)
            {
                spids = prop.Split(new char[] { ';' });
                foreach (string s2 in spids)
                {
                    // Matching is a substring test of the props_name entry, so each entry is
                    // tested against every pid:vid pair of the SKU.
                    if (!s.Contains(s2)) continue;
                    ary = s.Split(new char[] { ':' });
                    //过滤掉QTY Factor这个属性值
                    if (qtyFactorPids.ContainsKey(ary[0])) continue;
                    var tmp_tilte = EShopUtils.FormatPropTitle(ary[2]);
                    if (downLoadProperty.ContainsKey(tmp_tilte))
                    {
                        if (pids.ContainsKey(ary[0] + "_" + ary[1])) continue;
                        pids.Add(ary[0] + "_" + ary[1], null);
                        rs += string.Format("{0}_{1}_{2};", ary[0], ary[1], cid);
                    }
                }
            }
            return rs.TrimEnd(new char[] { ';' });
        }

        /// <summary>
        /// 获取商品是否是Only one sku
        /// </summary>
        /// <param name="iid"></param>
        /// <returns></returns>
        public bool ItemHaveOnlyOneSku(long iid)
        {
            // Looks the item up by id and the visitor nick without a session key, requesting only
            // its SKUs.
            TopJsonRestClient client = new TopJsonRestClient(TaoBaoGetWay, AppKey, AppSecret);
            ItemGetRequest req = new ItemGetRequest();
            req.Fields = "sku";
            req.NumIid = iid;
            req.Nick = VisitorNick;
            Item obj = client.ItemGet(req);
            // A null Skus, as for an item with no SKUs, gives false.
            return obj.Skus != null && obj.Skus.Count == 1;
        }

        /// <summary>
        /// 淘宝跳回验证
        /// </summary>
        /// <param name="callbackUrl"></param>
        /// <returns></returns>
        public bool VerifyTopResponse(string callbackUrl)
        {
            // Delegates the callback check to TopUtils.VerifyTopResponse with the app secret from
            // configuration.
            return global::Taobao.Top.Api.Util.TopUtils.VerifyTopResponse(callbackUrl, AppSecret);
        }

        /// <summary>
        /// Handler for one item. It fetches the item in full, resolves its Taobao category
        /// (skipping the item when none is found) and its seller category names, then writes
        /// product rows into tempTaoBaoData under new ids from DbHelper.NewCuid.
        /// </summary>
        private bool ThreadDownItem(object task)
        {
            try
            {
                TaskParam taskParam = (TaskParam)task;
                ItemGetRequest req = (ItemGetRequest)taskParam.requestParam;
                IHashObjectList areaList = (HashObjectList)taskParam.tempData;
                Item item = taskParam.topClient.ItemGet(req, taskParam.sessionKey);
                HashObject downLoadproperty = (HashObject)taskParam.tempData2;
                // Qty-factor property ids are left out of both the built names and the mapped
                // properties.
                var qtyFactorPids = AppUtils.QtyFactorPids();
                HashObject activeproperty = new HashObject();
                Log.Debug("获取商品:" + item.Nick + "|iid:" + item.NumIid.ToString() + "的标准类目:" + item.Cid.ToString());
                // GetTaoBaoCat returns null only for a non-onsale item whose category lookup came
                // back empty; such an item is reported as done but produces no row.
                IHashObject catobj = GetTaoBaoCat(item.Cid.ToString(), item.ApproveStatus);
                if (catobj == null) return true;
                string sellercatstr = GetSellerCatNames(item.SellerCids, areaList);
                // Each SKU is split by property: configured titles go to activesku as pid_vid_cid
                // entries, and the others extend the product name with _value and skustr with
                // _pid_vid. SKUs that end up with the same name are merged into one row.
                if (item.Skus != null && item.Skus.Count > 0)//表示有SKU
                {
                    string _sellerproperty = item.PropsName;
                    string propertyAlias = item.PropertyAlias;
                    foreach (Sku skuitem in item.Skus)
                    {
                        string tmp_skuactive = GetPropertySkuStr(item.Cid.ToString(), _sellerproperty, skuitem.Properties, downLoadproperty, qtyFactorPids, propertyAlias);
                        HashObject producttemp = new HashObject();
                        producttemp["name"] = item.Title;
                        producttemp["skustr"] = "";
                        producttemp["activesku"] = tmp_skuactive;


                        string[] properties = skuitem.Properties.Split(new char[] { ';' });
                        foreach (string prostr in properties)
                        {
                            string pros = prostr.Split(new char[] { ':' })[0];
                            //过滤掉QTY Factor这个属性值
                            if (qtyFactorPids.ContainsKey(pros)) continue;
                            string[] skunames = getLastSkuName(_sellerproperty, prostr, downLoadproperty);
                            producttemp["name"] = (producttemp["name"]).ToString() + skunames[0];
                            producttemp["skustr"] = (producttemp["skustr"]).ToString() + skunames[1];
                        }


                        producttemp["id"] = DbHelper.NewCuid();
                        producttemp["properties"] = skuitem.Properties;
                        producttemp["sku"] = true;
                        producttemp["cid"] = item.Cid;


                        producttemp["sellercids"] = (item.SellerCids == null ? "" : item.SellerCids);

                        //是否生成外部Sku编码
                        producttemp["outer_id"] = taskParam.state == false ? "" : (string.IsNullOrEmpty(skuitem.OuterId) ? item.OuterId : skuitem.OuterId);

                        producttemp["pic_url"] = item.PicUrl;
                        producttemp["num_iid"] = item.NumIid;
                        #region 下载用前加/
                        producttemp["cname"] = catobj["name"];
                        producttemp["sellercname"] = sellercatstr;
                        #endregion
                        // An empty skustr means none of this SKU's properties was left for the
                        // name. The first such SKU ends the loop: one row is stored carrying the
                        // deduplicated mapped pairs of all SKUs of the item. Example: SKUs Color
                        // Red and Color Blue, with Color configured and cid 50, give t =
                        // 10_1_50;10_2_50; and activesku 10_1_50;10_2_50. Rows stored for earlier
                        // SKUs remain in the table.
                        if (string.IsNullOrEmpty(producttemp["skustr"].ToString()))
                        {
                            string t = string.Empty;
                            for (int i = 0; i <= item.Skus.Count - 1; i++)
                            {
                                var v = GetPropertySkuStr(item.Cid.ToString(), _sellerproperty, item.Skus[i].Properties, downLoadproperty, qtyFactorPids, propertyAlias);
                                if (v != "")
                                {
                                    t = t + v + ";";
                                }
                            }
                            producttemp["activesku"] = DistinctPidVid(t);
                            tempTaoBaoData.Add(producttemp["id"].ToString(), producttemp);
                            break;
                        }
                        else
                        {
                            // Rows are merged by built name within this item. The first SKU with a
                            // given name is stored, and a later one with the same name only adds
                            // its activesku to that row. Example: Size M in Red, then Size M in
                            // Blue, with Color configured: the first row holds 10_1_50, and the
                            // second adds 10_2_50, giving 10_1_50;10_2_50 after deduplication.
                            if (!activeproperty.ContainsKey(producttemp["name"].ToString()))
                            {

                                activeproperty.Add(producttemp["name"].ToString(), producttemp);
                                tempTaoBaoData.Add(producttemp["id"].ToString(), producttemp);
                            }
                            else
                            {
                                var productExists = activeproperty[producttemp["name"].ToString()] as HashObject;
                                string t = productExists["activesku"].ToString();
                                if (producttemp["activesku"].ToString() != "")
                                {
                                    if (t != "") t = t + ";" + producttemp["activesku"].ToString();
                                    else t = producttemp["activesku"].ToString();

                                }
                                // productExists and the table entry under its id are the same
                                // object stored by the Add above, so updating either changes the
                                // stored row.
                                var tempData = tempTaoBaoData[productExists["id"].ToString()] as HashObject;
                                tempData["activesku"] = DistinctPidVid(t);
                            }
                        }


                    }

                }
                else
                {
                    // An item without SKUs yields one row with sku set to false and empty SKU
                    // fields.
                    HashObject producttemp = new HashObject();
                    producttemp["name"] = item.Title;
                    producttemp["id"] = DbHelper.NewCuid();
                    producttemp["skustr"] = "";
                    producttemp["activesku"] = "";
                    producttemp["properties"] = "";
                    producttemp["sku"] = false;
                    producttemp["outer_id"] = taskParam.state == false ? "" : (item.OuterId);
                    producttemp["cid"] = item.Cid;
                    producttemp["sellercids"] = (item.SellerCids == null ? "" : item.SellerCids);
                    producttemp["pic_url"] = item.PicUrl;
                    producttemp["num_iid"] = item.NumIid;
                    #region 下载用前加/
                    producttemp["cname"] = catobj["name"];
                    producttemp["sellercname"] = sellercatstr;
                    #endregion
                    tempTaoBaoData.Add(producttemp["id"].ToString(), producttemp);
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.Info(ex);
                ErrorMsg = ex.Message;
                return false;
            }
        }


        /// <summary>
        /// Removes empty and repeated ';'-separated entries while keeping first-seen order.
        /// Example: a;b;;a; becomes ;a;b during the loop and a;b after the leading ';' is trimmed;
        /// an empty input returns an empty string.
        /// </summary>
        private static string DistinctPidVid(string activeSku)
        {
            var skus = activeSku.Split(';');
            var rs = string.Empty;
            var dict = new HashObject();
            foreach (var sku in skus)
            {
                if (sku == "" || dict.ContainsKey(sku)) continue;
                dict.Add(sku, null);
                rs = rs + ';' + sku;

            }
            return rs.Trim(new char[] { ';' });
        }




        /// <summary>
        /// 构建成交记录清单
        /// </summary>
        /// <param name="list"></param>
        /// <param name="topClient"></param>
        /// <returns></returns>
        private IHashObjectList BuildTradeList(List<Trade> list, TopJsonRestClient topClient)
        {
            // Turns each full trade into an order hash with a details list, one detail per order
            // line. The qty-factor ids and the item-to-category relation are loaded once per call,
            // while the property map and its value lookup are fetched again for each trade.
            IHashObjectList rs = new HashObjectList();
            HashObject qtyFactorPids = AppUtils.QtyFactorPids();
            HashObject ptyperelation = GetPtypeReation();
            string state = string.Empty;
            string pname = string.Empty;
            int currentIndex = 0;
            foreach (Trade trade in list)
            {
                HashObject order = new HashObject();
                IHashObjectList details = new HashObjectList();
                // Reset for each trade so that only its first order line carries the trade's
                // freight, seller memo and buyer message.
                currentIndex = 0;
                HashObject property = TaoBaoPropertyHelper.GetProperty();
                HashObject propertyvalue = TaoBaoPropertyHelper.GetPropertyValuesByKey();
                if (trade.Orders != null)
                {
                    foreach (Order item in trade.Orders)
                    {
                        HashObject detail = new HashObject();
                        //默认QTYFactor设置为1
                        detail["qtyfactor"] = 1;
                        detail["num_iid"] = item.Num_iid;
                        string skustr = string.Empty;
                        pname = "";
                        var standarkey = ptyperelation.ContainsKey(item.Num_iid) ? ptyperelation.GetValue<int>(item.Num_iid) : -1;
                        if (item.SkuPropertiesName != null)
                        {
                            // SkuPropertiesName holds title:value text only, so the SKU is fetched
                            // to get its pid:vid pairs. The two lists are paired by position, so
                            // they must list the same properties in the same order, and strValue
                            // must be at least as long as strType.
                            ItemSkuGetRequest req_itemsku = new ItemSkuGetRequest();
                            req_itemsku.Nick = VisitorNick;
                            req_itemsku.SkuId = long.Parse(item.SkuId);
                            req_itemsku.NumIid = long.Parse(item.Num_iid);
                            req_itemsku.Fields = "sku_id,properties";
                            Sku skuobj = topClient.ItemSkuGet(req_itemsku, VisitorSessionKey);

                            // A trailing ';' is trimmed first so that splitting does not produce
                            // an empty last entry.
                            item.SkuPropertiesName = item.SkuPropertiesName.TrimEnd(new char[] { ';' });
                            string[] strType = item.SkuPropertiesName.Split(new char[] { ';' });
                            string[] strValue = skuobj.Properties.Split(new char[] { ';' });
                            for (int i = 0; i < strType.Length; i++)
                            {
                                string[] strTypes = strType[i].Split(new char[] { ':' });
                                string[] strValues = strValue[i].Split(new char[] { ':' });
                                strTypes[0] = EShopUtils.FormatPropTitle(strTypes[0]);
                                // The qty-factor value is its display text with every X removed,
                                // so X3 becomes 3. That value then scales the quantity and unit
                                // price below.
                                if (qtyFactorPids.ContainsKey(strValues[0]))
                                {
                                    detail["qtyfactor"] = strTypes[1].Replace("X", "");
                                }
                                else if (property.ContainsKey(strTypes[0]))
                                {
                                    // Configured properties go to prop{id} and prop{id}name, where
                                    // id comes from the property map. The value id is looked up by
                                    // pid_vid and defaults to 0 when unknown.
                                    string key = ((HashObject)property[strTypes[0]])["id"].ToString();
                                    var tmpKey = strValues[0] + "_" + strValues[1];
                                    detail[string.Format("prop{0}", key)] = propertyvalue.ContainsKey(tmpKey) ? propertyvalue[tmpKey] : 0;
                                    detail[string.Format("prop{0}name", key)] = strTypes[1];
                                }
                                else
                                {
                                    // Other properties extend the product name with _value and
                                    // skustr with pid_vid pairs joined by '_', with no leading
                                    // underscore.
                                    pname = pname + "_" + strTypes[1];
                                    skustr = skustr + (skustr == "" ? "" : "_") + strValues[0] + "_" + strValues[1];
                                }

                            }
                            // skustr is set only for lines with a SKU. Lines without one have no
                            // skustr key, and BuildTaobaoPidsVids reads it with an empty default.
                            detail["skustr"] = skustr;

                        }
                        //优先检查是否是Only One Sku，是则将My商品编码加入
                        if (string.IsNullOrEmpty(item.OuterSkuId) && !string.IsNullOrEmpty(item.OuterIid))
                        {
                            detail["usercode"] = (item.OuterIid);
                        }
                        else
                        {
                            // Reached when the SKU has its own code or the item has none; with
                            // both empty, usercode takes the SKU's empty or null value.
                            detail["usercode"] = (item.OuterSkuId);
                        }
                        detail["pfullname"] = (item.Title + pname);
                        // Quantity is scaled by the qty factor, and the unit price divides the
                        // line total by that scaled quantity. Example: TotalFee 60, Num 2 and qty
                        // factor 3 give assqty 6 and assdpprice 60 / 6 = 10. A Num of 0 makes the
                        // decimal division throw DivideByZeroException.
                        detail["assdpprice"] = Convert.ToDecimal(item.TotalFee) / ((decimal)item.Num * detail.GetValue<decimal>("qtyfactor"));
                        detail["assqty"] = item.Num * detail.GetValue<decimal>("qtyfactor");
                        detail["total"] = item.TotalFee;
                        detail["picurl"] = item.PicPath;
                        detail["sellerflag"] = trade.SellerFlag;
                        // Afterwards prop1 to prop3 and their name keys are always present as
                        // strings, empty when the SKU did not set them.
                        detail["prop1"] = detail.ContainsKey("prop1") ? detail["prop1"].ToString() : "";
                        detail["prop2"] = detail.ContainsKey("prop2") ? detail["prop2"].ToString() : "";
                        detail["prop3"] = detail.ContainsKey("prop3") ? detail["prop3"].ToString() : "";
                        detail["prop1name"] = detail.ContainsKey("prop1name") ? detail["prop1name"].ToString() : "";
                        detail["prop2name"] = detail.ContainsKey("prop2name") ? detail["prop2name"].ToString() : "";
                        detail["prop3name"] = detail.ContainsKey("prop3name") ? detail["prop3name"].ToString() : "";
                        if (currentIndex == 0)
                        {
                            detail["customerfreightfee"] = (trade.PostFee == null) ? 0 : Convert.ToDecimal(trade.PostFee);
                            detail["sellermemo"] = string.IsNullOrEmpty(trade.SellerMemo) ? "" : trade.SellerMemo;
                            detail["buyermessage"] = string.IsNullOrEmpty(trade.BuyerMessage) ? "" : trade.BuyerMessage;
                        }
                        else
                        {
                            detail["customerfreightfee"] = 0;
                            detail["sellermemo"] = "";
                            detail["buyermessage"] = "";
                        }
                        currentIndex += 1;
                        detail["comment"] = "";
                        detail["eshoporderno"] = trade.Tid;
                        details.Add(detail);
                    }
                }
                state = trade.Status.ToLower();
                order["details"] = details;
                order["eshopname"] = VisitorNick;
                order["customershopaccount"] = trade.BuyerNick;
                order["customerzipcode"] = trade.ReceiverZip;
                order["freighttype"] = trade.ShippingType;
                order["tradetype"] = trade.Type;
                // The order total excludes postage: it is the payment minus the post fee.
                order["total"] = Convert.ToDecimal(trade.Payment) - Convert.ToDecimal(trade.PostFee);
                order["customerpayaccount"] = trade.BuyerAlipayNo;
                order["customerreceiver"] = trade.ReceiverName;
                order["customerprovince"] = trade.ReceiverState;
                order["customercity"] = trade.ReceiverCity;
                order["customerdistrict"] = trade.ReceiverDistrict;
                order["customeraddress"] = trade.ReceiverAddress;
                order["customerphone"] = trade.ReceiverPhone == null ? "" : trade.ReceiverPhone;
                order["customermobile"] = trade.ReceiverMobile == null ? "" : trade.ReceiverMobile;
                order["customeremail"] = trade.BuyerEmail == null ? "" : trade.BuyerEmail;
                order["customerfreightfee"] = (trade.PostFee == null) ? 0 : Convert.ToDecimal(trade.PostFee);
                order["date"] = Convert.ToDateTime(trade.Created);
                order["qty"] = trade.Orders.Count;
                // Status text mapping: both closed states map to the closed label,
                // wait_seller_send_goods to the paid label, wait_buyer_pay to the unpaid label,
                // and any other status, trade_finished included, to the completed label.
                order["state"] = state == "trade_closed" ? "交易已关闭" : state == "trade_closed_by_taobao" ? "交易已关闭" : state == "wait_seller_send_goods" ? "买家已付款" : state == "wait_buyer_pay" ? "买家未付款" : "交易完成";
                order["eshoporderno"] = trade.Tid;
                rs.Add(order);
            }
            // The pid and vid lists are derived from each detail's skustr after all orders are
            // built.
            BuildTaobaoPidsVids(rs);
            return rs;
        }

        /// <summary>
        /// Sets taobao_pids and taobao_vids on every detail, as empty strings when skustr is empty.
        /// Example: skustr 10_1_20_5 gives pids 10,20 and vids 1,5. An odd trailing part, as in
        /// 10_1_20, is dropped, giving pids 10 and vids 1.
        /// </summary>
        private void BuildTaobaoPidsVids(IHashObjectList orderList)
        {
            foreach (IHashObject item in orderList)
            {
                foreach (IHashObject product in (IList)item["details"])
                {
                    var pids = string.Empty;
                    var vids = string.Empty;

                    var skustr = product.GetValue<string>("skustr", string.Empty);

                    if (!string.IsNullOrEmpty(skustr))
                    {

                        // skustr holds pid_vid pairs joined by '_'; a leading underscore is
                        // trimmed first so that index 0 holds the first pid.
                        var st = skustr.TrimStart(new char[] { '_' }).Split(new char[] { '_' });

                        // The loop steps by two over the whole array and appends each pid/vid
                        // pair to the result.
                        for (int i = 0; i + 1 < st.Length; i += 2)
                        {
                            pids += st[i] + ",";
                            vids += st[i + 1] + ",";
                        }
                        pids = pids.TrimEnd(new char[] { ',' });
                        vids = vids.TrimEnd(new char[] { ',' });
                    }
                    product["taobao_pids"] = pids;
                    product["taobao_vids"] = vids;
                }
            }
        }
        /// <summary>
        /// Single-row version of the same conversion, reading skustr from the given hash; a skustr
        /// of _10_1 gives pids 10 and vids 1.
        /// </summary>
        private void BuildTaobaoPidsVids(IHashObject item)
        {
            var pids = string.Empty;
            var vids = string.Empty;
            if (item.GetValue<string>("skustr") != "")
            {
                var st = item.GetValue<string>("skustr").TrimStart(new char[] { '_' }).Split(new char[] { '_' });
                // Same pairing as the list overload: stride two over the whole array, appending
                // each pair.
                for (int i = 0; i + 1 < st.Length; i += 2)
                {
                    pids += st[i] + ",";
                    vids += st[i + 1] + ",";
                }
                pids = pids.TrimEnd(new char[] { ',' });
                vids = vids.TrimEnd(new char[] { ',' });
            }
            item["taobao_pids"] = pids;
            item["taobao_vids"] = vids;

        }
        /// <summary>
        /// 获取分类信息
        /// </summary>
        /// <param name="sellerCids"></param>
        /// <param name="sellercatlist"></param>
        /// <returns></returns>
        private string GetSellerCatNames(string sellerCids, IHashObjectList sellercatlist)
        {
            // sellerCids is a comma list in which empty parts and -1 are ignored. Names are
            // collected in the order of the seller category list, not of sellerCids, and joined by
            // commas. Example: cids 3,-1,,7 against a list that holds 7 before 3 give name7,name3.
            // A null input gives an empty string.
            if (sellerCids == null) return "";
            string rs = string.Empty;
            string[] cidlist = sellerCids.Split(',');
            IHashObject tmp_catindex = new HashObject(); //分类总是重复，加索引
            foreach (string cid in cidlist)
            {
                if (cid.Equals(string.Empty) || cid.Equals("-1")) continue;
                tmp_catindex.Add(cid, "");
            }
            foreach (IHashObject tagobj in sellercatlist)
            {
                if ((AppUtils.FetchValue<string>(tagobj, "cid")).Equals(string.Empty)) { continue; };
                if (tmp_catindex.ContainsKey(AppUtils.FetchValue<string>(tagobj, "cid")))
                    rs += AppUtils.FetchValue<string>(tagobj, "name") + ",";
            }
            // The trailing comma is removed only when at least one name matched.
            if (rs.Length > 0)
                rs = rs.Substring(0, rs.Length - 1);
            return rs;
        }

        /// <summary>
        /// 获取产品与分类的关系
        /// </summary>
        /// <returns></returns>
        private HashObject GetPtypeReation()
        {
            // Loads, for the current profile, a map from the Taobao item id as a string to the
            // category id. When an item id appears more than once, the first row read wins. The
            // using block disposes the DbHelper once the map is built.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string strsql = "select taobao_iid,taobao_cid from ptype_relation where profileid=@profileid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObjectList list = dbHelper.Select(strsql);
                HashObject ptyperelation = new HashObject();
                foreach (var item in list)
                {
                    if (!ptyperelation.ContainsKey(item.GetValue<string>("taobao_iid"))) ptyperelation.Add(item.GetValue<string>("taobao_iid"), item.GetValue<int>("taobao_cid"));
                }
                return ptyperelation;
            }

        }
        /// <summary>
        /// 将配置的TaobaoApikey和TaobaoSecretKey设置到Session
        /// </summary>
        private void BuildTaobaoAppParams()
        {
            // Both values are written only when the session has no AppKey or an empty one, so an
            // existing pair is left as it is; the secret is not checked separately.
            if (AppUtils.CurrentSession["AppKey"] == null || AppUtils.CurrentSession["AppKey"].ToString() == "")
            {
                AppUtils.CurrentSession["AppKey"] = System.Configuration.ConfigurationManager.AppSettings["taobaoAppkey"].ToString();
                AppUtils.CurrentSession["AppSecret"] = System.Configuration.ConfigurationManager.AppSettings["taobaoAppSecret"].ToString();
            }
        }

        private string AppKey
        {
            get
            {
                return appKey;
            }
        }

        private string AppSecret
        {
            get
            {
                return appSecret;
            }
        }

        /// <summary>
        /// 取得淘宝网关
        /// </summary>
        private string TaoBaoGetWay
        {
            // Read from configuration on every access, so each client construction uses the
            // current taobaoGetWay setting.
            get { return System.Configuration.ConfigurationManager.AppSettings["taobaoGetWay"].ToString(); }
        }
        /// <summary>
        /// 检查是否存在淘宝API配置，不存在则抛出异常
        /// </summary>
        private void CheckTaobaoApiConfig()
        {
            // The checks run in a fixed order, app URL, key, secret and gateway, so only the first
            // empty setting is reported.
            string url = System.Configuration.ConfigurationManager.AppSettings["taobaoAppUrl"].ToString();
            string key = System.Configuration.ConfigurationManager.AppSettings["taobaoAppkey"].ToString();
            string secret = System.Configuration.ConfigurationManager.AppSettings["taobaoAppSecret"].ToString();
            string getway = System.Configuration.ConfigurationManager.AppSettings["taobaoGetWay"].ToString();
            if (string.IsNullOrEmpty(url)) throw new Exception("未配置淘宝应用检查地址");
            if (string.IsNullOrEmpty(key)) throw new Exception("未配置淘宝应用关键码");
            if (string.IsNullOrEmpty(secret)) throw new Exception("未配置淘宝应用安全码");
            if (string.IsNullOrEmpty(getway)) throw new Exception("未配置淘宝应用网关");
        }


        private List<Trade> DowloadOrderDetails(TopJsonRestClient topClient, string sessionkey, List<Trade> tradeList)
        {
            List<Trade> list = new List<Trade>();
            ArrayList taskList = new ArrayList();
            // The table still holds the list-phase trades, which were already copied into
            // tradeList, so clearing it here leaves only full-info results.
            tempTaoBaoData.Clear();

            {
                for (int i = 0; i < tradeList.Count; i++)
                {
                    TaskParam taskParam;
                    taskParam = new TaskParam();
                    taskParam.topClient = topClient;
                    taskParam.sessionKey = sessionkey;
                    // One full-info request is made per trade id. The field list includes orders,
                    // which BuildTradeList reads for the order lines.
                    taskParam.requestParam = new TradeFullinfoGetRequest()
                    {
                        Fields = "seller_nick, buyer_nick, title, type, created, sid, tid, seller_rate, buyer_rate, status, payment, discount_fee, adjust_fee, post_fee, total_fee, pay_time, end_time, modified, consign_time, buyer_obtain_point_fee, point_fee, real_point_fee, received_payment, commission_fee, buyer_memo, seller_memo, alipay_no, buyer_message, pic_path, iid, num, price, buyer_alipay_no, receiver_name, receiver_state, receiver_city, receiver_district, receiver_address, receiver_zip, receiver_mobile, receiver_phone, buyer_email, seller_alipay_no, seller_mobile, seller_phone, seller_name, seller_email, available_confirm_fee, has_post_fee, timeout_action_time, snapshot_url, cod_fee, cod_status, shipping_type, trade_memo, is_3D,buyer_flag,seller_flag ,orders",
                        Tid = tradeList[i].Tid
                    };
                    taskList.Add(taskParam);
                }
                if (taskList.Count != 0)
                {
                    TaskDispatcher disp = new TaskDispatcher(new TaskHandler(ThreadDownOrderDetails), taskList.ToArray());
                    int begintime = Environment.TickCount;
                    disp.Execute();
                }
            }

            // Every detail call that failed is missing from this list. Nothing is thrown here;
            // the caller checks ErrorMsg afterwards.
            foreach (object trade in tempTaoBaoData.Values)
            {
                list.Add((Trade)trade);
            }

            return list;


        }

        private List<Trade> DownloadOrders(string begindate, string enddate, string buyer, string state, TradeType type,
            TopJsonRestClient topClient, string sessionkey, int count)
        {
            ArrayList taskList = new ArrayList();

            // Pages are numbered from 1 with size 100, the same size GetDowloadOrdersTaskCount
            // divides by. Each task carries the filters so that TheradDownOrders can apply the
            // status and type checks that the API request leaves out.
            for (int i = 1; i <= count; i++)
            {
                TaskParam taskParam = new TaskParam();
                taskParam.topClient = topClient;
                taskParam.sessionKey = sessionkey;
                taskParam.tempData = state;
                taskParam.tempData2 = type;
                // Type is sent only for COD requests. A Normal request sends an empty type and
                // relies on the handler to drop COD trades. A trade_closed request is sent without
                // a status and filtered in the handler.
                taskParam.requestParam = new TradesSoldGetRequest()
                {
                    Fields = "tid,status",
                    BuyerNick = buyer,
                    StartCreated = Convert.ToDateTime(begindate),
                    EndCreated = Convert.ToDateTime(enddate),
                    Type = type == TradeType.Cod ? type.ToString() : "",
                    Status = state.ToLower() == "trade_closed" ? "" : state,
                    PageNo = i,
                    PageSize = 100
                };
                taskList.Add(taskParam);
            }
            if (taskList.Count != 0)
            {
                TaskDispatcher disp = new TaskDispatcher(new TaskHandler(TheradDownOrders), taskList.ToArray());
                disp.Execute();
            }
            List<Trade> list = new List<Trade>();
            // The returned list is read from tempTaoBaoData after the dispatch, in hashtable
            // order.
            foreach (object trade in tempTaoBaoData.Values)
            {
                list.Add((Trade)trade);
            }
            return list;
        }


        /// <summary>
        /// Uses the same buyer, date, type and status filters as DownloadOrders with a page size of
        /// 1, so TotalResults matches the pages that will be requested. The page count is a ceiling
        /// division by 100: 250 trades give 2 plus 1 for the remainder 50, so 3 pages; 200 give 2;
        /// 0 give no pages, and nothing is dispatched.
        /// </summary>
        private static int GetDowloadOrdersTaskCount(string begindate, string enddate, string buyer, string state, TradeType type, TopJsonRestClient topClient, string sessionkey)
        {
            TradesSoldGetRequest req = new TradesSoldGetRequest();
            Trade trade = new Trade();
            req.Fields = "tid";
            req.PageSize = 1;
            req.BuyerNick = buyer;
            req.StartCreated = Convert.ToDateTime(begindate);
            req.EndCreated = Convert.ToDateTime(enddate);
            req.Type = type == TradeType.Cod ? type.ToString() : "";
            req.Status = state.ToLower() == "trade_closed" ? "" : state;//TRADE_CLOSED是不支持查询的状态
            PageList<Trade> resultTrade = topClient.TradesSoldGet(req, sessionkey);
            int count = 0;
            if (resultTrade.TotalResults % 100 > 0)
            {
                count = Convert.ToInt32(resultTrade.TotalResults) / 100 + 1;
            }
            else
            {
                count = Convert.ToInt32(resultTrade.TotalResults) / 100;
            }
            return count;
        }
    }
}
