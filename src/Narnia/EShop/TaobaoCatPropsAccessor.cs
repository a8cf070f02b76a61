/*
 * Pulls category property data and item SKUs from the Taobao TOP API through the inherited
 * topClient and reshapes them for the shop. Each batch method clears the inherited tempTaoBaoData
 * and errors collections, hands a task array to a TaskDispatcher whose handler fetches one task
 * and stores its result in tempTaoBaoData keyed by category or item id, then rethrows the first
 * recorded error or copies the entries into a typed dictionary. Because every batch method clears
 * and refills those same two collections, batch calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Carpa.Web.Script;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Domain;
using Narnia.Common;

namespace Narnia.EShop
{
    /// <summary>
    /// 淘宝类目、属性数据接口
    /// </summary>
    public class TaobaoCatPropsAccessor : TaobaoAccessor
    {
        public TaobaoCatPropsAccessor(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret, string eshopAccount, string sessionKey)
            : base(taobaoGetway, taobaoAppKey, taobaoAppSecret, eshopAccount, sessionKey)
        { }

        /// <summary>
        /// 批量下载淘宝分类属性值
        /// </summary>
        /// <param name="cids"></param>
        /// <returns></returns>
        public Dictionary<string, IHashObjectList> DownloadTaobaoCatPropValues(string[] cids)
        {
            // An empty cid array yields null rather than an empty dictionary, so callers must
            // check for null.
            if (cids.Length == 0)
                return null;

            // Both shared collections are reset first; otherwise entries and errors from an
            // earlier batch would leak into this result.
            tempTaoBaoData.Clear();
            errors.Clear();

            TaskDispatcher taskDispatcher = new TaskDispatcher(new TaskHandler(ThreadDownloadTaobaoCatPropValues), cids);
            taskDispatcher.Execute();

            // Only the first recorded failure is thrown, and any results already collected for
            // other cids are discarded with it.
            if (errors.Count > 0)
                throw (Exception)errors[0];

            Dictionary<string, IHashObjectList> dict = new Dictionary<string, IHashObjectList>();
            foreach (string key in tempTaoBaoData.Keys)
            {
                dict.Add(key, (IHashObjectList)tempTaoBaoData[key]);
            }

            return dict;
        }

        /// <summary>
        /// Task handler for one cid string: a non-numeric cid makes Convert.ToInt64 throw, and that
        /// or any API failure is recorded in errors and reported as false instead of escaping to
        /// the dispatcher.
        /// </summary>
        private bool ThreadDownloadTaobaoCatPropValues(object task)
        {
            try
            {
                string cid = (string)task;
                IHashObjectList data = GetTaobaoPTypePropValues(Convert.ToInt64(cid));
                tempTaoBaoData.Add(cid, data);
                return true;
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns one HashObject per sale property with pid, name and a propertyvalue list of
        /// vid/name records; a category without properties, or a property without values, gives an
        /// empty list rather than null.
        /// </summary>
        public IHashObjectList GetTaobaoPTypePropValues(long cid)
        {
            //获取货品类目的属性列表API
            ItempropsGetRequest reqItemProps = new ItempropsGetRequest();
            // Requesting prop_values is what fills PropValues for the nested value lists below;
            // IsSaleProp restricts the request to sale properties.
            reqItemProps.Fields = "pid,name,prop_values";
            reqItemProps.IsSaleProp = true;
            reqItemProps.Cid = cid;

            PageList<ItemProp> props = topClient.ItempropsGet(reqItemProps);

            IHashObjectList retList = new HashObjectList();
            if (props.Content != null)
            {
                foreach (ItemProp prop in props.Content)
                {
                    HashObject record = new HashObject();
                    record["pid"] = prop.Pid;
                    record["name"] = prop.Name;

                    IHashObjectList propValueList = new HashObjectList();
                    if (prop.PropValues != null)
                    {
                        foreach (PropValue value in prop.PropValues)
                        {
                            HashObject valueRecord = new HashObject();
                            valueRecord["vid"] = value.Vid;
                            valueRecord["name"] = value.Name;

                            propValueList.Add(valueRecord);
                        }
                    }

                    record["propertyvalue"] = propValueList;
                    retList.Add(record);
                }
            }

            return retList;
        }

        /// <summary>
        /// 批量下载淘宝分类属性名列表
        /// </summary>
        /// <param name="cids"></param>
        /// <returns></returns>
        public Dictionary<string, List<EShopPTypeProp>> DownloadTaobaoCatProps(string[] cids)
        {
            // Same null-on-empty and clear-then-dispatch contract as DownloadTaobaoCatPropValues,
            // but the values are lists of EShopPTypeProp.
            if (cids.Length == 0)
                return null;

            tempTaoBaoData.Clear();
            errors.Clear();

            TaskDispatcher taskDispatcher = new TaskDispatcher(new TaskHandler(ThreadDownloadTaobaoCatProps), cids);
            taskDispatcher.Execute();

            if (errors.Count > 0)
                throw (Exception)errors[0];

            Dictionary<string, List<EShopPTypeProp>> dict = new Dictionary<string, List<EShopPTypeProp>>();
            foreach (string key in tempTaoBaoData.Keys)
            {
                dict.Add(key, (List<EShopPTypeProp>)tempTaoBaoData[key]);
            }

            return dict;
        }

        /// <summary>
        /// Mirrors ThreadDownloadTaobaoCatPropValues but stores a List of EShopPTypeProp, the type
        /// DownloadTaobaoCatProps casts back to.
        /// </summary>
        private bool ThreadDownloadTaobaoCatProps(object task)
        {
            try
            {
                string cid = (string)task;
                List<EShopPTypeProp> props = GetTaobaoPTypeProps(Convert.ToInt64(cid));
                tempTaoBaoData.Add(cid, props);
                return true;
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                return false;
            }
        }

        /// <summary>
        /// Lighter variant that asks only for pid and name and maps each property to an
        /// EShopPTypeProp whose PID is the pid as a string.
        /// </summary>
        public List<EShopPTypeProp> GetTaobaoPTypeProps(long cid)
        {
            //获取货品类目的属性列表API
            ItempropsGetRequest reqItemProps = new ItempropsGetRequest();
            reqItemProps.Fields = "pid,name";
            reqItemProps.IsSaleProp = true;
            reqItemProps.Cid = cid;

            PageList<ItemProp> props = topClient.ItempropsGet(reqItemProps);

            List<EShopPTypeProp> retList = new List<EShopPTypeProp>();
            if (props.Content != null)
            {
                foreach (ItemProp prop in props.Content)
                {
                    EShopPTypeProp p = new EShopPTypeProp();
                    p.PID = prop.Pid.ToString();
                    p.PName = prop.Name;
                    retList.Add(p);
                }
            }

            return retList;
        }

        #region 根据ItemId下载属性集
        /// <summary>
        /// 以物品编号为KEY值，下载该物品的属性集
        /// </summary>
        /// <param name="iids"></param>
        /// <returns></returns>
        public Dictionary<string, List<Sku>> DownloadTaobaoPtypeProp(string[] iids)
        {
            // Builds the comma-separated NumIids strings for ItemSkusGet; the empty starting
            // string splits into one part, so the first id never triggers a flush.
            string str = "";
            List<string> list = new List<string>();
            foreach (string iid in iids)
            {
                string num_iids = iid;
                // The part count includes the empty part after the trailing comma, so the flush
                // fires when str already holds 39 ids: 100 ids become batches of 39, 39 and 22.
                if (str.Split(new char[] { ',' }).Length % 40 == 0)
                {
                    list.Add(str.Trim(new char[] { ',' }));
                    str = "";
                    str = str + num_iids + ",";
                }
                else
                {
                    str += num_iids + ",";
                }
            }

            // Flushes the last partial batch; with no ids at all, str stays empty, no tasks are
            // built and an empty dictionary is returned.
            if (str.Length != 0)
                list.Add(str.Trim(new char[] { ',' }));

            ArrayList tasks = new ArrayList();
            foreach (string num_iids in list)
            {
                string nums = num_iids;
                // One ItemSkusGet request per batch, asking for num_iid, properties and outer_id
                // of each SKU.
                ItemSkusGetRequest req = new ItemSkusGetRequest();
                req.Fields = "num_iid,properties,outer_id";
                req.NumIids = nums;
                tasks.Add(req);
            }

            errors.Clear();
            tempTaoBaoData.Clear();
            // The dispatcher is only created when at least one batch exists.
            if (tasks.Count > 0)
            {
                TaskDispatcher dispather = new TaskDispatcher(new TaskHandler(ThreadDownloadPTypeProps), tasks.ToArray());
                dispather.Execute();
            }

            if(errors.Count > 0)
                throw errors[0] as Exception;

            Dictionary<string, List<Sku>> dict = new Dictionary<string, List<Sku>>();
            foreach(DictionaryEntry kv in tempTaoBaoData)
            {
                // Keys are compared as strings, so if two keys share the same text only the first
                // list met is kept.
                if(dict.ContainsKey(kv.Key.ToString()))
                    continue;

                dict.Add(kv.Key.ToString(), kv.Value as List<Sku>);
            }

            return dict;
        }

        /// <summary>
        /// Handles one batch request: SKUs are grouped by NumIid into lists in tempTaoBaoData,
        /// appending when an item's list already exists; a null Content ends the task as success
        /// with nothing stored.
        /// </summary>
        private bool ThreadDownloadPTypeProps(object task)
        {
            try
            {
                PageList<Sku> catProps = topClient.ItemSkusGet(task as ItemSkusGetRequest, SessionKey);
                if (catProps.Content == null)
                    return true;

                foreach (Sku p in catProps.Content)
                {
                    if(tempTaoBaoData.ContainsKey(p.NumIid))
                        (tempTaoBaoData[p.NumIid] as List<Sku>).Add(p);
                    else
                    {
                        List<Sku> ps = new List<Sku>();
                        ps.Add(p);
                        tempTaoBaoData.Add(p.NumIid, ps);
                    }
                }

                return true;
            }
            catch
            {
                // Unlike the other handlers, failures are rethrown to the TaskDispatcher rather
                // than recorded in errors.
                throw;
            }
        }
        #endregion
    }
}
