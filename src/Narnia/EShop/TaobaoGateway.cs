/*
 * Wraps the Taobao open platform client for the shop module. The constructor picks the gateway,
 * app key and app secret from application settings, and callers set TaobaoAccount and
 * TaobaoSessionKey before the calls that read them. Most methods build a fresh REST client or
 * accessor from these values on every call, fill in one request and map the response into
 * HashObject, DataTable or list types. Request signing and login checks are computed locally with
 * MD5 over the app key and secret. Apart from these configuration and session fields, nothing is
 * kept between calls.
 */
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using System.Security.Cryptography;

using System.Data;
using System.Xml;

using log = Carpa.Logging.Log;
using Carpa.Web.Script;
using Carpa.Extensions;
using Carpa.Web;
using NarniaUtils;

using Taobao.Top.Api;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Response;
using Taobao.Top.Api.Util;

namespace Narnia.EShop
{
    public class TaobaoGateway
    {
        /// <summary>
        /// The gateway endpoint, app key and secret are read once in the constructor and passed to
        /// every client and accessor this class creates.
        /// </summary>
        public string taobaoGetway;
        public string taobaoAppKey;
        public string taobaoAppSecret;

        /// <summary>
        /// Callers set these through TaobaoAccount and TaobaoSessionKey, and several calls below
        /// read them, so they must be assigned before those calls.
        /// </summary>
        private string taobaoAccount;
        private string taobaoSessionKey;

        public TaobaoGateway()
        {
            taobaoGetway = ConfigurationManager.AppSettings["TaobaoGetway"];

            //淘宝设置
            if (AppUtils.EShopPublish)
            {
                if (ProductController.IsT5Own)
                {
                    taobaoAppKey = ConfigurationManager.AppSettings["taobaoAppkeyT5Own"];
                    taobaoAppSecret = ConfigurationManager.AppSettings["taobaoAppSecretT5Own"];
                }
                else
                {
                    taobaoAppKey = ConfigurationManager.AppSettings["TaobaoAppKey"];
                    taobaoAppSecret = ConfigurationManager.AppSettings["TaobaoAppSecret"];
                }
            }
            else
            {
                taobaoAppKey = ConfigurationManager.AppSettings["TaobaoAppKey_test"];
                taobaoAppSecret = ConfigurationManager.AppSettings["TaobaoAppSecret_test"];
            }
        }

        /// <summary>
        /// 取淘宝站内退出URL
        /// </summary>
        /// <returns></returns>
        public string GetTaobaoLogoffUrl()
        {
            // The sign is computed from the entries added before it and appended only afterwards,
            // so it never becomes part of its own input. The timestamp uses server local time.
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("sign_method", "md5");
            parameters.Add("app_key", taobaoAppKey);

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            parameters.Add("timestamp", timestamp);

            string sign = SignTopRequest(parameters, taobaoAppSecret);
            parameters.Add("sign", sign);

            // Pairs are joined as key=value with '&' and without URL encoding.
            StringBuilder result = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in parameters)
            {
                if (result.Length > 0) result.Append('&');
                result.Append(string.Format("{0}={1}", kv.Key, kv.Value));
            }

            return "http://container.api.taobao.com/container/logoff?" + result.ToString();
        }

        public void VerfiyLoginParams(string top_session, string top_parameters, string sign)
        {
            IDictionary<string, string> parameters = new Dictionary<string, string>();
            string appKey = taobaoAppKey;
            string appSecret = taobaoAppSecret;

            // The expected sign is the Base64 of the MD5 of the UTF-8 string appKey +
            // top_parameters + top_session + appSecret, unlike SignTopRequest's hex output. Any
            // mismatch, including a null sign, throws, and success returns nothing.
            string source = appKey + top_parameters + top_session + appSecret;
            MD5 md5 = MD5.Create();
            byte[] encodeResult = md5.ComputeHash(Encoding.UTF8.GetBytes(source));
            string code = Convert.ToBase64String(encodeResult);

            if(sign != code)
                throw new Exception("非法访问！");
        }

