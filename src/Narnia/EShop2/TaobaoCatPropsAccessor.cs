/*
 * Reads seller categories, item categories, sale properties and property values from the Taobao
 * TOP API through topClient and SessionKey. Results are turned into HashObjectList rows or plain
 * lists. The batch value download builds one request per category and runs them through a
 * TaskDispatcher. Workers put results into tempTaoBaoData and failures into errors, both cleared
 * first and read back once Execute returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Carpa.Web.Script;
using Narnia.Common;
using Taobao.Top.Api;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Request;

namespace Narnia.EShop2
{
    public class TaobaoCatPropsAccessor : TaobaoAccessor
    {
        public TaobaoCatPropsAccessor(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret, string eshopAccount, string sessionKey)
            : base(taobaoGetway, taobaoAppKey, taobaoAppSecret, eshopAccount, sessionKey)
        {

        }

        /// <summary>
        /// 下载指定店铺的类目
        /// </summary>
        /// <param name="nick">要下载类目的店铺帐号名</param>
        /// <returns></returns>
        public IHashObjectList GetSellerCids(string nick)
        {
            // The 所有 entry with an empty sellercid is built up front but added, at index 0, only
            // after the loop.
            IHashObjectList hashobjectlist = new HashObjectList();
            HashObject hashobject1 = new HashObject();
            hashobject1["sellercname"] = "所有";
            hashobject1["sellercid"] = "";

            try
            {
                SellercatsListGetRequest request = new SellercatsListGetRequest();
                request.Nick = nick;
                PageList<SellerCat> list = topClient.SellercatsListGet(request, SessionKey);
                List<SellerCat> sellerCatLst = new List<SellerCat>();
                sellerCatLst = list.Content;
                // When the API returns no content the list comes back empty, without the 所有 entry.
                if (sellerCatLst == null) return hashobjectlist;


                foreach (SellerCat sellerCat in sellerCatLst)
                {
                    HashObject hashobject =new HashObject();
                    hashobject["sellercname"] = sellerCat.Name;
                    hashobject["sellercid"] = sellerCat.Cid;
                    hashobjectlist.Add(hashobject);
                }

                hashobjectlist.Insert(0, hashobject1);
                hashobjectlist.Find("sellercid", "x");
                return hashobjectlist;
            }
            catch (Exception ex)
            {
                // Known TOP messages are matched by substring and passed to CheckError with a
                // readable hint. Any exception not turned into such an error is rethrown
                // unchanged.
                AppUtils.CheckError(ex.Message.ToString().Contains("Remote service error"), "找不到该网店相关信息,请确认网店名称填写正确!");
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid signature"), "请检查此店铺淘宝AppKey，AppSecret是否正确!");
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid app Key"), "请检查此店铺淘宝AppKey，AppSecret是否正确!");
                throw;
            }
        }

        /// <summary>
        /// 下载淘宝类目
        /// </summary>
        /// <param name="cids"></param>
        /// <returns></returns>
        public IHashObjectList GetItemCats(string cids)
        {
            // Callers must handle two empty cases: null when no cids are given, and an empty list
            // when the API returns no content.
            if (string.IsNullOrEmpty(cids)) return null;
            IHashObjectList hashobjectlist = new HashObjectList();
            ItemcatsGetRequest request = new global::Taobao.Top.Api.Request.ItemcatsGetRequest();
            request.Fields = "cid,name";
            request.Cids = cids;
            PageList<ItemCat> list = topClient.ItemcatsGet(request, SessionKey);
            List<ItemCat> itemCatLst = new List<ItemCat>();
            itemCatLst = list.Content;
            if (itemCatLst == null) return hashobjectlist;


            foreach (ItemCat itemCat in itemCatLst)
            {
                HashObject hashobject = new HashObject();
                // Names are trimmed so the stored taobao_cname has no surrounding spaces.
                hashobject["taobao_cname"] = itemCat.Name.Trim();
                hashobject["taobao_cid"] = itemCat.Cid;
                
                hashobjectlist.Add(hashobject);
            }
            return hashobjectlist;
        }

        public HashObjectList DownloadTaobaoCatPropValues(HashObjectList cid_pids)
        {
            return new HashObjectList();
        }

        private bool ThreadDownloadTaobaoCatPropValues(object task)
        {
            TaobaoAccessor.TaskParam taskparam = (TaobaoAccessor.TaskParam)task;

            ItempropsGetRequest request = (ItempropsGetRequest)taskparam.requestParam;
            try
            {
                PageList<ItemProp> pageList = topClient.ItempropsGet(request, SessionKey);
                foreach (ItemProp itemProp in pageList.Content)
                {
                    tempTaoBaoData.Add(request.Cid.ToString() + ":" + itemProp.Pid.ToString(), itemProp);
                }
                return true;
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                return false;
            }
        }


        /// <summary>
        /// cid and pid must be numeric strings, since long.Parse throws otherwise. Only sale
        /// properties are requested, with their values included.
        /// </summary>
        public List<ItemProp> DownLoadTaobaoCatProp(string cid, string pid)
        {
            ItempropsGetRequest request = new ItempropsGetRequest();
            request.Fields = "pid,name,prop_values";
            request.Cid = long.Parse(cid);
            request.Pid = long.Parse(pid);
            request.IsSaleProp = true;//销售属性

            PageList<ItemProp> pageList = topClient.ItempropsGet(request, SessionKey);
            List<ItemProp> list = new List<ItemProp>();
            if (pageList.Content == null) return list;

            foreach (ItemProp itemProp in pageList.Content)
            {
                list.Add(itemProp);
            }
            return list;

        }

        /// <summary>
        /// pidvids is passed unchanged as the request's Pvs filter; a null Content gives an empty
        /// list.
        /// </summary>
        public List<PropValue> DownLoadTaobaoCatPropValues(long cid, string pidvids)
        {
            ItempropvaluesGetRequest request = new ItempropvaluesGetRequest();
            request.Fields = "cid,pid,prop_name,vid,name,name_alias,status,sort_order";
            request.Cid = cid;
            request.Pvs = pidvids;
            PageList<PropValue> pageList = topClient.ItempropvaluesGet(request, SessionKey);
            List<PropValue> list = new List<PropValue>();
            if (pageList.Content == null) return list;

            foreach (PropValue propValue in pageList.Content)
            {
                list.Add(propValue);
            }
            return list;
        }

        /// <summary>
        /// Returns one entry per category that downloaded. A category whose request failed is
        /// missing from the result, and its message is left in errors as cid:message.
        /// </summary>
        public IDictionary<long, List<PropValue>> DownLoadTaobaoCatPropValues(IDictionary<long, string> cid_pidvids)
        {
            ArrayList tasks = new ArrayList();
            TaskParam param;
            foreach (KeyValuePair<long, string> kv in cid_pidvids)
            {
                param = new TaskParam();
                param.topClient = topClient;
                ItempropvaluesGetRequest request = new ItempropvaluesGetRequest();
                request.Fields = "cid,pid,prop_name,vid,name,name_alias,status,sort_order";
                request.Cid = kv.Key;
                request.Pvs = kv.Value;

                param.requestParam = request;
                tasks.Add(param);
            }
            // The shared collections are cleared before the dispatcher starts, so results and
            // errors come only from this batch.
            errors.Clear();
            tempTaoBaoData.Clear();
            if (tasks.Count > 0)
            {
                // TaskDispatcher gets the worker, the value 10 and every queued request.
                Narnia.Common.TaskDispatcher dispatcher = new TaskDispatcher(ThreadDownLoadTaobaoCatPropValues, 10, tasks.ToArray());
                dispatcher.Execute();
            }

            IDictionary<long, List<PropValue>> list = new Dictionary<long, List<PropValue>>();
            // Each key is a category id from the input dictionary, so no key repeats when the
            // workers add it.
            foreach (long cid in tempTaoBaoData.Keys)
            {

                list.Add(cid, (List<PropValue>)tempTaoBaoData[cid]);
            }
            return list;

        }

        /// <summary>
        /// Worker for one category. A null Content or an API failure lands in the catch, which
        /// records the category and message and returns false instead of stopping the batch.
        /// </summary>
        private bool ThreadDownLoadTaobaoCatPropValues(object task)
        {
            TaskParam taskparam = (TaskParam)task;

            ItempropvaluesGetRequest request = taskparam.requestParam as ItempropvaluesGetRequest;
            try
            {
                PageList<PropValue> pageList = topClient.ItempropvaluesGet(request, SessionKey);
                List<PropValue> list = new List<PropValue>();

                foreach (PropValue propValue in pageList.Content)
                {
                    list.Add(propValue);
                }

                tempTaoBaoData.Add(request.Cid, list);
                return true;
            }
            catch (Exception ex)
            {
                errors.Add(request.Cid + ":" + ex.Message);
                return false;
            }


        }

    }
}
