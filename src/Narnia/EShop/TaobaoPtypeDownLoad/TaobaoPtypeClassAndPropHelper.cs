/*
 * Maps a profile's Taobao categories to a fixed set of product property slots with ids 1 to 3, and
 * saves that mapping. GetTaobaoClassList marks stored categories as used or selected.
 * GetTaobaoClassProps downloads category properties through TaobaoGateway and merges their names
 * into the existing slots for editing. SaveConfig runs CheckData to validate and attach service
 * rates, then runs UpdatePtypesClassAndProp inside one transaction, which rewrites slots, name
 * links, category rows and value mappings. Each SQL statement written here is scoped to the
 * current profile id, and one shared DbHelper carries the parameters and the transaction across
 * the calls.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.EShop.TaobaoPtypeDownLoad
{
    /// <summary>
    /// The DbHelper given here is the one SaveConfig opens its transaction on, and the same
    /// instance is passed to each TaobaoPropHelper and DownloadTaobaoOrdersHelper created below.
    /// </summary>
    public class TaobaoPtypeClassAndPropHelper
    {
        private Carpa.Web.Script.DbHelper dbHelper = null;
        public TaobaoPtypeClassAndPropHelper(Carpa.Web.Script.DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }


        /// <summary>
        /// Returns each stored category row of the profile with two extra flags: is_used is set
        /// when the cid is in TaobaoClassHelper's used set, and checked when it is in its selected
        /// set. Both start as SQL literals and are then overwritten with booleans for every row.
        /// </summary>
        public IHashObjectList GetTaobaoClassList()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select("select *,false as is_used,'false' as checked from ptype_taobaoclass where profileid=@profileid");
            IHashObject selectedTaobaoClass = TaobaoClassHelper.GetTaobaoClass();
            IHashObject userdTaobaoClass = TaobaoClassHelper.GetUserdTaobaoClass();
            foreach (HashObject c in list)
            {
                if (userdTaobaoClass.ContainsKey(c["taobao_cid"].ToString()))
                    c["is_used"] = true;
                else c["is_used"] = false;
                if (selectedTaobaoClass.ContainsKey(c["taobao_cid"].ToString()))
                    c["checked"] = true;
                else c["checked"] = false;
            }
            return list;
        }

        /// <summary>
        /// Builds the editable slot list for the given category ids. Existing slots come from
        /// GetPtypeProp. Each downloaded property name that is not already linked to a slot is
        /// either appended to the slot it was mapped to before, or added as a new unchecked entry
        /// with a fresh id.
        /// </summary>
        public TaobaoProp GetTaobaoClassProps(string[] cids)
        {
            TaobaoPropHelper propHelper = new TaobaoPropHelper(dbHelper);
            HashObjectList propList = propHelper.GetPtypeProp() as HashObjectList;
            HashObjectList usedProps = propHelper.GetPtypeProp(true) as HashObjectList;

            TaobaoGateway h = new TaobaoGateway();

            HashObject mixedPropIds = AppUtils.QtyFactorPids();

            // 获取是否关联套系
            bool isHaveRelations = this.GetHaveRelations();
            HashObject usedPropIdsBeforeDownLoad = null;
            if (!isHaveRelations)
                usedPropIdsBeforeDownLoad = propHelper.GetUsedProp();

            // Gathers every taobao_pname already linked to any slot. It also serves as the running
            // set of placed names, so a name is never offered twice.
            HashObjectList current_ProTypeProps = new HashObjectList();
            foreach (HashObject c in propList)
            {
                if (c.ContainsKey("taobao_pnamelist"))
                    current_ProTypeProps.AddRange(c["taobao_pnamelist"] as HashObjectList);
            }

            // Drops repeated ids before the download and keeps first-seen order, so {"1","2","1"}
            // becomes {"1","2"}. The loop below still walks the original array, but a repeated
            // cid's names are then already in current_ProTypeProps and are skipped.
            List<string> distinctCids = new List<string>();
            foreach (string c in cids)
            {
                string cid = c;
                if (distinctCids.Contains(cid)) continue;
                distinctCids.Add(cid);
            }

            Dictionary<string, List<EShopPTypeProp>> hh = h.DownloadTaobaoCatProps(distinctCids.ToArray());
            foreach (string s in cids)
            {
                string cid = s;
                // The Dictionary indexer throws if the download returned no entry for this cid.
                List<EShopPTypeProp> taobaoProp = hh[cid];
                foreach (EShopPTypeProp eshopPTypeProp in taobaoProp)
                {
                    string pname = eshopPTypeProp.PName;
                    string pid = eshopPTypeProp.PID;

                    // Names containing any of the fixed substrings checked here, and pids in the
                    // QtyFactorPids set, are never offered as slots.
                    if (pname.Contains("套餐"))
                        continue;
                    if (mixedPropIds.ContainsKey(pid))
                        continue;
                    if (pname.Contains("买的多，便宜多") || pname.Contains("买的多，价更低"))
                        continue;
                    // A name already linked to some slot is dropped, which also removes duplicates
                    // across categories.
                    IHashObject findPnameProp = current_ProTypeProps.Find("taobao_pname", pname);
                    if (findPnameProp != null)
                        continue;
                    // Looks in usedProps for a saved mapping of this exact cid and pid pair. The
                    // first match supplies the slot id, and -1 means there is none.
                    int propId_used = -1;
                    foreach (HashObject usedProp in usedProps)
                    {
                        if (usedProp["taobao_cid"].ToString() == cid && usedProp["taobao_pid"].ToString() == pid)
                        {
                            propId_used = Convert.ToInt32(usedProp["propId"]);
                            break;
                        }
                    }

                    if (propId_used != -1)
                    {
                        // If the mapped slot is not in propList, the name is skipped entirely and
                        // is not added to current_ProTypeProps.
                        HashObject findprop = propList.Find("id", Convert.ToUInt64(propId_used.ToString())) as HashObject;
                        if (findprop == null)
                            continue;
                        if (findprop.ContainsKey("taobao_pnames"))
                            findprop["taobao_pnames"] = findprop["taobao_pnames"] + "、" + pname;

                        HashObject pnamehash = new HashObject();
                        pnamehash["taobao_pname"] = pname;
                        current_ProTypeProps.Add(pnamehash);

                        (findprop["taobao_pnamelist"] as HashObjectList).Add(pnamehash);
                    }
                    else
                    {
                        // A name with no saved mapping becomes a new entry with checked 0 and one
                        // linked name; is_used reflects whether its category is in use.
                        HashObject hash = new HashObject();
                        hash["checked"] = 0;
                        hash["id"] = DbHelper.NewCuid();
                        hash["title"] = pname;
                        HashObjectList pnameList = new HashObjectList();
                        HashObject pnamehash = new HashObject();
                        pnamehash["taobao_pname"] = pname;
                        pnameList.Add(pnamehash);
                        hash["taobao_pnamelist"] = pnameList;
                        hash["taobao_pnames"] = pname;
                        hash["is_used"] = TaobaoClassHelper.TaobaoCidUsed(cid);
                        current_ProTypeProps.Add(pnamehash);
                        propList.Add(hash);
                    }
                }
            }
            // Removes any parent key from each entry before the list is returned.
            RemoveCircularReference(propList);
            TaobaoProp result = new TaobaoProp();
            // Changes are allowed only when the profile has no ptype_relation rows.
            result.AllowModify = !isHaveRelations;
            // The list goes through MergeTaobaoProp only when no entry is checked (value "1") or
            // used; otherwise it is returned as built.
            bool hasModified = false;
            foreach (HashObject nprop in propList)
            {
                if (nprop["checked"].ToString() == "1" || bool.Parse(nprop["is_used"].ToString()))
                {
                    hasModified = true;
                    break;
                }
            }
            if (!hasModified)
            {
                propList = MergeTaobaoProp.GetMergeTaobaoProp(propList);
            }
            result.Props = propList;
            return result;
        }


        /// <summary>
        /// Validation and enrichment run before the transaction. All writes then happen inside it,
        /// and on any exception the transaction is rolled back, the stack trace is logged and the
        /// exception is rethrown.
        /// </summary>
        public void SaveConfig(IHashObjectList taobao_cdataList, IHashObjectList propDataList)
        {
            CheckData(taobao_cdataList, propDataList);
            try
            {
                dbHelper.BeginTransaction();
                UpdatePtypesClassAndProp(taobao_cdataList, propDataList);
                dbHelper.CommitTransaction();
            }
            catch (Exception ex)
            {
                dbHelper.RollbackTransaction();
                Carpa.Logging.Log.Error(ex.StackTrace);
                throw ex;
            }
        }

        public void CheckData(IHashObjectList taobao_cdataList, IHashObjectList propDataList)
        {
            // Guards against more than two submitted properties, then clears the cached property
            // info.
            AppUtils.CheckError(propDataList.Count > 2, "商品属性不能超过2条！");
            AppUtils.ClearCachedPTypePropInfos();

            DownloadTaobaoOrdersHelper downloadTaobaoOrdersHelper = new DownloadTaobaoOrdersHelper(dbHelper);
            IHashObjectList serviceRateConfig = downloadTaobaoOrdersHelper.GetServiceRateConfig();
            foreach (IHashObject hash in taobao_cdataList)
            {
                string cid = hash.GetValue<string>("taobao_cid");
                // Sets each category's technicalservicerate from the config row whose cid matches,
                // read as a long, or to 0 when no row matches. This changes the caller's list,
                // which BuildTaobaoClass later reads.
                hash["technicalservicerate"] = serviceRateConfig.Find("taobao_cid", hash.GetValue<long>("taobao_cid")) != null ? serviceRateConfig.Find("taobao_cid", hash.GetValue<long>("taobao_cid")).GetValue<decimal>("technicalservicerate") : new decimal(0);
            }
        }

        /// <summary>
        /// Order matters here. The slots are rewritten first, and the slot and name-link lists are
        /// read afterwards, so the category flags and value mappings use the new assignments.
        /// </summary>
        public void UpdatePtypesClassAndProp(IHashObjectList taobao_cdataList, IHashObjectList propDataList)
        {
            try
            {
                // The profile modification check runs before any write.
                AppUtils.CheckProfileCanModify(dbHelper);

                UpdatePTypeProps(propDataList);
                TaobaoPropHelper taobaoPropHelper = new TaobaoPropHelper(dbHelper);
                IHashObjectList propsList = taobaoPropHelper.GetManagePTypeProps();
                IHashObjectList taobaoPropList = taobaoPropHelper.GetManagePtypeTaobaoProps();

                List<string> cidBkList = new List<string>();
                IHashObjectList validCDataList = new HashObjectList();

                // Keeps the first row for each cid that is neither empty nor "0". For example,
                // cids 5, 0, 5, 7 keep rows for 5 and 7, and the same ids are sent to the
                // download.
                foreach (IHashObject cdata in taobao_cdataList)
                {
                    string cid = cdata.GetValue<string>("taobao_cid");
                    if (cid == "" || cid == "0")
                        continue;
                    if (cidBkList.Contains(cid))
                        continue;
                    cidBkList.Add(cid);
                    validCDataList.Add(cdata);
                }

                TaobaoGateway h = new TaobaoGateway();
                Dictionary<string, IHashObjectList> result = h.DownloadTaobaoCatePropValues(cidBkList.ToArray());

                foreach (IHashObject cdata in validCDataList)
                {
                    string cid = cdata.GetValue<string>("taobao_cid");
                    if (cid == "" || cid == "0")
                        continue;
                    // Each kept cid was requested above, so its entry is read from the download
                    // result by indexer.
                    IHashObjectList property = result[cid];
                    HashObject result0 = BuildTaobaoClass(cdata, propsList, taobaoPropList, property);
                    TaobaoClassHelper.InsertPTypeTaobaoClass(result0);
                    foreach (HashObject c in property)
                    {
                        string propName = c["name"].ToString();
                        string pid = c.GetValue<string>("pid");
                        // Values are stored only for downloaded property names that are linked to
                        // a slot, and that link's propid picks the slot.
                        IHashObject p = taobaoPropList.Find("taobao_pname", propName);
                        if (p == null)
                            continue;
                        ulong propId = p.GetValue<ulong>("propid");
                        InsertPropValues(cid, pid, c["propertyvalue"] as System.Collections.IList, propId);
                    }
                }
            }
            catch (Exception ex)
            {
                Carpa.Logging.Log.Error(ex.StackTrace);
                throw ex;
            }
        }

        /// <summary>
        /// Builds the category row. Each of prop1_enabled to prop3_enabled tells whether that slot
        /// is enabled and has one of the category's downloaded names linked to it. Any exception
        /// inside returns an empty HashObject instead.
        /// </summary>
        public HashObject BuildTaobaoClass(IHashObject cdata, IHashObjectList propList, IHashObjectList taobaoPropList, IHashObjectList property)
        {
            try
            {
                HashObject result = new HashObject();
                result["taobao_cid"] = cdata["taobao_cid"];
                result["taobao_cname"] = cdata["taobao_cname"];
                result["prop1_enabled"] = GetPTypeTaobaoClassPropEnabled(1, propList, taobaoPropList, property);
                result["prop2_enabled"] = GetPTypeTaobaoClassPropEnabled(2, propList, taobaoPropList, property);
                result["prop3_enabled"] = GetPTypeTaobaoClassPropEnabled(3, propList, taobaoPropList, property);
                result["technicalservicerate"] = cdata["technicalservicerate"];
                result["profileid"] = AppUtils.GetProfileId();
                return result;
            }
            catch
            {
                return new HashObject();
            }
        }

        /// <summary>
        /// Returns true only when slot propId is enabled and at least one downloaded property name
        /// maps through taobaoPropList to that same slot. For example, an enabled slot 2 with a
        /// downloaded name linked to propid 2 gives true.
        /// </summary>
        private bool GetPTypeTaobaoClassPropEnabled(ulong propId, IHashObjectList propList, IHashObjectList taobaoPropList, IHashObjectList property)
        {
            IHashObject prop = propList.Find("id", propId);
            bool enabled = prop.GetValue<bool>("enabled");
            if (!enabled)
                return false;
            string title = prop.GetValue<string>("title");
            foreach (HashObject hash in property)
            {
                string pname = hash["name"].ToString();
                IHashObject propItem = taobaoPropList.Find("taobao_pname", pname);
                if (propItem != null)
                    if (propItem.GetValue<ulong>("propid") == propId)
                        return true;
            }
            return false;
        }

        /// <summary>
        /// For each downloaded value, adds a property row with an empty usercode through
        /// AddTaobaoProp. It then adds the value mapping that BuildTaobaoValue builds from this
        /// cid, pid, vid and slot.
        /// </summary>
        public void InsertPropValues(string cid, string pid, System.Collections.IList propValues, ulong propId)
        {
            TaobaoPropHelper helper = new TaobaoPropHelper(dbHelper);
            foreach (HashObject hash in propValues)
            {
                long vid = Convert.ToInt64(hash["vid"]);
                HashObject hash0 = new HashObject();
                hash0["propid"] = propId;
                hash0["taobao_pid"] = pid;
                hash0["taobao_vid"] = vid;
                hash0["taobao_vname"] = hash["name"];
                hash0["usercode"] = "";
                hash0["name"] = hash["name"];
                hash0["profileid"] = AppUtils.GetProfileId();
                helper.AddTaobaoProp(hash0);

                hash0["taobao_cid"] = DbHelper.NewCuid();
                helper.AddTaobaoPropValue(BuildTaobaoValue(cid, pid, vid.ToString(), propId.ToString()));
            }
        }
        private void UpdataPropValue(string cid, string pid, string vid, string propid)
        {
            string sql = "update ptype_taobaovalue set propid=@propid where profileid=@profileid and taobao_cid=@cid and taobao_pid=@pid and taobao_vid=@vid";
            dbHelper.AddParameter("@cid", cid);
            dbHelper.AddParameter("@pid", pid);
            dbHelper.AddParameter("@vid", vid);
            dbHelper.AddParameter("@propid", propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(sql);
        }
        private void InsertTaobaovalue(string cid, string pid, string vid, string propid)
        {
            HashObject valueHash = new HashObject();
            valueHash["taobao_cid"] = cid;
            valueHash["taobao_pid"] = pid;
            valueHash["taobao_vid"] = vid;
            valueHash["propid"] = propid;
            valueHash["profileid"] = AppUtils.GetProfileId();
            dbHelper.Insert("ptype_taobaovalue", valueHash);
        }

        private IHashObjectList GetExistsValues(string pid, ulong propId)
        {
            dbHelper.AddParameter("pid", pid);
            dbHelper.AddParameter("propid", propId);
            dbHelper.AddParameter("profileid", AppUtils.GetProfileId());
            return dbHelper.Select(@"select distinct taobao_vid from ptype_propvalue 
                              where profileid=@profileid and taobao_pid=@pid and propid=@propId");
        }

        private HashObject BuildTaobaoValue(string cid, string pid, string vid, string propid)
        {
            HashObject result0 = new HashObject();
            result0["taobao_cid"] = cid;
            result0["taobao_pid"] = pid;
            result0["taobao_vid"] = vid;
            result0["propid"] = propid;
            result0["profileid"] = AppUtils.GetProfileId();
            return result0;
        }

        /// <summary>
        /// Removes the parent key from every entry in place.
        /// </summary>
        private static void RemoveCircularReference(IHashObjectList indexTable)
        {
            foreach (IHashObject hash in indexTable)
            {
                if (hash.ContainsKey("parent"))
                    hash.Remove("parent");
            }
        }

        /// <summary>
        /// Reconciles the stored slots with the submitted list by title in three passes. Slots
        /// whose title is no longer submitted are reset to undefined along with their values. New
        /// titles take the next free slot. Finally, every name link of the profile is deleted and
        /// reinserted from the submission.
        /// </summary>
        public void UpdatePTypeProps(IHashObjectList newPropDataList)
        {
            TaobaoPropHelper helper = new TaobaoPropHelper(dbHelper);
            IHashObjectList currentPropDb = helper.GetManagePTypeProps();
            HashObject setVal = new HashObject();
            foreach (IHashObject hash in newPropDataList)
            {
                // setVal is used only as a set of submitted titles; its values stay null.
                setVal.Add((string)hash["title"], null);
            }
            foreach (IHashObject prop in currentPropDb)
            {
                string title = prop.GetValue<string>("title");
                if (!setVal.ContainsKey(title))
                {
                    ulong propId = prop.GetValue<ulong>("id");
                    // A slot whose values are still referenced by products stops the save through
                    // CheckError. Otherwise the slot is reset and its value mappings and values
                    // are deleted.
                    bool used = GetPropIsUsed(propId);
                    AppUtils.CheckError(used, string.Format("属性【{0}】已经被使用，不能删除！", title));
                    RestorePropToUndefined(propId);
                    DeleteTaobaoValue(propId);
                    DeletePropValue(propId);
                    // Mirrors the database reset in currentPropDb, so this slot counts as free in
                    // GetNextUndefinedPropData below.
                    prop["title"] = "未定义";
                    prop["enabled"] = false;
                }
            }

            for (int i = 0; i < newPropDataList.Count; i++)
            {
                IHashObject newProp = newPropDataList[i];
                string title = newProp.GetValue<string>("title");
                // Empty titles and titles already held by a slot are left unchanged.
                if (string.IsNullOrEmpty(title))
                    continue;
                if (currentPropDb.Find("title", title) != null)
                    continue;

                // Takes the lowest-id disabled slot, renames and enables it in both the database
                // and memory, then moves it to the end of currentPropDb.
                IHashObject undefinedProp = GetNextUndefinedPropData(currentPropDb);
                ulong propId = undefinedProp.GetValue<ulong>("id");
                WritePTypePropEnabled(title, propId);
                undefinedProp["title"] = title;
                undefinedProp["enabled"] = true;
                currentPropDb.Remove(undefinedProp);
                currentPropDb.Add(undefinedProp);
            }

            ulong profileId = AppUtils.GetProfileId();
            dbHelper.AddParameter("@profileid", profileId);
            // All of the profile's name links are dropped before reinsertion, so the submission
            // fully replaces them.
            dbHelper.ExecuteNonQuerySQL("delete from ptype_prop_taobaoprop where profileid=@profileid");
            for (int i = 0; i < newPropDataList.Count; i++)
            {
                IHashObject newProp = newPropDataList[i];
                string title = newProp.GetValue<string>("title");
                IHashObject pop = currentPropDb.Find("title", title);
                ulong propId = pop.GetValue<ulong>("id");
                // Each submitted link gets a fresh id, the slot id and the profile id. Its cid and
                // checked keys are removed before the insert, and any exception from Remove is
                // ignored.
                foreach (IHashObject taobaoProp in (System.Collections.IList)newProp["taobao_pnamelist"])
                {
                    taobaoProp["id"] = DbHelper.NewCuid();
                    taobaoProp["propid"] = propId;
                    taobaoProp["profileid"] = profileId;
                    try
                    {
                        taobaoProp.Remove("cid");
                        taobaoProp.Remove("checked");
                    }
                    catch (Exception)
                    {
                    }
                    dbHelper.Insert("ptype_prop_taobaoprop", taobaoProp);
                }
            }
        }

        private IHashObject GetNextUndefinedPropData(IHashObjectList propList)
        {
            // Checks ids 1, 2 and 3 in order and returns the first slot that is not enabled. If
            // all three are enabled, it throws.
            for (ulong i = 1; i <= 3; i++)
            {
                IHashObject prop = propList.Find("id", i);
                if (!prop.GetValue<bool>("enabled"))
                    return prop;
            }
            throw new Exception("不能超过3个商品属性！");
        }

        private void WritePTypePropEnabled(string prop_name, ulong propid)
        {
            dbHelper.AddParameter("@id", propid);
            dbHelper.AddParameter("@property", prop_name);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Enables the slot under the new title; id is set to its own value.
            dbHelper.ExecuteNonQuerySQL("update ptype_prop set id=@id,title=@property,enabled=1 where profileid=@profileid and id=@id");
        }

        private void RestorePropToUndefined(ulong propid)
        {
            dbHelper.AddParameter("@id", propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Resets the title to the undefined marker and disables the slot, keeping its id.
            dbHelper.ExecuteNonQuerySQL("update ptype_prop set id=@id,title='未定义',enabled=0 where profileid=@profileid and id=@id");
        }

        private void DeleteTaobaoValue(ulong propId)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@propid", propId);
            // The subquery finds this slot's pids in ptype_propvalue, so this must run before
            // DeletePropValue removes those rows.
            dbHelper.ExecuteNonQuerySQL(@"delete from ptype_taobaovalue where profileid=@profileid and taobao_pid in (
                   select taobao_pid from ptype_propvalue where profileid=@profileid and propid=@propid)");
        }

        private void DeletePropValue(ulong propId)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@propid", propId);
            dbHelper.ExecuteNonQuerySQL("delete from ptype_propvalue where profileid=@profileid and propid=@propid");
        }

        /// <summary>
        /// 在使用
        /// </summary>
        private bool GetPropIsUsed(ulong propId)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@propid", propId);
            // True when any product property value of the profile refers to a value row of this
            // slot; limit 1 stops at the first match.
            IHashObject result = dbHelper.SelectFirstRow(@"select 1 from ptype_ptypepropvalues where profileid=@profileid and value in (
                        select id from ptype_propvalue where profileid=@profileid and propid=@propid) limit 1");
            return result != null;
        }


        /// <summary>
        /// 是否关联了套系
        /// </summary>
        private bool GetHaveRelations()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // True when the profile has at least one ptype_relation row.
            IHashObject result = dbHelper.SelectFirstRow("select 1 from ptype_relation where profileid=@profileid limit 1;");
            return result != null;
        }

    }
}
