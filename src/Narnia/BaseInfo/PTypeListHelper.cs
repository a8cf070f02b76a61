/*
 * Maintains product (ptype) records for one profile. It builds the three-slot unit list with lock
 * flags and the product list with display text for enabled props. It also runs the reference
 * checks that block deleting, classing or stopping a product, and applies soft delete, stop state,
 * row order and prop enable or disable. All work goes through one shared DbHelper, and parameters
 * are added right before each statement. Check methods reject by throwing, so writes that follow
 * them in the same method don't run. EnableProp and DisableProp reload the row through QueryPType,
 * change the database and that row, then rebuild the display string from it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    public class PTypeListHelper
    {
        private DbHelper dbHelper;
        /// <summary>
        /// Scopes most queries here; a few statements take the profile id from
        /// AppUtils.GetProfileId instead.
        /// </summary>
        private ulong profileId;

        public PTypeListHelper(DbHelper dbHelper, ulong profileId)
        {
            this.dbHelper = dbHelper;
            this.profileId = profileId;
        }

        /// <summary>
        /// Returns one slot per unit code 1 to 3, so a slot's index is always ucode minus 1. The
        /// base unit starts with rate 1; the two auxiliary units start with a null rate until
        /// database rows fill them.
        /// </summary>
        private IHashObjectList InitUnits()
        {
            string[] propList = new string[] { "ucode", "urate", "itemname" };
            IHashObjectList items = new HashObjectList();
            items.Add(new HashObject(propList, new object[] { 1, 1, "基本单位" }));
            items.Add(new HashObject(propList, new object[] { 2, null, "辅助单位1" }));
            items.Add(new HashObject(propList, new object[] { 3, null, "辅助单位2" }));
            return items;
        }

        //--批发销货,采购进货,成本调整,报损单--
        public IHashObjectList GetUCodeList(ulong ptypeid)
        {
            // The first branch always yields the base unit as ucode 1 with rate 1 from the ptype
            // row. The second adds the auxiliary units stored in unitprice, and the result is
            // sorted by ucode.
            const string sql = @"select * from (
                                   SELECT 1 AS ucode,unit1 AS uname,1 AS urate,barcode,preprice,preprice2,preprice3,preprice4,recprice,recprice1,minprice 
                                      FROM ptype p WHERE id=@ptypeid and profileid=@profileid
                                   UNION
                                    SELECT ucode,uname,urate,barcode,preprice,preprice2,preprice3,preprice4,recprice,recprice1,minprice 
                                    FROM unitprice WHERE profileid=@profileid and ptypeid=@ptypeid
                                    ) a order by ucode";
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@ptypeid", ptypeid);

            IHashObjectList items = InitUnits();
            IHashObjectList data = dbHelper.Select(sql);
            // Each row overwrites the fields of slot ucode-1; for example, a row with ucode 3
            // fills items[2]. Slots with no row keep their InitUnits defaults and have no uname.
            // Every row's ucode must lie between 1 and 3 to have a slot.
            foreach (HashObject unit in data)
            {
                int ucode = unit.GetValue<int>("ucode");
                items[ucode - 1]["ucode"] = unit["ucode"];
                items[ucode - 1]["urate"] = unit["urate"];
                items[ucode - 1]["uname"] = unit["uname"];
                items[ucode - 1]["barcode"] = unit["barcode"];
                items[ucode - 1]["preprice"] = unit["preprice"];
                items[ucode - 1]["preprice2"] = unit["preprice2"];
                items[ucode - 1]["preprice3"] = unit["preprice3"];
                items[ucode - 1]["preprice4"] = unit["preprice4"];
                items[ucode - 1]["recprice1"] = unit["recprice1"];
                items[ucode - 1]["recprice"] = unit["recprice"];
                items[ucode - 1]["minprice"] = unit["minprice"];
            }
            //--判断某个商品的单位是否被使用过--
            IHashObject usedUCodes = GetUsedUCode(ptypeid);
            // A unit is locked when its code appears in the unit column of any sale, purchase or
            // other document detail; for example, unit value 2 becomes key "2" and locks items[1].
            items[0]["lock"] = usedUCodes.ContainsKey("1");
            items[1]["lock"] = usedUCodes.ContainsKey("2");
            items[2]["lock"] = usedUCodes.ContainsKey("3");
            return items;
        }

        private IHashObject GetUsedUCode(ulong ptypeid)
        {
            IHashObject usedUCodes = new HashObject();
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // UNION drops duplicate unit values across the three tables, so each key reaches Add
            // once.
            IHashObjectList data = dbHelper.Select(@" 
                    SELECT DISTINCT unit FROM dlysale WHERE profileid=@profileid AND ptypeid=@ptypeid
                    UNION
                    SELECT DISTINCT unit FROM dlybuy WHERE profileid=@profileid AND ptypeid=@ptypeid
                    UNION
                    SELECT DISTINCT unit FROM dlyother WHERE profileid=@profileid AND ptypeid=@ptypeid");
            foreach (HashObject item in data)
            {
                usedUCodes.Add(item["unit"].ToString(), null);
            }
            return usedUCodes;
        }

        public DataTable QueryPTypeList(PTypeListParams queryParams)
        {
            // Lists undeleted products directly under one parent in rowIndex order. The Taobao
            // class is left-joined, so products without a class get tpropN_enabled 0 and an empty
            // class name. The enabledprops column starts empty and is filled afterwards.
            const string baseSql = @" select p.*,(case p.createtype when 0 then '手工录入' else '下载' end ) as createtypeconvert,
                                       (case p.isstop when 0 then '' else '停用' end) as state,
                                       ifnull(c.taobao_cname, '') taobao_cname, '' as enabledprops,
                                       ifnull(c.prop1_enabled, 0) tprop1_enabled,
                                       ifnull(c.prop2_enabled, 0) tprop2_enabled,
                                       ifnull(c.prop3_enabled, 0) tprop3_enabled 
                            from ptype p 
                            left join (select * from ptype_taobaoclass where profileid=@profileid) c on p.taobao_cid=c.taobao_cid
                            where p.deleted=0  and p.parid = @parId and p.profileid=@profileid
                            order by rowIndex";

            // A parid of 0 stands for the top level and is replaced with the ptype root id; the
            // caller's queryParams object is changed as a result.
            if (queryParams.parid == 0)
                queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "ptype");
            dbHelper.AddParameter("@parId", queryParams.parid);
            dbHelper.AddParameter("@profileid", profileId);
            DataTable table = dbHelper.ExecuteSQL(baseSql);
            BuildEanbledProps(table);
            return table;
        }

        /// <summary>
        /// Rewrites each row's enabledprops as a comma-joined list of prop titles. A prop enabled
        /// on the product is shown plainly. A prop enabled only by the Taobao class is wrapped in
        /// STRIKE. A prop enabled by neither is left out. For example, prop1 enabled and prop2 only
        /// class-enabled gives "Title1,&lt;STRIKE&gt;Title2&lt;/STRIKE&gt;".
        /// </summary>
        private void BuildEanbledProps(DataTable table)
        {
            string[] propNames = new string[] { "prop1_enabled", "prop2_enabled", "prop3_enabled" };
            string[] tpropNames = new string[] { "tprop1_enabled", "tprop2_enabled", "tprop3_enabled" };
            foreach (DataRow row in table.Rows)
            {
                string enabledProps = string.Empty;
                for (ulong i = 0; i < 3; i++)
                {
                    // propN_enabled is unboxed directly, so that column must come back as bool.
                    // The tpropN values go through Convert.ToBoolean and also accept numeric 0 or
                    // 1.
                    if ((bool)row[propNames[i]])
                    {
                        if (!string.IsNullOrEmpty(enabledProps)) enabledProps += ",";
                        // The loop index is 0-based, while prop ids and titles are 1-based, hence
                        // i + 1.
                        enabledProps += AppUtils.PTypePropInfos.GetPropTitle(i + 1);
                    }
                    else if (Convert.ToBoolean(row[tpropNames[i]]))
                    {
                        if (!string.IsNullOrEmpty(enabledProps)) enabledProps += ",";
                        enabledProps += string.Format("<STRIKE>{0}</STRIKE>", AppUtils.PTypePropInfos.GetPropTitle(i + 1));
                    }
                }
                row["enabledprops"] = enabledProps;
            }
        }

        //--商品变成类信息时候，做的检查--
        public void CheckCanBeClassed(ulong id)
        {
            CanBeClassedCheck(id, "dlybuy");
            CanBeClassedCheck(id, "dlysale");
            CanBeClassedCheck(id, "dlyother");
            CanBeClassedCheck(id, "goodswar");
            CanBeClassedCheck(id, "price");
            CanBeClassedCheck(id, "goodsstocks");
            CanBeClassedCheck(id, "lendborrow00");
            CanBeClassedCheck(id, "inigoodsstocks");
            CanBeClassedCheck(id, "bakdly_eshoporder_send");
            CanBeClassedCheck(id, "bakdly");
            CanBeClassedCheck(id, "bakdlyorder");
            CanBeClassedCheck(id, "promodly");
            CanBeClassedCheck(id, "commission");
            CanBeClassedCheck(id, "inicommission");
            CanBeClassedCheck(id, "ptype_suitedetail");
        }

        //--判断商品是否被使用--
        public void CheckPTypeUsed(ulong id, string errorMsg)
        {
            PTypeCheckRef(id, "dlybuy", errorMsg);
            PTypeCheckRef(id, "dlysale", errorMsg);
            PTypeCheckRef(id, "dlyother", errorMsg);
            PTypeCheckRef(id, "goodswar", errorMsg);            
            PTypeCheckRef(id, "price", errorMsg);
            PTypeCheckRefEx(id, "select 1 from goodsstocks where ptypeid=@id and profileid=@profileid and total<>0 and qty<>0", errorMsg);
            PTypeCheckRefEx(id, "select 1 from ptype_suitedetail where ptypeid=@id and profileid=@profileid", errorMsg);
            PTypeCheckRef(id, "lendborrow00", errorMsg);
            PTypeCheckRef(id, "inigoodsstocks", errorMsg);
            PTypeCheckRef(id, "bakdly", errorMsg);
            PTypeCheckRef(id, "bakdlyorder", errorMsg);
            PTypeCheckRef(id, "bakdly_eshoporder_send", errorMsg);
            PTypeCheckRef(id, "promodly", errorMsg);
            PTypeCheckRef(id, "commission", errorMsg);
            PTypeCheckRef(id, "inicommission", errorMsg);
        }     

        //--delete ptype--
        public void DeletePType(ulong id, string typeId)
        {
            // Order matters: the profile must be modifiable, and the row must be a leaf.
            // CheckPType also locks the row with FOR UPDATE. Only after every reference check
            // passes do the writes start.
            AppUtils.CheckProfileCanModify(dbHelper);
            CheckPType(id, "此记录为一个类信息，不能删除！");            
            //--检查是否可以被删除--
            DeletePTypeCheckRef(id, "dlybuy");
            DeletePTypeCheckRef(id, "dlysale");
            DeletePTypeCheckRef(id, "dlyother");
            DeletePTypeCheckRef(id, "goodswar");            
            DeletePTypeCheckRef(id, "price");
            // Only stock rows with nonzero total and qty block deletion; zero-valued stock rows
            // pass here and are removed by the delete batch below.
            PTypeCheckRefEx(id, "select 1 from goodsstocks where ptypeid=@id and profileid=@profileid and total<>0 and qty<>0", "此记录还有相关数据，不能删除！");
            PTypeCheckRefEx(id, "select 1 from ptype_suitedetail where ptypeid=@id and profileid=@profileid", "此记录还有相关数据，不能删除！");
            DeletePTypeCheckRef(id, "bakdly_eshoporder_send");
            DeletePTypeCheckRef(id, "lendborrow00");
            DeletePTypeCheckRef(id, "inigoodsstocks");
            DeletePTypeCheckRef(id, "bakdly");
            DeletePTypeCheckRef(id, "bakdlyorder");
            DeletePTypeCheckRef(id, "promodly");
            DeletePTypeCheckRef(id, "commission");
            DeletePTypeCheckRef(id, "inicommission");
            DeletePTypeCheckRef(id, "ptype_suitedetail");

            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            // The product row itself is only flagged deleted=1, so it stays in the table. Its
            // stock, price, warning and prop value rows are physically removed in the same batch.
            dbHelper.ExecuteNonQuerySQL(@"update ptype set deleted=1 where id=@id and profileid=@profileid;
                  delete from goodsstocks where ptypeid=@id and profileid=@profileid;
                  delete from price where ptypeid=@id and profileid=@profileid;
                  delete from goodswar where ptypeid=@id and profileid=@profileid;
                  delete from ptype_ptypepropvalues where ptypeid=@id and profileid=@profileid;
                  delete from ptype_propvalue where ptypeid=@id;
                  delete from ptype_relation where ptypeid=@id");

            dbHelper.AddParameter("@partypeid", AppUtils.GetParTypeId(typeId));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Decrements the parent's child count, floored at 0: for example, sonnum 3 becomes 2,
            // while 0 stays 0.
            dbHelper.ExecuteNonQuerySQL("UPDATE ptype SET sonnum = CASE WHEN sonnum  < 1 THEN 0 ELSE sonnum - 1 END WHERE typeid=@partypeid and profileid=@profileid ");            
            //--删除单位价格,一开单最后使用的--
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", id);
            // Also clears the product's per-unit prices and the last-used-unit records kept for
            // documents.
            dbHelper.ExecuteNonQuerySQL("delete from unitprice where profileid=@profileid and ptypeid = @ptypeid;delete from vchlastunit where profileid=@profileid and ptypeid = @ptypeid");
        }

        /// <summary>
        /// Writes the stop flag for one product and returns the same object with its state display
        /// text set. Only stopping runs the class check, so a row with children can't be stopped on
        /// its own, while resuming skips that check.
        /// </summary>
        public HashObject ModifyStatus(HashObject data)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            ulong id = data.GetValue<ulong>("id");
            bool isstop = data.GetValue<bool>("isstop");
            if (isstop) CheckPType(id, "此记录为一个类信息，不能停用！");
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@isstop", isstop);
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.ExecuteNonQuerySQL("update ptype set isstop = @isstop  where id= @id and profileid = @profileid");
            //--更新属性字段--
            data["state"] = Convert.ToBoolean(data["isstop"]) ? "停用" : "";
            return data;
        }

        /// <summary>
        /// Applies the state to every row whose typeid starts with the given typeid (the LIKE
        /// pattern from GetLeftLikeStr), covering a whole branch in one statement.
        /// </summary>
        public HashObject ModifyBatchStatus(HashObject data)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            string typeid = data.GetValue<string>("typeid");
            bool isstop = data.GetValue<bool>("isstop");
            // Unlike ModifyStatus, no class check runs here, so class rows within the branch are
            // stopped or resumed along with their children.
            dbHelper.AddParameter("@typeid", AppUtils.GetLeftLikeStr(typeid));
            dbHelper.AddParameter("@isstop", isstop);
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.ExecuteNonQuerySQL("update ptype set isstop = @isstop  where typeid like @typeid and profileid = @profileid");
            data["state"] = Convert.ToBoolean(data["isstop"]) ? "停用" : "";
            return data;
        }

        /// <summary>
        /// Numbers rows consecutively after startRowIndex, one UPDATE per id: with start 10 and ids
        /// [a, b], a gets 11 and b gets 12. QueryPTypeList sorts by this value.
        /// </summary>
        public void SaveOrders(int startRowIndex, ulong[] ids)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            for (int i = 0; i < ids.Length; ++i)
            {
                dbHelper.AddParameter("@rowIndex", startRowIndex + i + 1);
                dbHelper.AddParameter("@id", ids[i]);
                dbHelper.AddParameter("@profileid", profileId);
                dbHelper.ExecuteNonQuerySQL("UPDATE PType SET RowIndex = @rowIndex WHERE id = @id AND profileid = @profileid");
            }
        }

        /// <summary>
        /// Lists props that the product's Taobao class enables but the product doesn't yet, along
        /// with the class id and whether the product is already used. The result stays empty when
        /// the product has no class (cid 0) or when no such prop exists. The product must match
        /// exactly one row.
        /// </summary>
        public IHashObject GetCanEnableProps(ulong ptypeid)
        {
            IHashObject result = new HashObject();
            DataTable data = QueryPType(ptypeid);
            AppUtils.CheckError(data.Rows.Count != 1, "数据错误！");
            DataRow ptype = data.Rows[0];
            long taobao_cid = Convert.ToInt64(ptype["taobao_cid"]);
            if (taobao_cid == 0) return result;

            IHashObjectList proplist = new HashObjectList();
            for (ulong i = 1; i <= 3; ++i)
            {
                string prop_taobao_enabled = string.Format("tprop{0}_enabled", i);
                string prop_enabled = string.Format("prop{0}_enabled", i);
                if (Convert.ToBoolean(ptype[prop_taobao_enabled]) && !Convert.ToBoolean(ptype[prop_enabled]))
                {
                    IHashObject prop = new HashObject();
                    prop["id"] = i;
                    prop["title"] = AppUtils.PTypePropInfos.GetPropTitle(i);
                    proplist.Add(prop);
                }
            }
            if (proplist.Count == 0) return result;

            PTypeEditHelper ptypeEditHelper = new PTypeEditHelper(dbHelper);
            result["taobao_cid"] = taobao_cid;
            result["ptypeused"] = ptypeEditHelper.PTypeIsUsed(ptypeid);
            result["proplist"] = proplist;
            return result;
        }

        /// <summary>
        /// Rejects a prop that is already enabled, then updates the prop values through
        /// PropValueDataUpdater for the chosen value. It then sets the flag in the database and
        /// records the product's value for that prop under a new cuid. The returned string is the
        /// rebuilt enabledprops display text.
        /// </summary>
        public string EnableProp(ulong ptypeid, ulong propid, ulong valueid)
        {
            string prop_enabled = string.Format("prop{0}_enabled", propid);
            DataTable data = QueryPType(ptypeid);
            DataRow ptype = data.Rows[0];
            AppUtils.CheckError((bool)ptype[prop_enabled], "属性已经启用，不能重复操作！");

            PropValueDataUpdater propValueDataUpdater = new PropValueDataUpdater(dbHelper);
            propValueDataUpdater.UpdatePropValue(ptypeid, propid, valueid);

            // Setting the flag on the loaded row as well lets BuildEanbledProps reflect the change
            // without another query.
            ptype[prop_enabled] = true;
            UpdatePTypeField(ptypeid, prop_enabled, true);
            InsertPTypePropValue(ptypeid, propid, valueid);

            BuildEanbledProps(data);
            return (string)ptype["enabledprops"];
        }

        private void InsertPTypePropValue(ulong ptypeid, ulong propid, ulong valueid)
        {
            IHashObject data = new HashObject();
            data["id"] = DbHelper.NewCuid();
            data["ptypeid"] = ptypeid;
            data["propid"] = propid;
            data["value"] = valueid;
            data["profileid"] = AppUtils.GetProfileId();
            dbHelper.Insert("ptype_ptypepropvalues", data);
        }

        /// <summary>
        /// The single-product form of the list query, scoped by id and profile, with enabledprops
        /// already built.
        /// </summary>
        private DataTable QueryPType(ulong ptypeid)
        {
            const string sql = @" select p.*,(case p.isstop when 0 then '' else '停用' end) as state,
                                       ifnull(c.taobao_cname, '') taobao_cname, '' as enabledprops,
                                       ifnull(c.prop1_enabled, 0) tprop1_enabled,
                                       ifnull(c.prop2_enabled, 0) tprop2_enabled,
                                       ifnull(c.prop3_enabled, 0) tprop3_enabled 
                            from ptype p 
                            left join (select * from ptype_taobaoclass where profileid=@profileid) c on p.taobao_cid=c.taobao_cid
                            where p.id=@ptypeid and p.profileid=@profileid";
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", profileId);
            DataTable table = dbHelper.ExecuteSQL(sql);
            BuildEanbledProps(table);
            return table;
        }

        /// <summary>
        /// Returns id and title for each of props 1 to 3 currently enabled on the product, with an
        /// empty list when none is.
        /// </summary>
        public IHashObjectList GetCanDisableProps(ulong ptypeid)
        {
            DataTable data = QueryPType(ptypeid);
            AppUtils.CheckError(data.Rows.Count != 1, "数据错误！");
            DataRow ptype = data.Rows[0];
            IHashObjectList proplist = new HashObjectList();
            for (ulong i = 1; i <= 3; ++i)
            {
                string prop_enabled = string.Format("prop{0}_enabled", i);
                if (Convert.ToBoolean(ptype[prop_enabled]))
                {
                    IHashObject prop = new HashObject();
                    prop["id"] = i;
                    prop["title"] = AppUtils.PTypePropInfos.GetPropTitle(i);
                    proplist.Add(prop);
                }
            }
            return proplist;
        }

        /// <summary>
        /// Rejects a prop that is already disabled, or one with two or more distinct values in use.
        /// It then has PropValueDataUpdater apply value 0, removes the product's stored values for
        /// this prop and the ptype_propvalue rows keyed by the product id, and clears the flag. The
        /// rebuilt display text is returned.
        /// </summary>
        public string DisableProp(ulong ptypeid, ulong propid)
        {
            string prop_enabled = string.Format("prop{0}_enabled", propid);
            DataTable data = QueryPType(ptypeid);
            DataRow ptype = data.Rows[0];
            AppUtils.CheckError(!(bool)ptype[prop_enabled], "属性已经禁用，不能重复操作！");
            CheckDisableProp(ptypeid, propid);

            PropValueDataUpdater propValueDataUpdater = new PropValueDataUpdater(dbHelper);
            propValueDataUpdater.UpdatePropValue(ptypeid, propid, 0);

            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@propid", propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(@"delete from ptype_ptypepropvalues 
                  where profileid=@profileid and ptypeid=@ptypeid and propid=@propid");
            dbHelper.Delete("ptype_propvalue", "ptypeid", ptypeid);

            ptype[prop_enabled] = false;
            UpdatePTypeField(ptypeid, prop_enabled, false);
            BuildEanbledProps(data);
            return (string)ptype["enabledprops"];
        }

        /// <summary>
        /// Builds an object holding only the id and the one field, so a single column of a single
        /// ptype row is updated by id.
        /// </summary>
        private void UpdatePTypeField(ulong ptypeid, string field, object value)
        {
            IHashObject data = new HashObject();
            data["id"] = ptypeid;
            data[field] = value;
            dbHelper.Update("ptype", "id", data);
        }

        /// <summary>
        /// usedValues collects distinct nonzero values across all tables. A single table with two
        /// distinct values rejects at once, and so does the total reaching two. For example, dlybuy
        /// using value 5 and dlysale using value 7 leaves {5, 7} after dlysale and throws. The same
        /// single value used in every table passes.
        /// </summary>
        private void CheckDisableProp(ulong ptypeid, ulong propid)
        {
            string propName = AppUtils.PTypePropInfos.GetPropTitle(propid);
            string errorMsg = string.Format("该商品的【{0}】属性已经有两个或两个以上的属性值被使用，不能被禁用！", propName);
            Dictionary<ulong, bool> usedValues = new Dictionary<ulong, bool>();
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "dlybuy");
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "dlysale");
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "dlyother");
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "bakdly"); 
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "bakdly_eshoporder_send");
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "bakdlyorder"); //--电商退换单--
            CheckDetailPropValue(usedValues, ptypeid, propid, errorMsg, "goodsstocks_detail");
            CheckDetailPropValue(usedValues, ptypeid, propid, errorMsg, "inigoodsstocks_detail");
            CheckDetailPropValue(usedValues, ptypeid, propid, errorMsg, "commission_detail");
            CheckDetailPropValue(usedValues, ptypeid, propid, errorMsg, "inicommission_detail");
        }

        private void CheckDlyDetailPropValue(Dictionary<ulong, bool> usedValues, ulong ptypeid, ulong propid, string errorMsg, string tableName)
        {
            // Detail rows are matched to the product through their document header's ptypeid.
            // LIMIT 2 is enough, since two distinct values already decide rejection. propid is
            // formatted into the column name, so it must be 1 to 3.
            string sql = @"select distinct dd.prop{1} as value from {0}_detail dd
                           left join {0} d on dd.dlyorder=d.dlyorder 
                           where dd.profileid=@profileid and d.ptypeid=@ptypeid and dd.prop{1}<>0 limit 2";
            sql = string.Format(sql, tableName, propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            IHashObjectList result = dbHelper.Select(sql);
            if (result.Count == 0) return;
            AppUtils.CheckError(result.Count >= 2, errorMsg);
            ulong value = result[0].GetValue<ulong>("value");
            if (value != 0) usedValues[value] = true;
            AppUtils.CheckError(usedValues.Count >= 2, errorMsg);
        }

        /// <summary>
        /// The same rule as CheckDlyDetailPropValue, for tables that hold ptypeid and the prop
        /// columns directly, so no join is needed.
        /// </summary>
        private void CheckDetailPropValue(Dictionary<ulong, bool> usedValues, ulong ptypeid, ulong propid, string errorMsg, string tableName)
        {
            string sql = @"select distinct prop{1} as value from {0} 
                           where profileid=@profileid and ptypeid=@ptypeid and prop{1}<>0";
            sql = string.Format(sql, tableName, propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            IHashObjectList result = dbHelper.Select(sql);
            if (result.Count == 0) return;
            AppUtils.CheckError(result.Count >= 2, errorMsg);
            ulong value = result[0].GetValue<ulong>("value");
            if (value != 0) usedValues[value] = true;
            AppUtils.CheckError(usedValues.Count >= 2, errorMsg);
        }
        
        /// <summary>
        /// The price table gets its own message; every other table shares the generic one.
        /// </summary>
        public void DeletePTypeCheckRef(ulong id, string tableName)
        {
            if (tableName=="price")
                PTypeCheckRef(id, tableName, "价格跟踪存在数据，不能删除！");
            else
                PTypeCheckRef(id, tableName, "此记录还有相关数据，不能删除！"); 
        }

        /// <summary>
        /// Reads sonnum under FOR UPDATE, locking the row for the rest of the transaction. A
        /// missing or already deleted row fails with the refresh message. Any sonnum above 0 marks
        /// a class row and throws errorText.
        /// </summary>
        public void CheckPType(ulong id, string errorText)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            IHashObject data = dbHelper.SelectFirstRow("select sonnum from ptype where id=@id and profileid=@profileid and deleted=0 for update");
            AppUtils.CheckError(data == null, "该商品已经被删除，操作失败，请刷新数据后再操作！");
            int sonnum = data.GetValue<int>("sonnum");
            if (sonnum > 0) throw new Exception(errorText);
        }

        private void CanBeClassedCheck(ulong id, string tableName)
        {
            PTypeCheckRef(id, tableName, "此记录已使用，此记录不能再分类！");
        }

        public void PTypeCheckRefEx(ulong id, string sql, string errorText)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            DataTable dataTable = dbHelper.ExecuteSQL(sql);
            // Any matching row rejects the operation.
            if (dataTable.Rows.Count > 0) throw new Exception(errorText);
        }

        /// <summary>
        /// tableName is formatted into the query and must have ptypeid and profileid columns. LIMIT
        /// 1 caps the result at one row, so a count of 1 means a reference exists.
        /// </summary>
        private void PTypeCheckRef(ulong id, string tableName, string errorText)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            DataTable dataTable = dbHelper.ExecuteSQL(string.Format("select * from {0} where ptypeid=@id and profileid=@profileid limit 1", tableName));
            if (dataTable.Rows.Count == 1) throw new Exception(errorText);
        }
    }
}
