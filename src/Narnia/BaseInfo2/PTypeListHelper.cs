/*
 * Manages product (ptype) records for one profile: it lists a category's children, builds each
 * product's unit table, toggles stopped status, saves display order, soft-deletes products, and
 * switches the three product properties on and off. Before a product is deleted, reclassed or has
 * a property disabled, reference checks query each related table and throw an exception with a
 * message on the first hit. Property text is rebuilt by BuildEanbledProps whenever a flag changes,
 * so the returned string matches the database. Each query's parameters are added on dbHelper just
 * before that query runs, so the order of AddParameter and execute calls matters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Script;
using Narnia.BaseInfo;

namespace Narnia.BaseInfo2
{
    /// <summary>
    /// Wraps a shared DbHelper and the profile whose rows it reads and writes; each method runs its
    /// own queries and holds no state between calls.
    /// </summary>
    public class PTypeListHelper
    {
        /// <summary>
        /// Every query and update in this class goes through this helper, so all of them share its
        /// connection and whatever transaction is open on it.
        /// </summary>
        private DbHelper dbHelper;
        /// <summary>
        /// Scopes most queries; GetUsedUCode, DeletePType, InsertPTypePropValue and the
        /// property-value checks read the profile from AppUtils.GetProfileId() instead.
        /// </summary>
        private ulong profileId;
        public PTypeListHelper(DbHelper dbHelper, ulong profileId)
        {
            this.dbHelper = dbHelper;
            this.profileId = profileId;
        }

        /// <summary>
        /// Builds three unit slots in ucode order, so slot index = ucode - 1; the base unit has
        /// urate 1 and the two extra units start with a null rate until rows from the database fill
        /// them.
        /// </summary>
        private IHashObjectList InitUnits()
        {
            string[] FIELDS = new string[] { "ucode", "urate", "itemname" };
            IHashObjectList units = new HashObjectList();
            units.Add(new HashObject(FIELDS, 1, 1, "基本单位"));
            units.Add(new HashObject(FIELDS, 2, null, "辅助单位1"));
            units.Add(new HashObject(FIELDS, 3, null, "辅助单位2"));
            return units;
        }

        /// <summary>
        /// Returns the three unit slots for a product, filled from the product row and its
        /// unitprice rows, each marked with whether vouchers already use that unit.
        /// </summary>
        public IHashObjectList GetUCodeList(ulong ptypeid)
        {
            // The product row itself is turned into ucode 1 with rate 1; unitprice adds further
            // units. UNION drops identical rows, and the outer query sorts by ucode.
            string strSQL = @"select * from (
                                   SELECT 1 AS ucode,unit1 AS uname,1 AS urate,barcode,preprice,preprice2,preprice3,preprice4,recprice,recprice1,minprice 
                                      FROM ptype p WHERE id=@ptypeid and profileid=@profileid
                                   UNION
                                    SELECT ucode,uname,urate,barcode,preprice,preprice2,preprice3,preprice4,recprice,recprice1,minprice 
                                    FROM unitprice WHERE profileid=@profileid and ptypeid=@ptypeid
                                    ) a order by ucode";
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@ptypeid", ptypeid);
            
            // Slots are created first so that units with no database row still come back with
            // their defaults.
            var units = InitUnits();
            IHashObjectList list = dbHelper.Select(strSQL);
            int ucode;
            foreach (HashObject obj in list)
            {
                // ucode must be 1, 2 or 3, since it indexes the three fixed slots; for example
                // ucode 3 writes into units[2].
                ucode = obj.GetValue<int>("ucode");
                // If two rows share a ucode, the row read later overwrites the values from the
                // earlier one.
                units[ucode - 1]["ucode"] = obj["ucode"];
                units[ucode - 1]["urate"] = obj["urate"];
                units[ucode - 1]["uname"] = obj["uname"];
                units[ucode - 1]["barcode"] = obj["barcode"];
                units[ucode - 1]["preprice"] = obj["preprice"];
                units[ucode - 1]["preprice2"] = obj["preprice2"];
                units[ucode - 1]["preprice3"] = obj["preprice3"];
                units[ucode - 1]["preprice4"] = obj["preprice4"];
                units[ucode - 1]["recprice1"] = obj["recprice1"];
                units[ucode - 1]["recprice"] = obj["recprice"];
                units[ucode - 1]["minprice"] = obj["minprice"];
            }

            // Keys are unit codes as strings, so the lookups below use "1", "2" and "3" rather
            // than ints.
            var usedUCode = GetUsedUCode(ptypeid);
            // A unit is locked once any sale, purchase or other voucher line uses it; for example
            // a dlysale line with unit 2 sets units[1]["lock"] to true.
            units[0]["lock"] = usedUCode.ContainsKey("1");
            units[1]["lock"] = usedUCode.ContainsKey("2");
            units[2]["lock"] = usedUCode.ContainsKey("3");
            return units;
        }

        /// <summary>
        /// Collects the distinct unit codes that the product's voucher lines use, as the keys of a
        /// hash object whose values are all null.
        /// </summary>
        private IHashObject GetUsedUCode(ulong ptypeid)
        {
            IHashObject result = new HashObject();
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // UNION merges the three voucher tables, so each code appears once and result.Add is
            // never given the same key twice.
            IHashObjectList list = dbHelper.Select(@" 
                    SELECT DISTINCT unit FROM dlysale WHERE profileid=@profileid AND ptypeid=@ptypeid
                    UNION
                    SELECT DISTINCT unit FROM dlybuy WHERE profileid=@profileid AND ptypeid=@ptypeid
                    UNION
                    SELECT DISTINCT unit FROM dlyother WHERE profileid=@profileid AND ptypeid=@ptypeid");
            foreach (HashObject obj in list)
            {
                result.Add(obj["unit"].ToString(), null);
            }
            return result;
        }

        /// <summary>
        /// Lists the undeleted direct children of a category, each with display columns for create
        /// type, stopped state, Taobao class name and enabled-property text.
        /// </summary>
        public DataTable QueryPTypeList(PTypeListParams queryParams)
        {
            // The left join keeps products that have no matching Taobao class; ifnull then turns
            // the missing class flags into 0 and the class name into an empty string.
            string strSQL = @" select p.*,(case p.createtype when 0 then '手工录入' else '下载' end ) as createtypeconvert,
                                       (case p.isstop when 0 then '' else '停用' end) as state,
                                       ifnull(c.taobao_cname, '') taobao_cname, '' as enabledprops,
                                       ifnull(c.prop1_enabled, 0) tprop1_enabled,
                                       ifnull(c.prop2_enabled, 0) tprop2_enabled,
                                       ifnull(c.prop3_enabled, 0) tprop3_enabled 
                            from ptype p 
                            left join (select * from ptype_taobaoclass where profileid=@profileid) c on p.taobao_cid=c.taobao_cid
                            where p.deleted=0  and p.parid = @parId and p.profileid=@profileid
                            order by rowIndex";
            
            // A parid of 0 stands for the root; the lookup writes the root id back into
            // queryParams, so the caller sees the new value.
            if (queryParams.parid == 0) queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "ptype");
            dbHelper.AddParameter("@parId", queryParams.parid);
            dbHelper.AddParameter("@profileid", profileId);
            DataTable table = dbHelper.ExecuteSQL(strSQL);
            // Fills the placeholder enabledprops column that the query returned as an empty
            // string.
            BuildEanbledProps(table);
            return table;
        }

        /// <summary>
        /// For each row, joins the titles of properties 1 to 3 with commas. A property enabled on
        /// the product is shown plain; one only enabled by its Taobao class is wrapped in STRIKE
        /// tags. With prop1 on, prop2 off but tprop2 on, and prop3 off everywhere, the text is
        /// "T1,&lt;STRIKE&gt;T2&lt;/STRIKE&gt;".
        /// </summary>
        private void BuildEanbledProps(DataTable table)
        {
            string[] propFields = { "prop1_enabled", "prop2_enabled", "prop3_enabled" };
            string[] taobaoPropFields = { "tprop1_enabled", "tprop2_enabled", "tprop3_enabled" };

            ulong i;
            string result;
            foreach (DataRow row in table.Rows)
            {
                result = string.Empty;
                for (i = 0; i < 3; i++)
                {
                    // The product's own flag wins over the Taobao flag; the Taobao flag is read
                    // only when the product has the property off.
                    if ((bool)row[propFields[i]])
                    {
                        if (!string.IsNullOrEmpty(result)) result += ",";
                        result += AppUtils.PTypePropInfos.GetPropTitle(i + 1);
                    }
                    else if (Convert.ToBoolean(row[taobaoPropFields[i]]))
                    {
                        if (!string.IsNullOrEmpty(result)) result += ",";
                        result += string.Format("<STRIKE>{0}</STRIKE>", AppUtils.PTypePropInfos.GetPropTitle(i + 1));
                    }
                }
                row["enabledprops"] = result;
            }
        }

        /// <summary>
        /// Throws on the first related table that has any row for the product; the checks run in
        /// the order listed and all share the same message.
        /// </summary>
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

        /// <summary>
        /// Throws errorMsg if the product appears in any voucher, stock, price, commission or suite
        /// table.
        /// </summary>
        public void CheckPTypeUsed(ulong id, string errorMsg)
        {
            PTypeCheckRef(id, "dlybuy", errorMsg);
            PTypeCheckRef(id, "dlysale", errorMsg);
            PTypeCheckRef(id, "dlyother", errorMsg);
            PTypeCheckRef(id, "goodswar", errorMsg);
            PTypeCheckRef(id, "price", errorMsg);
            // Stock rows count only when both total and qty are non-zero, so emptied stock rows do
            // not block the check.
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
            PTypeCheckRef(id, "ptype_suitedetail", errorMsg);
        }

        /// <summary>
        /// Soft-deletes a product after making sure it is not a category and is not referenced,
        /// then removes its dependent rows and updates the parent category's child count.
        /// </summary>
        public void DeletePType(ulong id, string typeId)
        {
            // Stops here, before any check or change, if the profile may not be modified.
            AppUtils.CheckProfileCanModify(dbHelper);

            // Also locks the product row (FOR UPDATE) and fails if the product is already deleted.
            CheckPType(id, "此记录为一个类信息，不能删除！");
            DeletePTypeCheckRef(id, "dlybuy");
            DeletePTypeCheckRef(id, "dlysale");
            DeletePTypeCheckRef(id, "dlyother");
            DeletePTypeCheckRef(id, "goodswar");
            DeletePTypeCheckRef(id, "price");
            // As in CheckPTypeUsed, goodsstocks rows with zero total or zero qty are not counted.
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

            // The product row only gets deleted=1, but its stock, price, property, SKU, unit-price
            // and last-unit rows are removed outright in the same batch.
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.ExecuteNonQuerySQL(@"update ptype set deleted=1 where id=@id and profileid=@profileid;
                  delete from goodsstocks where ptypeid=@id;
                  delete from price where ptypeid=@id;
                  delete from goodswar where ptypeid=@id;
                  delete from ptype_ptypepropvalues where ptypeid=@id;
                  delete from ptype_propvalue where ptypeid=@id;
                  delete from ptype_relation where ptypeid=@id;
                  delete from ptype_sku where ptypeid=@id;
                  delete from unitprice where ptypeid=@id;
                  delete from vchlastunit where ptypeid=@id;
                  ");

            // Decrements the parent's sonnum but never lets it go below 0: 3 becomes 2, and 0
            // stays 0.
            dbHelper.AddParameter("@partypeid", AppUtils.GetParTypeId(typeId));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL("UPDATE ptype SET sonnum = CASE WHEN sonnum  < 1 THEN 0 ELSE sonnum - 1 END WHERE typeid=@partypeid and profileid=@profileid ");

            // Reads the parent again to see the count after the decrement.
            dbHelper.AddParameter("@partypeid", AppUtils.GetParTypeId(typeId));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject parType = dbHelper.SelectSingleRow("select id, sonnum, typeid from ptype where typeid=@partypeid and profileid=@profileid");
            // When the parent has no children left and its typeid is not "00000", its SKUs are
            // rebuilt from its own id.
            if (parType.GetValue<int>("sonnum") == 0 && parType.GetValue<string>("typeid") != "00000")
            {
                ulong parId = parType.GetValue<ulong>("id");
                PTypeSkuSaver saver = new PTypeSkuSaver(dbHelper);
                saver.RebuildPTypeSkus(parId);
            }
        }
        /// <summary>
        /// Sets one product's stopped flag and returns the same data object with its state text
        /// updated for display.
        /// </summary>
        public HashObject ModifyStatus(HashObject data)
        {
            AppUtils.CheckProfileCanModify(dbHelper);

            ulong id = data.GetValue<ulong>("id");
            bool isStop = data.GetValue<bool>("isstop");

            // Only stopping is checked; re-enabling a category is allowed without the check.
            if (isStop)  //改为停用，检查是否为类信息
                CheckPType(id, "此记录为一个类信息，不能停用！");

            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@isstop", isStop);
            dbHelper.AddParameter("@profileid", profileId);
            string updateSql = @"update ptype set isstop = @isstop  where id= @id and profileid = @profileid";
            dbHelper.ExecuteNonQuerySQL(updateSql);

            // State text is taken from the incoming isstop value rather than read back from the
            // database.
            data["state"] = Convert.ToBoolean(data["isstop"]) ? "停用" : "";
            return data;
        }
        /// <summary>
        /// Sets the stopped flag on every product whose typeid matches the LIKE pattern
        /// AppUtils.GetLeftLikeStr builds from typeId; no category or reference check is done.
        /// </summary>
        public HashObject ModifyBatchStatus(HashObject data)
        {
            AppUtils.CheckProfileCanModify(dbHelper);

            string typeId = data.GetValue<string>("typeid");
            bool isStop = data.GetValue<bool>("isstop");
            dbHelper.AddParameter("@typeid", AppUtils.GetLeftLikeStr(typeId));
            dbHelper.AddParameter("@isstop", isStop);
            dbHelper.AddParameter("@profileid", profileId);
            string updateNextLevelSql = @"update ptype set isstop = @isstop  where typeid like @typeid and profileid = @profileid";
            dbHelper.ExecuteNonQuerySQL(updateNextLevelSql);

            data["state"] = Convert.ToBoolean(data["isstop"]) ? "停用" : "";
            return data;
        }

        /// <summary>
        /// Writes 1-based positions after startRowIndex in array order: with startRowIndex 10 and
        /// ids [a, b], a gets 11 and b gets 12. An empty array writes nothing.
        /// </summary>
        public void SaveOrders(int startRowIndex, ulong[] ids)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            for (int i = 0; i < ids.Length; i++)
            {
                // Parameters are added again on every pass, since each update needs its own set.
                dbHelper.AddParameter("@rowIndex", startRowIndex + i + 1);
                dbHelper.AddParameter("@id", ids[i]);
                dbHelper.AddParameter("@profileid", profileId);
                dbHelper.ExecuteNonQuerySQL("UPDATE PType SET RowIndex = @rowIndex WHERE id = @id AND profileid = @profileid");
            }
        }

        /// <summary>
        /// 根据TaobaoCid获取可启用属性列表
        /// </summary>
        public IHashObject GetCanEnableProps(ulong ptypeid)
        {
            // An empty object means nothing can be enabled, either because the product has no
            // Taobao class or because no class flag is left to turn on.
            IHashObject result = new HashObject();
            DataTable table = QueryPType(ptypeid);
            // The call is given the failure condition, so anything other than exactly one row
            // stops here.
            AppUtils.CheckError(table.Rows.Count != 1, "数据错误！");
            DataRow row = table.Rows[0];

            long taobao_cid = Convert.ToInt64(row["taobao_cid"]);
            if (taobao_cid == 0) return result;
            IHashObjectList list = new HashObjectList();
            string taobaoPropField;
            string propField;
            for (ulong i = 1; i <= 3; i++)
            {
                taobaoPropField = string.Format("tprop{0}_enabled", i);
                propField = string.Format("prop{0}_enabled", i);
                // Offers a property only when the Taobao class enables it and the product does not
                // yet; property 2 with tprop2 = 1 and prop2 = 0 gets listed.
                if (Convert.ToBoolean(row[taobaoPropField]) && !Convert.ToBoolean(row[propField]))
                {
                    IHashObject propObj = new HashObject();
                    propObj["id"] = i;
                    propObj["title"] = AppUtils.PTypePropInfos.GetPropTitle(i);
                    list.Add(propObj);
                }
            }
            // The used-flag lookup and the result fields are only built when at least one property
            // can be enabled.
            if (list.Count == 0) return result;
            PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
            result["taobao_cid"] = taobao_cid;
            result["ptypeused"] = helper.PTypeIsUsed(ptypeid);
            result["proplist"] = list;
            return result;
        }

        /// <summary>
        /// Turns property propid on for a product with starting value valueid and returns the
        /// rebuilt property text.
        /// </summary>
        public string EnableProp(ulong ptypeid, ulong propid, ulong valueid)
        {
            string propField = string.Format("prop{0}_enabled", propid);
            DataTable table = QueryPType(ptypeid);
            DataRow row = table.Rows[0];
            // The direct cast needs prop{n}_enabled to come back as a bool, and the call throws
            // when it is already on.
            AppUtils.CheckError((bool)row[propField], "属性已经启用，不能重复操作！");
            PropValueDataUpdater propValueUpdater = new PropValueDataUpdater(dbHelper);
            // Existing property values are updated before the flag is saved and before the link
            // row is inserted.
            propValueUpdater.UpdatePropValue(ptypeid, propid, valueid);
            // The in-memory row is changed as well so that BuildEanbledProps below produces the
            // new text without another query.
            row[propField] = true;
            UpdatePTypeField(ptypeid, propField, true);
            InsertPTypePropValue(ptypeid, propid, valueid);
            BuildEanbledProps(table);
            return (string)row["enabledprops"];
        }

        /// <summary>
        /// Adds one row linking the product to a property and its value under a new id from
        /// DbHelper.NewCuid.
        /// </summary>
        private void InsertPTypePropValue(ulong ptypeid, ulong propid, ulong valueid)
        {
            IHashObject obj = new HashObject();
            obj["id"] = DbHelper.NewCuid();
            obj["ptypeid"] = ptypeid;
            obj["propid"] = propid;
            obj["value"] = valueid;
            obj["profileid"] = AppUtils.GetProfileId();
            dbHelper.Insert("ptype_ptypepropvalues", obj);
        }

        /// <summary>
        /// Fetches a single product with the same computed columns as QueryPTypeList, so the
        /// property helpers can read both product and Taobao flags from one row.
        /// </summary>
        private DataTable QueryPType(ulong ptypeid)
        {
            string strSQL = @" select p.*,(case p.isstop when 0 then '' else '停用' end) as state,
                                       ifnull(c.taobao_cname, '') taobao_cname, '' as enabledprops,
                                       ifnull(c.prop1_enabled, 0) tprop1_enabled,
                                       ifnull(c.prop2_enabled, 0) tprop2_enabled,
                                       ifnull(c.prop3_enabled, 0) tprop3_enabled 
                            from ptype p 
                            left join (select * from ptype_taobaoclass where profileid=@profileid) c on p.taobao_cid=c.taobao_cid
                            where p.id=@ptypeid and p.profileid=@profileid";
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", profileId);
            DataTable table = dbHelper.ExecuteSQL(strSQL);
            BuildEanbledProps(table);
            return table;
        }

        /// <summary>
        /// Lists the properties currently enabled on the product, as id and title pairs, in order 1
        /// to 3.
        /// </summary>
        public IHashObjectList GetCanDisableProps(ulong ptypeid)
        {
            DataTable table = QueryPType(ptypeid);
            AppUtils.CheckError(table.Rows.Count != 1, "数据错误！");
            DataRow row = table.Rows[0];
            IHashObjectList list = new HashObjectList();
            string propField;
            for (ulong i = 1; i <= 3; i++)
            {
                propField = string.Format("prop{0}_enabled", i);
                if (Convert.ToBoolean(row[propField]))
                {
                    IHashObject propObj = new HashObject();
                    propObj["id"] = i;
                    propObj["title"] = AppUtils.PTypePropInfos.GetPropTitle(i);
                    list.Add(propObj);
                }
            }
            return list;
        }

        /// <summary>
        /// Turns property propid off after checking that at most one value of it is in use, clears
        /// the stored values, and returns the rebuilt property text.
        /// </summary>
        public string DisableProp(ulong ptypeid, ulong propid)
        {
            string propField = string.Format("prop{0}_enabled", propid);
            DataTable table = QueryPType(ptypeid);
            DataRow row = table.Rows[0];
            AppUtils.CheckError(!(bool)row[propField], "属性已经禁用，不能重复操作！");
            // Throws before any change is written, so a refused disable leaves the data as it was.
            CheckDisableProp(ptypeid, propid);

            PropValueDataUpdater propValueUpdater = new PropValueDataUpdater(dbHelper);
            // Value 0 is passed to the value updater.
            propValueUpdater.UpdatePropValue(ptypeid, propid, 0);

            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@propid", propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(@"delete from ptype_ptypepropvalues 
                  where profileid=@profileid and ptypeid=@ptypeid and propid=@propid");
            // All ptype_propvalue rows of the product are removed, not only those for propid.
            dbHelper.Delete("ptype_propvalue", "ptypeid", ptypeid);
            row[propField] = false;
            UpdatePTypeField(ptypeid, propField, false);
            BuildEanbledProps(table);
            return (string)row["enabledprops"];
        }

        /// <summary>
        /// Writes one column of a product row, keyed by id, through dbHelper.Update.
        /// </summary>
        private void UpdatePTypeField(ulong ptypeid, string field, object value)
        {
            IHashObject obj = new HashObject();
            obj["id"] = ptypeid;
            obj[field] = value;
            dbHelper.Update("ptype", "id", obj);
        }

        /// <summary>
        /// Fails when two or more different non-zero values of the property are in use across all
        /// the detail tables together; usedValues carries the values seen so far from one table to
        /// the next.
        /// </summary>
        private void CheckDisableProp(ulong ptypeid, ulong propid)
        {
            string errorMsg = string.Format("该商品的【{0}】属性已经有两个或两个以上的属性值被使用，不能被禁用！", AppUtils.PTypePropInfos.GetPropTitle(propid));            
            // Used as a set: the bool is never read, only the number of keys counts.
            Dictionary<ulong, bool>  usedValues = new Dictionary<ulong,bool>();
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "dlybuy");
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "dlysale");
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "dlyother");
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "bakdly");
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "bakdly_eshoporder_send");
            CheckDlyDetailPropValue(usedValues, ptypeid, propid, errorMsg, "bakdlyorder");
            CheckDetailPropValue(usedValues, ptypeid, propid, errorMsg, "goodsstocks_detail");
            CheckDetailPropValue(usedValues, ptypeid, propid, errorMsg, "inigoodsstocks_detail");
            CheckDetailPropValue(usedValues, ptypeid, propid, errorMsg, "commission_detail");
            CheckDetailPropValue(usedValues, ptypeid, propid, errorMsg, "inicommission_detail");
            CheckDetailPropValue(usedValues, ptypeid, propid, errorMsg, "inicommission_detail");
        }

        /// <summary>
        /// Checks a voucher detail table, joined to its header table by dlyorder, for the property
        /// values used by the product.
        /// </summary>
        private void CheckDlyDetailPropValue(Dictionary<ulong, bool> usedValues, ulong ptypeid, ulong propid, string errorMsg, string tableName)
        {
            // The product filter is on the header table d; filtering d.ptypeid in the WHERE drops
            // detail rows with no matching header. limit 2 is enough, since two distinct values
            // already fail.
            string strSQL = @"select distinct dd.prop{1} as value from {0}_detail dd
                           left join {0} d on dd.dlyorder=d.dlyorder 
                           where dd.profileid=@profileid and d.ptypeid=@ptypeid and dd.prop{1}<>0 limit 2";
            // tableName and propid are written into the SQL text, so propid 2 reads column prop2
            // from {tableName}_detail.
            strSQL = string.Format(strSQL, tableName, propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);

            IHashObjectList list = dbHelper.Select(strSQL);
            if (list.Count == 0) return;
            // Two distinct values in one table fail at once; with one, its value is added to the
            // shared set.
            AppUtils.CheckError(list.Count >= 2, errorMsg);

            // Example: dlybuy uses only 5, so the set is {5}; if dlysale then uses only 7, the set
            // becomes {5, 7} and the check throws.
            ulong propvalue = list[0].GetValue<ulong>("value");
            if (propvalue != 0) usedValues[propvalue] = true;
            AppUtils.CheckError(usedValues.Count >= 2, errorMsg);
        }

        /// <summary>
        /// Same check as CheckDlyDetailPropValue for tables that carry ptypeid themselves, without
        /// the join and without a row limit.
        /// </summary>
        private void CheckDetailPropValue(Dictionary<ulong, bool> usedValues, ulong ptypeid, ulong propid, string errorMsg, string tableName)
        {
            string strSQL = @"select distinct prop{1} as value from {0} 
                           where profileid=@profileid and ptypeid=@ptypeid and prop{1}<>0";
            strSQL = string.Format(strSQL, tableName, propid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);

            IHashObjectList list = dbHelper.Select(strSQL);
            if (list.Count == 0) return;
            AppUtils.CheckError(list.Count >= 2, errorMsg);

            ulong propvalue = list[0].GetValue<ulong>("value");
            if (propvalue!=0) usedValues[propvalue] = true;
            AppUtils.CheckError(usedValues.Count >= 2, errorMsg);
        }

        /// <summary>
        /// Picks the message for a delete check: the price table gets its own text, every other
        /// table the general one.
        /// </summary>
        public void DeletePTypeCheckRef(ulong id, string tableName)
        {
            if (tableName == "price")
                PTypeCheckRef(id, tableName, "价格跟踪存在数据，不能删除！");
            else
                PTypeCheckRef(id, tableName, "此记录还有相关数据，不能删除！");
        }

        /// <summary>
        /// Fails if the product is missing or deleted, and throws errorText if it still has
        /// children (sonnum &gt; 0).
        /// </summary>
        public void CheckPType(ulong id, string errorText)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            // FOR UPDATE locks the row until the surrounding transaction ends, so the child count
            // cannot change while the caller goes on.
            IHashObject obj = dbHelper.SelectFirstRow("select sonnum from ptype where id=@id and profileid=@profileid and deleted=0 for update");
            AppUtils.CheckError(obj == null, "该商品已经被删除，操作失败，请刷新数据后再操作！");
            int sonnum = obj.GetValue<int>("sonnum");
            if (sonnum > 0)
                throw new Exception(errorText);
        }

        /// <summary>
        /// A product that already appears in tableName can no longer be turned into a category.
        /// </summary>
        private void CanBeClassedCheck(ulong id, string tableName)
        {
            PTypeCheckRef(id, tableName, "此记录已使用，此记录不能再分类！");
        }

        public void PTypeCheckRefEx(ulong id, string sql, string errorText)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            DataTable table = dbHelper.ExecuteSQL(sql);
            if (table.Rows.Count >= 1)
                throw new Exception(errorText);
        }

        /// <summary>
        /// tableName is put into the SQL text and must have ptypeid and profileid columns; limit 1
        /// means the result has at most one row.
        /// </summary>
        private void PTypeCheckRef(ulong id, string tableName, string errorText)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", profileId);
            DataTable table = dbHelper.ExecuteSQL(
                string.Format("select * from {0} where ptypeid=@id and profileid=@profileid limit 1", tableName));
            if (table.Rows.Count == 1)
                throw new Exception(errorText);
        }

    }
}
