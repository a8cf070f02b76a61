/*
 * Downloads item listings from a Taobao shop through TaobaoGateway and turns them into local
 * product records, relation rows and property values for the current profile. GetListData serves a
 * list screen: it downloads item digests, filters them by merchant code, can drop items already
 * linked in ptype_relation, and shapes display rows. DownloadPTypes and DownloadOrderPTypes run
 * the import: fetch full item details, flatten SKUs into local rows (BuildLocalData), assign
 * parent groups, attach category names while dropping items whose category is not configured, then
 * match or insert local products (WritePTypeInfos). The category-property map and the configured
 * category list are each read once per helper instance and cached in fields, so one helper works
 * from one snapshot of that configuration. Every query goes through the shared dbHelper, with its
 * parameters added right before the statement runs.
 */
using SQLHelper = Carpa.Web.Script.DbHelper;
using Log = Carpa.Logging.Log;
using Carpa.Web;
using Carpa.Web.Script;
using Narnia.BaseInfo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;

namespace Narnia.EShop
{
    public class DownLoadTaobaoPtypesHelper
    {
        /// <summary>
        /// Shared database helper used for every query here; it is also handed to the config, edit
        /// and order helpers this class creates.
        /// </summary>
        private SQLHelper dbHelper;
        /// <summary>
        /// Profile id captured once in the constructor; some queries use this field while others
        /// call AppUtils.GetProfileId() again.
        /// </summary>
        private ulong profielId;
        /// <summary>
        /// Lazily filled by GetSysPropId from ptype_taobaovalue, each row tagged with a "cid:pid"
        /// findkey; it stays null until the first successful lookup.
        /// </summary>
        private IHashObjectList taobaoProps;
        /// <summary>
        /// Configured category rows (taobao_cid, taobao_cname), loaded by WriteTaobaoCName on first
        /// use and reused for the helper's lifetime.
        /// </summary>
        private IHashObjectList taobaoClasses;
        public DownLoadTaobaoPtypesHelper(SQLHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            this.profielId = AppUtils.GetProfileId();
        }
        /// <summary>
        /// 得到网店商品列表 界面的datasource
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public IHashObjectList GetListData(TaobaoPtypesParams queryParams)
        {
            // A null query yields an empty list without contacting Taobao or the database.
            if (queryParams == null) return new HashObjectList();
            // The relation rows are read up front even when filterDownloaded is false, in which
            // case they go unused.
            IHashObjectList relationList = GetRelationInfo(queryParams.eshopId);
            TaobaoGateway taobaoGateway = BuildTaobaoGateway(queryParams);

            // Status, seller category name and title are passed to the gateway; the merchant-code
            // filter is applied locally afterwards.
            List<EShopPType> eshopPtypesList = taobaoGateway.DownloadPTypeDigests(queryParams.status, queryParams.sellerCName, queryParams.name);

            // Both filters change eshopPtypesList in place, so the outer-id filter runs first, the
            // downloaded-item exclusion second, and only the survivors are shaped into rows.
            FilterPTypeByOuterId(queryParams, eshopPtypesList);

            if (queryParams.filterDownloaded)
                ExcludeDownloadedPType(relationList, eshopPtypesList);

            return BuildPTypeDataList(queryParams, eshopPtypesList);
        }

        private TaobaoGateway BuildTaobaoGateway(TaobaoPtypesParams queryParams)
        {
            TaobaoGateway taobaoGateway = new TaobaoGateway();
            IHashObject eshopInfo = EShopUtils.GetTaobaoSessionInfo(this.dbHelper, queryParams.eshopId);
            taobaoGateway.TaobaoAccount = eshopInfo.GetValue<string>("shopaccount");
            taobaoGateway.TaobaoSessionKey = eshopInfo.GetValue<string>("taobao_sessionkey");
            return taobaoGateway;
        }

        private static IHashObjectList BuildPTypeDataList(TaobaoPtypesParams queryParams, List<EShopPType> eshopPtypesList)
        {
            IHashObjectList dataList = new HashObjectList();
            // Only the exact status "onsale" gets the on-sale label; any other value, including
            // null, gets the warehouse label, and that one label is written on every row.
            string taobaoPStatus = queryParams.status == "onsale" ? "出售中的.." : "仓库中的..";
            IHashObject data;
            foreach (EShopPType eshopPType in eshopPtypesList)
            {
                data = new HashObject();
                data["iid"] = eshopPType.IID;
                data["name"] = eshopPType.Name;
                data["sellername"] = eshopPType.SellerCName;
                data["taobaopstatus"] = taobaoPStatus;
                data["eshopname"] = queryParams.eshopName;
                data["sellercid"] = eshopPType.SellerCID;
                data["cid"] = eshopPType.CID;
                data["cname"] = eshopPType.Cname;
                dataList.Add(data);
            }
            return dataList;
        }

        private static void ExcludeDownloadedPType(IHashObjectList relationList, List<EShopPType> eshopPtypesList)
        {
            // After a removal i is decremented so the loop's i++ lands on the element that slid
            // into the removed slot. Example: list [A,B,C] with A linked: A is removed at i=0, i
            // becomes -1, the loop raises it to 0 and B is checked next.
            for (int i = 0; i < eshopPtypesList.Count; i++)
            {
                EShopPType eshopPType = eshopPtypesList[i];
                foreach (IHashObject relationData in relationList)
                {
                    // A relation row's taobao_iid text must equal the item IID exactly (ordinal,
                    // case-sensitive); the work is items times relation rows.
                    if (relationData["taobao_iid"].ToString().Equals(eshopPType.IID))
                    {
                        eshopPtypesList.RemoveAt(i);
                        i--;
                        // Once the item is removed, the remaining relation rows are not needed for
                        // it.
                        break;
                    }
                }

            }
        }

        private static void FilterPTypeByOuterId(TaobaoPtypesParams queryParams, List<EShopPType> eshopPtypesList)
        {
            // The increment sits at the bottom of the body so a removal can cancel it with i-- and
            // the same index is examined again.
            for (int i = 0; i < eshopPtypesList.Count;)
            {
                EShopPType eshopPType = eshopPtypesList[i];

                // With a null or empty outerId nothing is removed and the loop only walks the
                // list.
                if (!string.IsNullOrEmpty(queryParams.outerId))
                {
                    // The match is a case-sensitive substring test, and items without an outer id
                    // are dropped whenever a filter is set. Example: filter "A1" keeps "XA12" but
                    // drops "a1" and null.
                    if ((eshopPType.OutId == null) || (!eshopPType.OutId.Contains(queryParams.outerId)))
                    {
                        eshopPtypesList.RemoveAt(i);
                        i--;
                    }
                }
                i++;
            }
        }


        /// <summary>
        /// 网店名称+id
        /// </summary>
        /// <returns></returns>
        public IHashObjectList GetEShops()
        {
            // Lists the profile's shops that are not deleted, as name and eshopid columns.
            string SQL = "select fullname as name ,id as eshopid from eshop where profileid=@profileid and deleted=0";
            dbHelper.AddParameter("@profileid", this.profielId);
            IHashObjectList loginInfo = dbHelper.Select(SQL);
            // An empty result is replaced by a fresh empty list rather than returned as is.
            if (loginInfo.Count == 0) return new HashObjectList();
            return loginInfo;
        }
        /// <summary>
        /// 查询 已下载过的商品对应关系(用作 页面下载时,删除已经下载过的商品)
        /// </summary>
        /// <returns></returns>
        public IHashObjectList GetRelationInfo(ulong eshopId)
        {
            // Distinct iid/cid pairs already linked for this shop; GetListData compares only
            // taobao_iid against them.
            string SQL = "select distinct taobao_iid,taobao_cid from ptype_relation where profileid=@profileid and eshopid=@eshopid";
            dbHelper.AddParameter("@profileid", this.profielId);
            dbHelper.AddParameter("@eshopid", eshopId);
            return dbHelper.Select(SQL);
        }

