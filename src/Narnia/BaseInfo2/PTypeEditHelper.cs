/*
 * Loads, validates, inserts and updates product (ptype) records and their related rows for one
 * profile through a shared DbHelper. Reads combine the ptype row with its Taobao class name, the
 * enabled property values and their usage flags, and a display text for the bar type. An insert
 * locks the parent row and derives the typeid, level and row position. It then writes the ptype
 * row, the Taobao class, the parent bookkeeping, the auxiliary units, the property value links and
 * the SKUs. Updates validate first, then replace units and property links. Most queries filter by
 * the instance's profileid, and each statement's parameters are added just before it runs.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Carpa.Web.Script;
using System.Linq.Expressions;
namespace Narnia.BaseInfo2
{
    public class PTypeEditHelper 
    {
        /// <summary>
        /// Shared by every method, so all statements from one helper run on the same DbHelper that
        /// the caller supplied.
        /// </summary>
        DbHelper dbHelper;
        /// <summary>
        /// Scopes the duplicate checks, locks, deletes and inserts to one profile, and is written
        /// into each new row's profileid column.
        /// </summary>
        ulong profileid;
        /// <summary>
        /// Not read here; it is only passed on to PTypeSkuSaver when SKUs are saved.
        /// </summary>
        bool propEnabled;
        public PTypeEditHelper(DbHelper dbHelper,ulong profileid,bool propEnabled)
        {
            this.dbHelper = dbHelper;
            this.profileid = profileid;
            this.propEnabled = propEnabled;
        }

        /// <summary>
        /// Takes the profile id and the property-enabled flag from AppUtils instead of from the
        /// caller.
        /// </summary>
        public PTypeEditHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            this.profileid = AppUtils.GetProfileId();
            this.propEnabled = AppUtils.PTypePropInfos.GetPropEnabled();
        }
        /// <summary>
        /// Column list used by InsertAssUnits; each auxiliary unit hash must carry these keys when
        /// it is inserted into unitprice.
        /// </summary>
        string[] unit_fieldNames = new string[] { "ptypeid", "ucode", "uname", "urate", "barcode", "preprice", "preprice2", "preprice3", "preprice4", "recprice1", "recprice", "minprice", "profileid" };
        #region 商品详细信息处理   
        /// <summary>
        /// Id 0 yields a blank product carrying only the default bar type. Any other id must match
        /// an undeleted row, or an exception is thrown. Either way p_bartypetext is added before
        /// returning, so callers can always read it.
        /// </summary>
        public IHashObject GetPtype(  ulong ptypeid,bool readPropValues)
        {
             
            IHashObject result;
            if (ptypeid == 0)
            {
                result = CreateEmptyPType();
             
            }
            else
            {
                dbHelper.AddParameter("@ptypeid", ptypeid);
                // The left join keeps products that have no Taobao class; taobao_cname is then
                // null. Matching on profileid as well keeps a class from another profile from
                // attaching.
                result = dbHelper.SelectFirstRow(@"select p.*,c.taobao_cname
                  from ptype p left join ptype_taobaoclass c on p.taobao_cid = c.taobao_cid and p.profileid=c.profileid
                  where p.id=@ptypeid and p.deleted=0 ");
                if (result == null)
                {
                    throw new Exception("该商品已经被删除!"); 
                }
                // Property values are read only on request, because marking each value's usage
                // costs several queries per value.
                if (readPropValues)
                    ReadPropValuesFromDb(ptypeid, result); 
            }
            
            BuildBarTypeText(result);
            return result;
        }
        /// <summary>
        /// p_bartype is a string of single digits, each one naming a barcode part. "9" alone means
        /// the full barcode is typed by hand. Otherwise the text starts with the product-barcode
        /// label, and each digit appends '+' and a part: 8 gives the unit-barcode label, and any
        /// other digit gives that property's title plus "条码". Example: "138" gives 商品条码+&lt;title
        /// of prop 1&gt;条码+&lt;title of prop 3&gt;条码+单位条码. An empty string yields only the prefix.
        /// </summary>
        private void BuildBarTypeText(IHashObject ptypeInfo)
        {
            string bartype = ptypeInfo.GetValue<string>("p_bartype", string.Empty);
            string fn = "p_bartypetext";
            if (bartype == "9")
            {
                ptypeInfo[fn] = "手工录入完整条码";
            }
            else
            {
                StringBuilder sb = new StringBuilder("商品条码");
                foreach (var char1 in bartype)
                {
                    sb.Append('+');
                    // Every character must be a decimal digit, or Convert.ToUInt64 throws a
                    // FormatException.
                    ulong barTypeValue = Convert.ToUInt64(char1.ToString());
                    switch (barTypeValue)
                    {
                        case 8:
                            sb.Append("单位条码");
                            break;
                        default:
                            sb.Append(AppUtils.PTypePropInfos.GetPropTitle(barTypeValue));
                            sb.Append("条码");
                            break;
                    }
                }
                ptypeInfo[fn] = sb.ToString();
            }
        }
        private IHashObject CreateEmptyPType()
        {
            IHashObject result = new HashObject();
            result["p_bartype"] = GetDefaultBarType();
            return result;
        }
        /// <summary>
        /// Lists the enabled properties among ids 1 to 3, in ascending order, then always appends
        /// the unit part 8. Example: with properties 1 and 3 enabled the result is "138"; with none
        /// enabled it is "8".
        /// </summary>
        public string GetDefaultBarType()
        {
            StringBuilder sb = new StringBuilder();
             
            for (ulong propId = 1; propId <= 3; propId++)
            {
                if (AppUtils.PTypePropInfos.GetPropEnabled(propId))
                {
                    sb.Append(propId);
                }
            }
            sb.Append("8");
            return sb.ToString();
        }        
        /// <summary>
        /// For each of the three properties, an enabled flag loads the linked value ids into
        /// propNvalues, while a disabled one gets an empty list. Because of this, later code can
        /// cast every propNvalues key to IList. The prop{n}_enabled column must hold a bool,
        /// because of the direct cast.
        /// </summary>
        private void ReadPropValuesFromDb(ulong ptypeid, IHashObject ptypeInfo)
        {
            for (ulong propId = 1; propId  <= 3; propId ++)
            {
                string propEnabledFieldName = string.Format("prop{0}_enabled", propId);
                string propValuesFieldName = string.Format("prop{0}values", propId);
                if ((bool)ptypeInfo[propEnabledFieldName])
                {
                    dbHelper.AddParameter("@ptypeid", ptypeInfo["id"]);
                    dbHelper.AddParameter("@propid", propId);
                    dbHelper.AddParameter("@profileid", profileid);
                    // The query returns used as 0 for each row, which is only a placeholder; the
                    // loop below replaces it with the real usage check.
                    ptypeInfo[propValuesFieldName] = dbHelper.Select(@"select value as id,0 as used from ptype_ptypepropvalues 
                          where propid=@propid and profileid=@profileid and ptypeid=@ptypeid");
                    foreach (IHashObject value in (System.Collections.IList)ptypeInfo[propValuesFieldName])
                    {
                        value["used"] = PTypePropValueCheckUsed(ptypeid, propId,(ulong)value["id"]);
                    }
                }
                else
                {
                    ptypeInfo[propValuesFieldName] = new System.Collections.ArrayList();
                }
              
            }

        }

        /// <summary>
        /// Marks each value in the caller's list in place with a used flag, and returns that same
        /// list object.
        /// </summary>
        public HashObjectList CheckPropCanModify(ulong ptypeid,ulong propid, HashObjectList values)
        {
            
            foreach (IHashObject value in values)
            {
                value["used"] = PTypePropValueCheckUsed(ptypeid, propid, value.GetValue<ulong>("id"));
            }
            return values;
        }
        /// <summary>
        /// Checks three kinds of tables, in this order, and returns true at the first match. The
        /// first kind are document tables, where the product id sits on the header table and the
        /// property value on its {name}_detail table, joined on dlyorder. Next are self-contained
        /// tables, where both sit on the same row. Last are stock tables, read from {name}_detail.
        /// The property id is formatted into the column name. Example: propid 2 tests column prop2,
        /// so propid must be 1 to 3 to match an existing column.
        /// </summary>
        private bool PTypePropValueCheckUsed(ulong ptypeid, ulong propid, ulong value, string dlyTableNames, string stockTableNames, string selfTableNames)
        {
             
            string[] ttables = dlyTableNames.Split(',');
            foreach (var ttable in ttables)
            {
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@value", value);
                dbHelper.AddParameter("@profileid", profileid);
                DataTable dt = dbHelper.ExecuteSQL(string.Format(@"select 1 from {0}_detail d 
                      join {0} dly on dly.dlyorder=d.dlyorder
                      where dly.profileid=@profileid and d.profileid=@profileid and
                            dly.ptypeid=@ptypeid and d.prop{1}=@value limit 1", ttable, propid));
                // "limit 1" caps the result at one row, so exactly one row means the value is used
                // somewhere.
                if (dt.Rows.Count == 1) return true;
            }

            string[] stables = selfTableNames.Split(',');
            foreach (var stable in stables)
            {
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@value", value);
                dbHelper.AddParameter("@profileid", profileid);
                DataTable dt = dbHelper.ExecuteSQL(string.Format(@"select 1 from {0}
                      where profileid=@profileid and
                            ptypeid=@ptypeid and prop{1}=@value limit 1", stable, propid));
                if (dt.Rows.Count == 1) return true;
            }

            string[] utables = stockTableNames.Split(',');
            foreach (var utable in utables)
            {
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@value", value);
                dbHelper.AddParameter("@profileid", profileid);
                DataTable dt = dbHelper.ExecuteSQL(string.Format(@"select 1 from {0}_detail 
                      where profileid=@profileid and
                            ptypeid=@ptypeid and prop{1}=@value limit 1", utable, propid));
                if (dt.Rows.Count == 1) return true;
            }
            return false;
        }
        private bool PTypePropValueCheckUsed(ulong ptypeid, ulong propid, ulong value)
        {
            // Default table lists. Their order matches the dly, stock, self parameters of the
            // overload, even though that overload checks self tables before stock tables.
            return PTypePropValueCheckUsed(ptypeid, propid, value, "dlybuy,dlysale,dlyother,bakdly,bakdlyorder,bakdly_eshoporder_send", "goodsstocks,inigoodsstocks,commission,inicommission", "ptype_suitedetail");
        }
        /// <summary>
        /// A blank user code is allowed and never checked. The row with the given id is excluded,
        /// so an update doesn't collide with itself; a new product passes id 0. CheckError receives
        /// the error condition, so an existing undeleted row with the same code stops the save.
        /// </summary>
        public void CheckPTypeUserCode(ulong id, string usercode)
        {
            if (string.IsNullOrEmpty(usercode))
                return;
            string sql = @"select 1 from ptype  
                   where id<>@id and profileid=@profileid and 
                         usercode=@usercode and deleted=0 limit 1";
            
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@usercode", usercode);
            dbHelper.AddParameter("@profileid", profileid);
            IHashObject existPType = dbHelper.SelectFirstRow(sql);
            AppUtils.CheckError(existPType != null, "编号不能完全相同，请修改！");
        }
        /// <summary>
        /// Same rule as CheckPTypeUserCode, applied to p_barcode: blank values are skipped, and the
        /// product's own row is excluded.
        /// </summary>
        public void CheckPTypeBarcode(ulong id, string p_barcode)
        {
             
            if (string.IsNullOrEmpty(p_barcode))
                return;
            string sql = @"select 1 from ptype  
                   where id<>@id and profileid=@profileid and 
                         p_barcode=@p_barcode and deleted=0 limit 1";
            
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@p_barcode", p_barcode);
            dbHelper.AddParameter("@profileid", profileid);
            IHashObject existPType = dbHelper.SelectFirstRow(sql);
            AppUtils.CheckError(existPType != null, "商品条码不能完全相同，请修改！");
        }
        #endregion
        #region 新增商品
        /// <summary>
        /// When the product supports the e-shop operation, fullname is first rebuilt from the
        /// feature fields; then the normal insert runs.
        /// </summary>
        public string InsertPType(HashObject ptype,string selectedTypeId,ulong parId,string parTypeId,bool rebuild)
        {
            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                this.RebuildPType(ptype);
            }
            return InsertPType(ptype, selectedTypeId, parId, parTypeId);
        }
        /// <summary>
        /// Validations run first: the profile must be modifiable, the name and code must be unique,
        /// and the leaf-count limit must not be reached. Next the parent row is locked with FOR
        /// UPDATE, so concurrent inserts under the same parent read a consistent soncount. The new
        /// child's typeid, level and rowindex come from that row. The remaining steps then write
        /// the child and its satellite rows, and the parent is updated after the child exists.
        /// </summary>
        public string InsertPType(HashObject ptype,string selectedTypeId,ulong parId,string parTypeId) 
        {
            AppUtils.CheckProfileCanModify(dbHelper, profileid);
            CheckPTypeName(0, (string)ptype["fullname"]);
            CheckPTypeUserCode(0, (string)ptype["usercode"]);
            CheckMaxPTypeCount();
            ptype["id"] = 0;
            DataTable dt;
            // The parent is found by id when one is given, otherwise by typeid. In both cases it
            // must be undeleted and not stopped.
            if (parId != 0)
            {
                dbHelper.AddParameter("@id", parId);
                dbHelper.AddParameter("@profileid", profileid);
                dt = dbHelper.ExecuteSQL(@"select id,soncount, leveal from ptype where profileid=@profileid and id=@id and deleted=0 and isstop=0 for update");
            }
            else
            {
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@typeid", parTypeId);
                dt = dbHelper.ExecuteSQL(@"select id,soncount, leveal from ptype where profileid=@profileid and typeid=@typeid and deleted=0 and isstop=0 for update");
              
            }
            AppUtils.CheckError(dt.Rows.Count == 0, "不能添加商品，父类已经被停用或删除，请刷新数据后再操作！");
            // Reassigned from the locked row, so a parent found by typeid still supplies its
            // numeric id for parid and the updates below.
            parId = (ulong)dt.Rows[0]["id"];      
            short leveal = (short)dt.Rows[0]["leveal"];
            leveal++;
            // The new level is the parent's plus one; a child at level 6 or deeper is rejected.
            if (leveal > 5)
                 throw new Exception("已达到最大分层数，不能继续分层！");
            int soncount = (int)dt.Rows[0]["soncount"];
            soncount++;
            // The next child number is zero-padded to five digits and appended to the parent's
            // typeid, except under the root "00000". Example: parent "00003" with soncount 4 gives
            // "0000300005"; the root with soncount 0 gives "00001".
            string typeid = soncount.ToString(("00000"));
           if (parTypeId != "00000")
                typeid = parTypeId + typeid;
            ptype["id"] = DbHelper.NewCuid();
            ptype["typeid"] = typeid;
            ptype["leveal"] = leveal;
            ptype["partypeid"] = parTypeId;
            ptype["parid"] = parId;
            ptype["profileid"] = profileid;
            // Writes an explicit 0 whenever createtype reads as 0, so the insert column list finds
            // a value.
            if (ptype.GetValue<int>("createtype") == 0)
                ptype["createtype"] = 0;
            // Must run before InsertPTypeToDb, because it copies unit1, barcode and the price
            // columns from the base unit into the ptype hash.
            FillBaseUnitInfo(ptype);
            // soncount has already been incremented here, which GetSelectedRowIndex relies on when
            // no row is selected.
            int rowindex = GetSelectedRowIndex(selectedTypeId, soncount);
            SetPTypeRowIndex(ptype, parId, rowindex);
            InsertPTypeToDb(ptype);
            InsertTaobaoClass(ptype);
            // Runs after the child row is inserted. It turns the parent into a category node: its
            // counters grow, its barcodes are cleared and its SKUs are deleted.
            ModifyParentInfo(parId);
            InsertAssUnits(ptype);
            InsertPTypePropValues(ptype);
            // Runs last, and checks sonnum on the stored row, so SKUs are saved only for a product
            // without children.
            SavePTypeSkus(ptype);
             

            return typeid;
        }

        /// <summary>
        /// Does nothing unless both the Taobao class id and name are present. An existing class for
        /// this profile only has its name refreshed. Otherwise a new class row is inserted, copying
        /// the three prop{n}_enabled flags from the product and setting Technicalservicerate to 0.
        /// </summary>
        private void InsertTaobaoClass(HashObject ptype)
        {
            string taobaoCName = AppUtils.FetchValue<string>(ptype, "taobao_cname", string.Empty);
            string taobaoCId = AppUtils.FetchValue<string>(ptype, "taobao_cid", string.Empty);
            if (string.IsNullOrEmpty(taobaoCId) || string.IsNullOrEmpty(taobaoCName))
                return;
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@cid", taobaoCId);


            IHashObject taobaoClass = dbHelper.SelectFirstRow("select 1 from ptype_taobaoclass where profileid=@profileid and taobao_cid = @cid");
            if (taobaoClass != null)
            {
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@cid", taobaoCId);
                dbHelper.AddParameter("@cname", taobaoCName);
                dbHelper.ExecuteNonQuerySQL("update ptype_taobaoclass set taobao_cname = @cname where profileid=@profileid and taobao_cid = @cid");
            }
            else
            {
                // Set on the product hash because dbHelper.Insert reads every listed column from
                // that hash.
                ptype["Technicalservicerate"] = 0;
                string[] taobaoClassField = {"prop1_enabled",
                    "prop2_enabled",
                    "prop3_enabled",
                    "taobao_cid",
                    "taobao_cname",
                    "Technicalservicerate",
                    "profileid"};
                dbHelper.Insert("ptype_taobaoclass", taobaoClassField, ptype);
            }
        }

        /// <summary>
        /// The new row takes the slot just after rowindex, and siblings beyond it move down by one
        /// to keep the order contiguous. Example: selected sibling at 3 gives the new row 4, and
        /// siblings at 4 and 5 become 5 and 6.
        /// </summary>
        private void SetPTypeRowIndex(HashObject ptype, ulong parId,int rowindex)
        {
            ptype["rowindex"] = rowindex + 1;

            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@rowindex", rowindex);
            dbHelper.AddParameter("@parid", parId);
            dbHelper.ExecuteNonQuerySQL(@"update ptype set rowindex=rowindex+1 
                      where profileid=@profileid and deleted=0 and rowindex>@rowindex and parid = @parid");
        }
        /// <summary>
        /// With no selected sibling, the result is soncount-1, where soncount is already
        /// incremented. Example: a parent with 2 children passes 3, returns 2, and the new row gets
        /// rowindex 3. With a selection, that sibling's rowindex is read and its row locked.
        /// </summary>
        private int GetSelectedRowIndex(string selectedTypeId, int soncount)
        {
            int rowIndex = soncount - 1;
            if (!string.IsNullOrEmpty(selectedTypeId))
            {
                dbHelper.AddParameter("@typeid", selectedTypeId);
                dbHelper.AddParameter("@profileid", profileid);
                rowIndex = dbHelper.ExecuteIntSQL(@"select rowindex
                      from ptype 
                      where profileid=@profileid and typeid = @typeid and deleted=0 for update");
            }
            return rowIndex;
        }
        private void InsertPTypeToDb(HashObject ptype)
        {
            // Replaces null or missing text fields with empty strings, and a missing isstop with
            // 0, so the insert writes no nulls into these columns.
            if (string.IsNullOrEmpty(ptype.GetValue<string>("p_barcode")))
                ptype["p_barcode"] = string.Empty;
            if (string.IsNullOrEmpty(ptype.GetValue<string>("barcode")))
                ptype["barcode"] = string.Empty;
            if (string.IsNullOrEmpty(ptype.GetValue<string>("feature1")))
                ptype["feature1"] = string.Empty;
            if (string.IsNullOrEmpty(ptype.GetValue<string>("feature2")))
                ptype["feature2"] = string.Empty;
            if (string.IsNullOrEmpty(ptype.GetValue<string>("feature3")))
                ptype["feature3"] = string.Empty; 
            if (string.IsNullOrEmpty(ptype.GetValue<string>("isstop")))
                ptype["isstop"] = 0;
            // The column list for the new row. Every name must exist as a key in the hash, which
            // is why the lines above and FillBaseUnitInfo fill defaults first.
            string[] ptypeFieldNames = new string[] { "id",
                "typeid","partypeid","fullname","name","usercode",
                "prop1_enabled","prop2_enabled","prop3_enabled",
                "unit1","standard","type","area","supplyinfo",
                "comment","createtype","p_barcode","p_bartype",
                "isstop","leveal","parid","profileid","rowindex","preprice",
                "namepy","preprice2","preprice3","preprice4","barcode","pic_url","feature1","feature2","feature3" };
            dbHelper.Insert("ptype", ptypeFieldNames, ptype);
        }
        private void ModifyParentInfo(ulong parId)
        {
            dbHelper.AddParameter("@id", parId);
            // sonnum and soncount both grow by one. soncount is the counter InsertPType reads to
            // number the next child. A parent can no longer carry barcodes or SKUs, so its own
            // barcodes, its SKU rows and its unit-price barcodes are cleared in the same batch.
            dbHelper.ExecuteNonQuerySQL(@"update ptype set sonnum=sonnum+1, soncount=soncount+1, p_barcode='', barcode='' where id=@id; 
                  delete from ptype_sku where ptypeid=@id;
                  update unitprice set barcode='' where ptypeid=@id");
             
        }
        /// <summary>
        /// Counts undeleted leaf products (sonnum=0) in the profile and rejects the insert once the
        /// count reaches the limit from AppUtils.MaxPtypeCount. If the count passed 32767,
        /// Convert.ToInt16 would throw an OverflowException.
        /// </summary>
        private void CheckMaxPTypeCount()
        {
            String sql = @"select count(1) from ptype where deleted = 0 and sonnum=0 and profileid = @profileid";
            dbHelper.AddParameter("@profileid", profileid);
            DataRow dataRow = dbHelper.ExecuteFirstRowSQL(sql);
            if (dataRow == null) return;
            int ptypecount = AppUtils.MaxPtypeCount(dbHelper, profileid);
            if (Convert.ToInt16(dataRow[0]) >= ptypecount)
            {
                throw new Exception("商品记录数不能大于" + ptypecount.ToString() + "条！");
            }
        }
        /// <summary>
        /// Reads sonnum from the stored row, not from the hash. A product that has children keeps
        /// no SKUs, so nothing is saved for it.
        /// </summary>
        private void SavePTypeSkus(IHashObject ptype)
        {
            dbHelper.AddParameter("@id", ptype["id"]);
            int sonnum = dbHelper.ExecuteIntSQL("select ifnull(sonnum, 0) from ptype where id=@id");
            if (sonnum > 0)
                return;
            PTypeSkuSaver skuSaver = new PTypeSkuSaver(dbHelper, profileid, propEnabled);
            skuSaver.SavePTypeSkus(ptype);
        }
        /// <summary>
        /// For properties 1 to 3, a missing propNvalues key is skipped. Every selected value must
        /// still exist in ptype_propvalue, or the save stops with an exception naming that value.
        /// Each remaining value gets a new link row with a fresh id, tied to this product, property
        /// and profile.
        /// </summary>
        private void InsertPTypePropValues(HashObject ptype)
        {
            
            for (ulong i = 1;i <=3;i++)
            {
                string fieldName = string.Format("prop{0}values",i );
                if (!ptype.ContainsKey(fieldName))
                    continue;
                foreach (IHashObject item in (System.Collections.IList)ptype[fieldName])
                {
                    dbHelper.AddParameter("@id", item["id"]);
                    IHashObject propvalue = dbHelper.SelectFirstRow("SELECT * FROM ptype_propvalue WHERE id = @id");
                    if (propvalue == null)
                    {
                        throw new Exception(string.Format("属性值{0}已经被删除，保存失败！", item["name"]));
                    }
                    HashObject hashObject = new HashObject();
                    hashObject["id"] = DbHelper.NewCuid();
                    hashObject["ptypeid"] = ptype["id"];
                    hashObject["propid"] = i;
                    hashObject["value"] = item["id"];
                    hashObject["profileid"] = profileid;
                    dbHelper.Insert("ptype_ptypepropvalues", hashObject);
                }
            }          
        }
        #endregion
        #region 修改商品信息
        /// <summary>
        /// The order matters. Values being removed are first checked against document and stock
        /// data; then all existing links are deleted and the submitted set is inserted again.
        /// Deleting first would lose the stored values that the check compares against.
        /// </summary>
        private void ModifyPTypePropValues(HashObject ptype)
        {
            CheckDeletePropValues(ptype);
            ulong ptypeid = ptype.GetValue<ulong>("id");
            DeletePropValues(ptypeid);
            InsertPTypePropValues(ptype);
        }

        /// <summary>
        /// Only properties 1 and 2 are compared. Switching either from off to on requires that the
        /// product has not been used yet, and CheckPTypeUsed reports an error with the given
        /// message if it has. Switching off is not checked here.
        /// </summary>
        private void CheckPropEnabled(HashObject ptype)
        {
            dbHelper.AddParameter("@ptypeid", ptype["id"]);
            IHashObject storedFlags = dbHelper.SelectSingleRow($"select prop1_enabled,prop2_enabled from ptype where id=@ptypeid");
            bool oldProp1Enabled = storedFlags.GetValue<bool>("prop1_enabled");
            bool oldProp2Enabled = storedFlags.GetValue<bool>("prop2_enabled");
            ulong ptypeid = ptype.GetValue<ulong>("id");
            if (!oldProp1Enabled && ptype.GetValue<bool>("prop1_enabled") || !oldProp2Enabled && ptype.GetValue<bool>("prop2_enabled"))
            {
                PTypeListHelper ptypeListHelper = new PTypeListHelper(dbHelper, profileid);
                ptypeListHelper.CheckPTypeUsed(ptypeid, "此商品已经被使用，不能启用或停用属性！");
            }
        }

        /// <summary>
        /// A stored value counts as removed when it is missing from the submitted propNvalues list.
        /// If any removed value is still used by a document, suite or stock table, CheckError stops
        /// the update before anything is deleted.
        /// </summary>
        private void CheckDeletePropValues(HashObject ptype)
        {
            ulong ptypeid = ptype.GetValue<ulong>("id");
            for (ulong propId  = 1; propId  <= 3; propId ++)
            {
                IHashObjectList propValues = PrepareCheckDeletePropValues(ptype, propId );
                foreach (IHashObject item in propValues)
                {
                    ulong propvalueId = item.GetValue<ulong>("value");
                    bool used = PTypePropValueCheckUsed(ptypeid, propId, propvalueId);
                    AppUtils.CheckError(used, "商品属性已有数据，不能取消!请退出商品信息模块重新进入。");
                }
            }
            
        }
        private void DeletePropValues(ulong ptypeid)
        {
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.ExecuteNonQuerySQL(@"delete from ptype_ptypepropvalues 
                where profileid=@profileid and ptypeid=@ptypeid");
        }
        /// <summary>
        /// Joins the submitted value ids into a numeric NOT IN filter and returns the stored links
        /// left over. Example: ids 11 and 12 give " and value not in (11,12)". An empty list has no
        /// filter, so every stored value of that property is treated as removed. Each id goes
        /// through Convert.ToUInt64, so only numbers reach the SQL text.
        /// </summary>
        private IHashObjectList PrepareCheckDeletePropValues(HashObject ptype,ulong propid)
        {
            const string init_sql = @"select * from ptype_ptypepropvalues 
                           where profileid=@profileid and ptypeid=@ptypeid and propid=@propid {0}";
            string name = string.Format("prop{0}values",propid);
            StringBuilder keptValueIds = new StringBuilder();
            foreach (IHashObject item in (System.Collections.IList)ptype[name])
            {
                if (keptValueIds.Length > 0)
                     keptValueIds.Append(",");
                keptValueIds.Append(Convert.ToUInt64(item["id"]));
            }
            string filter = string.Empty;
            if (keptValueIds.Length > 0)
            {
                filter = string.Format(" and value not in ({0})", keptValueIds.ToString());
                filter = string.Format(init_sql, filter);
            }
            else
            {
                filter = string.Format(init_sql, "");
            }
            dbHelper.AddParameter("profileid", profileid);
            dbHelper.AddParameter("ptypeid", ptype["id"]);
            dbHelper.AddParameter("propid", propid);
            return dbHelper.Select(filter);
        }

        /// <summary>
        /// Units with ucode 1 are skipped because the base unit is stored on the ptype row itself,
        /// and units without a name are skipped as empty slots. Each kept unit gets the product id,
        /// an integer ucode and the profile before the insert.
        /// </summary>
        private void InsertAssUnits(HashObject ptype)
        {
            foreach (IHashObject unit in (System.Collections.IList)ptype["units"])
            {
                if (AppUtils.FetchValue<short>(unit, "ucode") == 1)
                    continue; //基本单位不保存
                if (string.IsNullOrEmpty(AppUtils.FetchValue<string>(unit, "uname")))
                    continue;
                unit["ptypeid"] = ptype["id"];
                unit["ucode"] = AppUtils.FetchValue<int>(unit, "ucode");
                unit["profileid"] = profileid;
                dbHelper.Insert("unitprice", unit_fieldNames, unit);
            }
        }
         
        /// <summary>
        /// The fullname is rebuilt before CheckPTypeName, so the duplicate check sees the name that
        /// will actually be saved. Validation comes before any write: the name, the code, and
        /// turning on properties for a used product. FillBaseUnitInfo must run before the update,
        /// because the column list includes the base-unit fields it fills.
        /// </summary>
        public void UpdatePType(HashObject ptype)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            ulong ptypeid = ptype.GetValue<ulong>("id");
            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                this.RebuildPType(ptype);
            }
            CheckPTypeName(ptypeid, (string)ptype["fullname"]);
            CheckPTypeUserCode(ptypeid, (string)ptype["usercode"]);
            CheckPropEnabled(ptype);
            string[] ptypeFields = { "id",
                "fullname","name","usercode","namepy",
                "prop1_enabled","prop2_enabled","prop3_enabled",
                "p_barcode","p_bartype","unit1","standard","type","area","supplyinfo",
                "comment","preprice","preprice2","preprice3","preprice4","barcode","feature1","feature2","feature3" };
            FillBaseUnitInfo(ptype);
            dbHelper.Update("ptype", ptypeFields, ptype);
            SaveAssUnitInfo(ptype);
            ModifyPTypePropValues(ptype);
            SavePTypeSkus(ptype);
        }

        /// <summary>
        /// Replaces all auxiliary units: every unitprice row of the product is deleted, then the
        /// submitted units are inserted again.
        /// </summary>
        private void SaveAssUnitInfo(HashObject ptype)
        {
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ptypeid", ptype["id"]);
            dbHelper.ExecuteNonQuerySQL(@"delete from unitprice  
                  where profileid=@profileid and ptypeid=@ptypeid");
             
            InsertAssUnits(ptype);
        }

        /// <summary>
        /// With multiple units supported, the base unit (ucode 1) supplies unit1, barcode and the
        /// four sale prices. Without that support, barcode and prices 2 to 4 are reset, while
        /// preprice keeps the submitted value. The units list must be present in the first case.
        /// </summary>
        private static void FillBaseUnitInfo(HashObject ptype)
        {
            if (ProductController.SupportOp(ProductOp.MultUnits))
            {
                foreach (IDictionary<string, object> unit in (System.Collections.IList)ptype["units"])
                {
                    if (AppUtils.FetchValue<int>(unit, "ucode") == 1)
                    {
                        ptype["unit1"] = AppUtils.FetchValue<string>(unit, "uname");
                        ptype["barcode"] = AppUtils.FetchValue<string>(unit, "barcode");
                        ptype["preprice"] = unit["preprice"];
                        ptype["preprice2"] = unit["preprice2"];
                        ptype["preprice3"] = unit["preprice3"];
                        ptype["preprice4"] = unit["preprice4"];
                    }
                }
            }
            else
            {
                ptype["barcode"] = "";
                ptype["preprice2"] = 0;
                ptype["preprice3"] = 0;
                ptype["preprice4"] = 0;
            }
        }
        
        #endregion
        #region 商品名称重复验证
        /// <summary>
        /// Also locks the matching rows with FOR UPDATE. Like the code check, it excludes the
        /// product's own id; new products pass 0.
        /// </summary>
        public void CheckPTypeName(ulong id, string fullname)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@fullname",fullname);
            dbHelper.AddParameter("@profileid", profileid);
            if (null  != dbHelper.ExecuteScalerSQL(@"select id from ptype where id<>@id and fullname=@fullname and profileid=@profileid and deleted=0 limit 1 for update "))
            {
                throw new Exception("商品全名和商品编号不能重复！");
            }
        }
        #endregion
       
        
        /// <summary>
        /// Id 0 is an unsaved product, so it returns false without a query.
        /// </summary>
        public bool HaveRelation(ulong ptypeid)
        {
            if (ptypeid == 0)
                return false;
            dbHelper.AddParameter("ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", profileid);
            IHashObject result = dbHelper.SelectFirstRow("select 1 from ptype_relation where profileid=@profileid and ptypeid=@ptypeid limit 1");
            return result != null;

        }
        /// <summary>
        /// Turns CheckPTypeUsed's exception into a boolean. A product in use makes CheckPTypeUsed
        /// raise an exception carrying the supplied text "checkused", which is matched here. Any
        /// other exception is rethrown unchanged.
        /// </summary>
        public bool PTypeIsUsed(ulong ptypeid)
        {
            PTypeListHelper ptypeListHelper = new PTypeListHelper(dbHelper, profileid);
            try
            {
                ptypeListHelper.CheckPTypeUsed(ptypeid,"checkused");
                return false;
            }
            catch(Exception ex)
            {
                if (ex.Message == "checkused")
                    return true;
                throw;
            }
        }
        /// <summary>
        /// Always returns three slots: the base unit and two auxiliary units. For a saved product,
        /// the base row comes from the ptype columns as ucode 1, and the auxiliary rows come from
        /// unitprice. Each row is copied into slot ucode-1. Example: a unitprice row with ucode 3
        /// fills the third slot. Unit codes must be 1 to 3 to land in a slot.
        /// </summary>
        public IHashObjectList ReadUnitPrices(ulong ptypeid,string type)
        {
            
            IHashObjectList units= InitUnits();
            if (ptypeid != 0)
            {
                const string sql = @" select * from (
                                   SELECT 1 AS ucode,unit1 AS uname,1 AS urate,barcode,preprice,preprice2,preprice3,preprice4,recprice,recprice1,minprice 
                                      FROM ptype p WHERE id=@ptypeid and profileid=@profileid
                                   UNION
                                    SELECT ucode,uname,urate,barcode,preprice,preprice2,preprice3,preprice4,recprice,recprice1,minprice 
                                    FROM unitprice WHERE profileid=@profileid and ptypeid=@ptypeid
                                    ) a order by ucode";
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                IHashObjectList units2 = dbHelper.Select(sql);
                
                foreach (HashObject unit in units2)
                {
                    int ucode2 = unit.GetValue<int>("ucode");  
                    units[ucode2 - 1]["ucode"] = unit["ucode"];
                    units[ucode2 - 1]["urate"] = unit["urate"];
                    units[ucode2 - 1]["uname"] = unit["uname"];
                    units[ucode2 - 1]["barcode"] = unit["barcode"];
                    units[ucode2 - 1]["preprice"] = unit["preprice"];
                    units[ucode2 - 1]["preprice2"] = unit["preprice2"];
                    units[ucode2 - 1]["preprice3"] = unit["preprice3"];
                    units[ucode2 - 1]["preprice4"] = unit["preprice4"];
                    units[ucode2 - 1]["recprice1"] = unit["recprice1"];
                    units[ucode2 - 1]["recprice"] = unit["recprice"];
                    units[ucode2 - 1]["minprice"] = unit["minprice"];
                }
            }
            return units; 
        }
        /// <summary>
        /// Collects the distinct unit codes used by this product in sale, purchase, other, order
        /// and promotion documents. Each code is stored as a string key with a null value, so
        /// callers can test membership.
        /// </summary>
        private IHashObject GetUsedUCode(ulong ptypeid)
        {
            IHashObject result = new HashObject();
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", profileid);
            IHashObjectList units = dbHelper.Select(@" 
                    SELECT DISTINCT unit FROM dlysale WHERE profileid=@profileid AND ptypeid=@ptypeid
                    UNION
                    SELECT DISTINCT unit FROM dlybuy WHERE profileid=@profileid AND ptypeid=@ptypeid
                    UNION
                    SELECT DISTINCT unit FROM dlyother WHERE profileid=@profileid AND ptypeid=@ptypeid
                     UNION
                     SELECT DISTINCT unit FROM bakdlyorder WHERE profileid=@profileid AND ptypeid=@ptypeid
                     UNION
                     SELECT DISTINCT ucode as unit FROM promodly WHERE profileid=@profileid AND ptypeid=@ptypeid");
            foreach (HashObject unit in units)
            {
                result.Add(unit["unit"].ToString(), null);
            }
            return result;
        }

        /// <summary>
        /// The base slot starts with rate 1. The auxiliary slots have a null rate until
        /// ReadUnitPrices fills them from the database.
        /// </summary>
        private IHashObjectList InitUnits()
        {
            string[] units = { "ucode", "urate", "itemname" };
            IHashObjectList result = new HashObjectList();
            result.Add(new HashObject(units, new object[] { 1, 1,"基本单位" }));
            result.Add(new HashObject(units, new object[] {  2, null,"辅助单位1" }));
            result.Add(new HashObject(units, new object[] { 3, null,"辅助单位2" }));
            return result; 
        }
        /// <summary>
        /// Returns false as soon as any document or order line of the product uses the given unit
        /// code; the five tables are combined with UNION.
        /// </summary>
        internal bool CheckCanModify(ulong ptypeid, int ucode)
        {
            bool canModify = true;
            string usedsql = @" select 1 from bakdly where profileid=@profileid and ptypeid=@ptypeid and unit=@ucode union
                                select 1 from bakdlyorder where profileid=@profileid and ptypeid=@ptypeid and unit=@ucode union
                                select 1 from dlysale where profileid=@profileid and ptypeid=@ptypeid and unit=@ucode union
                                select 1 from dlybuy where profileid=@profileid and ptypeid=@ptypeid and unit=@ucode union
                                select 1 from dlyother where profileid=@profileid and ptypeid=@ptypeid and unit=@ucode";
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@ucode", ucode);
            IHashObject used = dbHelper.SelectFirstRow(usedsql);
            if (used != null) canModify = false;
            return canModify;
        }

        /// <summary>
        /// Keeps only the part of fullname before the first underscore, then appends the non-empty
        /// features joined by underscores. Example: "Shirt_Red_L" with feature1 "Blue" and an empty
        /// feature2 becomes "Shirt_Blue". With both features set it becomes
        /// "Shirt_Blue_&lt;f2&gt;", and with neither it becomes "Shirt".
        /// </summary>
        private void RebuildPType(IHashObject ptype)
        {
            string p_fullname = AppUtils.FetchValue<string>(ptype, "fullname");
            string f1 = ptype.GetValue<string>("feature1");
            string f2 = ptype.GetValue<string>("feature2");
 
            string[] ff = p_fullname.Split('_');
            if(!string.IsNullOrEmpty(f1) || !string.IsNullOrEmpty(f2))
            {
                if(!string.IsNullOrEmpty(f1)  && !string.IsNullOrEmpty(f2))
                {
                    p_fullname = $"{ff[0]}_{f1}_{f2}";
                }
                else
                {
                    p_fullname = $"{ff[0]}_{(string.IsNullOrEmpty(f1) ? f2 : f1)}";
                }
                
            }
            else
            {
                p_fullname = ff[0];
            }
            ptype["fullname"] = p_fullname;
        }
    }
}
