/*
 * Wraps calls to the Taobao TOP API for one seller, covering products, SKUs, orders, ratings,
 * categories, areas, logistics and subscriptions. Each instance holds the gateway URL from the
 * TaobaoGetway app setting, the app key and secret, and the seller account and session key set
 * through properties. Most methods build a fresh accessor or REST client from these values on
 * every call, so a property change takes effect on the next call. The class also builds and checks
 * MD5 signatures for the logoff URL and the login callback. The shipping and logistics-company
 * calls rethrow any failure as a plain Exception that carries only the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Taobao.Top.Api;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Response;
using Taobao.Top.Api.Domain;
using System.Security.Cryptography;
using Taobao.Top.Api.Util;
using Carpa.Web.Script;
using Narnia.Common;
using System.Configuration;
using System.Collections;
using System.IO;
using System.Data;
using Narnia.Other;

namespace Narnia.EShop2
{
    public class TaobaoGateway
    {
        /// <summary>
        /// Base URL of the TOP gateway. Both constructors read it from app settings, and it is
        /// passed to every accessor and client.
        /// </summary>
        public string taobaoGetway;

        /// <summary>
        /// The secret both signs outgoing requests and verifies login parameters and callback URLs.
        /// </summary>
        public string taobaoAppKey;
        public string taobaoAppSecret;

        /// <summary>
        /// Account and session key stay null until set through the TaobaoAccount and
        /// TaobaoSessionKey properties. Seller calls pass whatever value these hold at call time.
        /// </summary>
        private string taobaoAccount;

        private string taobaoSessionKey;
        /// <summary>
        /// Reads only the gateway URL, leaving app key and secret null until the fields are
        /// assigned.
        /// </summary>
        public TaobaoGateway()
        {
            taobaoGetway = System.Configuration.ConfigurationManager.AppSettings["TaobaoGetway"];
        }

        public TaobaoGateway(string taobaoAppKey, string taobaoAppSecret)
        {
            taobaoGetway = System.Configuration.ConfigurationManager.AppSettings["TaobaoGetway"];
            this.taobaoAppKey = taobaoAppKey;
            this.taobaoAppSecret = taobaoAppSecret;
        }
       /// <summary>
       /// 注销用户淘宝授权的url
       /// </summary>
       /// <returns></returns>
        public string GetTaobaoLogoffUrl()
        {
            // The query is built from sign_method, app_key and timestamp. Those three are signed
            // first and the sign is appended afterwards, so the signature never covers the sign
            // parameter itself.
            IDictionary<string, string> systemParams = new Dictionary<string, string>();
            systemParams.Add("sign_method", "md5");
            //系统参数放入的公共参数 
            systemParams.Add("app_key", taobaoAppKey);
            // The timestamp is local server time in yyyy-MM-dd HH:mm:ss form and is part of the
            // signed data.
            string systemTimestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            systemParams.Add("timestamp", systemTimestamp);

            string signString = SignTopRequest(systemParams, taobaoAppSecret);
            systemParams.Add("sign", signString);
            StringBuilder builder = new StringBuilder();
            foreach (KeyValuePair<string, string> item in systemParams)
            {
                if (builder.Length > 0)
                    builder.Append('&');
                // Pairs are joined as key=value with & between them, in the dictionary's
                // enumeration order, and values are written as they are.
                builder.Append(string.Format("{0}={1}", item.Key, item.Value));
            }
            return "http://container.api.taobao.com/container/logoff?" + builder.ToString();
        }
        /// <summary>
        /// 验证淘宝登录时候的散列值是否正确
        /// </summary>
        /// <param name="top_session"></param>
        /// <param name="top_parameters"></param>
        /// <param name="sign"></param>
        public void VerfiyLoginParams(string top_session, string top_parameters, string sign)
        {
            IDictionary<string, string> systemParams = new Dictionary<string, string>();
            var appkey = this.taobaoAppKey;
            var appSecret = this.taobaoAppSecret;
            // The expected sign is the Base64 form of an MD5 hash over app key, top_parameters,
            // top_session and secret, concatenated in that order. SignTopRequest, by contrast,
            // produces hex. A mismatch throws; a match returns with no result.
            var source = appkey + top_parameters + top_session + appSecret;
            MD5 md5 = MD5.Create();
            byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(source));
            string hashvalue = Convert.ToBase64String(bytes); 
            if (sign != hashvalue) throw new Exception("非法访问！");
        }
        /// <summary>
        /// 计算签名
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="secret"></param>
        /// <returns></returns>
        private string SignTopRequest(IDictionary<string, string> parameters, string secret)
        {
            // Keys are sorted with the default string comparer, so the signed text does not depend
            // on the order in which parameters were added.
            IDictionary<string, string> sortedParams = new SortedDictionary<string, string>(parameters);
            IEnumerator<KeyValuePair<string, string>> dem = sortedParams.GetEnumerator();

            StringBuilder query = new StringBuilder(secret);
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                string value = dem.Current.Value;
                // A pair with an empty key or an empty value is left out of the signed text
                // entirely.
                if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
                {
                    // For app_key=K, sign_method=md5, timestamp=T and secret S, the hashed text is
                    // S + "app_keyK" + "sign_methodmd5" + "timestampT" + S.
                    query.Append(key).Append(value);
                }
            }
            query.Append(secret);
            MD5 md5 = MD5.Create();
            byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // ToString("X") gives uppercase hex without padding, so byte 0x0A yields "A",
                // which is padded to "0A". The 16-byte MD5 therefore always becomes 32 characters.
                string hex = bytes[i].ToString("X");
                if (hex.Length == 1)
                {
                    result.Append("0");
                }
                result.Append(hex);
            }
            return result.ToString();
        }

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

        public List<EShopPTypeSku> GetItemSkus(string[] num_iids)
        {
            // Each Sku returned by the accessor becomes an EShopPTypeSku, keeping the accessor's
            // order. The API's OuterId is stored as OuterSkuId.
            TaobaoPTypesAccessor taobao = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret,
                                                                     TaobaoAccount, taobaoSessionKey);
            List<Sku> sku = taobao.GetItemSkusList(num_iids);
            List<EShopPTypeSku> skus = new List<EShopPTypeSku>();
            foreach (Sku item in sku)
            {
                EShopPTypeSku epsku = new EShopPTypeSku();
                epsku.NumIId = item.NumIid;
                epsku.SkuId = item.SkuId;
                epsku.Properties = item.Properties;
                epsku.OuterSkuId = item.OuterId;
                skus.Add(epsku);
            }
            return skus;
        }

        public List<EShopPType> DownloadPTypeDigests(string approveStatus, string filterstr_name, string sellerCid)
        {
            string t_account =  TaobaoAccount;
            string t_session = TaobaoSessionKey;
            TaobaoPTypesAccessor accessor = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret
                                                                     , t_account, t_session);
            // The filters go to the accessor unchanged: approval status, a name filter and a
            // seller category id.
            return accessor.DownloadPTypeDisgests(approveStatus, filterstr_name, sellerCid);
        }
        //下载商品列表
        public List<EShopPType> DownLoadPtypeList(string sellerCid, string filterName, string status)
        {
            // This overload filters by seller category, name and status; the one below fetches
            // specific items by num_iid. Both go through TaobaoPTypesAccessor.
            TaobaoPTypesAccessor taobao = new TaobaoPTypesAccessor(taobaoGetway,taobaoAppKey,taobaoAppSecret,TaobaoAccount,taobaoSessionKey);
            return taobao.DownLoadPtypeList(sellerCid, filterName, status);
        }

        public List<EShopPType> DownLoadPtypeList(List<string> num_iids)
        {
            TaobaoPTypesAccessor taobao = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, taobaoSessionKey);
            return taobao.DownLoadPtypeList(num_iids);
        }
        //取得店铺商品类目
        public IHashObjectList GetSellerClass()
        {
             // TaobaoAccount is given to the accessor's constructor and again as the argument to
             // GetSellerCids.
             TaobaoCatPropsAccessor catprop = new TaobaoCatPropsAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret,TaobaoAccount, taobaoSessionKey);
             return catprop.GetSellerCids(TaobaoAccount);
        }

        //获取订单列表
        public List<EShopOrder> DownloadOrdersDigests(string begindate, string enddate, string status)
        {
            // Digests and full orders take the same date range and status but call different
            // accessor methods: DownloadOrdersDigests versus DownloadEShopOrdersByTradeStatus.
            TaobaoOrdersAccessor tod = new TaobaoOrdersAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret,TaobaoAccount, taobaoSessionKey);
            return tod.DownloadOrdersDigests(begindate, enddate, status);
        }
        public List<EShopOrder> DownloadOrders(string begindate, string enddate, string status)
        {
            TaobaoOrdersAccessor taobao = new TaobaoOrdersAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, taobaoSessionKey);
            return taobao.DownloadEShopOrdersByTradeStatus(begindate, enddate, status);
        }

        /// <summary>
        /// Same download as the three-argument overload, but through the accessor overload that
        /// also takes dbHelper, profileid and a TaskAgent. NeedMsg is set on the accessor from
        /// needmsg before the call.
        /// </summary>
        public List<EShopOrder> DownloadOrders(string begindate, string enddate, string status, DbHelper dbHelper, ulong profileid, TaskAgent orderloadagent, bool needmsg)
        {
            return new TaobaoOrdersAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, taobaoSessionKey)
                {
                    NeedMsg = needmsg
                }.DownloadEShopOrdersByTradeStatus(begindate, enddate, status, dbHelper, profileid, orderloadagent);
        }
        //更新评价
        public ArrayList UpdataTaotaoAppraise(HashObjectList data)
        {
            TaobaoAppraiseAccessor tba = new TaobaoAppraiseAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, taobaoSessionKey);
            return tba.UpdataTaotaoAppraise(data);
        }
        //获取评价列表
        public List<TradeRate> DownLoadRates(string rateType, string role, string result, DateTime startTime, DateTime endTime)
        {
            TaobaoAppraiseAccessor taow = new TaobaoAppraiseAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, taobaoAccount, taobaoSessionKey);
            return taow.GetOrderRates(rateType, role, result, startTime, endTime);
        }
        public ArrayList DelistingItems(List<long> num_iids)
        {
            TaobaoPTypesAccessor handle = new TaobaoPTypesAccessor(taobaoGetway,taobaoAppKey,taobaoAppSecret,taobaoAccount,taobaoSessionKey);
             return handle.ItemsDelisting(num_iids);
        }

        public ArrayList UpdateItemsQty(HashObjectList data)
        {
            TaobaoPTypesAccessor handle = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, taobaoAccount, taobaoSessionKey);
            return handle.UpdateItemsQty(data);
        }
        /*
         *下载地区 
         */
        public IHashObjectList DownloadAreas()
        {
            // No session key is passed to AreasGet, so this call does not use the seller's
            // session.
            TopJsonRestClient client = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
            AreasGetRequest request = new AreasGetRequest();
            request.Fields = "id,name,parent_id,type";
            PageList<global::Taobao.Top.Api.Domain.Area> list = client.AreasGet(request);
            IHashObjectList datasource = new HashObjectList();
            // Each area in the response's Content becomes one hash object in the returned list.
            foreach (global::Taobao.Top.Api.Domain.Area area in list.Content)
            {
                IHashObject value = new HashObject();
                value["id"] = area.Id;
                value["name"] = area.Name;
                // Parent_Id is stored under the key parentid, so the row keys do not all match the
                // API field names.
                value["parentid"] = area.Parent_Id;
                value["type"] = area.Type;
                value["zip"] = area.Zip;
                datasource.Add(value);
            }
           
            return datasource;
        }
        /* 取得平台的商品类目*/
        public IHashObjectList DownLoadTaobaoClass(string cids)
        {
            TaobaoCatPropsAccessor handle = new TaobaoCatPropsAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, TaobaoSessionKey);
            return handle.GetItemCats(cids);
        }
        /* 取得平台的商品类目属性值*/
        public List<PropValue> DownLoadTaobaoCatProps(long cid, string pidvids)
        {
            TaobaoCatPropsAccessor handle = new TaobaoCatPropsAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, TaobaoSessionKey);
            return handle.DownLoadTaobaoCatPropValues(cid,pidvids);
        }
        /// <summary>
        /// Batch form of the single-category call: each cid maps to its pidvids string, and the
        /// result holds property values keyed by cid.
        /// </summary>
        public IDictionary<long, List<PropValue>> DownLoadTaobaoCatProps(IDictionary<long, string> cid_pidvids)
        {
            TaobaoCatPropsAccessor handle = new TaobaoCatPropsAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, TaobaoAccount, TaobaoSessionKey);
            return handle.DownLoadTaobaoCatPropValues(cid_pidvids);
        }
        //修改SKU信息
        public ArrayList ModifySkus(List<EShopPTypeSku> skuList, bool updatePrice)
        {
            // updatePrice is passed to the accessor together with the SKU list; ModifyPtype below
            // does the same for whole items.
            TaobaoPTypesAccessor taobao = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, taobaoAccount, taobaoSessionKey);
            return taobao.ModifySkuInfos(skuList, updatePrice);
        }
        //修改商品信息
        public ArrayList ModifyPtype(List<EShopPType> itemList, bool updatePrice)
        {
            TaobaoPTypesAccessor taobao = new TaobaoPTypesAccessor(taobaoGetway, taobaoAppKey, taobaoAppSecret, taobaoAccount, taobaoSessionKey);
            return taobao.ModifyPtypeInfos(itemList, updatePrice);
        }
        
        /*
        *批量上架时的修改数量
        */
        public void ItemsListing(long num_iid,int qty,string sessionKey)
        {
            // The session key comes from the sessionKey argument instead of the stored
            // taobaoSessionKey.
            TopJsonRestClient client = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
            ItemUpdateListingRequest request = new ItemUpdateListingRequest();
            request.NumIid = num_iid;
            request.Num = qty;
            Item item = client.ItemUpdateListing(request, sessionKey);
        }
        //批量关闭订单
        public void CloseTrades(string tradeIds, string closeReason)
        {
            TopXmlRestClient client = new TopXmlRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
            // tradeIds is a comma-separated list; for example, "101,102" gives two trades, each
            // checked and closed in turn. A non-numeric entry throws at Convert.ToInt64 after the
            // trades before it have already been handled.
            string[] taobaoTids = tradeIds.Split(',');
            foreach (string taobaoTid in taobaoTids)
            {
                TradeGetRequest reqTrade = new TradeGetRequest();
                reqTrade.Fields = "status";
                reqTrade.Tid = Convert.ToInt64(taobaoTid);
                var trade = client.TradeGet(reqTrade, taobaoSessionKey);
                // Only the status field is requested. It is lowercased, so the comparisons below
                // ignore the case the API returns.
                string taobaoStatus = trade.Status.ToLower();
                //这些状态不允许关闭
                if (taobaoStatus == "trade_closed" || taobaoStatus == "trade_finished" || taobaoStatus == "trade_closed_by_taobao")
                    continue;

                TradeCloseRequest request = new TradeCloseRequest();
                request.CloseReason = closeReason;
                request.Tid = Convert.ToInt64(taobaoTid);
                client.TradeClose(request, taobaoSessionKey);
            }
        }
        //验证请求的合法性
        public bool VerifyTopResponse(string callbackUrl)
        {

            // Delegates to the library's TopUtils.VerifyTopResponse, using this app's secret.
            return TopUtils.VerifyTopResponse(callbackUrl, taobaoAppSecret);
        }
        /*
         *取得当前订购关系 
         */
        public IHashObject GetSubscibeInfo(string taobaoAccount)
        {
            // The taobaoAccount parameter hides the field of the same name and is sent as the
            // nick, while the stored session key still authorizes the call.
            TopJsonRestClient client = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
            AppstoreSubscibeGetRequest request = new AppstoreSubscibeGetRequest();
            request.Nick = taobaoAccount;
            UserSubscribe subscibe = client.AppstoreSubscibeGet(request, taobaoSessionKey);
            // Returns null when the API gives no subscription; otherwise HashObjectConverter turns
            // the subscription into a hash object.
            if (subscibe == null) return null;
            return HashObjectConverter.ConvertFrom(subscibe);
        }
        /// <summary>
        /// 获取淘宝授权url
        /// </summary>
        /// <returns></returns>
        public string TaobaoAuthUrl
        {
            get
            {
                // The URL is the taobaoAppUrl setting with the app key appended directly; no
                // separator is added.
                string taobaoAppUrl = ConfigurationManager.AppSettings["taobaoAppUrl"].ToString();
                return taobaoAppUrl + taobaoAppKey;
            }
        }

        /// <summary>
        /// 直接修改淘宝订单的发货状态
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="company_code"></param>
        /// <param name="out_sid"></param>
        /// <returns></returns>
        public bool ModifyTaobaoOrderSendStatus(string tid, string company_code, string out_sid)
        {
            TopJsonRestClient client = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
            OfflineDeliverySendRequest request = new OfflineDeliverySendRequest();
            // tid must parse as a 64-bit integer. The company code is uppercased before this
            // offline send.
            request.Tid = Convert.ToInt64(tid);
            request.OutSid = out_sid;
            request.CompanyCode = company_code.ToUpper();
            try
            {
                Shipping shipping = client.OfflineDeliverySend(request, taobaoSessionKey);
                return shipping.IsSuccess;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception with only the original message, so
                // callers lose the original exception type and stack trace.
                throw new Exception(ex.Message);
            }
        }

        public bool ModifyTaobaoOrderSendStatus(string tid, string company_code, string out_sid, bool isOnline)
        {
            TopJsonRestClient client = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);

                // Sends through the online logistics request. isOnline is not read, so calling
                // this overload is what selects online sending; company_code is passed unchanged.
                LogisticsOnlineSendRequest request = new LogisticsOnlineSendRequest();
                request.Tid = Convert.ToInt64(tid);
                request.OutSid = out_sid;
                request.CompanyCode = company_code;
                try
                {
                    Shipping shipping = client.OnlineLogisticsSend(request, taobaoSessionKey);
                    return shipping.IsSuccess;
                }
                catch (Exception ex)
                {
                    throw new Exception(ex.Message);
                }
        }

        public bool ModifyTaobaoOrderSendStatus(string tid)
        {
            TopJsonRestClient client = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
            // This dummy delivery send needs only the trade id, with no company code or tracking
            // number.
            DummyDeliverySendRequest request = new DummyDeliverySendRequest();
            request.Tid = Convert.ToInt64(tid);
            try
            {
                Shipping shipping = client.DummyDeliverySend(request, taobaoSessionKey);
                return shipping.IsSuccess;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// 获取淘宝所有物流公司列表
        /// </summary>
        /// <returns></returns>
        public DataTable GetLogisticsCompanies()
        {
            TopJsonRestClient client = new TopJsonRestClient(taobaoGetway, taobaoAppKey, taobaoAppSecret);
            LogisticsCompaniesGetRequest request = new LogisticsCompaniesGetRequest();
            request.Fields = "name,reg_mail_no";
            DataTable dt = new DataTable();
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("reg_mail_no", typeof(string));
            // The result is a DataTable named reg with string columns name and reg_mail_no.
            dt.TableName = "reg";
            try
            {
                var clist = client.GetLogisticsCompanies(request).Content;
                foreach (var c in clist)
                {
                    // Companies with an empty name are skipped and the other names are lowercased,
                    // so lookups against this table need lowercase names.
                    if (!string.IsNullOrEmpty(c.Name))
                    {
                        DataRow row = dt.NewRow();
                        row["name"] = c.Name.ToLower();
                        row["reg_mail_no"] = c.RegMailNo;
                        dt.Rows.Add(row);
                    }

                }
                return dt;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);

            }
        }
    }
}