        /// <summary>
        /// Sorts entries by key with the default string comparer and drops pairs with an empty key
        /// or value. It concatenates the rest as key then value, wraps them in the secret on both
        /// sides and hashes the result. For example, secret S with {b:2, a:1} hashes "Sa1b2S".
        /// </summary>
        private string SignTopRequest(IDictionary<string, string> parameters, string secret)
        {
            IDictionary<string, string> sortedParams = new SortedDictionary<string, string>(parameters);
            IEnumerator<KeyValuePair<string, string>> dem = sortedParams.GetEnumerator();

            StringBuilder query = new StringBuilder(secret);

            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    query.Append(key).Append(value);
                }
            }

            query.Append(secret);
            MD5 md5 = MD5.Create();
            byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));

            StringBuilder result = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // ToString("X") gives a single digit for bytes under 16, so a zero is padded in
                // front. For example, 0x0A becomes "0A", which makes the result 32 uppercase hex
                // characters.
                string hex = bytes[i].ToString("X");
                if (hex.Length == 1)
                {
                    result.Append("0");
                }
                result.Append(hex);
            }
            return result.ToString();
        }

        #region 淘宝帐号设置
        /// <summary>
        /// Plain holders for the seller account and session key. Nothing here checks their values.
        /// </summary>
        public string TaobaoAccount
        {
            get { return taobaoAccount; }
            set { taobaoAccount = value; }
        }

		public string TaobaoSessionKey
		{
			get { return taobaoSessionKey; }
			set { taobaoSessionKey = value; }
		}
        #endregion

        #region 淘宝功能
        //下载商品属性
        public Dictionary<string, List<Sku>> DownloadPTypesProp(string[] num_iids)
        {
            // Each download wrapper builds a new accessor per call from the gateway settings and
            // passes TaobaoAccount and TaobaoSessionKey, in that order, as its last two arguments.
            string sessionKey = TaobaoAccount;
            string nick = TaobaoSessionKey;

            TaobaoCatPropsAccessor accessor = new TaobaoCatPropsAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, sessionKey, nick);
            return accessor.DownloadTaobaoPtypeProp(num_iids);
        }

        //下载商品摘要信息
        public List<EShopPType> DownloadPTypeDigests(string approveStatus, string filterstr_sellercname, string filterstr_name)
        {
            string sessionKey = TaobaoAccount;
            string nick = TaobaoSessionKey;

            TaobaoPTypesAccessor accessor = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, sessionKey, nick);

            // The accessor takes the name filter before the seller category filter, the reverse of
            // this method's parameter order.
            return accessor.DownloadPTypeDisgests(approveStatus, filterstr_name, filterstr_sellercname);
        }

        public List<Narnia.EShop2.EShopPType> GetSinglePtypeDigest(string[] num_iids)
        {
            string sessionKey = TaobaoAccount;
            string nick = TaobaoSessionKey;

            TaobaoPTypesAccessor accessor = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, sessionKey, nick);

            return accessor.GetSinglePtypeDigest(num_iids);
        }

        //下载商品信息
        public List<EShopPType> DownloadPTypes(string[] num_iids, string nick, out ArrayList errors)
        {
            string sessionKey = TaobaoAccount;
            string nicks = TaobaoSessionKey;

            // The accessor fills errors through the out parameter, and the nick argument is
            // forwarded to the accessor separately from the session values.
            TaobaoPTypesAccessor accessor = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, sessionKey, nicks);
            return accessor.DownloadPTypes(num_iids, nick, out errors);
        }

        public List<EShopPType> DownloadSingelPType(string num_iid,string nick)
        {
            string sessionKey = TaobaoAccount;
            string nicks = TaobaoSessionKey;

            TaobaoPTypesAccessor accessor = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, sessionKey, nicks);
            return accessor.DownloadSingelPType(num_iid, nick);
        }

        public List<EShopPType> DownloadPTypes(string[] num_iids)
        {
            // Forwards a null nick. The errors list the accessor returns is not passed back to
            // this method's caller.
            ArrayList errors = ArrayList.Synchronized(new ArrayList());
            return DownloadPTypes(num_iids, null, out errors);
        }

        //下载订单
        public List<EShopOrder> DownloadOrders(string begindate, string enddate, string status, TaobaoOrdersAccessor.FilterEShopOrderHandler filterHandler)
        {
            // Which downloaded orders are kept is decided by filterHandler inside the accessor.
            TaobaoOrdersAccessor accessor = new TaobaoOrdersAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, TaobaoSessionKey);

            return accessor.DownloadEShopOrders(begindate, enddate, status, filterHandler);
        }

        //淘宝订单检查
        public bool CheckOrderExist(string tradeid)
        {
            TaobaoOrdersAccessor accessor = new TaobaoOrdersAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, TaobaoSessionKey);

            return accessor.CheckOrderExist(tradeid);
        }
        
        //下载订单
        public List<EShopOrder> DownLoadOrdersAppraise(string begindate, string enddate, string status , int buyappraise)
        {
            // Downloads through the appraisal accessor, which also takes the buyer appraisal
            // filter buyappraise.
            TaobaoOrdersAppraise accessor = new TaobaoOrdersAppraise(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, TaobaoSessionKey);

            return accessor.DownloadEShopOrders(begindate, enddate, status, buyappraise);
        }

         
        public IHashObjectList DownloadAreas()
        {
            // Area lookup sends no session key. Each returned area becomes one row with keys id,
            // name, parentid, type and zip.
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            AreasGetRequest req = new AreasGetRequest();
            req.Fields = "id,name,parent_id,type";

            PageList<global::Taobao.Top.Api.Domain.Area> areas = tc.AreasGet(req);

            HashObjectList result = new HashObjectList();
            IHashObject row;

            foreach (global::Taobao.Top.Api.Domain.Area h in areas.Content)
            {
                row = new HashObject();
                row["id"] = h.Id;
                row["name"] = h.Name;
                row["parentid"] = h.Parent_Id;
                row["type"] = h.Type;
                row["zip"] = h.Zip;

                result.Add(row);
            }
            return result;
        }

        //下载taobao类目属性及属性值。
        public Dictionary<string, List<EShopPTypeProp>> DownloadTaobaoCatProps(string[] cids)
        {
            TaobaoCatPropsAccessor accessor = new TaobaoCatPropsAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, TaobaoSessionKey);
            return accessor.DownloadTaobaoCatProps(cids);
        }

        public Dictionary<string, IHashObjectList> DownloadTaobaoCatePropValues(string[] cids)
        {
            TaobaoCatPropsAccessor accessor = new TaobaoCatPropsAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, TaobaoSessionKey);
            return accessor.DownloadTaobaoCatPropValues(cids);
        }

        public string SendShopRegisterInfo(string nickName, DateTime beginDate, DateTime endDate,string outer_tradeId)
        {
            // Registration goes through a dynamic request on the XML client, so the response is
            // read with XPath rather than a typed model.
            TopXmlRestClient tc = new TopXmlRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            DynamicTopRequest dr = new DynamicTopRequest("taobao.tp.subsc.add");
            dr.AddTextParameter("nick", nickName);
            dr.AddTextParameter("order_start_time", beginDate);
            dr.AddTextParameter("order_end_time", endDate);
            dr.AddTextParameter("out_trade_no", outer_tradeId);
            string result = tc.GetResponse(dr);

            XmlDocument xdoc = new XmlDocument();
            xdoc.LoadXml(result);

            string status = xdoc.SelectSingleNode("tp_subsc_add_response/tp_user_subsc/status").InnerText;

            // A status other than "1" counts as failure and throws. On success, the subscription
            // link text is returned. If a node is missing, SelectSingleNode returns null and the
            // InnerText access throws.
            if (status != "1")
                throw new Exception("发送淘宝订购信息失败，请重试！");

            return xdoc.SelectSingleNode("tp_subsc_add_response/tp_user_subsc/subsc_link").InnerText;
        }

        public bool ModifyTaobaoOrderSendStatus(string tid, string company_code, string out_sid)
        {
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            OfflineDeliverySendRequest req = new OfflineDeliverySendRequest();
            // Convert.ToInt64 runs outside the try block, so a non-numeric tid throws its
            // FormatException unwrapped.
            req.Tid = Convert.ToInt64(tid);
            req.OutSid = out_sid;
            // The carrier code is upper-cased before sending, so callers may pass it in any case.
            req.CompanyCode = company_code.ToUpper();

            try
            {
                Shipping ship = tc.OfflineDeliverySend(req, taobaoSessionKey);
                return ship.IsSuccess;
            }
            catch (Exception e)
            {
                // The error is rethrown with the numeric tid in front, so a caller shipping many
                // orders can tell which one failed. The original exception is not attached as the
                // inner exception.
                throw new Exception(req.Tid+":"+ e.Message);
            }
        }

        /// <summary>
        /// 虚拟物品发货（点击发送时执行）
        /// </summary>
        /// <param name="tid"></param>
        /// <returns></returns>
        public bool ModifyTaobaoOrderSendStatus(string tid)
        {
            // Virtual-goods delivery needs only the trade id, with no carrier or waybill number,
            // and reports failures the same way as the overload above.
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            DummyDeliverySendRequest req = new DummyDeliverySendRequest();
            req.Tid = Convert.ToInt64(tid);

            try
            {
                Shipping ship = tc.DummyDeliverySend(req, taobaoSessionKey);
                return ship.IsSuccess;
            }
            catch (Exception e)
            {
                throw new Exception(req.Tid + ":" + e.Message);
            }
        }

        //取淘宝类目
        public DataTable GetTaoBaoStandardCat(long parent_id)
        {
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            ItemcatsGetRequest req = new ItemcatsGetRequest();
            req.Fields = "cid,parent_cid,name,is_parent,status";
            req.ParentCid = parent_id;

            PageList<ItemCat> itemcats = tc.ItemcatsGet(req);

            // Each row starts with is_used and checked set to false. When the response has no
            // content, the table is returned with its columns but no rows.
            DataTable data = new DataTable();
            data.Columns.Add("id", typeof(int));
            data.Columns.Add("name", typeof(string));
            data.Columns.Add("parentid", typeof(int));
            data.Columns.Add("is_used", typeof(bool));
            data.Columns.Add("checked", typeof(bool));
            data.Columns.Add("haschild", typeof(bool));

            if (itemcats.Content != null)
            {
                DataRow row;
                foreach (ItemCat cat in itemcats.Content)
                {
                    row = data.NewRow();
                    row["id"] = Convert.ToInt32(cat.Cid);
                    row["parentid"] = Convert.ToInt32(cat.ParentCid);
                    row["name"] = cat.Name;
                    row["haschild"] = cat.IsParent;
                    row["is_used"] = false;
                    row["checked"] = false;

                    data.Rows.Add(row);
                }
            }

            return data;
        }

        public IHashObject GetTaoBaoCat(string cid)
        {
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            ItemcatsGetRequest req = new ItemcatsGetRequest();
            req.Fields = "cid,parent_cid,name,is_parent,status";
            req.Cids = cid;

            PageList<ItemCat> itemcats = tc.ItemcatsGet(req);

            HashObject result = new HashObject();
            if (itemcats.Content != null)
            {
                // Every field is overwritten for each category, so when several cids are requested
                // only the last returned category remains. An empty HashObject means nothing was
                // found.
                foreach (ItemCat cat in itemcats.Content)
                {
                    result["id"] = Convert.ToInt32(cat.Cid);
                    result["parentid"] = Convert.ToInt32(cat.ParentCid);
                    result["name"] = cat.Name;
                    result["haschild"] = cat.IsParent;
                    result["is_used"] = false;
                    result["checked"] = false;
                }
            }
            return result;
        }

        //商品上架
        public void ItemsListing(long num_iid, int qty, string sessionKey)
        {
            // Listing and delisting take the session key as an argument instead of reading the
            // taobaoSessionKey field.
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            ItemUpdateListingRequest request = new ItemUpdateListingRequest();
            request.NumIid = num_iid;
            request.Num = qty;

            tc.ItemUpdateListing(request, sessionKey);
        }

        //商品下架
        public void ItemsDelisting(long num_iid, string sessionKey)
        {
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            ItemUpdateDelistingRequest request = new ItemUpdateDelistingRequest();
            request.NumIid = num_iid;

            tc.ItemUpdateDelisting(request, sessionKey);
        }

        //更新商品SKU可定数量
        public void ItemsUpdateSkuQty(long num_iid, int qty, string properties)
        {
            // Exceptions from the update reach the caller, unlike in the overload that also sets a
            // price.
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            ItemSkuUpdateRequest request = new ItemSkuUpdateRequest();
            request.NumIid = num_iid;
            request.Properties = properties;
            request.Quantity = qty;

            tc.ItemSkuUpdate(request, taobaoSessionKey);
        }

        public void ItemsUpdateSkuQty(long num_iid, int qty,string price, string properties)
        {
            // Any failure is only logged at Info level with its stack trace, so the caller cannot
            // detect that the update failed.
            try
            {
                TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

                ItemSkuUpdateRequest request = new ItemSkuUpdateRequest();
                request.NumIid = num_iid;
                request.Properties = properties;
                request.Quantity = qty;
                request.Price = price;

                tc.ItemSkuUpdate(request, taobaoSessionKey);
            }
            catch (System.Exception ex) 
            {
                log.Info(ex.StackTrace);
            }
           
        }

        /// <summary>
        /// 检查该SKU是否教新的，在淘宝未定义
        /// </summary>
        /// <param name="num_iid"></param>
        /// <param name="properties"></param>
        /// <returns></returns>
        public bool CheckSkuPropIsNew(long num_iid, string properties)
        {
            // Each entry is one existing SKU's property set, keyed by each "pid:vid" string.
            HashObjectList items_old = GetItemProperties(num_iid.ToString());

            // A trailing ';' is removed first, so "1:2;3:4;" splits into two entries instead of
            // leaving an empty last one.
            properties = properties.TrimEnd(';');
            string[] properties_arr = properties.Split(';');

            // Returns false only when some existing SKU contains every given property. If any
            // property is missing, the check moves on to the next SKU. For example, with an
            // existing SKU "1:2;3:4", the input "3:4;1:2" gives false and "1:2;5:6" gives true. An
            // item with no SKUs also gives true.
            bool exsuccess = true;
            foreach (HashObject ho in items_old)
            {
                if (exsuccess == false) break;
                foreach (string p in properties_arr)
                {
                    if (!ho.ContainsKey(p))
                    {
                        exsuccess = true;
                        break;
                    }
                    else
                        exsuccess = false;
                }
            }

            return exsuccess;
        }

        private HashObjectList GetItemProperties(string num_iid)
        {
            // Fetches only num_iid and sku with the session key. SKUs with empty Properties are
            // skipped.
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            ItemGetRequest request = new ItemGetRequest();
            request.Fields = "num_iid,sku";
            request.NumIid = Convert.ToInt64(num_iid);

            Item item = tc.ItemGet(request, this.TaobaoSessionKey);

            HashObjectList properties = new HashObjectList();
            if (item.Skus != null && item.Skus.Count > 0)
            {
                foreach (Sku sku in item.Skus)
                {
                    string props = sku.Properties;
                    if (string.IsNullOrEmpty(props))
                    {
                        continue;
                    }
                    else 
                    {
                        HashObject obj = new HashObject();
                        // Properties are split on ';' into a set. For example, "1:2;3:4" gives
                        // keys "1:2" and "3:4", each mapped to itself, and a repeated entry is
                        // kept once.
                        string[] props_arr = props.Split(new char[] { ';' });
                        foreach (string prop in props_arr)
                        {
                            if (!obj.ContainsKey(prop))
                                obj[prop] = prop;
                        }

                        properties.Add(obj);
                    }
                }
            }
            
            return properties;
        }

        //更新商品总可定数量
        public void ItemsUpdateQty(long num_iid, int qty)
        {
            // Sets the item's total quantity, unlike ItemsUpdateSkuQty, which sets the quantity of
            // one SKU.
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            ItemUpdateRequest request = new ItemUpdateRequest();
            request.NumIid = num_iid;
            request.Num = qty;

            tc.ItemUpdate(request, taobaoSessionKey);
        }

        //淘宝订单取消
        public void CloseTrades(string tradeIds, string closeReason)
        {
            TopXmlRestClient tc = new TopXmlRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
            
            // tradeIds is a comma-separated list. Each id costs two calls: one to read its status
            // and, if needed, one to close it.
            foreach (string item in tradeIds.Split(','))
            {
                TradeGetRequest treq = new TradeGetRequest();
                treq.Fields = "status";
                treq.Tid = Convert.ToInt64(item);

                Trade trade = tc.TradeGet(treq, taobaoSessionKey);
                string tradeStatus = trade.Status.ToLower();

                // Trades that are already closed, finished or closed by the platform are skipped,
                // after lower-casing the status. Any other status is closed with the given reason.
                // An exception on one id stops the loop, and ids earlier in the list have already
                // been handled.
                if (tradeStatus == "trade_closed" || tradeStatus == "trade_finished" || tradeStatus == "trade_closed_by_taobao")
                {
                }
                else 
                {
                    TradeCloseRequest req = new TradeCloseRequest();
                    req.CloseReason = closeReason;
                    req.Tid = Convert.ToInt64(item);
                    tc.TradeClose(req, taobaoSessionKey);
                }
            }
        }

        //淘宝安全验证
        public bool VerifyTopResponse(string callbackUrl)
        {
            // Checks a callback URL's signature against the app secret through the SDK's TopUtils.
            return TopUtils.VerifyTopResponse(callbackUrl, taobaoAppSecret);
        }

        //取订购记录
        public IHashObject GetSubscibeInfo(string taobaoAccount)
        {
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

            AppstoreSubscibeGetRequest req = new AppstoreSubscibeGetRequest();
            // The parameter shadows the taobaoAccount field, so the queried nick comes from the
            // argument while the session key comes from the field.
            req.Nick = taobaoAccount;

            UserSubscribe subscibe = tc.AppstoreSubscibeGet(req, taobaoSessionKey);

            // Returns null when there is no subscription. Otherwise the SDK object is converted to
            // a HashObject.
            if (subscibe == null)
                return null;

            return Other.HashObjectConverter.ConvertFrom(subscibe);
        }

        public string TaobaoAuthUrl
        {
            get {
                // A missing taobaoAppUrl setting makes ToString throw a NullReferenceException.
                // Otherwise, the app key is appended directly to the configured URL.
                string taobaoAppUrl = System.Configuration.ConfigurationManager.AppSettings["taobaoAppUrl"].ToString();
                return taobaoAppUrl + taobaoAppKey;
            }
        }


        /// <summary>
        /// 更新关联订单中的评价信息
        /// </summary>
        /// <param name="data"></param>
        public ArrayList UpdataTaotaoAppraise(HashObjectList data)
        {
            // Delegates to the appraisal accessor and returns whatever list that accessor reports
            // for the given rows.
            TaobaoOrdersAppraise accessor = new TaobaoOrdersAppraise(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, TaobaoSessionKey);
            
            return accessor.UpdataTaotaoAppraise(data);
        }

        public  HashObjectList GetTaobaoAppraise()
        {
            throw new System.Exception();
        }

        public IHashObjectList QueryTaobaoOrderInfo(string article_code, DateTime beginTime, DateTime endTime)
        {
            TopJsonRestClient tc = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
            VasOrderSearchRequest request = new VasOrderSearchRequest();

            request.ArticleCode = article_code;
            request.StartCreated = beginTime;
            request.EndCreated = endTime;
            // PageNo starts at 0 and is incremented before each request, so the first request asks
            // for page 1. Each page holds up to 200 orders.
            request.PageNo = 0;
            request.PageSize = 200;

            IHashObjectList objs = new HashObjectList();
            PageList<ArticleBizOrder> r = null;

            // Pages are fetched until the collected count reaches TotalResults. For example, 450
            // results take pages 1 to 3 and stop at 200, 400 and 450. Zero results stop after the
            // first request.
            do
            {
                request.PageNo++;
                r = tc.VasOrderSearch(request);

                foreach (ArticleBizOrder orderinfo in r.Content)
                {
                    IHashObject obj = Other.HashObjectConverter.ConvertFrom(orderinfo);
                    objs.Add(obj);
                }
            } while (objs.Count < r.TotalResults);

            return objs;
        }

        public List<Item> GetOnSalePtypeIids()
        {
            string sessionKey = TaobaoAccount;
            string nick = TaobaoSessionKey;

            // Returns the on-sale items as the accessor reports them, built like the other
            // wrappers from TaobaoAccount and TaobaoSessionKey.
            TaobaoPTypesAccessor accessor = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, sessionKey, nick);

            return accessor.GetOnSaleItems();
        }
        #endregion
    }
}
