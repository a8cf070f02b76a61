/*
 * Edits product ("ptype") records for the current profile. It reads a product with its chosen
 * property values, checks names, user codes, barcodes and the product limit, and writes the
 * product row with its auxiliary units and property-value links. It also tells whether units or
 * property values already appear in bill and stock tables. All queries go through the one shared
 * DbHelper: named parameters are added with AddParameter right before each statement, and every
 * query is limited to AppUtils.GetProfileId(). Property slots are always 1 to 3, keyed
 * "prop{n}_enabled", "prop{n}values" and "prop{n}list". InsertPType and UpdatePType run their
 * checks first, then write the row, units, renamed values and link rows, in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Carpa.Web.Script;
using Carpa.Web.Script.Impl;
using Narnia.Common;

namespace Narnia.BaseInfo{
	public class PTypeEditHelper{
		DbHelper dbHelper;
		/// <summary>
		/// Column list that InsertAssUnits passes to Insert for the unitprice table; ptypeid, ucode
		/// and profileid are set on each unit dictionary just before the insert.
		/// </summary>
		string[] unit_fieldNames = new string[] { "ptypeid", "ucode", "uname", "urate", "barcode", "preprice", "preprice2", "preprice3", "preprice4", "recprice1", "recprice", "minprice" ,"profileid"};
		public PTypeEditHelper(DbHelper dbHelper){
			this.dbHelper = dbHelper;
		}
		/// <summary>
		/// 读取商品资料，
		/// </summary>
		/// <param name="ptypeid">0是新增</param>
		/// <returns></returns>
		public IHashObject GetPtype(ulong ptypeid, bool readPropValues){
			// Id 0 means a new product, so an empty HashObject is returned without any query.
			if (ptypeid == 0){
				return new HashObject();
			}
			dbHelper.AddParameter("@ptypeid", ptypeid);
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			IHashObject ptype = dbHelper.SelectFirstRow(@"select p.*,c.taobao_cname
                  from ptype p
                  left join ptype_taobaoclass c on p.taobao_cid=c.taobao_cid
                  where p.id=@ptypeid and p.profileid=@profileid and p.deleted=0 ");
            // A null row means the id is missing, deleted, or belongs to another profile.
            if (ptype == null) {
                throw new Exception("该商品已经被删除!");
			}
			if (!readPropValues){
				return ptype;
			}
			//读取属性值
			for (ulong propid = 1; propid <= 3; propid++){
                string ptypePropEnabled = string.Format("prop{0}_enabled", propid);
				string propValueKey = string.Format("prop{0}values", propid);
				PTypePropInfos ptypeprops = AppUtils.PTypePropInfos;
				if ((bool)ptype[ptypePropEnabled]){
                    dbHelper.AddParameter("@ptypeid", ptype["id"]);
                    dbHelper.AddParameter("@propid", propid);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
					// The query returns "value" under the key "id" with a placeholder used of 0;
					// the loop below replaces the placeholder with the real check.
					ptype[propValueKey] = dbHelper.Select(
                          @"select value as id,0 as used from ptype_ptypepropvalues 
                          where propid=@propid and profileid=@profileid and ptypeid=@ptypeid");
					foreach (IHashObject v in (IList)ptype[propValueKey]){
						// Each value costs up to ten queries: six bill tables, then four stock
						// tables.
						v["used"] = PTypePropValueCheckUsed(ptypeid, propid, (ulong)v["id"]);
					}
				}else{
					ptype[propValueKey] = new ArrayList();
				}
			}
			return ptype;
		}
		/// <summary>
		/// 检查属性值是否被使用，并设置used属性为是否被使用
		/// </summary>
		/// <param name="ptypeid"></param>
		/// <param name="propid"></param>
		/// <param name="values"></param>
		/// <returns></returns>
		public HashObjectList CheckPropCanModify(ulong ptypeid, ulong propid, HashObjectList values){
			// Sets "used" on the caller's own items and returns the same list.
			foreach (IHashObject v in values){
				v["used"] = PTypePropValueCheckUsed(ptypeid, propid, v.GetValue<ulong>("id"));
			}
			return values;
		}
		private bool PTypePropValueCheckUsed(ulong ptypeid, ulong propid, ulong value,string dlyTableNames,string stockTableNames){
            ulong profileId = AppUtils.GetProfileId();
			foreach(string tableName in dlyTableNames.Split(',')){
				dbHelper.AddParameter("@ptypeid", ptypeid);
				dbHelper.AddParameter("@value", value);
                dbHelper.AddParameter("@profileid", profileId);
                DataTable dt = dbHelper.ExecuteSQL(string.Format(@"select 1 from {0}_detail d 
                      join {0} dly on dly.dlyorder=d.dlyorder
                      where dly.profileid=@profileid and d.profileid=@profileid and
                            dly.ptypeid=@ptypeid and d.prop{1}=@value limit 1", tableName, propid));
				if (dt.Rows.Count == 1)
					return true;
            }
            foreach (string tableName in stockTableNames.Split(','))
            {
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@value", value);
                dbHelper.AddParameter("@profileid", profileId);
                DataTable dt = dbHelper.ExecuteSQL(string.Format(@"select 1 from {0}_detail 
                      where profileid=@profileid and
                            ptypeid=@ptypeid and prop{1}=@value limit 1", tableName, propid));
                if (dt.Rows.Count == 1)
                    return true;
            }
			return false;
		}
		private bool PTypePropValueCheckUsed(ulong ptypeid, ulong propid, ulong value){
			// Fixed table lists: six bill tables for the joined check and four stock and
			// commission tables for the direct check.
			return PTypePropValueCheckUsed(ptypeid, propid, value,
                "dlybuy,dlysale,dlyother,bakdly,bakdlyorder,bakdly_eshoporder_send",
				"goodsstocks,inigoodsstocks,commission,inicommission");
		}
		public void CheckPTypeUserCode(ulong id, string usercode) {
            // An empty or null user code is allowed and never checked for duplicates.
            if (string.IsNullOrEmpty(usercode))
                return;
			// id<>@id excludes the product itself; with id 0 for a new product, every non-deleted
			// product in the profile is compared.
			string sql = @"select 1 from ptype  
                   where id<>@id and profileid=@profileid and 
                         usercode=@usercode and deleted=0 limit 1";
			dbHelper.AddParameter("@id",id);
            dbHelper.AddParameter("@usercode", usercode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			IHashObject ret = dbHelper.SelectFirstRow(sql);
			AppUtils.CheckError(ret != null, "编号不能完全相同，请修改！");
		}
		/// <summary>
		/// Creates a product under a parent found by parId, or by parTypeId when parId is 0. The
		/// parent row is locked with "for update" so its soncount can be read and raised safely.
		/// The child's level is the parent's plus one, capped at 5. Its typeid is the parent's
		/// typeid followed by the new five-digit son counter. Example: a parent typeid "00003" with
		/// soncount 11 gives "0000300012"; the root "00000" with soncount 4 gives "00005". Returns
		/// the new typeid.
		/// </summary>
		public string InsertPType(HashObject ptype,string selectedTypeId,ulong parId,string parTypeId){
            //校验
            AppUtils.CheckProfileCanModify(dbHelper);
            CheckPTypeName(0, (string)ptype["fullname"]);
            CheckPTypeUserCode(0, (string)ptype["usercode"]);
            //maxptypecount
            CheckMaxPTypeCount();
            
            // Id is 0 while checking, so CheckBarCode compares against every other product's
            // barcodes.
            ptype["id"] = 0;
			//处理条码
			CheckBarCode(ptype);
			DataTable dtable;
			if (parId != 0) {
                dbHelper.AddParameter("@id", parId);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dtable = dbHelper.ExecuteSQL(@"select id,soncount, leveal from ptype where profileid=@profileid and id=@id and deleted=0 and isstop=0 for update");
			} else {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@typeid", parTypeId);
                dtable = dbHelper.ExecuteSQL(@"select id,soncount, leveal from ptype where profileid=@profileid and typeid=@typeid and deleted=0 and isstop=0 for update");
			}
			// No row means the parent is missing, deleted or stopped.
			AppUtils.CheckError(dtable.Rows.Count == 0, "不能添加商品，父类已经被停用或删除，请刷新数据后再操作！");
			// parId is replaced by the locked row's id, so the later parent update works even when
			// the parent was found by typeid.
			parId=(ulong)dtable.Rows[0]["id"];
			short leveal = (short)dtable.Rows[0]["leveal"];
			leveal++;
			if (leveal > 5) throw new Exception("已达到最大分层数，不能继续分层！");
			//得新编码
			int soncount = (int)dtable.Rows[0]["soncount"];
			soncount++;
			string typeid = soncount.ToString("00000");
			if (parTypeId != "00000")
				typeid = parTypeId + typeid;
			ptype["id"] =DbHelper.NewCuid();
			ptype["typeid"] = typeid;
			ptype["leveal"] = leveal;
			ptype["partypeid"] = parTypeId;
			ptype["parid"] = parId;
            ptype["profileid"] = AppUtils.GetProfileId();
            // A createtype read as 0 is stored explicitly, so the key exists for the insert below.
            if (ptype.GetValue<int>("createtype") == 0)
                ptype["createtype"] = 0;
            FillBaseUnitInfo(ptype);
            // By default the new row gets rowindex soncount, which places it after its siblings.
            // With selectedTypeId it goes right after that row: idx is the selected rowindex and
            // the new row takes idx+1. Example: a selected rowindex of 3 gives the new row 4, and
            // siblings at 4 and 5 are shifted to 5 and 6 by the update below.
            int idx = soncount - 1;
            if (!string.IsNullOrEmpty(selectedTypeId))
            {
                dbHelper.AddParameter("@typeid", selectedTypeId);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                idx = dbHelper.ExecuteIntSQL(@"select rowindex
                      from ptype 
                      where profileid=@profileid and typeid = @typeid and deleted=0 for update");
            }
            ptype["rowindex"] = idx + 1;
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@rowindex", idx);
            dbHelper.AddParameter("@parid", parId);
            dbHelper.ExecuteNonQuerySQL(@"update ptype set rowindex=rowindex+1 
                      where profileid=@profileid and deleted=0 and rowindex>@rowindex and parid = @parid");
			// Only these keys are written to the new row; the ptype dictionary must supply them.
			string[] columNames = new string[]{"id","typeid","partypeid","fullname","name",
				"usercode","prop1_enabled","prop2_enabled","prop3_enabled",
				"unit1","standard","type","area","supplyinfo","comment","taobao_cid",
                "createtype", "leveal", "parid", "profileid", "rowindex", "preprice", "namepy", 
                "preprice2", "preprice3", "preprice4", "barcode", "pic_url"
			 };
            dbHelper.Insert("ptype", columNames, ptype);
            #region update parent ptype
            dbHelper.AddParameter("@id", parId);
			// Raising the parent's soncount here makes the next insert under it get the next
			// typeid.
			dbHelper.ExecuteNonQuerySQL(@" update ptype set sonnum=sonnum+1, soncount=soncount+1 where id=@id");
			#endregion
			// Units first, then UpdatePropValue, which may replace value ids inside
			// "prop{n}values", and only then the link rows, so the links use the final ids.
			InsertAssUnits(ptype);
			UpdatePropValue(ptype);
			InsertPTypePropValues(ptype);//新增商品带属性值
			return typeid;
		}
        private void CheckMaxPTypeCount()
        {
            // Counts non-deleted leaf products (sonnum=0) in the profile; the insert is refused
            // once that count has reached the limit.
            string sql = "select count(1) from ptype where deleted = 0 and sonnum=0 and profileid = @profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            int oldCount = Convert.ToInt16(dbHelper.ExecuteFirstRowSQL(sql)[0]);
            int maxCount = AppUtils.MaxPtypeCount(dbHelper);
            if (oldCount >= maxCount)
                throw new Exception("商品记录数不能大于" + maxCount + "条！");
        }
		/// <summary>
		/// For each slot whose "prop{n}values" key is present, inserts one link row per item with a
		/// fresh id, storing the item's "id" as the value. A slot without the key is skipped.
		/// </summary>
		private void InsertPTypePropValues(HashObject ptype){
			for (ulong propid = 1; propid <= 3; propid++){
                string ptypeValuesKey = string.Format("prop{0}values", propid);
				if (!ptype.ContainsKey(ptypeValuesKey)){
					continue;
				}
				foreach (IHashObject v in (IList)ptype[ptypeValuesKey]){
                    IHashObject values = new HashObject();
                    values["id"] = DbHelper.NewCuid();
					values["ptypeid"] = ptype["id"];
					values["propid"] = propid;
					values["value"] = v["id"];
					values["profileid"] = AppUtils.GetProfileId();
					dbHelper.Insert("ptype_ptypepropvalues", values);
				}
			}
		}
		/// <summary>
		/// Handles renamed property values for slots that carry "prop{n}list". A value with a
		/// nonzero ptypeid belongs to this product and is renamed in place. A shared value (ptypeid
		/// 0) is given a product-private copy instead: an existing private row with the same taobao
		/// pid and vid is renamed, otherwise a new row is inserted and PropValueDataUpdater moves
		/// data from the old id to the new one. Whenever "prop{n}list" exists, "prop{n}values" must
		/// exist too, because it is cast without a check.
		/// </summary>
		private void UpdatePropValue(HashObject ptype){
			ulong profileId = AppUtils.GetProfileId();
			for (ulong propid = 1; propid <= 3; propid++){
                string listKey = string.Format("prop{0}list", propid);
				if (!ptype.ContainsKey(listKey)){
					continue;
				}
                // Indexes the submitted values by taobao_vid, so a privatized value's id can be
                // swapped below.
                IHashObject keyToValue = new HashObject();
                string propValuesKey = string.Format("prop{0}values", propid);
				foreach (IHashObject v in (IList)ptype[propValuesKey]){
					string taobao_vid = v.GetValue<string>("taobao_vid");
					keyToValue.Add(taobao_vid, v);
				}
				IList list = (IList)ptype[listKey];
				foreach (IHashObject info in list){
					string oldName = info.GetValue<string>("oldname");
					string newName = info.GetValue<string>("name");
					ulong ptypePropId = info.GetValue<ulong>("ptypeid");
					string taobao_pid = info.GetValue<string>("taobao_pid");
					string taobao_vid = info.GetValue<string>("taobao_vid");
					//名称未改变则不更改
					if (oldName == newName){
						continue;
					}
					ulong id = info.GetValue<ulong>("id");
					//如果它不是公用的则更新其name值
					if (ptypePropId != 0){
						UpdatePropValueName(newName, id);
						continue;
					}
					//如果他是公用的则先查询是否存在属性名为name的属性如果存在则更新属性代号
					//如果不存在则创建一个新记录
					ptypePropId = ptype.GetValue<ulong>("id");
					IHashObject privatePropValue = LoadPrivatePropValue(profileId, ptypePropId, taobao_pid, taobao_vid);
					ulong newId = 0;
					if (privatePropValue == null){
						//为私有属性则新增一条
						IHashObject record = new HashObject();
						newId = DbHelper.NewCuid();
						record["id"] = newId;
						record["ptypeid"] = ptypePropId;
						record["propid"] = info["propid"];
						record["taobao_pid"] = info["taobao_pid"];
						record["taobao_vid"] = taobao_vid;
						record["taobao_vname"] = info["taobao_vname"];
						record["name"] = newName;
						record["profileid"] = profileId;
						dbHelper.Insert("ptype_propvalue", record);
						PropValueDataUpdater updater = new PropValueDataUpdater(dbHelper);
						// Arguments: product id, slot, new private value id, old shared value id.
						updater.UpdatePropValue(ptypePropId, propid, newId, id);
					} else{
						newId = (ulong)privatePropValue["id"];
						UpdatePropValueName(newName, newId);
					}
					// Points the matching submitted value at the private id, so the link rows
					// written later refer to it.
					if (keyToValue.ContainsKey(taobao_vid)){
						IHashObject value = (IHashObject)keyToValue[taobao_vid];
						value["id"] = newId;
					}
				}
			}
		}
		/// <summary>
		/// Finds this product's private copy of a value by taobao pid and vid in the profile;
		/// returns null when none exists.
		/// </summary>
		private IHashObject LoadPrivatePropValue(ulong profileId, ulong ptypeId, string taobao_pid, string taobao_vid){
			dbHelper.AddParameter("@profileid", profileId);
			dbHelper.AddParameter("@ptypeid", ptypeId);
            dbHelper.AddParameter("@taobao_pid", taobao_pid);
			dbHelper.AddParameter("@taobao_vid", taobao_vid);
			return dbHelper.SelectFirstRow(
              @"select * from ptype_propvalue 
                              where profileid=@profileid and ptypeid=@ptypeid and 
                                    taobao_vid=@taobao_vid and taobao_pid=@taobao_pid");
		}
		/// <summary>
		/// newId can be any property-value id; the rename is limited to the current profile.
		/// </summary>
		private void UpdatePropValueName(string newName, ulong newId){
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@name", newName);
			dbHelper.AddParameter("@id", newId);
			dbHelper.ExecuteNonQuerySQL("update ptype_propvalue set name=@name where profileid=@profileid and id=@id");			
		}
		private void ModifyPTypePropValues(HashObject ptype){
			// Order matters: values being dropped are checked for use first, then every link row
			// of the product is deleted and the submitted ones are inserted again.
			CheckDeletePropValues(ptype);
			ulong id = ptype.GetValue<ulong>("id");
			DeletePropValues(id);
			InsertPTypePropValues(ptype);
		}
		private void CheckDeletePropValues(HashObject ptype){
			ulong id = ptype.GetValue<ulong>("id");
			// For each slot, linked values missing from the submitted list are the ones being
			// dropped; if any of them is in use, the update stops with the concurrent-change
			// message.
			for (ulong propid = 1; propid <= 3; propid++){
				IHashObjectList list = PrepareCheckDeletePropValues(ptype, propid);
				foreach (IHashObject v in list){
					ulong value = v.GetValue<ulong>("value");
					bool used = PTypePropValueCheckUsed(id, propid, value);
					AppUtils.CheckError(used, "当前商品数据被其他用户修改，操作失败!请退出商品信息模块重新进入。");
				}
			}
		}
		private void DeletePropValues(ulong ptypeid){
			dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.ExecuteNonQuerySQL(
              @"delete from ptype_ptypepropvalues 
                where profileid=@profileid and ptypeid=@ptypeid");
		}
		private IHashObjectList PrepareCheckDeletePropValues(HashObject ptype, ulong propid){
			string sql = @"select * from ptype_ptypepropvalues 
                           where profileid=@profileid and ptypeid=@ptypeid and propid=@propid {0}";
			string valuesKey = string.Format("prop{0}values", propid);
			StringBuilder valuestr=new StringBuilder();
			int valueIndex = 0;
			foreach (IHashObject v in (IList)ptype[valuesKey]){
                if (valuestr.Length > 0)
                    valuestr.Append(",");
				string paramName = "@value" + valueIndex;
				valueIndex++;
				valuestr.Append(paramName);
				dbHelper.AddParameter(paramName, v["id"]);
			}
            string where = string.Empty;
            if (valuestr.Length > 0)
            {
                where = string.Format(" and value not in ({0})", valuestr.ToString());
                where = string.Format(sql, where);
            }
            else
            {
                where = string.Format(sql, "");
            }
            dbHelper.AddParameter("profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("ptypeid", ptype["id"]);
            dbHelper.AddParameter("propid", propid);
            return dbHelper.Select(where);
		}
		private void CheckBarCode(HashObject ptype){
			ulong id = ptype.GetValue<ulong>("id");
			// Every unit with a non-empty barcode is checked against the ptype barcodes and the
			// unitprice barcodes of other products in the profile. The product's own barcodes are
			// excluded by ptypeid, so a barcode repeated within one product is not found here.
			foreach (IDictionary<string, object> u in (IList)ptype["units"]){
				string barcode = AppUtils.FetchValue<string>(u, "barcode");
				if (string.IsNullOrEmpty(barcode))
					continue;
				string sql = @"select id from ptype where profileid=@profileid and barcode=@barcode and 
                                                      deleted=0 and id<>@ptypeid limit 1
                           union all
                           select ptypeid as id from unitprice where profileid=@profileid and barcode=@barcode and 
                                                      ptypeid<> @ptypeid limit 1";
				dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
				dbHelper.AddParameter("@barcode", barcode);
				dbHelper.AddParameter("@ptypeid", id);
				IHashObjectList barCodeResult = dbHelper.Select(sql);
			    AppUtils.CheckError(barCodeResult.Count > 0, string.Format("商品条码【{0}】已存在！",barcode));
			}
		}
		private void InsertAssUnits(HashObject ptype){
			// Skips ucode 1, the base unit kept on the ptype row by FillBaseUnitInfo, and units
			// without a name. ptypeid, ucode as short, and profileid are written into the caller's
			// unit dictionaries themselves before the insert.
			foreach (IDictionary<string, object> unitinfo in (IList)ptype["units"]){
				if (AppUtils.FetchValue<short>(unitinfo, "ucode") == 1){
					continue;
				}
				if (!string.IsNullOrEmpty(AppUtils.FetchValue<string>(unitinfo, "uname"))){
					unitinfo["ptypeid"] = ptype["id"];
					unitinfo["ucode"] = AppUtils.FetchValue<short>(unitinfo, "ucode");
					unitinfo["profileid"] = AppUtils.GetProfileId();
					dbHelper.Insert("unitprice", unit_fieldNames, unitinfo);
				}
			}
		}
		public void UpdatePType(HashObject ptype) {
            //校验
            AppUtils.CheckProfileCanModify(dbHelper);
            ulong ptypeId = ptype.GetValue<ulong>("id");
            dbHelper.AddParameter("@id", ptypeId);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Only existence within the profile is checked here; unlike GetPtype, the deleted flag
            // is not filtered.
            IHashObject existing = dbHelper.SelectFirstRow(
                "select 1 from ptype where id=@id and profileid=@profileid limit 1");
            AppUtils.CheckError(existing == null, "该商品已经被删除!");
            CheckPTypeName(ptypeId, (string)ptype["fullname"]);
            CheckPTypeUserCode(ptypeId, (string)ptype["usercode"]);
            //更新
			CheckBarCode(ptype);
			// Tree fields (typeid, parid, leveal, rowindex) are not listed, so an update never
			// moves the product.
			string[] columNames = new string[]{"id","fullname","name",
                "usercode","namepy","prop1_enabled","prop2_enabled","prop3_enabled",
                "taobao_cid","unit1","standard","type","area","supplyinfo","comment",
                "preprice", "preprice2", "preprice3", "preprice4", "barcode"

			};
            FillBaseUnitInfo(ptype);
            dbHelper.Update("ptype", columNames, ptype);
			SaveAssUnitInfo(ptype);
			UpdatePropValue(ptype);
			ModifyPTypePropValues(ptype);
		}
		private void SaveAssUnitInfo(HashObject ptype){
			//辅助单位信息
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@ptypeid", ptype["id"]);
			// All auxiliary units are deleted and inserted again from "units", so units removed
			// from the list disappear.
			dbHelper.ExecuteNonQuerySQL(@"delete from unitprice  
                  where profileid=@profileid and ptypeid=@ptypeid");
			InsertAssUnits(ptype);
		}
		/// <summary>
		/// if support unit price, the unit1 field and barcode field sync with the first of unitprices 
		/// </summary>
		/// <param name="ptype"></param>
		private static void FillBaseUnitInfo(HashObject ptype){
			// With multiple units, the first entry of "units" (the base unit) supplies unit1,
			// barcode and the four prices, so the list must not be empty. Otherwise barcode is
			// cleared and prices 2 to 4 are zeroed, while preprice keeps its submitted value.
			if (ProductController.SupportOp(ProductOp.MultUnits)){
                IDictionary<string, object> unit1 = (IDictionary<string, object>)((IList)ptype["units"])[0];
				ptype["unit1"] = AppUtils.FetchValue<string>(unit1, "uname");
				ptype["barcode"] = AppUtils.FetchValue<string>(unit1, "barcode");
				ptype["preprice"] = unit1["preprice"];
				ptype["preprice2"] = unit1["preprice2"];
				ptype["preprice3"] = unit1["preprice3"];
				ptype["preprice4"] = unit1["preprice4"];
			}else{
				ptype["barcode"] = "";//enforce it to empty, because if multiple units are not supported they do not be set
				ptype["preprice2"] = 0;
				ptype["preprice3"] = 0;
				ptype["preprice4"] = 0;
			}
		}
		/// <summary>
		/// 如果商品全名重复则中断执行
		/// </summary>
		/// <param name="id"></param>
		/// <param name="fullname"></param>
		public void CheckPTypeName(ulong id, string fullname) {
			// With id 0 for a new product, every non-deleted product in the profile is compared.
			dbHelper.AddParameter("@id", id);
			dbHelper.AddParameter("@fullname", fullname);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			if (null != dbHelper.ExecuteScalerSQL(
                "select id from ptype where id<>@id and fullname=@fullname and profileid=@profileid and deleted=0 limit 1"	
            )) {
				throw new Exception("商品全名不能重复！");
			}
		}
		/// <summary>
		/// 检查商品是否存在关联
		/// </summary>
		/// <param name="ptypeid"></param>
		/// <returns></returns>
		public bool HaveRelation(ulong ptypeid){
            // An unsaved product (id 0) cannot have relations.
            if (ptypeid == 0)
                return false;
			dbHelper.AddParameter("ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject record = dbHelper.SelectFirstRow(
                "select 1 from ptype_relation where profileid=@profileid and ptypeid=@ptypeid limit 1"
            );
            return null != record;
        }
        public bool PTypeIsUsed(ulong ptypeid)
        {
            // CheckPTypeUsed gets the marker message "checkused". An exception with exactly that
            // message means the product is used; a normal return means it is not; any other
            // exception is rethrown.
            PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
            try
            {
                helper.CheckPTypeUsed(ptypeid, "checkused");
                return false;
            }
            catch (Exception exc)
            {
                if (exc.Message == "checkused")
                    return true;
                else
                    throw;
            }
        }
		public IHashObjectList ReadUnitPrices(ulong ptypeid, string type){
            // Starts from the three default slots and overlays stored rows. The ptype row supplies
            // the base unit as ucode 1 with urate 1, and unitprice supplies auxiliary units. Each
            // row fills slot ucode-1, so codes must be 1 to 3. Example: a product with one
            // auxiliary unit of ucode 2 fills slots 0 and 1, and slot 2 keeps its null rate.
            IHashObjectList unitPrices = InitUnits();
	        if (ptypeid != 0) {
                string sql = @" select * from (
                                   SELECT 1 AS ucode,unit1 AS uname,1 AS urate,barcode,preprice,preprice2,preprice3,preprice4,recprice,recprice1,minprice 
                                      FROM ptype p WHERE id=@ptypeid and profileid=@profileid
                                   UNION
                                    SELECT ucode,uname,urate,barcode,preprice,preprice2,preprice3,preprice4,recprice,recprice1,minprice 
                                    FROM unitprice WHERE profileid=@profileid and ptypeid=@ptypeid
                                    ) a order by ucode";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@ptypeid", ptypeid);
                IHashObjectList ret = dbHelper.Select(sql); ;
                foreach(HashObject v in ret){
					int ucode = v.GetValue<int>("ucode");
					unitPrices[ucode - 1]["ucode"] = v["ucode"];
					unitPrices[ucode - 1]["urate"] = v["urate"];
					unitPrices[ucode - 1]["uname"] = v["uname"];
					unitPrices[ucode - 1]["barcode"] = v["barcode"];
					unitPrices[ucode - 1]["preprice"] = v["preprice"];
					unitPrices[ucode - 1]["preprice2"] = v["preprice2"];
					unitPrices[ucode - 1]["preprice3"] = v["preprice3"];
					unitPrices[ucode - 1]["preprice4"] = v["preprice4"];
					unitPrices[ucode - 1]["recprice1"] = v["recprice1"];
					unitPrices[ucode - 1]["recprice"] = v["recprice"];
					unitPrices[ucode - 1]["minprice"] = v["minprice"];
				}
			}
			return unitPrices;
		}
		private IHashObject GetUsedUCode(ulong ptypeid){
			// Collects the distinct unit codes used by this product in sale, purchase, other,
			// bakdlyorder and promodly rows. The result is a HashObject used as a set: keys are
			// the codes as strings and values are null. UNION already removes duplicates across
			// the tables before Add sees them.
			IHashObject ucodes = new HashObject();
			dbHelper.AddParameter("@ptypeid", ptypeid);
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList dtable = dbHelper.Select(
                @" 
                    SELECT DISTINCT unit FROM dlysale WHERE profileid=@profileid AND ptypeid=@ptypeid
                    UNION
                    SELECT DISTINCT unit FROM dlybuy WHERE profileid=@profileid AND ptypeid=@ptypeid
                    UNION
                    SELECT DISTINCT unit FROM dlyother WHERE profileid=@profileid AND ptypeid=@ptypeid
                     UNION
                     SELECT DISTINCT unit FROM bakdlyorder WHERE profileid=@profileid AND ptypeid=@ptypeid
                     UNION
                     SELECT DISTINCT ucode as unit FROM promodly WHERE profileid=@profileid AND ptypeid=@ptypeid"
            );
			foreach (HashObject unit in dtable){
				ucodes.Add(unit["unit"].ToString(), null);
			}
			return ucodes;
		}
		private IHashObjectList InitUnits(){
			// Three fixed slots: the base unit with rate 1, and two auxiliary units whose rate
			// stays null until stored data fills it.
			string[] fileds = new string[] { "ucode", "urate", "itemname" };
			IHashObjectList infoList = new HashObjectList();
			infoList.Add(new HashObject(fileds, new object[] { 1, 1, "基本单位" }));
			infoList.Add(new HashObject(fileds, new object[] { 2, null, "辅助单位1" }));
			infoList.Add(new HashObject(fileds, new object[] { 3, null, "辅助单位2" }));
			return infoList;
		}
		internal bool CheckCanModify(ulong ptypeid, int ucode){
			// Returns false as soon as any of the five bill tables has a row for this product with
			// this unit code, and true otherwise.
			bool canModify = true;
			string sql = @" select 1 from bakdly where profileid=@profileid and ptypeid=@ptypeid and unit=@ucode union
                                select 1 from bakdlyorder where profileid=@profileid and ptypeid=@ptypeid and unit=@ucode union
                                select 1 from dlysale where profileid=@profileid and ptypeid=@ptypeid and unit=@ucode union
                                select 1 from dlybuy where profileid=@profileid and ptypeid=@ptypeid and unit=@ucode union
                                select 1 from dlyother where profileid=@profileid and ptypeid=@ptypeid and unit=@ucode";
			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@ptypeid", ptypeid);
			dbHelper.AddParameter("@ucode", ucode);
			IHashObject result = dbHelper.SelectFirstRow(sql);
			if (result != null)
				canModify = false;
			return canModify;
		}
	}
}
