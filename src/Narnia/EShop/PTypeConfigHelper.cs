/*
 * Maintains the mapping between the local product property slots (ptype_prop ids 1 to 3) and
 * Taobao category properties, all scoped to the current profile. GetTaobaoClassProps builds the
 * editing view. It combines the enabled local properties and their mapped Taobao names with the
 * properties downloaded for the chosen categories, and groups equal Taobao names under one entry.
 * SaveConfig applies the edit in one transaction: UpdatePTypeProps frees or assigns slots and
 * rewrites ptype_prop_taobaoprop, then each category is stored in ptype_taobaoclass and its
 * downloaded values in ptype_propvalue and ptype_taobaovalue. Every query runs through the
 * DbHelper given to the constructor, with its parameters added just before the statement.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Carpa;
using Carpa.Logging;
using Carpa.Utility;
using Carpa.Web.Script;
using System.Collections;

namespace Narnia.EShop
{
    public class PTypeConfigHelper
    {
        /// <summary>
        /// Shared by every query in the class, so the helper methods SaveConfig calls run inside
        /// its transaction.
        /// </summary>
        DbHelper dbHelper;
        HashObject propertyTable = new HashObject();
        
        public PTypeConfigHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Returns the profile's saved categories. is_used is set when a category id is a key of
        /// the helper's property-used table, and checked is set when it is a key of the
        /// downloaded-category index.
        /// </summary>
        public System.Data.DataTable LoadTaobaoClass()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The select adds placeholder columns is_used, checked and id, with id copying
            // taobao_cid, so the loop can fill the flags per row by string key.
            System.Data.DataTable clsTable =
                dbHelper.ExecuteSQL("select *,false as is_used,'false' as checked,taobao_cid as id from ptype_taobaoclass where profileid=@profileid");

            DownLoadCatHelper helper = new DownLoadCatHelper(dbHelper);
            IHashObject downloadedIndex = helper.GetDownLoadedCid();
            IHashObject propertyTable = helper.GetPropertyUsedByPtype();

            foreach (System.Data.DataRow row in clsTable.Rows)
            {
                if (propertyTable.ContainsKey(row["id"].ToString()))
                    row["is_used"] = true;
                else
                    row["is_used"] = false;

                if (downloadedIndex.ContainsKey(row["id"].ToString()))
                    row["checked"] = true;
                else
                    row["checked"] = false;
            }
            

            return clsTable;
        }
        /// <summary>
        /// Returns the first category id still held by a non-deleted product of the profile, or "0"
        /// when none is. Because taobao_cid 0 is excluded, passing "0" never matches.
        /// </summary>
        public string AllowUse(string[] cids)
        {
            foreach (string cid in cids)
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@cid", cid);
                IHashObject exists = dbHelper.SelectFirstRow("SELECT taobao_cid FROM ptype WHERE profileid=@profileid AND taobao_cid<>0 AND taobao_cid=@cid AND deleted=0");
                if (exists != null)
                {
                    return cid;
                }
            }
            return "0";            
        }

        /// <summary>
        /// Loads the enabled local properties. Each is marked checked=1, gets is_used when any
        /// product holds one of its values, and gets its mapped Taobao names as taobao_pnamelist.
        /// The mapping rows are also appended to taobao_pnameList, so a Taobao name can be looked
        /// up directly.
        /// </summary>
        void QueryPTypeProps(out IHashObjectList propList, out IHashObjectList taobao_pnameList)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            propList = dbHelper.Select("select id, title, 1 checked from ptype_prop where profileid=@profileid and enabled=1");
            
            taobao_pnameList = new HashObjectList();

            foreach (IHashObject prop in propList)
            {
                ulong propid = (ulong)prop["id"];

                prop["is_used"] = GetPropIsUsed(propid);

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@propid", propid);
                IHashObjectList taobao_pname = dbHelper.Select(
                  @"select taobao_pname from ptype_prop_taobaoprop
                      where propid=@propid and profileid=@profileid");
                prop["taobao_pnamelist"] = taobao_pname;

                StringBuilder s = new StringBuilder();
                if (taobao_pname.Count > 1)
                {
                    foreach (IHashObject obj in taobao_pname)
                    {
                        if (s.Length > 0)
                            s.Append('、');
                        s.Append(obj.GetValue<string>("taobao_pname"));
                    }
                }
                ((HashObjectList)taobao_pnameList).AddRange(taobao_pname);
            }
        }
        /// <summary>
        /// Joins each entry's Taobao names into taobao_pnames with '、'; for example, names Color
        /// and Size give "Color、Size", and an empty list gives an empty string.
        /// </summary>
        void WriteTaobao_PNames(IHashObjectList list)
        {
            foreach (IHashObject hash in list)
            {
                IHashObjectList taobao_pname = (IHashObjectList)hash["taobao_pnamelist"];
                StringBuilder s = new StringBuilder();
                foreach (IHashObject obj in taobao_pname)
                {
                    if (s.Length > 0)
                        s.Append('、');
                    s.Append(obj.GetValue<string>("taobao_pname"));
                }
                hash["taobao_pnames"] = s.ToString();
            }
        }
        /// <summary>
        /// Same test as AllowUse for one category: true when a non-deleted product of the profile
        /// has this taobao_cid.
        /// </summary>
        public bool TaobaoCidUsed(string cid)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cid", cid);
            IHashObject exists = dbHelper.SelectFirstRow("SELECT taobao_cid FROM ptype WHERE profileid=@profileid AND " +
                                                          " taobao_cid<>0 AND taobao_cid=@cid AND deleted=0 limit 1");
            return (exists != null);
        }
        public GetTaobaoClassPropsResult GetTaobaoClassProps(string[] cids)
        {
            IHashObjectList propList, taobao_pnameList;
            QueryPTypeProps(out propList, out taobao_pnameList);

            TaobaoGateway gate = new TaobaoGateway();
            var propertyTable = GetProperty(0);
            var qtfactor = AppUtils.QtyFactorPids();
            // Once any ptype_relation row exists, the result is returned with AllowModify false.
            bool haveRelations = GetHaveRelations();

            HashObject usedpropertyTable = null;
            if (!haveRelations)
                usedpropertyTable = GetUsedProp();
            // All categories are downloaded in one call, and the result is then read per cid.
            var taobaoProps = gate.DownloadTaobaoCatProps(cids);
            foreach (var cid in cids)
            {
                var props = taobaoProps[cid];
                foreach (var prop in props)
                {
                    string taobao_pname = prop.PName;
                    string pid = prop.PID;

                    // Package properties, quantity-factor pids and multi-buy discount properties
                    // are never offered for binding.
                    if (taobao_pname.Contains("套餐"))
                    {
                        continue;
                    }

                    //属性是数量因子，不加入到绑定的属性中
                    if (qtfactor.ContainsKey(pid))
                    {
                        continue;
                    }

                    if (taobao_pname.Contains("买的多，便宜多") || taobao_pname.Contains("买的多，价更低"))
                    {
                        continue;
                    }

                    //查找该类目属性名是否存在属性表中
                    IHashObject existsProp = taobao_pnameList.Find("taobao_pname", taobao_pname);
                    // A known name came either from the database, whose rows carry no parent, or
                    // from an earlier category in this loop. In the latter case the shared entry
                    // turns used as soon as any of those categories is used by a product.
                    if (existsProp != null)
                    {
                        //如果存在则更新父节点属性已被使用
                        IHashObject parent = existsProp.GetValue<IHashObject>("parent");
                        if (parent != null && 
                            !parent.GetValue<bool>("is_used")) //如果父节点没有被使用，则需要再次判断
                        {
                            parent["is_used"] = TaobaoCidUsed(cid);
                        }
                    }
                    else
                    {
                        // An unknown name becomes a new unchecked entry with a fresh id. Its
                        // single child row points back to it and is added to taobao_pnameList, so
                        // the same name in a later category merges into this entry instead of
                        // creating another.
                        HashObject prop_parent = new HashObject();
                        prop_parent["checked"] = 0;
                        prop_parent["id"] = DbHelper.NewCuid();
                        prop_parent["title"] = taobao_pname;

                        IHashObjectList plst = new HashObjectList();
                        HashObject _data = new HashObject();
                        _data["taobao_pname"] = taobao_pname;
                        _data["parent"] = prop_parent;
                        plst.Add(_data);

                        prop_parent["taobao_pnamelist"] = plst;

                        prop_parent["taobao_pnames"] = taobao_pname;
                        prop_parent["is_used"] = TaobaoCidUsed(cid);

                        propList.Add(prop_parent);
                        taobao_pnameList.Add(_data);
                    }
                }
            }

            // Child rows point to their parent while the parent's taobao_pnamelist holds the
            // child. Dropping the parent key breaks that cycle, and it must wait until the loop,
            // which reads parent, is done.
            RemoveCircularReference(taobao_pnameList);
            WriteTaobao_PNames(propList);
            GetTaobaoClassPropsResult r = new GetTaobaoClassPropsResult();
            r.AllowModify = !haveRelations;

            //判断是否都没有选中
            bool hasChecked=false;
            // Only rows loaded from ptype_prop carry checked 1 and new entries carry 0, so this
            // tests whether any enabled local property exists before the list is merged.
            foreach (HashObject v in propList)
            {
                if (v["checked"].ToString() == "1")
                {
                    hasChecked = true;
                    break;
                }
            }
            if (!hasChecked)
            {
                propList = MergeTaobaoProp.GetMergeTaobaoProp(propList as HashObjectList);
            }
            r.Props = propList;
            return r;
        }

        static void RemoveCircularReference(IHashObjectList indexTable)
        {
            foreach (IHashObject index in indexTable)
            {
                if (index.ContainsKey("parent")) index.Remove("parent");
            }
        }
        /// <summary>
        /// 判断是否设置过关联
        /// </summary>
        /// <returns></returns>
        bool GetHaveRelations()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject hobj = dbHelper.SelectFirstRow("select 1 from ptype_relation where profileid=@profileid limit 1;");
            return (hobj != null);
        }
        public void SaveConfig(IHashObjectList taobao_cdataList, IHashObjectList propDataList)
        {
            // The limit is tested before any download or write, so an oversized edit changes
            // nothing.
            AppUtils.CheckError(propDataList.Count > 2, "商品属性不能超过2条！");
            AppUtils.ClearCachedPTypePropInfos();

            int time = Environment.TickCount;
            DownloadTaobaoOrdersHelper helper = new DownloadTaobaoOrdersHelper(dbHelper);
            IHashObjectList serviceratelists = helper.GetServiceRateConfig();
            // Each category's technical service rate is looked up in the configured rates by
            // numeric id and copied onto the row, 0 when absent; InsertPTypeTaobaoClass stores it
            // later.
            foreach (IHashObject tb in taobao_cdataList)
            {
                IHashObject cdata = tb;
                string id = cdata.GetValue<string>("id");
                cdata["technicalservicerate"] = serviceratelists.Find("taobao_cid", cdata.GetValue<long>("id")) != null ? serviceratelists.Find("taobao_cid", cdata.GetValue<long>("id")).GetValue<decimal>("technicalservicerate") : 0m;
            }
            // Everything from the profile check to the last value insert commits or rolls back
            // together.
            dbHelper.BeginTransaction();
            try
            {
                AppUtils.CheckProfileCanModify(dbHelper);

                UpdatePTypeProps(propDataList);
                
                // Slots and mappings are reloaded after UpdatePTypeProps, so titles and propid
                // links reflect the edit just made.
                IHashObjectList propList = LoadPTypeProps();
                IHashObjectList taobaoPropList = LoadPTypeProp_TaobaoProps();

                // Set of existing cid_pid_vid keys. InsertPropValues adds to it, so a key met
                // twice in one save is updated rather than inserted again.
                IHashObject downloadedTaobaoValues = GetDownloadedTaobaoValues();

                List<string> cids = new List<string>();
                // Ids are deduplicated, and empty or "0" ids are dropped, so each category is
                // downloaded once. The rows themselves stay as given, and a repeated id is written
                // again through the update branch of InsertPTypeTaobaoClass.
                foreach (IHashObject tb in taobao_cdataList)
                {
                    IHashObject cdata = tb;
                    string id = cdata.GetValue<string>("id");
                    if (id == "" || id == "0")
                    {
                        //未定义商品类目，不需要下载
                        continue;
                    }
                    if (cids.Contains(id))
                    {
                        continue;
                    }
                    cids.Add(id);
                }
                TaobaoGateway gate = new TaobaoGateway();
                //下载属性值
                var propertyValues = gate.DownloadTaobaoCatePropValues(cids.ToArray());

                //处理类目属性值
                foreach (IHashObject tb in taobao_cdataList)
                {
                    IHashObject cdata = tb;
                    string id = cdata.GetValue<string>("id");
                    if (id == "" || id == "0")
                    {
                        //未定义商品类目，不需要下载
                        continue;
                    }
                 

                    IHashObjectList property = propertyValues[id];
                    
                    //插入类目属性数据
                    InsertPTypeTaobaoClass(cdata, propList, taobaoPropList, property);
                    // Only downloaded properties whose name is mapped to a local slot in
                    // ptype_prop_taobaoprop get their values stored, under that slot's propid.
                    foreach (HashObject prop in property)
                    {
                        string name = prop["name"].ToString();
                        string pid = prop.GetValue<string>("pid");

                        IHashObject taobaoProp = taobaoPropList.Find("taobao_pname", name);
                        if (taobaoProp == null)
                        {
                            continue;
                        }
                        ulong propid = taobaoProp.GetValue<ulong>("propid");

                        InsertPropValues(id, pid, (IList)prop["propertyvalue"], propid, downloadedTaobaoValues);
                    }
                }



                dbHelper.CommitTransaction();
            }
            catch (Exception ex)
            {
                // Rollback undoes every write since BeginTransaction before the exception is
                // logged and rethrown.
                dbHelper.RollbackTransaction();
                Log.Error(ex.StackTrace);
                throw ex;
            }
            time = Environment.TickCount - time;
        }

        /// <summary>
        /// Adds each downloaded value to the slot's value list when its vid is not yet stored for
        /// this pid and slot. It then records the category-specific link in ptype_taobaovalue.
        /// </summary>
        public void InsertPropValues(string cid, string pid, IList propValues, ulong propId, IHashObject downloadedTaobaoValues)
        {
            // Existing vids are read once before the loop, so the check only sees values stored
            // before this call.
            IHashObjectList existsValues = GetExistsValues(pid, propId);
            foreach (HashObject propValue in propValues)
            {
                long vid = Convert.ToInt64(propValue["vid"]);

                if (existsValues.Find("taobao_vid", vid) == null)
                {
                    HashObject value = new HashObject();
                    value["id"] = DbHelper.NewCuid();
                    value["propid"] = propId;
                    value["taobao_pid"] = pid;
                    value["taobao_vid"] = vid;
                    value["taobao_vname"] = propValue["name"];
                    value["usercode"] = "";
                    value["name"] = propValue["name"];
                    value["profileid"] = AppUtils.GetProfileId();
                    dbHelper.Insert("ptype_propvalue", value);
                }

                // Built the same way as in GetDownloadedTaobaoValues; for example, cid "16", pid
                // "20" and vid 30 give "16_20_30". A known key only has its propid updated, moving
                // the link to the current slot.
                string k = string.Format("{0}_{1}_{2}", cid, pid, vid);
                if (!downloadedTaobaoValues.ContainsKey(k))
                {
                    InsertTaobaovalue(cid, pid, vid.ToString(), propId.ToString());
                    downloadedTaobaoValues.Add(k, null);
                }
                else
                {
                    UpdateTaobaovalue(cid, pid, vid.ToString(), propId.ToString());
                }
            }
        }

        /// <summary>
        /// Repoints an existing category value link to another slot, matched by profile, cid, pid
        /// and vid.
        /// </summary>
        private void UpdateTaobaovalue(string cid, string pid, string vid, string propid)
        {
            string sql = "update ptype_taobaovalue set propid=@propid where profileid=@profileid and taobao_cid=@cid and taobao_pid=@pid and taobao_vid=@vid";
            dbHelper.AddParameter("@cid", cid);
            dbHelper.AddParameter("@pid", pid);
            dbHelper.AddParameter("@vid", vid);
            dbHelper.AddParameter("@propid", propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(sql);
        }

        /// <summary>
        /// Distinct Taobao value ids already stored for this Taobao property under the given slot.
        /// </summary>
        IHashObjectList GetExistsValues(string pid, ulong propId)
        {
            dbHelper.AddParameter("pid", pid);
            dbHelper.AddParameter("propid", propId);
            dbHelper.AddParameter("profileid", AppUtils.GetProfileId());
            return dbHelper.Select(@"select distinct taobao_vid from ptype_propvalue 
                              where profileid=@profileid and taobao_pid=@pid and propid=@propId");
        }
        /// <summary>
        /// Inserts the link tying one Taobao value in one category to a local slot;
        /// UpdateTaobaovalue changes it later.
        /// </summary>
        void InsertTaobaovalue(string cid, string pid, string vid, string propid)
        {
            HashObject value = new HashObject();
            value["taobao_cid"] = cid;
            value["taobao_pid"] = pid;
            value["taobao_vid"] = vid;
            value["propid"] = propid;
            value["profileid"] = AppUtils.GetProfileId();
            dbHelper.Insert("ptype_taobaovalue", value);
        }
        /// <summary>
        /// Writes one ptype_taobaoclass row per category; the three propN_enabled flags say whether
        /// slots 1 to 3 are bound to a property of this category.
        /// </summary>
        public void InsertPTypeTaobaoClass(IHashObject cdata, IHashObjectList propList, IHashObjectList taobaoPropList, IHashObjectList property)
        {
            // Any exception here is caught and discarded, so SaveConfig goes on with the
            // category's values even when this row was not written.
            try
            {

                HashObject ptypeTaobaoClass = new HashObject();
                ptypeTaobaoClass["taobao_cid"] = cdata["id"];
                ptypeTaobaoClass["taobao_cname"] = cdata["taobao_cname"];
                ptypeTaobaoClass["prop1_enabled"] = GetPTypeTaobaoClassPropEnabled(1, propList, taobaoPropList, property);
                ptypeTaobaoClass["prop2_enabled"] = GetPTypeTaobaoClassPropEnabled(2, propList, taobaoPropList, property);
                ptypeTaobaoClass["prop3_enabled"] = GetPTypeTaobaoClassPropEnabled(3, propList, taobaoPropList, property);

                ptypeTaobaoClass["technicalservicerate"] = cdata["technicalservicerate"];

                ptypeTaobaoClass["profileid"] = AppUtils.GetProfileId();
                string Isexit = "select taobao_cid from ptype_taobaoclass where profileid=@profileid and taobao_cid=@taobao_cid limit 1;";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
                dbHelper.AddParameter("@taobao_cid", cdata["id"]);

                // An existing row for the same profile and cid is updated instead of inserted a
                // second time.
                IHashObject exetingRow = dbHelper.SelectFirstRow(Isexit);
                if (exetingRow == null)
                    dbHelper.Insert("ptype_taobaoclass", ptypeTaobaoClass);
                else
                {
                    Isexit = @"update ptype_taobaoclass set taobao_cname=@taobao_cname, prop1_enabled=@prop1_enabled, prop2_enabled=@prop2_enabled,
                            prop3_enabled=@prop3_enabled, technicalservicerate=@technicalservicerate where profileid=@profileid and taobao_cid=@taobao_cid";
                    dbHelper.AddParameter("@taobao_cname", ptypeTaobaoClass["taobao_cname"]);
                    dbHelper.AddParameter("@prop1_enabled", ptypeTaobaoClass["prop1_enabled"]);
                    dbHelper.AddParameter("@prop2_enabled", ptypeTaobaoClass["prop2_enabled"]);
                    dbHelper.AddParameter("@prop3_enabled", ptypeTaobaoClass["prop3_enabled"]);
                    dbHelper.AddParameter("@technicalservicerate", ptypeTaobaoClass["technicalservicerate"]);
                    dbHelper.AddParameter("@profileid", ptypeTaobaoClass["profileid"]);
                    dbHelper.AddParameter("@taobao_cid", ptypeTaobaoClass["taobao_cid"]);
                    dbHelper.ExecuteNonQuerySQL(Isexit);
                }



            }
            catch
            { }
        }
        /// <summary>
        /// True only when slot propId is enabled and some downloaded property name of the category
        /// maps to that slot. For example, slot 2 enabled and mapped from Color, with Color in the
        /// category, gives true.
        /// </summary>
        bool GetPTypeTaobaoClassPropEnabled(ulong propId, IHashObjectList propList, IHashObjectList taobaoPropList, IHashObjectList property)
        {
            IHashObject prop = propList.Find("id", propId);
            bool enabled = prop.GetValue<bool>("enabled");
            if (!enabled) return false;

            string propName = prop.GetValue<string>("title");
            foreach (HashObject t in property)
            {
                string name = t["name"].ToString();

                IHashObject ptp = taobaoPropList.Find("taobao_pname", name);
                if (ptp != null)
                {
                    if (ptp.GetValue<ulong>("propid") == propId)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Returns every slot, enabled or not; the slot assignment and enabled checks need the
        /// disabled ones too.
        /// </summary>
        public IHashObjectList LoadPTypeProps()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select("select * from ptype_prop where profileid=@profileid");
        }
        public IHashObjectList LoadPTypeProp_TaobaoProps()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select("select * from ptype_prop_taobaoprop where profileid=@profileid");
        }
        public void UpdatePTypeProps(IHashObjectList newPropDataList)
        {
            IHashObjectList propList = LoadPTypeProps();

            // The edited titles act as a set; a stored slot whose title is missing from it is
            // being removed.
            HashObject newPropTitleIndexTable = new HashObject();
            foreach (IHashObject prop in newPropDataList)
            {
                newPropTitleIndexTable.Add((string)prop["title"], null);
            }

            foreach (IHashObject prop in propList)
            {
                string title = prop.GetValue<string>("title");
                if (!newPropTitleIndexTable.ContainsKey(title))
                {
                    ulong propId = prop.GetValue<ulong>("id");

                    // A removed property must not have values assigned to products; otherwise
                    // CheckError stops the save, naming the property.
                    bool isUsed = GetPropIsUsed(propId);
                    AppUtils.CheckError(isUsed, string.Format("属性【{0}】已经被使用，不能删除！", title));

                    RestorePropToUndefined(propId);

                    // DeleteTaobaoValue runs first because its subquery finds the Taobao pids
                    // through the ptype_propvalue rows that DeletePropValue removes.
                    DeleteTaobaoValue(propId);
                    DeletePropValue(propId);

                    // The in-memory row is freed too, so the next loop can hand this slot to a new
                    // title.
                    prop["title"] = "未定义";
                    prop["enabled"] = false;
                }
            }

            for (int i = 0; i < newPropDataList.Count; i++)
            {
                IHashObject prop = newPropDataList[i];
                string propName = prop.GetValue<string>("title");
                if (string.IsNullOrEmpty(propName))
                    continue;

                // Titles that already own a slot keep it; only new titles take a free one.
                if (propList.Find("title", propName) != null)
                    continue;

                // Takes the lowest disabled slot among ids 1 to 3, and raises an error when all
                // three are enabled.
                IHashObject oldPropData = GetNextUndefinedPropData(propList);
                ulong propId = oldPropData.GetValue<ulong>("id");
                WritePTypePropEnabled(propName, propId);
                oldPropData["title"] = propName;
                oldPropData["enabled"] = true;
                // Removing and re-adding moves the row to the end of propList.
                propList.Remove(oldPropData);
                propList.Add(oldPropData);
            }

            // 更新ptype_prop_taobaoprop
            ulong profileid = AppUtils.GetProfileId();
            // All mappings of the profile are deleted and rebuilt from the edited list, so a
            // Taobao name dropped from a property loses its mapping.
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.ExecuteNonQuerySQL("delete from ptype_prop_taobaoprop where profileid=@profileid");

            for (int i = 0; i < newPropDataList.Count; i++)
            {
                IHashObject prop = newPropDataList[i];
                string propName = prop.GetValue<string>("title");
                // An empty title was skipped above and so has no slot.
                if (string.IsNullOrEmpty(propName))
                    continue;

                // Every non-empty title owns a slot by now, either kept or assigned above, so the
                // lookup finds a row.
                IHashObject oldPropData = propList.Find("title", propName);
                ulong propId = oldPropData.GetValue<ulong>("id");

                foreach (IHashObject ptp in (IList)prop["taobao_pnamelist"])
                {
                    // Each mapping row gets a new id, the slot's propid and the profile, and loses
                    // any cid and checked keys before insert; a failure while removing them is
                    // ignored.
                    ptp["id"] = DbHelper.NewCuid();
                    ptp["propid"] = propId;
                    ptp["profileid"] = profileid;
                    try
                    {
                        ptp.Remove("cid");
                        ptp.Remove("checked");
                    }
                    catch { }
                    
                    dbHelper.Insert("ptype_prop_taobaoprop", ptp);
                }
            }

        }
        /// <summary>
        /// Titles and enables a slot; the id serves only as the match key and is written back
        /// unchanged.
        /// </summary>
        void WritePTypePropEnabled(string prop_name, ulong propid)
        {
            dbHelper.AddParameter("@id", propid);
            dbHelper.AddParameter("@property", prop_name);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL("update ptype_prop set id=@id,title=@property,enabled=1 where profileid=@profileid and id=@id");
        }
        /// <summary>
        /// Returns a slot to the free state that GetNextUndefinedPropData looks for: title 未定义 and
        /// enabled 0.
        /// </summary>
        void RestorePropToUndefined(ulong propid)
        {
            dbHelper.AddParameter("@id", propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL("update ptype_prop set id=@id,title='未定义',enabled=0 where profileid=@profileid and id=@id");
        }
        /// <summary>
        /// Deletes the category value links of every Taobao pid that has values under this slot,
        /// across all categories of the profile.
        /// </summary>
        void DeleteTaobaoValue(ulong propId)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@propid", propId);
            dbHelper.ExecuteNonQuerySQL(@"delete from ptype_taobaovalue where profileid=@profileid and taobao_pid in (
                   select taobao_pid from ptype_propvalue where profileid=@profileid and propid=@propid)");
        }
        void DeletePropValue(ulong propId)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@propid", propId);
            dbHelper.ExecuteNonQuerySQL("delete from ptype_propvalue where profileid=@profileid and propid=@propid");
        }
        /// <summary>
        /// A property counts as used when any row of ptype_ptypepropvalues holds one of its value
        /// ids.
        /// </summary>
        bool GetPropIsUsed(ulong propId)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@propid", propId);
            IHashObject exists = dbHelper.SelectFirstRow(@"select 1 from ptype_ptypepropvalues where profileid=@profileid and value in (
                        select id from ptype_propvalue where profileid=@profileid and propid=@propid) limit 1");
            return (exists != null);
        }


        /// <summary>
        /// Removes every saved category of the profile; slots, mappings and values stay.
        /// </summary>
        public void DeleteTaobaoClasses()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL("delete from ptype_taobaoclass where profileid=@profileid");
        }

        /// <summary>
        /// Scans ids 1, 2 and 3 in order; with slot 1 enabled and slot 2 disabled, it returns slot
        /// 2.
        /// </summary>
        IHashObject GetNextUndefinedPropData(IHashObjectList propList)
        {
            for (ulong i = 1; i <= 3; i++)
            {
                IHashObject prop = propList.Find("id", i);
                if (!prop.GetValue<bool>("enabled"))
                    return prop;
            }
            throw new Exception("不能超过3个商品属性！");
        }
        /// <summary>
        /// Builds a set of cid_pid_vid keys with null values; InsertPropValues must build its keys
        /// in the same order to find them.
        /// </summary>
        public HashObject GetDownloadedTaobaoValues()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList dt = dbHelper.Select("select taobao_pid,taobao_cid,taobao_vid from ptype_taobaovalue where profileid=@profileid");

            HashObject obj = new HashObject();
            foreach (HashObject hash in dt)
            {
                string key = string.Format("{0}_{1}_{2}", hash["taobao_cid"], hash["taobao_pid"], hash["taobao_vid"]);
                obj.Add(key, null);
            }
            return obj;
        }
        
        /// <summary>
        /// Collects the titles of defined slots as keys and skips 未定义. An id of 0 takes every slot;
        /// any other id takes only the slot with that id.
        /// </summary>
        HashObject GetProperty(int id)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList dt = dbHelper.Select("select * from ptype_prop where profileid=@profileid");
            HashObject obj = new HashObject();
            foreach (HashObject row in dt)
            {
                if (row["title"].ToString() == "未定义")
                { }
                else if (id == 0 || id == row.GetValue<int>("id"))
                    obj.Add(row["title"].ToString(), null);
            }
            return obj;
        }
        /// <summary>
        /// Collects, as keys, the titles of properties with at least one value assigned to a
        /// product; a repeated title is added once.
        /// </summary>
        HashObject GetUsedProp()
        {
            HashObject obj = new HashObject();
            var profileid = AppUtils.GetProfileId();
            var SQLtxt = @"select * from ptype_prop where id in ( select distinct propid from ptype_propvalue where  profileid=@profileid and
                                 id in (select distinct value from ptype_ptypepropvalues where profileid=@profileid ))  and profileid=@profileid";
            dbHelper.AddParameter("@profileid", profileid);
            var dt = dbHelper.Select(SQLtxt);
            foreach (HashObject row in dt)
            {
                if (obj.ContainsKey(row["title"].ToString()))
                { }
                else
                    obj.Add(row["title"].ToString(), null);
            }
            return obj;
        }

    }
}