        #region 下载相关
        /// <summary>
        /// Turns downloaded items into local rows. An item with SKUs yields one row per distinct
        /// iid plus pids plus vids of its non-system properties, with system-property values
        /// gathered into prop{n}values lists on that row; an item without SKUs, or whose SKUs all
        /// become empty, yields one plain row with empty pids and vids.
        /// </summary>
        public IHashObjectList BuildLocalData(List<EShopPType> eshopPTypeList)
        {
            // The taobaoQtyFactorPids app setting must be present; it is split on commas and each
            // piece is compared verbatim, without trimming, to SKU item PIDs.
            string[] qtyFactorPids = System.Configuration.ConfigurationManager.AppSettings["taobaoQtyFactorPids"].ToString().Split(',');
            IHashObjectList localPTypeList = new HashObjectList();
            
            short has_qtyFactor = 0;

            foreach (EShopPType eshopPType in eshopPTypeList)
            {
                // Reset per item; it becomes 1 if any quantity-factor item was removed from any of
                // the item's SKUs and is then stored on every row built for that item.
                has_qtyFactor = 0;
                List<EShopPTypeSku> skus = eshopPType.Skus;
                if (skus != null)//有颜色尺码属性的明细表--用颜色尺码属性的组合去重
                {
                    for (int i = 0; i < skus.Count; i++)
                    {
                        //去掉 “买的多，价更低”属性 以及所有数量倍率属性
                        List<EShopPTypeSkuItem> skuItems = skus[i].Items;

                        for (int j = 0; j < skuItems.Count; j++)
                        {
                            for (int k = 0; k < qtyFactorPids.Length; k++)
                            {
                                // An item is removed when its property name contains either
                                // price-tier phrase or its PID equals one of the configured ids;
                                // the first hit ends the k loop for that item.
                                if (skuItems[j].PName.Contains("买的多，价更低") || skuItems[j].PName.Contains("买的多，便宜多")
                                    || skuItems[j].PID.Equals(qtyFactorPids[k].ToString()))
                                {
                                    has_qtyFactor = 1;
                                    // The removal is made on the Items list read from the SKU, so
                                    // the downloaded item list passed in sees the change too.
                                    skuItems.RemoveAt(j);
                                    if (skuItems.Count == 0)
                                    {
                                        // A SKU with no items left is dropped, and i-- keeps the
                                        // outer loop from skipping the SKU that moves into its
                                        // place.
                                        skus.RemoveAt(i);
                                        i--;
                                    }
                                    break;
                                }
                            }
                        }
                    }
                    // If every SKU was emptied, the item is handled by the single-row branch
                    // below; only the local variable is cleared, not eshopPType.Skus.
                    if (skus.Count == 0)
                        skus = null;
                }

                if (skus != null)
                {
                    foreach (EShopPTypeSku eshopPTypeSku in skus)
                    {
                        List<EShopPTypeSkuItem> skuItems = eshopPTypeSku.Items;
                        string name;
                        string pids;
                        string vids;
                        // Yields the title extended with the non-system values plus comma-joined
                        // pids and vids for those same properties.
                        this.BuildPTypeRelationInfo(eshopPType, skuItems, out name, out pids, out vids);

                        //无对应属性,所以还是同一条记录
                        string findkey = string.Format("{0}_{1}_{2}", eshopPType.IID, pids, vids);
                        // SKUs that differ only in system-property values produce the same key and
                        // merge into one row. Example: IID "123", pids "P1", vids "V1" gives key
                        // "123_P1_V1" for both the red-S and red-M SKUs when size is a system
                        // property.
                        IHashObject localPType = localPTypeList.Find("findkey", findkey);
                        if (localPType == null)
                        {
                            localPType = new HashObject();

                            localPType["taobao_cid"] = eshopPType.CID;
                            localPType["iid"] = eshopPType.IID;
                            localPType["name"] = name;
                            localPType["efullname"] = eshopPType.Name;
                            // Because has_qtyFactor is computed for the whole item before this
                            // loop, every row of the item carries the same flag.
                            localPType["have_qtyfactor"] = has_qtyFactor;
                            localPType["outerid"] = eshopPType.OutId;
                            localPType["pic_url"] = eshopPType.Pic_Url;

                            localPType["sellercid"] = eshopPType.SellerCID;
                            localPType["sellercname"] = eshopPType.SellerCName;

                            localPType["pids"] = pids;
                            localPType["vids"] = vids;
                            // Used only for the merge lookup above; the relation row later built
                            // from this data does not read it.
                            localPType["findkey"] = findkey;//辅助标记
                            localPTypeList.Add(localPType);
                        }
                        foreach (EShopPTypeSkuItem eshopPTypeSkuItem in skuItems)
                        {

                            //如果是不创建的属性,使用独立变量存储
                            ulong sysPropId = GetSysPropId(eshopPTypeSkuItem.PID, eshopPType.CID);

                            if (sysPropId != 0)
                            {
                                //启用后,进行增加操作

                                string vkey = string.Format("prop{0}values", sysPropId);
                                if (!localPType.ContainsKey(vkey))
                                    localPType[vkey] = new HashObjectList();
                                IHashObjectList vlist = (IHashObjectList)localPType[vkey];
                                // Values are de-duplicated by VID within one property list, so a
                                // value shared by several merged SKUs is recorded once.
                                if (vlist.Find("vid", eshopPTypeSkuItem.VID) == null)
                                {
                                    IHashObject propvalue = new HashObject();
                                    propvalue["pid"] = eshopPTypeSkuItem.PID;
                                    propvalue["vid"] = eshopPTypeSkuItem.VID;
                                    propvalue["valias"] = eshopPTypeSkuItem.VAlias;
                                    propvalue["vname"] = eshopPTypeSkuItem.VName;
                                    vlist.Add(propvalue);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // No findkey and no prop{n}values lists are set here, so InsertPtypeValues
                    // will disable all three properties on the matching product, and the empty
                    // pids and vids are what the relation lookup matches on.
                    IHashObject localPType = new HashObject();

                    localPType["taobao_cid"] = eshopPType.CID;
                    localPType["iid"] = eshopPType.IID;
                    string name = eshopPType.Name;
                    localPType["name"] = name;
                    localPType["efullname"] = name;
                    localPType["have_qtyfactor"] = has_qtyFactor;
                    localPType["outerid"] = eshopPType.OutId;

                    localPType["pic_url"] = eshopPType.Pic_Url;

                    localPType["sellercid"] = eshopPType.SellerCID;
                    localPType["sellercname"] = eshopPType.SellerCName;

                    localPType["pids"] = "";
                    localPType["vids"] = "";
                    localPTypeList.Add(localPType);
                }
            }
            return localPTypeList;
        }
        /// <summary>
        /// 在此 加入是否创建属性的条件判断
        /// </summary>
        /// <param name="eshopPType"></param>
        /// <param name="skuItems"></param>
        /// <param name="name"></param>
        /// <param name="pids"></param>
        /// <param name="vids"></param>
        private void BuildPTypeRelationInfo(EShopPType eshopPType, List<EShopPTypeSkuItem> skuItems, out string name, out string pids, out string vids)
        {
            // The name starts as the item title and grows with one "_value" per non-system
            // property.
            name = eshopPType.Name;
            StringBuilder spids = new StringBuilder();
            StringBuilder svids = new StringBuilder();

            foreach (EShopPTypeSkuItem skuItem in skuItems)
            {
                //当启用时,不参与 网店商品名称的拼接 以及 网店商品与本地商品的对应关系,反之亦然
                ulong sysPropId = this.GetSysPropId(skuItem.PID, eshopPType.CID);
                // Example: title "Shirt", items Color (unmapped, alias "Red") and Size (mapped)
                // give name "Shirt_Red", pids with only the color PID and vids with only the red
                // VID.
                if (sysPropId == 0)
                {
                    // A value alias, when non-empty, is preferred over the value name.
                    string valueName = string.IsNullOrEmpty(skuItem.VAlias) ? skuItem.VName : skuItem.VAlias;
                    name = name + "_" + valueName;
                    // The comma goes before the second and later entries only, keeping pids and
                    // vids aligned by position.
                    if (spids.Length > 0)
                    {
                        spids.Append(',');
                        svids.Append(',');
                    }
                    spids.Append(skuItem.PID);
                    svids.Append(skuItem.VID);
                }
            }
            pids = spids.ToString();
            vids = svids.ToString();
        }

        /// <summary>
        /// Returns the local property id for a category/pid pair, or 0 when unmapped, building the
        /// cache on first use.
        /// </summary>
        private ulong GetSysPropId(string pid, string cid)
        {
            //读取:首次查看是否有配置..如果没有配置,进行一次常规配置,有的话...直接
            if (this.taobaoProps == null)
            {
                // Probes one row; a null result returns 0 without filling the cache, so the next
                // call probes again.
                string sql = "select propid from ptype_taobaovalue where profileid=@profileid limit 1";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                object result = dbHelper.ExecuteScalerSQL(sql);
                if (result == null)
                    return 0;
                // A zero propid in the probed row makes SetPropId rebuild the category
                // configuration before the full map is read.
                if ((ulong)result == 0)//没有配置过,进行默认
                {
                    this.SetPropId();
                }

                // The full map is read after any rebuild, so the cache reflects what SetPropId
                // just wrote.
                sql = "select taobao_cid, taobao_pid, propid from ptype_taobaovalue where profileid=@profileid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                taobaoProps = dbHelper.Select(sql);
                foreach (IHashObject data in this.taobaoProps)
                {
                    // Example: taobao_cid "C1" and taobao_pid "P1" give findkey "C1:P1", the same
                    // shape built from cid and pid below.
                    data["findkey"] = string.Format("{0}:{1}", data["taobao_cid"], data["taobao_pid"]);
                }
            }
            string findkey = string.Format("{0}:{1}", cid, pid);
            IHashObject findData = this.taobaoProps.Find("findkey", findkey);
            // Callers treat 0 as "not a system property".
            if (findData == null) return 0;
            else return (ulong)findData["propid"];
        }
        /// <summary>
        /// Loads the configured categories, fetches their properties, then saves; Save needs both
        /// results, so the calls must stay in this order.
        /// </summary>
        public void SetPropId()
        {
            PTypeConfigHelper pageHelper = new PTypeConfigHelper(this.dbHelper);
            DataTable resultTable = pageHelper.LoadTaobaoClass();
            GetTaobaoClassPropsResult result = this.GetResult(resultTable, pageHelper);
            Save(resultTable, result, pageHelper);
        }
        /// <summary>
        /// The "id" column of each category row is used as the category id sent to
        /// GetTaobaoClassProps.
        /// </summary>
        private GetTaobaoClassPropsResult GetResult(DataTable table, PTypeConfigHelper pageHelper)
        {
            var cidtxt = new List<string>();

            foreach (DataRow dr in table.Rows)
            {
                cidtxt.Add(dr["id"].ToString());
            }
            string[] cids = cidtxt.ToArray();
            return pageHelper.GetTaobaoClassProps(cids);
        }
        private void Save(DataTable table, GetTaobaoClassPropsResult result, PTypeConfigHelper pageHelper)
        {
            IHashObjectList taobao_cdataList = new HashObjectList();
            IHashObject data;
            // Copies the category rows into hash objects with only the columns SaveConfig and
            // InsertPTypeTaobaoClass read.
            foreach (DataRow dr in table.Rows)
            {
                data = new HashObject();
                data["taobao_cid"] = dr["taobao_cid"];
                data["id"] = dr["id"];
                data["taobao_cname"] = dr["taobao_cname"];
                data["prop1_enabled"] = dr["prop1_enabled"];
                data["prop2_enabled"] = dr["prop2_enabled"];
                data["prop3_enabled"] = dr["prop3_enabled"];
                data["profileid"] = dr["profileid"];
                data["is_used"] = dr["is_used"];
                data["checked"] = dr["checked"];
                taobao_cdataList.Add(data);
            }

            IHashObjectList propDataList = new HashObjectList();
            IHashObjectList props = result.Props;
            foreach (IHashObject prop in props)
            {
                // Only properties whose "checked" converts to true are kept; a null value converts
                // to false.
                if (Convert.ToBoolean(prop["checked"])) propDataList.Add(prop);
            }

            this.SaveConfig(taobao_cdataList, propDataList, pageHelper);
        }


        /// <summary>
        /// Rewrites the category configuration: reinserts each category with its service rate,
        /// updates local properties, then inserts property values per category downloaded from
        /// Taobao.
        /// </summary>
        public void SaveConfig(IHashObjectList taobao_cdataList, IHashObjectList propDataList, PTypeConfigHelper pageHelper)
        {
            // More than two checked properties are rejected before anything is changed.
            AppUtils.CheckError(propDataList.Count > 2, "商品属性不能超过2条！");

            // Cached property info is cleared before the rewrite so later reads do not use the old
            // layout.
            AppUtils.ClearCachedPTypePropInfos();

            int ticks = Environment.TickCount;

            DownloadTaobaoOrdersHelper helper = new DownloadTaobaoOrdersHelper(dbHelper);
            // Per-category service rate rows; each category's rate is looked up by its numeric id.
            IHashObjectList configData = helper.GetServiceRateConfig();


            IHashObject data;
            string cid;
            foreach (IHashObject taobao_cdata in taobao_cdataList)
            {
                data = taobao_cdata;
                cid = data.GetValue<string>("id");
                // A category with no matching config row gets a rate of 0.
                data["technicalservicerate"] = configData.Find("taobao_cid", data.GetValue<long>("id")) != null ? configData.Find("taobao_cid", data.GetValue<long>("id")).GetValue<decimal>("technicalservicerate") : 0;
            }

            try
            {
                // The permission check sits inside the try, so a refusal is logged and rethrown
                // like any other error.
                AppUtils.CheckProfileCanModify(dbHelper);
                //子类目Ids   
                string catIDS = AppUtils.GetCommaText(taobao_cdataList, "id");
                // Existing category rows are removed first; everything below reinserts them.
                pageHelper.DeleteTaobaoClasses();

                //插入PType属性值！
                pageHelper.UpdatePTypeProps(propDataList);
                // Local properties are reloaded after the update so the inserts below use the new
                // rows.
                IHashObjectList pTypeProps = pageHelper.LoadPTypeProps();

                IHashObjectList pTypeProp_TaobaoProps = pageHelper.LoadPTypeProp_TaobaoProps();

                // Values downloaded earlier are passed to InsertPropValues for its per-value
                // handling.
                IHashObject downloadedValues = pageHelper.GetDownloadedTaobaoValues();

                List<string> cids = new List<string>();
                foreach (IHashObject taobaoCDdata in taobao_cdataList)
                {
                    data = taobaoCDdata;
                    cid = data.GetValue<string>("id");
                    // Empty and "0" ids are skipped here and again below, so only real category
                    // ids are sent to Taobao and looked up in the result.
                    if (cid == "" || cid == "0") continue;
                    cids.Add(cid);
                }

                TaobaoGateway taobaoGateway = new TaobaoGateway();

                // One gateway call fetches property values for all categories at once; no account
                // or session key is set on this gateway.
                Dictionary<string, IHashObjectList> propValues = taobaoGateway.DownloadTaobaoCatePropValues(cids.ToArray());


                foreach (IHashObject taobaoCDdata in taobao_cdataList)
                {
                    data = taobaoCDdata;
                    cid = data.GetValue<string>("id");
                    if (cid == "" || cid == "0") continue;
                    // The dictionary indexer throws if the gateway returned no entry for a cid, so
                    // every id sent must come back.
                    IHashObjectList propertyValueRows = propValues[cid];

                    pageHelper.InsertPTypeTaobaoClass(data, pTypeProps, pTypeProp_TaobaoProps, propertyValueRows);

                    //遍历这些行
                    foreach (IHashObject propValueRow in propertyValueRows)
                    {
                        string taobao_pname = ((HashObject)propValueRow)["name"].ToString();
                        string taobao_pid = ((HashObject)propValueRow).GetValue<string>("pid");
                        // Taobao properties are matched to local ones by property name, not by
                        // pid; unmatched properties are skipped.
                        IHashObject pTypeProp_TaobaoProp = pTypeProp_TaobaoProps.Find("taobao_pname", taobao_pname);
                        if (pTypeProp_TaobaoProp == null) continue;

                        ulong propId = pTypeProp_TaobaoProp.GetValue<ulong>("propid");

                        //设置各个属性值
                        pageHelper.InsertPropValues(cid, taobao_pid, ((IList)propValueRow["propertyvalue"]), propId, downloadedValues);
                    }
                }
            }

            catch (System.Exception ex)
            {
                // The stack trace is logged and the exception goes on to the caller.
                Log.Error(ex.StackTrace);
                throw ex;
            }


            ticks = System.Environment.TickCount - ticks;
        }
        public IHashObject GetPtypeInfoByFullname(string fullname)
        {
            // First non-deleted product of the profile with exactly this full name, or null.
            string SQL = "select * from ptype where profileid=@profileid and fullname = @name and deleted=0";
            dbHelper.AddParameter("@profileid", this.profielId);
            dbHelper.AddParameter("@name", fullname);
            return dbHelper.SelectFirstRow(SQL);
        }
        public IHashObject GetPtypeInfoByUsercode(string usercode)
        {
            // First non-deleted product of the profile with exactly this user code, or null.
            string SQL = "select * from ptype where profileid=@profileid and usercode = @usercode and deleted=0";
            dbHelper.AddParameter("@profileid", this.profielId);
            dbHelper.AddParameter("@usercode", usercode);
            return dbHelper.SelectFirstRow(SQL);
        }

        /// <summary>
        /// Same import pipeline as DownloadPTypes, but the items come from order lines with their
        /// SKUs merged in; the dropped-category message is discarded and the downloaded item list
        /// is returned instead.
        /// </summary>
        public List<EShopPType> DownloadOrderPTypes(IHashObject ptypeParam, IHashObjectList orderPtypes, bool combineOuterId, ulong eshopId)
        {
            //检查是否有权限:
            AppUtils.CheckProfileCanModify(dbHelper);

            // Item details are downloaded from Taobao, then enriched with the SKUs seen on the
            // order lines.
            List<EShopPType> pTypeList = buildPtype(orderPtypes, eshopId);
            IHashObjectList localPTypeList = this.BuildLocalData(pTypeList);

            WriteParentPTypeInfo(ptypeParam, pTypeList, localPTypeList);

            // Rows whose category is not configured are removed here before any product is
            // written.
            WriteTaobaoCName(localPTypeList);

            WritePTypeInfos(combineOuterId,eshopId, localPTypeList);
            return pTypeList;
        }


        /// <summary>
        /// De-duplicates order lines by iid, downloads those items, then adds each order line's SKU
        /// to its item when the category matches and the SKU is not already present.
        /// </summary>
        private List<EShopPType> buildPtype(IHashObjectList orderPtypes,ulong eshopId)
        {
            IHashObjectList idsList = new HashObjectList();
            IHashObject auctionSku;
            string pid;
            foreach (IHashObject row in orderPtypes)
            {
                auctionSku = row;
                pid = ((HashObject)auctionSku)["iid"].ToString();
                // The first order line for each iid is kept for the download request.
                if (idsList.Find("iid", pid) == null)
                {
                    idsList.Add(auctionSku);
                }
            }
            List<EShopPType> pTypeList = this.DownloadEShopPTypeList(idsList, eshopId);


            IHashObjectList auctionSkuRows = new HashObjectList();
            foreach (IHashObject row in orderPtypes)
            {
                auctionSku = row;
                // Only order lines with a non-empty taobao_pids carry SKU data worth merging.
                if (!string.IsNullOrEmpty(((HashObject)auctionSku)["taobao_pids"].ToString()))
                {
                    auctionSkuRows.Add(auctionSku);
                }
            }

            foreach (IHashObject row in auctionSkuRows)
            {
                foreach (EShopPType pType in pTypeList)
                {
                    if (((HashObject)row)["iid"].ToString().Equals(pType.IID))
                    {
                        EShopPTypeSku skus = null; ;
                        // The line's "skus" value must be an object array; only its first element
                        // is converted.
                        object[] list = (object[])((HashObject)row)["skus"];
                        if (list.Length > 0)
                            skus = Narnia.Other.HashObjectConverter.ConvertTo<EShopPTypeSku>((IHashObject)list[0]);

                        //添加的sku信息  与 以前 保存过的信息  相同的话 就不进行重复添加了..
                        bool hasSku = false;

                        string item1 = string.Empty;
                        // Builds a "pid:vid;pid:vid" signature, e.g. items P1:V1 and P2:V2 give
                        // "P1:V1;P2:V2".
                        foreach (EShopPTypeSkuItem item in skus.Items)
                        {
                            if (item1.Length > 0)
                                item1 += ";";
                            item1 += item.PID + ":" + item.VID;
                        }
                        // An item with no SKUs receives the order SKU only when the order line's
                        // category equals the item's CID; otherwise the next item is tried.
                        if (pType.Skus == null)
                        {
                            if (pType.CID != ((HashObject)row)["taobao_cid"].ToString())
                            {
                                continue;
                            }
                            pType.Skus = new List<EShopPTypeSku>();
                            pType.Skus.Add(skus);
                        }
                        else
                        {
                            foreach (EShopPTypeSku sku in pType.Skus)
                            {
                                //循环 对比行
                                string item2 = string.Empty;
                                foreach (EShopPTypeSkuItem item in sku.Items)
                                {
                                    if (item2.Length > 0)
                                        item2 += ";";
                                    item2 += item.PID + ":" + item.VID;

                                }
                                // Signatures are compared as strings, so the same pairs in a
                                // different order count as a different SKU.
                                if (item1 == item2)
                                {
                                    hasSku = true;
                                    break;
                                }
                            }
                            // A new SKU is appended only when it is unseen and the categories
                            // match.
                            if (!hasSku && pType.CID == ((HashObject)row)["taobao_cid"].ToString())
                                pType.Skus.Add(skus);
                        }
                    }
                }
            }
            return pTypeList;
        }
        /// <summary>
        /// Groups distinct SKU items by PID. The groups are keyed by the PIDs of the first SKU, so
        /// skus must be non-empty. Example: SKUs (P1:V1,P2:V2) and (P1:V1,P2:V3) give P1 -&gt; [V1]
        /// and P2 -&gt; [V2,V3].
        /// </summary>
        private IHashObject GetSkuItems(List<EShopPTypeSku> skus)
        {
            IHashObject items = new HashObject();
            IHashObject pidColumnMap = new HashObject();

            EShopPTypeSku firstSku = skus[0];
            foreach (EShopPTypeSkuItem item in firstSku.Items)
            {
                items[item.PID] = new List<EShopPTypeSkuItem>();
            }
            string key;
            List<EShopPTypeSkuItem> tmpItems;
            bool hasItem;
            string tmp;
            foreach (EShopPTypeSku sku in skus)
            {
                foreach (EShopPTypeSkuItem item in sku.Items)
                {
                    key = item.PID + ":" + item.VID;
                    tmpItems = (List<EShopPTypeSkuItem>)items[item.PID];
                    hasItem = false;
                    foreach (EShopPTypeSkuItem item1 in tmpItems)
                    {
                        tmp = item1.PID + ":" + item1.VID;
                        if (tmp == key)
                        {
                            hasItem = true;
                            break;
                        }
                    }
                    if (!hasItem)
                        tmpItems.Add(item);
                }
            }
            return items;
        }
        /// <summary>
        /// 过程:根据 传入的网店商品的ids 得到该网店商品的详细信息
        /// </summary>
        /// <returns></returns>
        public string DownloadPTypes(IHashObject ptypeParam, IHashObjectList list_iids, bool combineOuterId,ulong eshopId)
        {
            //检查是否有权限:
            AppUtils.CheckProfileCanModify(dbHelper);

            // Full item details are downloaded using the shop's session, one request for all ids.
            List<EShopPType> pTypeList = this.DownloadEShopPTypeList(list_iids, eshopId);
            IHashObjectList localPTypeList = this.BuildLocalData(pTypeList);

            // Parents are assigned before products are inserted so InsertPtype sees parid and
            // partypeid on each row.
            WriteParentPTypeInfo(ptypeParam, pTypeList, localPTypeList);

            // Rows in unconfigured categories are dropped and named in sb before any product is
            // written.
            StringBuilder sb = WriteTaobaoCName(localPTypeList);

            WritePTypeInfos(combineOuterId, eshopId , localPTypeList);
            // The instruction line is added only when at least one item was dropped; an empty
            // string means all items were processed.
            if (sb.Length > 0) sb.AppendLine("以上网店商品未下载成功,请先在系统中设置其所属淘宝类目属性后,重新下载商品.");

            return sb.ToString();
        }

        /// <summary>
        /// 处理 根据淘宝的网店字段 得到本地ptype的编号,实现绑定关系
        /// </summary>
        /// <param name="localPType"></param>
        /// <returns></returns>
        private IHashObject GetPTypeLoaded(IHashObject localPType)
        {
            // A relation matches only on exact iid, pids and vids, so pids and vids must be built
            // the same way as when the relation was saved.
            string SQL = @"select ptypeid,suiteid from ptype_relation where profileid=@profileid 
                  and taobao_iid=@iid and taobao_pids=@pids and taobao_vids=@vids ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@iid", localPType["iid"]);
            dbHelper.AddParameter("@pids", localPType["pids"]);
            dbHelper.AddParameter("@vids", localPType["vids"]);

            IHashObject row = dbHelper.SelectFirstRow(SQL);
            // No relation means the caller must create or find a product.
            if (row == null) return null;

            ulong ptypeid = row.GetValue<ulong>("ptypeid");
            ulong suiteId = row.GetValue<ulong>("suiteid");

            // A nonzero ptypeid links straight to a product; otherwise the relation points at a
            // suite and the suite's main member (ismain=1) is returned.
            if (ptypeid != 0)
            {
                SQL = "select * from ptype where profileid=@profileid and id=@id";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@id", ptypeid);
                return dbHelper.SelectFirstRow(SQL);
            }
            else
            {
                SQL = @"select p.* from ptype p left join ptype_suitedetail d on p.id=d.ptypeid where p.profileid=@profileid and d.profileid=@profileid and ismain=1 and suiteid=@suiteid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@suiteid", suiteId);
                return dbHelper.SelectFirstRow(SQL);
            }
        }

        /// <summary>
        /// For each row: find the linked product, or reuse one by outer id, or insert a new one
        /// with fallbacks on duplicates; then write its property values and relation row. Any
        /// category mismatch aborts with an exception.
        /// </summary>
        private void WritePTypeInfos(bool combineOuterId, ulong eshopId, IHashObjectList localPTypeList)
        {
            // Outer id to product map for this call only; filled only when combineOuterId is set.
            IHashObject outerIdPTypeMap = new HashObject();

            foreach (IHashObject localPType in localPTypeList)
            {
                IHashObject ptype = GetPTypeLoaded(localPType);

                bool isAdded = false;
                string outerid = AppUtils.FetchValue<string>(localPType, "outerid");
                // hasOuter is taken before the map is updated, so the first row with an outer id
                // registers it and later rows reuse it.
                bool hasOuter = outerIdPTypeMap.ContainsKey(outerid);
                // With combining on, a repeated outer id reuses the first product even if a
                // relation already exists, and the categories must agree.
                if (combineOuterId && !string.IsNullOrEmpty(outerid) && hasOuter)
                {
                    isAdded = true;
                    ptype = (IHashObject)outerIdPTypeMap[outerid];
                    if (!ptype["taobao_cid"].ToString().Equals(localPType["taobao_cid"]))
                        throw new Exception(GetError(ptype["fullname"].ToString(), localPType["name"].ToString(), "商家编码"));
                }

                // No linked product: insert one. InsertPtype returns null on a duplicate name or,
                // when combining, a duplicate code; the fallbacks find that existing product by
                // name, then by outer id as user code.
                if (ptype == null)
                {
                    ptype = this.InsertPtype(this.dbHelper, localPType, false, combineOuterId);
                    if (ptype == null)
                    {
                        ptype = GetPtypeInfoByFullname(localPType["name"].ToString());
                        if (ptype != null)
                        {
                            if (!ptype["taobao_cid"].ToString().Equals(localPType["taobao_cid"]))
                                throw new Exception(GetError(ptype["fullname"].ToString(), localPType["name"].ToString(), "商品名称"));
                        }
                        else
                        {
                            ptype = GetPtypeInfoByUsercode(localPType["outerid"].ToString());
                            if (!ptype["taobao_cid"].ToString().Equals(localPType["taobao_cid"]))
                                throw new Exception(GetError(ptype["fullname"].ToString(), localPType["name"].ToString(), "商家编码"));
                        }
                    }
                }
                else
                {
                    // For an existing product the two messages separate a clash between rows of
                    // this download (isAdded) from an item whose category changed since it was
                    // linked.
                    bool hasDifferentCid = !ptype["taobao_cid"].ToString().Equals(localPType["taobao_cid"].ToString());
                    if (isAdded && hasDifferentCid)
                        throw new Exception(string.Format("下载的商品列表中,不同网店商品设置了相同的商家编码【{0}】,却属于不同的淘宝类目,请修改后重新下载!", localPType["outerid"].ToString()));
                    if (!isAdded && hasDifferentCid)
                        throw new Exception(string.Format("网店商品【{0}】修改了淘宝类目,与其本地对应商品的淘宝类目不匹配,请删除对应关系后重新下载!", localPType["name"].ToString()));
                }

                //根据商品的属性增加 商品属性值
                this.InsertPtypeValues(this.dbHelper, ptype, localPType);

                // Recorded after its values are written so later rows with the same outer id reuse
                // this product.
                if (combineOuterId && !string.IsNullOrEmpty(outerid) && !hasOuter)
                    outerIdPTypeMap.Add(outerid, ptype);

                //商品对应关系
                localPType["ptypeid"] = ptype["id"];
                // The new ptypeid is copied onto the row first because InsertPtype_Relation reads
                // it from there.
                this.InsertPtype_Relation(this.dbHelper, localPType, eshopId);
            }
        }

        /// <summary>
        /// Builds the category-clash message from the local name, the item name and the shared
        /// field.
        /// </summary>
        private string GetError(string ename, string name, string type)
        {
            return string.Format("本地商品【{0}】与 网店商品【{1}】设置了相同的【{2}】,但却属于不同的淘宝类目,请修改后重新下载!", ename, name, type);
        }

        /// <summary>
        /// When the chosen group's typeid is anything other than "00000", every row goes under that
        /// group after CheckCanBeClassed; otherwise each seller category is turned into or matched
        /// to a group product and rows are placed by their sellercid.
        /// </summary>
        public void WriteParentPTypeInfo(IHashObject ptypeParam, List<EShopPType> eshopPTypeList, IHashObjectList localPTypeList)
        {
            if (!ptypeParam["typeid"].ToString().Equals("00000"))
            {
                PTypeListHelper pTypeListHelper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                // The group "id" must parse as an unsigned number.
                pTypeListHelper.CheckCanBeClassed(ulong.Parse(ptypeParam["id"].ToString()));
                SetParentPTypeInfo(localPTypeList, ptypeParam);
            }
            else
            {
                IHashObjectList sellerCatList = GetSellercatList(eshopPTypeList);
                Dictionary<string, IHashObject> sellercat_ptypeList = InserClass(sellerCatList);
                SetParentPTypeInfo(localPTypeList, sellercat_ptypeList);
            }
        }

        /// <summary>
        /// Rows with an empty sellercid or one absent from the map get no parid or partypeid, so
        /// InsertPtype falls back to "00000" and 0.
        /// </summary>
        private void SetParentPTypeInfo(IHashObjectList localPTypeList, Dictionary<string, IHashObject> sellercat_ptypeList)
        {
            string sellerCid;
            foreach (IHashObject localPType in localPTypeList)
            {
                sellerCid = localPType.GetValue<string>("sellercid");
                if (string.IsNullOrEmpty(sellerCid)) continue;
                else if (sellercat_ptypeList.ContainsKey(sellerCid))
                {
                    IHashObject scPType = sellercat_ptypeList[sellerCid];
                    localPType["parid"] = scPType["id"];
                    localPType["partypeid"] = scPType["typeid"];
                }
            }
        }
        private void SetParentPTypeInfo(IHashObjectList localPTypeList, IHashObject ptypeParam)
        {
            foreach (IHashObject localPType in localPTypeList)
            {
                // Every row gets the same parent id and parent type id.
                localPType["parid"] = ptypeParam["id"];
                localPType["partypeid"] = ptypeParam["typeid"];
            }
        }

        /// <summary>
        /// Looks up the shared value row (ptypeid 0) for this pid/vid; the scalar result is cast to
        /// ulong.
        /// </summary>
        private ulong GetSharePropValueId(string pid, string vid)
        {
            try
            {
                string SQL = @"select id from ptype_propvalue 
                where profileid=@profileid and taobao_pid=@pid and taobao_vid=@vid and ptypeid=0 limit 1";
                dbHelper.AddParameter("@vid", vid);
                dbHelper.AddParameter("@pid", pid);
                dbHelper.AddParameter("@profileid", this.profielId);
                return (ulong)this.dbHelper.ExecuteScalerSQL(SQL);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 补充商品的淘宝类目名称(taobao_cname),并且移除淘宝中不存在的类目的商品,最后生成提示信息
        /// </summary>
        /// <param name="localPTypeList"></param>
        /// <returns></returns>
        private StringBuilder WriteTaobaoCName(IHashObjectList localPTypeList)
        {
            // Filled once per helper; later calls see the same category list even if the table
            // changes.
            if (this.taobaoClasses == null)
            {
                this.taobaoClasses = GetTaobaoClasses();
            }
            StringBuilder sb = new StringBuilder();
            //移除淘宝中不存在的类目的商品
            for (int i = 0; i < localPTypeList.Count; )
            {
                IHashObject localPType = localPTypeList[i];
                // Each row's taobao_cid must convert to a 64-bit integer for the lookup.
                Int64 taobao_cid = Convert.ToInt64(localPType["taobao_cid"]);
                IHashObject taobaoClass = this.taobaoClasses.Find("taobao_cid", taobao_cid);
                if (taobaoClass == null)
                {
                    // A title is listed once; the check is a substring test on the text built so
                    // far, one bracketed title per line.
                    if (!sb.ToString().Contains(((HashObject)localPType)["efullname"].ToString()))
                        sb.AppendLine(string.Format("【{0}】", ((HashObject)localPType)["efullname"].ToString()));
                    localPTypeList.RemoveAt(i);
                    // The index is not advanced after a removal, since the next row has moved into
                    // slot i.
                    continue;
                }
                // Kept rows get the configured category name, which InsertPtype_Relation later
                // stores.
                localPType["taobao_cname"] = taobaoClass["taobao_cname"];
                i++;
            }
            return sb;
        }
        private IHashObjectList GetTaobaoClasses()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Reads the profile's configured categories; WriteTaobaoCName caches the result.
            string SQL = "select taobao_cid,taobao_cname from ptype_taobaoclass where profileid=@profileid";
            return dbHelper.Select(SQL);
        }
        /// <summary>
        /// 增加商品对应属性  插入ptype_ptypepropvalues  和 ptype_propvalues
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="ptype"></param>
        /// <param name="localPType"></param>
        private void InsertPtypeValues(SQLHelper dbHelper, IHashObject ptype, IHashObject localPType)
        {
            // Collects properties 1 to 3 that have no value list on the row, mapping "1".."3" to
            // their prop{n}_enabled column names for DisableProp.
            IHashObject enabledPropIds = new HashObject();

            for (ulong i = 1; i <= 3; i++)
            {
                string key = string.Format("prop{0}values", i);
                if (!((HashObject)localPType).ContainsKey(key))
                {
                    string propEnableKey = string.Format("prop{0}_enabled", i);
                    enabledPropIds.Add(i.ToString(), propEnableKey);
                    continue;
                }
                IHashObjectList propValues = (IHashObjectList)((HashObject)localPType)[key];
                foreach (IHashObject pv in propValues)
                {
                    // The value fields must be strings or null for these casts.
                    string valias = (string)((HashObject)pv)["valias"];
                    string vname = (string)((HashObject)pv)["vname"];
                    string tpid = (string)((HashObject)pv)["pid"];
                    string tvid = (string)((HashObject)pv)["vid"];
                    ulong valueId = 0;

                    //如果属性值没有别名,则使用共享值
                    if (string.IsNullOrEmpty(valias))
                    {
                        // A value without an alias reuses the shared value row instead of creating
                        // one per product.
                        valueId = GetSharePropValueId(tpid, tvid);
                    }
                    else
                    {
                        //保存属性值!
                        dbHelper.AddParameter("@ptypeid", ptype["id"]);
                        dbHelper.AddParameter("@taobao_pid", tpid);
                        dbHelper.AddParameter("@taobao_vid", tvid);
                        dbHelper.AddParameter("@profileid", this.profielId);
                        // A value with an alias gets its own row per product, found by product,
                        // pid and vid.
                        IHashObject recId = dbHelper.SelectFirstRow(@"select id from ptype_propvalue where profileid=@profileid and taobao_pid=@taobao_pid and
                                                                                    taobao_vid = @taobao_vid and ptypeid=@ptypeid");
                        // A new product-specific value is stored under the alias as its name and
                        // propid i.
                        if (recId == null)
                        {
                            IHashObject piclog = new HashObject();
                            valueId = DbHelper.NewCuid();
                            piclog["id"] = valueId;
                            piclog["ptypeid"] = ptype["id"];
                            piclog["propid"] = i;
                            piclog["taobao_pid"] = tpid;
                            piclog["taobao_vid"] = tvid;
                            piclog["taobao_vname"] = vname;
                            piclog["name"] = valias;
                            piclog["profileid"] = AppUtils.GetProfileId();

                            dbHelper.Insert("ptype_propvalue", piclog);
                        }
                        else
                            valueId = ulong.Parse(recId["id"].ToString());

                    }
                    //插入商品属性:

                    dbHelper.AddParameter("@ptypeid", ptype["id"]);
                    dbHelper.AddParameter("@value", valueId);
                    dbHelper.AddParameter("@profileid", this.profielId);
                    // The product-value link is inserted only if this product does not already
                    // have this value.
                    IHashObject countStr = dbHelper.SelectFirstRow(@"select 1 from ptype_ptypepropvalues where profileid=@profileid and ptypeid=@ptypeid and value = @value");

                    if (countStr == null)
                    {
                        IHashObject ptypepropvalues = new HashObject();
                        ptypepropvalues["id"] = DbHelper.NewCuid();
                        ptypepropvalues["ptypeid"] = ptype["id"];
                        ptypepropvalues["propid"] = i;
                        ptypepropvalues["profileid"] = AppUtils.GetProfileId();
                        ptypepropvalues["value"] = valueId;

                        dbHelper.Insert("ptype_ptypepropvalues", ptypepropvalues);
                    }
                }
            }
            // Example: a row with only prop1values leaves prop2 and prop3 in the map, so both are
            // switched off on the product.
            this.DisableProp(enabledPropIds, ptype);
        }
        private void DisableProp(IHashObject enabledPropIds, IHashObject ptype)
        {
            // The product id is read as text and bound as the @id parameter.
            string pid = ptype.GetValue<string>("id");

            string field, sql;
            foreach (KeyValuePair<string, object> enabledPropId in enabledPropIds)
            {
                field = enabledPropId.Value.ToString();
                // The column name comes from the map's value, which InsertPtypeValues builds as
                // prop1_enabled through prop3_enabled.
                sql = string.Format("update ptype set {0}=0 where id=@id and profileid=@profileid", field);
                dbHelper.AddParameter("@id", pid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL(sql);
            }
        }


        /// <summary>
        /// Returns the enabled properties of a product as "1".."3" mapped to their prop{n}_enabled
        /// column names.
        /// </summary>
        public static IHashObject GetEnabledPropIds(IHashObject ptype)
        {
            IHashObject enabledPropIds = new HashObject();
            for (ulong i = 1; i <= 3; i++)
            {
                string field = string.Format("prop{0}_enabled", i);
                if (ptype.GetValue<bool>(field))
                    enabledPropIds.Add(i.ToString(), field);
            }
            return enabledPropIds;
        }

        /// <summary>
        /// One entry per distinct non-empty seller category name; the first item seen supplies its
        /// seller cid and picture.
        /// </summary>
        private static IHashObjectList GetSellercatList(List<EShopPType> PList)
        {
            IHashObjectList sellerCList = new HashObjectList();
            IHashObject scarr = new HashObject();
            foreach (EShopPType p in PList)
            {
                if(string.IsNullOrEmpty(p.SellerCName))
                    continue;

                if (!scarr.Keys.Contains(p.SellerCName) && !string.IsNullOrEmpty(p.SellerCName))
                {
                    scarr.Add(p.SellerCName, null);

                    IHashObject curData = new HashObject();
                    curData["sellercid"] = p.SellerCID;
                    curData["cname"] = p.SellerCName;
                    curData["pic_url"] = p.Pic_Url;
                    sellerCList.Add(curData);
                }
            }
            return sellerCList;
        }

        /// <summary>
        /// Sends every "iid" in the list to Taobao in one call, using the shop's account and
        /// session key.
        /// </summary>
        public List<EShopPType> DownloadEShopPTypeList(IHashObjectList list, ulong eshopId)
        {
            List<string> idList = new List<string>();
            foreach (IHashObject data in list)
            {
                idList.Add(data["iid"].ToString());
            }

            string[] ids = idList.ToArray();
            TaobaoGateway taobaoGateway = new TaobaoGateway();
            IHashObject eshopInfo = EShopUtils.GetTaobaoSessionInfo(this.dbHelper, eshopId);

            taobaoGateway.TaobaoAccount = eshopInfo.GetValue<string>("shopaccount");
            taobaoGateway.TaobaoSessionKey = eshopInfo.GetValue<string>("taobao_sessionkey");
            return taobaoGateway.DownloadPTypes(ids);
        }

        /// <summary>
        ///  增加ptype_relation对应表
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="data"></param>
        public void InsertPtype_Relation(SQLHelper dbHelper, IHashObject data,ulong eshopId)
        {
            // Builds the relation row from a local row; suiteid is always 0 here, so it links
            // directly to a product.
            IHashObject ptype_relation = new HashObject();
            ptype_relation["taobao_iid"] = data["iid"];
            ptype_relation["taobao_cid"] = data["taobao_cid"];
            ptype_relation["taobao_cname"] = data["taobao_cname"];
            // An empty seller cid is stored as 0 and an empty seller category name as an empty
            // string.
            ptype_relation["taobao_sellercid"] = data["sellercid"].ToString() == "" ? 0 : data["sellercid"];
            ptype_relation["taobao_sellercname"] = data["sellercname"].ToString() == "" ? "" : data["sellercname"];
            ptype_relation["taobao_title"] = data["name"];
            ptype_relation["taobao_pids"] = data.ContainsKey("pids") ? data["pids"] : "";
            ptype_relation["taobao_vids"] = data.ContainsKey("vids") ? data["vids"] : "";
            // ucode defaults to 1 when the row has none.
            ptype_relation["ucode"] = data.GetValue<int>("ucode",1);
            ptype_relation["eshopid"] = eshopId;
            ptype_relation["have_qtyfactor"] = data["have_qtyfactor"];
            ptype_relation["ptypeid"] = data["ptypeid"];
            ptype_relation["suiteid"] = 0;
            ptype_relation["profileid"] = AppUtils.GetProfileId();

            dbHelper.AddParameter("@taobao_iid", ptype_relation["taobao_iid"]);
            dbHelper.AddParameter("@taobao_pids", ptype_relation["taobao_pids"]);
            dbHelper.AddParameter("@taobao_vids", ptype_relation["taobao_vids"]);
            dbHelper.AddParameter("@profileid", this.profielId);
            // The existence check covers profile, iid, pids and vids only, so any link for that
            // SKU combination blocks a second row regardless of shop.
            IHashObject relcount = dbHelper.SelectFirstRow(@"select 1 from ptype_relation where profileid=@profileid and taobao_iid = @taobao_iid 
                                            and taobao_pids = @taobao_pids and taobao_vids=@taobao_vids");

            if (relcount == null)
                dbHelper.Insert("ptype_relation", ptype_relation);
        }
        /// <summary>
        /// For each key, looks up the category's default value for that property and links it to
        /// the product.
        /// </summary>
        private static void AddDefaultValue(SQLHelper dbHelper, IHashObject ptype, IHashObject enabledPropIds)
        {
            string taobao_cid = ptype.GetValue<string>("taobao_cid");
            string ptypeid = ptype.GetValue<string>("id");
            foreach (KeyValuePair<string, object> item in enabledPropIds)
            {
                ulong taobaoPid = DbHelper.ParseCuid(item.Key);
                IHashObject defaultValue = EShopUtils.GetDefaultValue(dbHelper, taobao_cid, taobaoPid);
                PtypeRelationHelper.InsertPtypePropValues(dbHelper, ptypeid, taobaoPid, defaultValue.GetValue<ulong>("id"));
            }
        }

        /// <summary>
        /// 下载本地商品过程:首先实现本地商品的 插入!..类比MODEL模式的第一阶段(在五个控制值都为0的基础下进行插入)
        /// </summary>
        /// <returns></returns>
        private HashObject InsertPtype(SQLHelper dbHelper, IHashObject data, bool isClass, bool combineOuterId)
        {
            // Builds a new product from a local row or a seller-category group and inserts it
            // through PTypeEditHelper; returns null when the insert fails on a duplicate name, or
            // on a duplicate code while combining.
            HashObject ptype = new HashObject();
            string fullname = (string)data["name"];
            ptype["fullname"] = fullname;
            // With combining on, the item's outer id becomes the user code; otherwise a new code
            // is generated.
            ptype["usercode"] = combineOuterId ? AppUtils.FetchValue<string>(data, "outerid") : GetNextUserCode();
            ptype["pic_url"] = AppUtils.FetchValue<string>(data, "pic_url");

            //截取 名称中的前四个 为商品简称
            ptype["name"] = fullname.Substring(0, Math.Min(4, fullname.Length));
            // The pinyin code is capped at 30 characters; a 40-character code keeps its first 30.
            string pyCode = AppUtils.GetPinyinCode((string)data["name"]);//实现名称拼音编码
            ptype["namepy"] = pyCode.Substring(0, Math.Min(30, pyCode.Length));
            ptype["unit1"] = "";
            ptype["standard"] = "";
            ptype["type"] = "";
            ptype["area"] = "";
            ptype["supplyinfo"] = "";
            ptype["comment"] = "";
            ptype["preprice"] = 0;
            // A single default unit with rate 1 and zero prices is attached to every new product.
            HashObjectList units = new HashObjectList();
            HashObject unit1 = new HashObject();
            unit1["ucode"] = 1;
            unit1["urate"] = 1;
            unit1["uname"] = "";
            unit1["barcode"] = "";
            unit1["preprice"] = 0;
            unit1["preprice2"] = 0;
            unit1["preprice3"] = 0;
            unit1["preprice4"] = 0;
            unit1["weight"] = 0;

            units.Add(unit1);
            ptype["units"] = units;

            // Properties start disabled and category ids at 0; groups (isClass true) keep these
            // values.
            ptype["prop1_enabled"] = 0;
            ptype["prop2_enabled"] = 0;
            ptype["prop3_enabled"] = 0;
            ptype["taobao_cid"] = 0;

            ptype["taobao_cid1"] = 0;
            ptype["taobao_cid2"] = 0;
            ptype["taobao_cid3"] = 0;

            ptype["createtype"] = 1;

            // Products copy the three property flags and the category id from the configured
            // category, which must exist or the download fails with the item's name.
            if (!isClass)
            {
                IHashObject taoCname = new HashObject();
                //查询下载到本地的淘宝类目的标志位
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                //此处应该得到的是网店商品的所在本地的淘宝类目id值
                dbHelper.AddParameter("@cid", ((HashObject)data)["taobao_cid"].ToString());
                taoCname = dbHelper.SelectFirstRow("select * from ptype_taobaoclass where profileid=@profileid and taobao_cid=@cid");
                AppUtils.CheckError(taoCname == null, string.Format("网店商品【{0}】对应淘宝类目未在指定范围中，下载失败！", fullname, "taobao_cname"));

                ptype["prop1_enabled"] = taoCname["prop1_enabled"];
                ptype["prop2_enabled"] = taoCname["prop2_enabled"];
                ptype["prop3_enabled"] = taoCname["prop3_enabled"];
                ptype["taobao_cid"] = taoCname["taobao_cid"];
            }

            PTypeEditHelper pagehelper = new PTypeEditHelper(dbHelper);
            // Without parent fields the product goes under typeid "00000" with parid 0.
            string partypeid = ((HashObject)data).Keys.Contains("partypeid") ? ((HashObject)data)["partypeid"].ToString() : "00000";
            ulong parid = ((HashObject)data).Keys.Contains("parid") ? data.GetValue<ulong>("parid") : 0;
            try
            {
                pagehelper.InsertPType(ptype, partypeid, parid, partypeid);
            }
            catch (Exception ex)
            {
                // Duplicate name errors, and duplicate code errors when the outer id is the code,
                // are turned into null so the caller can fall back to the existing product; any
                // other error is rethrown.
                if (ex.Message.Contains("商品全名不能重复") || (combineOuterId && ex.Message.Contains("编号不能完全相同")))
                    return null;
                throw;
            }
            // Callers read the "id" and "taobao_cid" fields of this object after the insert.
            return ptype;
        }

        /// <summary>
        /// 按商品编号的方式,生成自动编号
        /// </summary>
        /// <returns></returns>
        private string GetNextUserCode()
        {
            // The stored counter has every "p" removed before parsing, defaulting to "p0".
            // Example: "p41" becomes 41, then 42, saved and returned as "p42".
            long userCode = Convert.ToInt64(AppUtils.GetSysData("ptypeUserCode", "p0").Replace("p", ""));
            userCode += 1;
            // The counter is saved through a separate database helper, not through dbHelper.
            using (var helper = AppUtils.CreateDbHelper())
            {
                AppUtils.SetSysData(helper, "ptypeUserCode", "p" + userCode );
            }

            return "p" + userCode;
        }

        /// <summary>
        /// 处理父节点路径问题..同时返回 经销商hashtable数组 用来给 其id赋值(类似地实现对应关系),
        /// 使得二者重新连接实现 树形结构..
        /// </summary>
        /// <param name="sellerCList"></param>
        /// <returns></returns>
        private Dictionary<string, IHashObject> InserClass(IHashObjectList sellerCList)
        {
            // Maps each seller cid, as text, to the group product that will parent its items.
            Dictionary<string, IHashObject> result = new Dictionary<string, IHashObject>();
            IHashObject data;

            foreach (IHashObject sellerCdata in sellerCList)
            {
                dbHelper.AddParameter("@name", sellerCdata["cname"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // A non-deleted product already named like the seller category is reused as the
                // group, after CheckPTypeUsed validates it with the given error text.
                data = dbHelper.SelectFirstRow("select * from ptype where fullname = @name and profileid=@profileid and deleted=0 ");
                if (data != null)
                {
                    ulong ptypeId = data.GetValue<ulong>("id");
                    string error = string.Format("卖家类目【{0}】在商品信息中已经存在，并且已被当做普通商品使用，下载失败！请重命名该商品再下载。", sellerCdata["cname"]);
                    PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                    helper.CheckPTypeUsed(ptypeId, error);
                    // Dictionary.Add throws on a repeated key, so seller cids in the list must be
                    // distinct.
                    result.Add(sellerCdata["sellercid"].ToString(), data);
                    continue;
                }

                HashObject iParams = new HashObject();
                iParams["name"] = sellerCdata["cname"];
                iParams["pic_url"] = AppUtils.FetchValue<string>(sellerCdata, "pic_url");
                iParams["partypeid"] = "00000";
                iParams["parid"] = 0;
                // A new group is inserted with isClass true, which skips the category lookup,
                // under "00000" with parid 0.
                result.Add(sellerCdata["sellercid"].ToString(), InsertPtype(dbHelper, iParams, true, false));                
            }
            return result;
        }
        #endregion
    }
}
