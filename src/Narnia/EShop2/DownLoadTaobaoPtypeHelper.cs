/*
 * Downloads a shop's Taobao items through a TaobaoGateway, turns every item or SKU into a flat
 * HashObject product row, and writes rows the caller picks back into the local ptype tables.
 * QueryPtypes fetches items by status, fills in category names, builds one property-id string per
 * category, fetches property-value names into the shared cn map, builds the rows and drops those
 * with no outer id or with an outer id already stored as an xcode. DownLoadPtypes takes rows back,
 * groups SKU rows under a parent by numiid, inserts or reuses that parent, then inserts each child
 * in its own transaction with name and usercode de-duplication and a progress message. cn, count,
 * msgId and message are instance state carried across these calls, and cn must be filled by
 * BuildCidAndPidAndVid_KeyAndValue before BuildEShopProductList reads it.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using Narnia.Taobao;
using Taobao.Top.Api.Response;
using Narnia.BaseInfo2;
using Narnia.Common;
using System.Text;
using Carpa.Logging;
using System.Collections;
using Taobao.Top.Api.Domain;

namespace Narnia.EShop2
{
    /// <summary>
    /// Instances keep counters and the cn name map between calls and never reset count or message,
    /// so one instance per download run keeps their values from mixing.
    /// </summary>
    public class DownLoadTaobaoPtypeHelper
    {
        #region fields

        DbHelper dbHelper;
        /// <summary>
        /// Cleared at the start of each InsertPtype run and handed to every DoInsert call.
        /// </summary>
        private IHashObjectList errList = new HashObjectList();
        /// <summary>
        /// Maps "cid:pid:vid" keys to property-value names; written under a lock on this object by
        /// DownLoadTaobaoCatProps and read by BuildEShopProductList.
        /// </summary>
        private HashObject cn = new HashObject();
        TaskAgent agent;

        /// <summary>
        /// Number of ptypes inserted successfully by DoInsert on this instance; a value of 1
        /// decides between appending and modifying the progress message.
        /// </summary>
        private int count;
        /// <summary>
        /// Fullnames of rows that DoInsert skipped because their outer id already exists as an
        /// xcode in ptype_sku.
        /// </summary>
        public ArrayList Message
        {
            get { return message; }
        }

        /// <summary>
        /// Id returned by agent.AppendProgressMsg on the first successful insert and reused by
        /// later ModifyProgressMsg calls.
        /// </summary>
        private int msgId;
        public int MsgId
        {
            get { return msgId; }
        }
        public int Count
        {
            get { return count; }
        }
        ArrayList message = new ArrayList();
        ulong proifleid;
        /// <summary>
        /// Only passed on to PTypeEditHelper.
        /// </summary>
        bool propEnabled;
        /// <summary>
        /// Passed as the first argument of every DownLoadPtypeList call.
        /// </summary>
        string sellerCid;
        
        #endregion


        public DownLoadTaobaoPtypeHelper(DbHelper dbHelper, TaskAgent agent, ulong profileid, bool propEnabled, string sellerCid)
        {
            this.dbHelper = dbHelper;
            this.agent = agent;
            this.proifleid = profileid;
            this.propEnabled = propEnabled;
            this.sellerCid = sellerCid;
        }

        /// <summary>
        /// status must be "onsale", "onstock" or "all"; any other value leaves allItems empty, so
        /// no rows come back.
        /// </summary>
        public HashObjectList QueryPtypes(ulong eshopId, string status)
        {
            TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(dbHelper, eshopId, proifleid);
            #region 新方式商品下载
            // TickCount is in milliseconds; the difference below is the download time of the item
            // lists.
            int elapsed = System.Environment.TickCount;
            List<EShopPType> allItems = new List<EShopPType>();
            if (status == "onsale")
                allItems = gateway.DownLoadPtypeList(sellerCid, "", "onsale");
            if (status == "onstock")
                allItems = gateway.DownLoadPtypeList(sellerCid, "", "onstock");
            // "all" lists the on-sale items first and appends the in-stock items after them.
            if (status == "all")
            {
                allItems = gateway.DownLoadPtypeList(sellerCid, "", "onsale");
                var onstockItems = gateway.DownLoadPtypeList(sellerCid, "", "onstock");
                allItems.AddRange(onstockItems);
            }
            elapsed = System.Environment.TickCount - elapsed;
            if (elapsed == 0)
                Log.Info("新方式商品下载耗时：" + elapsed);
            StringBuilder sb = new StringBuilder();
            // Used as a set so each category id enters the comma list once; for cids 12, 12, 34
            // the string becomes "12,34," and is passed with its trailing comma.
            IHashObject dicForLoadTaobaoClass = new HashObject();
            foreach (var t in allItems)
            {
                EShopPType item = t;
                if (!string.IsNullOrEmpty(item.Cid) && !dicForLoadTaobaoClass.ContainsKey(item.Cid))
                {
                    sb.Append(item.Cid + ",");
                    dicForLoadTaobaoClass[item.Cid] = item.Cid;
                }
            }
            var cats = gateway.DownLoadTaobaoClass(sb.ToString());
            foreach (var t in allItems)
            {
                EShopPType item = t;
                // Cid must be numeric here because long.Parse throws on an empty or non-numeric
                // value, which ends the whole query; the first Find only tests for a match and the
                // second reads its taobao_cname.
                item.Cname = cats.Find("taobao_cid", long.Parse(item.Cid)) == null ? "" : ((HashObject)cats.Find("taobao_cid", long.Parse(item.Cid)))["taobao_cname"].ToString();
            }
            // Order matters: the per-category strings feed the property-name download, which fills
            // cn before BuildEShopProductList reads it.
            IHashObjectList cpvList = GetPidAndVid(allItems);
            BuildCidAndPidAndVid_KeyAndValue(cpvList, gateway);
            HashObjectList EShopProductList = BuildEShopProductList(allItems, cn);
            FilterDownLoaded(EShopProductList);
            return EShopProductList;
            #endregion
        }

        /// <summary>
        /// Splits a comma list of seller category ids, looks each up by "sellercid" and joins the
        /// found "sellercname" values with commas; unknown ids are skipped, so "3,7" with only 3
        /// known yields just the name of 3.
        /// </summary>
        private string GetSellerName(string sellerCids, IHashObjectList sellerCidsList)
        {
            string sellerNames = string.Empty;
            foreach (var sellerCid in sellerCids.Split(','))
            {
                var sellerObject = sellerCidsList.Find("sellercid", sellerCid);
                if (sellerObject == null) continue;
                sellerNames += ((IHashObject)sellerObject)["sellercname"].ToString() + ",";
            }

            return sellerNames.Trim(',');
        }

        /// <summary>
        /// Removes in place every row whose outerid is empty or already used as an xcode by a
        /// ptype_sku or ptype_suite row of this profile.
        /// </summary>
        private void FilterDownLoaded(HashObjectList list)
        {
            dbHelper.AddParameter("@profileid", proifleid);
            IHashObjectList xcodes = dbHelper.Select(
                    @"select xcode  from ptype_sku where profileid=@profileid
                                                                                         union all
                                                                                         select xcode from ptype_suite where profileid=@profileid"
                );
            // Walking from the end keeps RemoveAt from shifting rows that have not been checked
            // yet.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (string.IsNullOrEmpty(list[i]["outerid"].ToString()) || xcodes.Find("xcode", list[i]["outerid"].ToString()) != null)
                    list.RemoveAt(i);
            }
        }

        /// <summary>
        /// 根据pid、vid关系获取这一级cid对应的pidvid组合，以分号隔开
        /// </summary>
        /// <param name="onsaleItems"></param>
        /// <returns></returns>
        public IHashObjectList GetPidAndVid(List<EShopPType> onsaleItems)
        {
            IHashObjectList cpvList = new HashObjectList();
            foreach (EShopPType item in onsaleItems)
            {
                if (item.Skus.Count == 0)
                    continue;
                List<EShopPTypeSku> items = item.Skus;
                var cidObject = cpvList.Find("cid", item.Cid);
                if (cidObject != null)
                {
                    string pidvids = ((HashObject)cidObject).GetValue<string>("pidvid");
                    foreach (var sku in items)
                    {
                        EShopPTypeSku skuitem = sku;
                        // This is a substring test, so a Properties string that occurs inside the
                        // text already collected is not appended again.
                        if (!pidvids.Contains(skuitem.Properties))
                            pidvids += ";" + skuitem.Properties;
                    }
                    cidObject["pidvid"] = pidvids;
                }
                else
                {
                    HashObject tmp = new HashObject();
                    tmp["cid"] = item.Cid;
                    string pidvids = string.Empty;
                    foreach (var sku in items)
                    {
                        EShopPTypeSku skuitem = sku;
                        pidvids += skuitem.Properties + ";";
                    }
                    // Trim removes the ';' left after the last SKU by the loop above.
                    tmp["pidvid"] = pidvids.Trim(';');
                    cpvList.Add(tmp);
                }
            }
            return cpvList;
        }

        /// <summary>
        /// Builds one TaskParam per category, sharing the one gateway, and hands them all to a
        /// TaskDispatcher that runs DownLoadTaobaoCatProps on each.
        /// </summary>
        public void BuildCidAndPidAndVid_KeyAndValue(IHashObjectList cpvList, TaobaoGateway gateway)
        {
            ArrayList tasks = new ArrayList();
            foreach (HashObject task in cpvList)
            {
                TaskParam param = new TaskParam();
                param.cid = task.GetValue<long>("cid");
                param.pidvid = task.GetValue<string>("pidvid");
                param.gateway = gateway;
                tasks.Add(param);
            }

            TaskDispatcher dispatcher = new TaskDispatcher(DownLoadTaobaoCatProps, 10, tasks.ToArray());
            dispatcher.Execute();
        }


        /// <summary>
        /// Dispatcher callback: fetches the property values for one category and its pid:vid string
        /// and records each name under "cid:pid:vid"; when a key is already present the first name
        /// stays. Always returns true.
        /// </summary>
        private bool DownLoadTaobaoCatProps(Object task)
        {
            TaskParam param = (TaskParam)task;
            List<PropValue> pvList = param.gateway.DownLoadTaobaoCatProps(param.cid, param.pidvid);
            foreach (PropValue pvItem in pvList)
            {
                // The lock serializes the check-and-write on cn among callbacks.
                lock (cn)
                {
                    if (!cn.ContainsKey(pvItem.Cid.ToString() + ":" + pvItem.Pid.ToString() + ":" + pvItem.Vid.ToString()))
                        cn[pvItem.Cid.ToString() + ":" + pvItem.Pid.ToString() + ":" + pvItem.Vid.ToString()] = pvItem.Name.ToString();
                }
            }
            return true;
        }

        /// <summary>
        /// An item with SKUs yields one row per SKU that has Properties; an item without SKUs
        /// yields a single row. The cn parameter hides the field of the same name.
        /// </summary>
        private HashObjectList BuildEShopProductList(List<EShopPType> onsaleItems, HashObject cn)
        {
            HashObjectList EShopProductList = new HashObjectList();
            foreach (EShopPType item in onsaleItems)
            {
                if (item.Skus.Count > 0)
                {
                    List<EShopPtypePropImage> images = item.PropImages;
                    if (cn == null)
                    {
                        Log.Error("新方式商品下载，BuildEShopProductList方法中，cn参数为空");
                        continue;
                    }
                    // Cloning keeps this item's alias overrides out of cn, so other items still
                    // see the original names.
                    IHashObject pCN = cn.Clone();
                    if (!string.IsNullOrEmpty(item.propAlias))
                    {
                        // propAlias holds "pid:vid:alias" segments separated by ';'; an alias
                        // replaces the name only where cn already has that key, and a segment with
                        // fewer than three parts throws IndexOutOfRangeException.
                        var tmps = item.propAlias.Split(';');
                        foreach (var t in tmps)
                        {
                            string[] tmp2 = t.Split(':');
                            if (cn.ContainsKey(item.Cid + ":" + tmp2[0] + ":" + tmp2[1].ToString()))
                            {
                                pCN[item.Cid + ":" + tmp2[0] + ":" + tmp2[1].ToString()] = tmp2[2].ToString();
                            }
                        }
                    }
                    foreach (var temp in item.Skus)
                    {
                        HashObject product = new HashObject();
                        string props = string.Empty;
                        if (string.IsNullOrEmpty(temp.Properties))
                        {
                            Log.Info("商品属性为空：" + item.Name);
                            continue;
                        }
                        // Each "pid:vid" pair of the SKU is looked up as "cid:pid:vid" and found
                        // names are joined with "_"; for "1:2;3:4" named Red and XL, props becomes
                        // "Red_XL_", and pairs with no name are left out.
                        var keysArray = temp.Properties.Split(';');
                        foreach (var t in keysArray)
                        {
                            if (pCN.ContainsKey(item.Cid + ":" + t))
                                props = props + pCN.GetValue<string>(item.Cid + ":" + t) + "_";
                        }
                        // product is a fresh object for each SKU, so rows never share state.
                        this.BuildPtype(EShopProductList, item, images, temp, product, props);
                    }
                }
                else
                {
                    BuildPtype(EShopProductList, item);
                }
            }
            return EShopProductList;
        }

        /// <summary>
        /// 新方式添加规格商品id为随机数
        /// </summary>
        /// <param name="EShopProductList"></param>
        /// <param name="item"></param>
        /// <param name="images"></param>
        /// <param name="sku"></param>
        /// <param name="product"></param>
        /// <param name="props"></param>
        private void BuildPtype(HashObjectList EShopProductList, EShopPType item, List<EShopPtypePropImage> images, EShopPTypeSku sku, HashObject product, string props)
        {
            product["iid"] = DbHelper.NewCuid();
            product["hasson"] = true;
            product["pfullname"] = item.Name;
            product["fullname"] = item.Name + "_" + props.TrimEnd('_');
            string[] tmp = props.TrimEnd('_').Split('_');
            product["feature1"] = tmp.Length >= 1 ? tmp[0] : "";
            product["feature2"] = tmp.Length >= 2 ? tmp[1] : "";
            product["feature3"] = tmp.Length >= 3 ? tmp[2] : "";
            product["numiid"] = item.Num_Iid;
            product["skuid"] = sku.SkuId;
            product["price"] = sku.Price;
            // An empty outerid here makes FilterDownLoaded drop the row later.
            product["outerid"] = string.IsNullOrEmpty(sku.OuterSkuId) ? string.Empty : sku.OuterSkuId.Trim();
            product["properties"] = sku.Properties;
            // propertiesname gets the raw Properties string, the same as properties.
            product["propertiesname"] = sku.Properties;
            product["cname"] = item.Cname;
            product["sellercname"] = item.SellerCName;
            string picUrl = "";
            // An exception from GetPicUrl is logged with the item name and leaves picUrl empty, so
            // the item's main picture is used.
            try
            {
                picUrl = GetPicUrl(sku, images);
            }
            catch
            {
                Log.Info(item.Name);
            }
            product["pic_url"] = picUrl == "" ? item.Pic_Url : picUrl;
            product["price"] = sku.Price;
            product["createtype"] = 1;

            #region 默认信息
            // usercode starts as the outer id; DownLoadPtypes clears it when useCode is false.
            product["usercode"] = product["outerid"];
            IHashObjectList units = new HashObjectList();
            var unit = new HashObject();
            // A single unit with ucode 1 is built, and only preprice4 carries the SKU price.
            unit.Add("ucode", 1);
            unit.Add("uname", "");
            unit.Add("preprice", 0);
            unit.Add("preprice2", 0);
            unit.Add("preprice3", 0);
            unit.Add("preprice4", sku.Price);
            units.Add(unit);
            product["units"] = units;
            // name is the first four characters of fullname, and namepy is the pinyin of that name
            // cut to 30 characters.
            product["name"] = product["fullname"].ToString().Substring(0, Math.Min(4, product["fullname"].ToString().Length));
            product["taobao_cid"] = item.Cid;
            product["taobao_cname"] = item.Cname;
            product["type"] = "";
            product["area"] = "";
            product["supplyinfo"] = "";
            product["comment"] = "";
            string namepy = AppUtils.GetPinyinCode((string)product["name"]);
            product["namepy"] = namepy.Substring(0, Math.Min(30, namepy.Length));
            product["standard"] = "";
            product["prop1_enabled"] = false;
            product["prop2_enabled"] = false;
            product["prop3_enabled"] = false;
            product["p_bartype"] = 8;
            #endregion
            EShopProductList.Add(product);
        }

        /// <summary>
        /// Row for an item without SKUs: hasson is false, skuid is 0, and fullname and price come
        /// straight from the item.
        /// </summary>
        private static void BuildPtype(HashObjectList EShopProductList, EShopPType item)
        {
            HashObject product = new HashObject();
            product["iid"] = DbHelper.NewCuid();
            product["hasson"] = false;
            product["pfullname"] = item.Name;
            product["fullname"] = item.Name;
            product["name"] = item.Name.Substring(0, Math.Min(4, item.Name.Length));
            product["feature1"] = "";
            product["feature2"] = "";
            product["feature3"] = "";
            product["numiid"] = item.Num_Iid;
            product["props"] = "";
            product["skuid"] = 0;
            product["price"] = item.Price;
            product["outerid"] = string.IsNullOrEmpty(item.OutId) ? string.Empty : item.OutId.Trim();
            product["propertiesname"] = "";
            product["pic_url"] = item.Pic_Url;
            product["cname"] = item.Cname;
            product["sellercname"] = item.SellerCName;
            product["createtype"] = 1;

            #region 默认信息
            product["usercode"] = product["outerid"];
            IHashObjectList units = new HashObjectList();
            var unit = new HashObject();
            unit.Add("ucode", 1);
            unit.Add("uname", "");
            unit.Add("preprice", 0);
            unit.Add("preprice2", 0);
            unit.Add("preprice3", 0);
            unit.Add("preprice4", item.Price);
            units.Add(unit);
            product["units"] = units;
            product["taobao_cid"] = item.Cid;
            product["taobao_cname"] = item.Cname;
            product["type"] = "";
            product["area"] = "";
            product["supplyinfo"] = "";
            product["comment"] = "";
            string namepy = AppUtils.GetPinyinCode((string)product["name"]);
            product["namepy"] = namepy.Substring(0, Math.Min(30, namepy.Length));
            product["standard"] = "";
            product["prop1_enabled"] = false;
            product["prop2_enabled"] = false;
            product["prop3_enabled"] = false;
            product["p_bartype"] = 8;
            #endregion
            EShopProductList.Add(product);
        }

        /// <summary>
        /// Candidates are each "pid:vid" pair and then the whole Properties string when there is
        /// more than one pair; "1:2;3:4" tries "1:2", "3:4" and "1:2;3:4", and the first candidate
        /// equal to an image's Properties gives its picture, else an empty string.
        /// </summary>
        private string GetPicUrl(EShopPTypeSku sku, List<EShopPtypePropImage> images)
        {
            var sp = sku.Properties;
            List<string> list = new List<string>();
            string[] strs = sku.Properties.Split(';');
            foreach (var s in strs)
            {
                list.Add(s);
            }
            if (strs.Length > 1)
                list.Add(sp);

            foreach (string str in list)
            {
                foreach (EShopPtypePropImage image in images)
                {
                    if (image.Properties == str)
                    {
                        return image.Pic_url;
                    }
                }
            }

            return string.Empty;
        }


        /// <summary>
        /// Stores the rows the caller picked; parid 0 means the top level, whose parent typeid is
        /// "00000". When useCode is false the usercodes are cleared first.
        /// </summary>
        public void DownLoadPtypes(IHashObjectList ptypes, ulong parid, string parTypeid, bool useCode)
        {
            if (!useCode)
                ClearUsercode(ptypes);
            PTypeEditHelper helper = new PTypeEditHelper(dbHelper, proifleid, propEnabled);
            if (parid == 0)
                InsertPtype(parid, "00000", ptypes, helper, useCode);
            else
                InsertPtype(parid, parTypeid, ptypes, helper, useCode);
        }

        /// <summary>
        /// Changes the caller's rows in place.
        /// </summary>
        private void ClearUsercode(IHashObjectList ptypes)
        {
            foreach (HashObject ptype in ptypes)
            {
                ptype["usercode"] = string.Empty;
            }
        }


        /// <summary>
        /// Each group's parent is inserted or reused in its own transaction, and a failure there
        /// skips that group's sons; each son is then inserted in its own transaction. The loop
        /// stops between groups once agent.IsStop is set.
        /// </summary>
        private void InsertPtype(ulong parid, string parTypeid, IHashObjectList ptypesForFormat,
            PTypeEditHelper helper, bool useCode)
        {
            PTypeListHelper ptypeListHelper = new PTypeListHelper(dbHelper, proifleid);
            //重新格式化数据
            IHashObjectList ptypes = FormarPtypes(ptypesForFormat);
            errList.Clear();
            foreach (HashObject ptype in ptypes)
            {
                if (agent.IsStop)
                {
                    break;
                }
                // The group head is a clone of a SKU row, whose fullname holds the SKU suffix, so
                // the bare item name is restored for the parent.
                ptype["fullname"] = ptype["pfullname"];

                IHashObjectList sons = (IHashObjectList)ptype["sons"];
                if (sons.Count > 0)
                {
                    string pid = String.Empty;
                    IHashObject parPtype = null;
                    dbHelper.BeginTransaction();
                    try
                    {
                        pid = GetParPtypeId(ptype, parid, parTypeid, helper, ptypeListHelper, ref parPtype);//检验去重复
                        dbHelper.CommitTransaction();
                    }
                    catch (Exception)
                    {
                        dbHelper.RollbackTransaction();
                        continue;
                    }

                    // DoInsert lowers sonnum on each success, so afterwards it still equals
                    // sons.Count only if no son was inserted.
                    int sonnum = sons.Count;
                    foreach (HashObject son in sons)
                    {
                        DoInsert(dbHelper, helper, son, pid, errList, useCode, ref sonnum);
                    }

                    //如果没有子商品插入成功，而parPtype为null，则删除这个节点。
                    if (sonnum == sons.Count && parPtype == null)
                    {
                        DeletePtype(parTypeid, pid);
                    }
                }
                else
                {
                    // With useCode set, a standalone row without an outer id is skipped.
                    if (useCode && string.IsNullOrEmpty(ptype["outerid"].ToString()))
                    {
                        continue;
                    }
                    // A placeholder counter, because DoInsert takes sonnum by ref.
                    int sonnum = -1;
                    DoInsert(dbHelper, helper, ptype, parTypeid, errList, useCode, ref sonnum);
                }
            }
        }




        /// <summary>
        /// 保证父商品不会重复添加
        /// </summary>
        /// <param name="ptype"></param>
        /// <param name="parid"></param>
        /// <param name="parTypeid"></param>
        /// <param name="helper"></param>
        /// <param name="ptypeListHelper"></param>
        /// <param name="parPtype"></param>
        /// <returns></returns>
        private string GetParPtypeId(HashObject ptype, ulong parid, string parTypeid, PTypeEditHelper helper, PTypeListHelper ptypeListHelper, ref IHashObject parPtype)
        {
            string pid = String.Empty;
            string newName = string.Empty;
            bool exit = false;
            int k = 0;
            string namefmat = "{0}_{1}";
            while (!exit)
            {
                if (k == 0)
                    parPtype = CheckIfExist(ptype);
                else
                {
                    newName = string.Format(namefmat, ptype["fullname"], k);
                    dbHelper.AddParameter("@profileid", proifleid);
                    dbHelper.AddParameter("@fullname", newName);
                    parPtype = dbHelper.SelectFirstRow("select * from ptype where profileid=@profileid and " +
                                                          "  fullname=@fullname and deleted=0 ");
                }
                if (parPtype == null)
                {
                    if (!string.IsNullOrEmpty(newName))
                    {
                        // A renamed parent also gets a new short name: "Shirt_1" gives "Shir".
                        ptype["name"] = newName.Substring(0, Math.Min(4, newName.Length));
                        ptype["fullname"] = newName;
                    }

                    pid = helper.InsertPType(ptype, "", parid, parTypeid);

                }
                else
                {
                    try
                    {
                        ptypeListHelper.CheckCanBeClassed(ulong.Parse(parPtype["id"].ToString()));
                    }
                    catch
                    {
                        k++;
                        continue;
                    }
                    pid = parPtype["typeid"].ToString();
                }
                exit = true;
            }
            return pid;

        }


        /// <summary>
        /// 备注：如果存在错误的父商品则进行删除。
        /// 更新父节点信息
        /// 说明：传入的parTypeid是最顶层父id，issuitem.
        /// </summary>
        /// <param name="parTypeid"></param>
        /// <param name="typeid"></param>
        private void DeletePtype(string parTypeid, string typeid)
        {
            dbHelper.AddParameter("@profileid", proifleid);
            dbHelper.AddParameter("@typeid", typeid);
            IHashObject parIdHash = dbHelper.SelectFirstRow("select id from ptype where profileid=@profileid and typeid=@typeid");
            ulong parId = ulong.Parse(parIdHash["id"].ToString());
            dbHelper.AddParameter("@id", parId);
            dbHelper.AddParameter("@profileid", proifleid);
            dbHelper.AddParameter("@partypeid", parTypeid);
            dbHelper.ExecuteNonQuerySQL(@"delete from  ptype  where id=@id;
                                                                      delete from ptype_sku where ptypeid=@id;
                                                                      update ptype set sonnum=sonnum-1,soncount=soncount-1 where profileid=@profileid and typeid=@partypeid");

        }

        /// <summary>
        /// Counts matches on this row's outer id in ptype_sku.xcode, its fullname in ptype, and,
        /// when the outer id is not empty, the outer id in ptype.usercode; group by returns a part
        /// only when it has a match, and lock in share mode locks the rows read for the
        /// transaction.
        /// </summary>
        private void DoInsert(DbHelper dbHelper, PTypeEditHelper helper, HashObject ptype, string typeid, IHashObjectList errList, bool usercode, ref int sonnum)
        {
            dbHelper.BeginTransaction();
            try
            {
                // The first column is an unaliased literal, so its column name is xcode and
                // row["xcode"] holds the label of the part that matched.
                string sql = @"select 'xcode', count(1) as number from ptype_sku where profileid=@profileid and xcode=@xcode group by xcode
                                      union all
                                      select 'name',count(1) as number from ptype where profileid=@profileid and fullname=@name and deleted=0 group by fullname";
                if (!string.IsNullOrEmpty(ptype["outerid"].ToString()))
                {
                    dbHelper.AddParameter("@usercode", ptype["outerid"]);
                    sql += @"  union all
                                       select 'usercode',count(1) as number from ptype where profileid=@profileid and usercode=@usercode and deleted=0 group by usercode";
                }
                sql += "  lock in share mode ";
                dbHelper.AddParameter("@profileid", proifleid);
                dbHelper.AddParameter("@xcode", ptype["outerid"]);
                dbHelper.AddParameter("@name", ptype["fullname"]);
                var dt = dbHelper.Select(sql);
                foreach (var row in dt)
                {
                    // An existing xcode means the item is already stored: its name is noted in
                    // message, the empty transaction is committed and sonnum is left unchanged.
                    if (row["xcode"].ToString() == "xcode")
                    {
                        message.Add(ptype["fullname"]);
                        dbHelper.CommitTransaction();
                        return;
                    }
                    // A name clash is resolved by adding a numeric suffix, and the short name is
                    // recut from the new fullname.
                    if (row["xcode"].ToString() == "name")
                    {
                        ptype["fullname"] = GetInfixName(ptype["fullname"].ToString());
                        ptype["name"] = ptype["fullname"].ToString().Substring(0, Math.Min(4, ptype["fullname"].ToString().Length));
                    }
                    // Without useCode, usercode clashes are ignored.
                    if (!usercode)
                        continue;
                    if (row["xcode"].ToString() == "usercode")
                    {
                        ptype["usercode"] = GetsercodeInfix(ptype["usercode"].ToString());
                    }
                }
                // The son is inserted under typeid with parid 0, and InsertXcode then reads
                // ptype["id"] to find its sku row.
                string pid = helper.InsertPType(ptype, "", 0, typeid);
                InsertXcode(ptype);
                dbHelper.CommitTransaction();
                // sonnum and count change only after the commit, so failed rows are not counted.
                sonnum = sonnum - 1;
                count++;
                // The first success adds a progress line and later successes rewrite it with the
                // running count.
                if (count == 1)
                    msgId = agent.AppendProgressMsg("当前下载{0}条....请耐心等待", count);
                else
                    agent.ModifyProgressMsg(msgId, "当前下载{0}条....请耐心等待", count);
            }
            catch (Exception)
            {
                dbHelper.RollbackTransaction();
                Log.Info(ptype["fullname"]);
            }
        }

        /// <summary>
        /// Tries fullname_1, fullname_2 and so on and returns the first not held by an undeleted
        /// ptype of this profile; with "Shirt_1" taken, "Shirt" gives "Shirt_2".
        /// </summary>
        private string GetInfixName(string fullname)
        {
            string newFullName = string.Empty;
            bool exit = false;
            int k = 1;
            string namefmat = "{0}_{1}";
            while (!exit)
            {
                newFullName = string.Format(namefmat, fullname, k);
                dbHelper.AddParameter("@profileid", proifleid);
                dbHelper.AddParameter("@fullname", newFullName);
                IHashObject parPtype = dbHelper.SelectFirstRow(
                    "select 1 from ptype where profileid=@profileid and " +
                    "  fullname=@fullname and deleted=0 lock in share mode");
                if (parPtype == null)
                    exit = true;
                k++;
            }
            return newFullName;
        }

        /// <summary>
        /// Same search as GetInfixName but on usercode: with "A01_1" taken, "A01" gives "A01_2".
        /// </summary>
        private string GetsercodeInfix(string usercode)
        {
            string newCode = string.Empty;
            bool exit = false;
            int k = 1;
            string namefmat = "{0}_{1}";
            while (!exit)
            {
                newCode = string.Format(namefmat, usercode, k);
                dbHelper.AddParameter("@profileid", proifleid);
                dbHelper.AddParameter("@usercode", newCode);
                IHashObject parPtype = dbHelper.SelectFirstRow(
                    "select 1 from ptype where profileid=@profileid and " +
                    "  usercode=@usercode and deleted=0 lock in share mode");
                if (parPtype == null)
                    exit = true;
                k++;
            }
            return newCode;
        }

        /// <summary>
        /// Returns the first undeleted ptype of this profile with exactly this fullname, or null
        /// when there is none.
        /// </summary>
        private IHashObject CheckIfExist(HashObject ptype)
        {
            dbHelper.AddParameter("@profileid", proifleid);
            dbHelper.AddParameter("@fullname", ptype["fullname"]);
            IHashObject parPtype = dbHelper.SelectFirstRow("select * from ptype where profileid=@profileid and " +
                                                                "  fullname=@fullname and deleted=0 ");
            return parPtype;
        }


        /// <summary>
        /// Copies the outer id onto the unit 1 ptype_sku row of the ptype just inserted.
        /// </summary>
        private void InsertXcode(HashObject ptype)
        {
            dbHelper.AddParameter("@ptypeid", ptype["id"]);
            dbHelper.AddParameter("@unit", 1);
            dbHelper.AddParameter("@xcode", ptype["outerid"]);
            dbHelper.ExecuteNonQuerySQL("update ptype_sku set xcode=@xcode where ptypeid=@ptypeid and  unit=@unit ");
        }



        /// <summary>
        /// Walks the rows from the end; the first row met for a numiid is cloned as the group head
        /// with an empty "sons" list, and a SKU head has its usercode and features cleared and the
        /// row itself added as a son. Rows A1 and A2 sharing numiid 5 give a head cloned from A2
        /// with sons A2, A1, in reverse input order.
        /// </summary>
        private IHashObjectList FormarPtypes(IHashObjectList ptypes)
        {
            IHashObjectList tmpTypes = new HashObjectList();
            for (int i = ptypes.Count - 1; i > -1; i--)
            {
                IHashObject item = ptypes[i];
                var p_product = tmpTypes.Find("numiid", item["numiid"].ToString());
                bool hasson = (bool)item["hasson"];
                IHashObjectList sons;
                if (p_product == null)
                {
                    IHashObject newitem = item.Clone();
                    tmpTypes.Add(newitem);
                    sons = new HashObjectList();
                    newitem["sons"] = sons;
                    if (hasson)
                    {
                        newitem["usercode"] = string.Empty;
                        newitem["feature1"] = string.Empty;
                        newitem["feature2"] = string.Empty;
                        newitem["feature3"] = string.Empty;
                        sons.Add(item);
                    }
                }
                else
                {
                    sons = (IHashObjectList)p_product["sons"];
                    sons.Add(item);
                }
            }

            return tmpTypes;
        }

        /// <summary>
        /// Forward grouping: rows without SKUs go through alone with an empty "sons" list, and SKU
        /// rows are grouped by numiid under a clone whose fullname is pfullname and whose usercode
        /// and features are cleared, keeping the sons in input order.
        /// </summary>
        private IHashObjectList FormatPTypes(IHashObjectList ptypes)
        {
            IHashObjectList tmpTypes = new HashObjectList();
            foreach (IHashObject item in ptypes)
            {
                if (!(bool)item["hasson"])
                {
                    item["sons"] = new HashObjectList();
                    tmpTypes.Add(item);
                    continue;
                }
                var p_product = tmpTypes.Find("numiid", item["numiid"].ToString());
                if (p_product == null)
                {
                    p_product = item.Clone();
                    p_product["fullname"] = p_product["pfullname"];
                    p_product["usercode"] = string.Empty;
                    p_product["feature1"] = string.Empty;
                    p_product["feature2"] = string.Empty;
                    p_product["feature3"] = string.Empty;

                    IHashObjectList sons = new HashObjectList();
                    sons.Add(item);
                    p_product["sons"] = sons;
                    tmpTypes.Add(p_product);
                }
                else
                {
                    IHashObjectList sons = (IHashObjectList)p_product["sons"];
                    sons.Add(item);
                }
            }

            return tmpTypes;
        }
                
    }
}
