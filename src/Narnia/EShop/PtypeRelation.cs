/*
 * Reads, deletes and saves the mappings in ptype_relation between store items, keyed by iid, pids
 * and vids, and local products or suites, filtered by the logged-in profile. Each statement first
 * registers its named parameters on the DbHelper, then executes. QueryData turns RelationParam
 * filters into extra WHERE clauses for LoadPTypeRelations. That method joins the product, suite,
 * unit and store tables and adds link type, name, unit and property titles to each row.
 * SaveSetting walks edited rows and inserts a relation, repoints it or switches it to a suite.
 * TaobaoPtypesParams carries filters for listing store items.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Text;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using NarniaUtils;

namespace Narnia.EShop
{
    /// <summary>
    /// 网店对应关系管理类
    /// </summary>
    public class PtypeRelationHelper
    {
        /// <summary>
        /// Supplied by the caller, who also owns any transaction. SaveSetting runs inside the
        /// page's transaction.
        /// </summary>
        DbHelper dbHelper;
        #region 对方对应关系
        #region 删除已经定义的对应关系

        public PtypeRelationHelper(DbHelper DbHelper)
        {
            this.dbHelper = DbHelper;
        }

        public void DelRelation(HashObject data)   //删除已经存在的对应关系
        {
            // All three key parts must match, so one call removes only the relation for that exact
            // item and property combination.
            string sqlDel = @"delete from ptype_relation where taobao_iid=@iid and taobao_pids = @pids and taobao_vids = @vids and profileid=@profileid";
            dbHelper.AddParameter("@iid", data["taobao_iid"]);
            dbHelper.AddParameter("@pids", data["taobao_pids"]);
            dbHelper.AddParameter("@vids", data["taobao_vids"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(sqlDel);
        }
        #endregion

        //查询已经定义的对应关系
        public IHashObjectList QueryData(RelationParam queryParams)
        {
            // Each filter appends an AND clause after the base WHERE. Title and category use LIKE
            // with the pattern built by GetLikeStr.
            string condition = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.taobao_title))
            {
                dbHelper.AddParameter("@taobao_title", AppUtils.GetLikeStr(queryParams.taobao_title));
                condition += " and r.taobao_title like @taobao_title";
            }
            if (!string.IsNullOrEmpty(queryParams.taobao_cname))  //插叙特定的商品分类
            {
                dbHelper.AddParameter("@taobao_cname", AppUtils.GetLikeStr(queryParams.taobao_cname));
                condition += " and r.taobao_cname like @taobao_cname";
            }
            if (queryParams.taobao_iid.Count > 0)  //若指定了查询列iid.数量大于0，则搜索特定商品，构建查询SQL 
            {
                // One parameter per iid keeps values out of the SQL text: three iids give in
                // (@taobao_iid0,@taobao_iid1,@taobao_iid2).
                List<string> iidParams = new List<string>();
                for (int i = 0; i < queryParams.taobao_iid.Count; i++)
                {
                    string paramName = "@taobao_iid" + i;
                    dbHelper.AddParameter(paramName, queryParams.taobao_iid[i]["iid"]);
                    iidParams.Add(paramName);
                }
                condition += string.Format(" and r.taobao_iid in ({0})",
                    string.Join(",", iidParams.ToArray()));
            }
            // The store filter is added on every call, so results always come from a single store.
            condition += " and r.eshopid = @eshopid ";  //分网店查询
            dbHelper.AddParameter("@eshopid", queryParams.eshopId);

            var list = LoadPTypeRelations(dbHelper, condition);
            HashObject havedPtypes = new HashObject();
            foreach (HashObject item in list)
            {
                // Same iid_pids_vids format as the download source, so the page's update methods
                // find these rows by key.
                var taobao_item_key = GetTaobaoItemKey(item.GetValue<string>("taobao_iid"), item.GetValue<string>("taobao_pids"), item.GetValue<string>("taobao_vids"));
                item["taobao_item_key"] = taobao_item_key;
                havedPtypes[taobao_item_key] = null;
            }
            return list;
        }

        private string GetEnabledPropNames(IHashObject ptypeClass)
        {
            // Joins the titles of the enabled properties 1 to 3 with 、. With 1 and 3 enabled it
            // gives title1、title3; with none enabled it gives an empty string.
            StringBuilder sb = new StringBuilder();
            for (ulong i = 1; i <= 3; i++)
            {
                var field = string.Format("prop{0}_enabled", i);
                bool enabled = ptypeClass.GetValue<bool>(field);
                if (enabled)
                {
                    if (sb.Length > 0) sb.Append('、');
                    var title = AppUtils.PTypePropInfos.GetPropTitle(i);
                    sb.Append(title);
                }
            }
            return sb.ToString();
        }

        //直接从表 ptype_relation 和 ptype 中读取数据
        public IHashObjectList LoadPTypeRelations(DbHelper dbHelper, string elseCondition)
        {
            // Parameters used in elseCondition must already be registered by the caller, as
            // QueryData does before calling.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // linktype is 1 when ptypeid is set and 2 for a suite, and ptype_suiter_id carries
            // whichever id applies. ucode 1 takes the base unit at rate 1; other codes take unit
            // and rate from unitprice. Suite rows get an empty unit, rate 1 and property flags 0.
            var sql = @"select 
                   r.*,es.fullname eshopname,
                   if(r.ptypeid != 0, 1, 2) as linktype,
                   if(r.ptypeid!=0, r.ptypeid, r.suiteid) as ptype_suiter_id, 
                   IFNULL(p.fullname, s.name) as pname,p.usercode,
                   if(r.ptypeid!=0, if(r.ucode=1, p.unit1, u.uname), '') as ptypeunit,
                   cast(if(r.ptypeid!=0, if(r.ucode=1, 1, u.urate), 1) as decimal(18,4)) as urate,
                   ifnull(p.prop1_enabled, 0) prop1_enabled, 
                   ifnull(p.prop2_enabled, 0) prop2_enabled,
                   ifnull(p.prop3_enabled, 0) prop3_enabled,
                   1 as allowset,
                   r.taobao_pids,r.taobao_vids
                 from ptype_relation r
                   left join ptype p on r.ptypeid=p.id
                   left join ptype_suite s on r.suiteid=s.id
                   left join unitprice u on u.ptypeid=r.ptypeid and r.ucode=u.ucode
                   left join eshop es on r.eshopid=es.id
                 where r.profileid=@profileid ";

            // Turns every single quote in the text into a double quote, which changes the empty
            // unit literal to "".
            sql = sql.Replace('\'', '"');
            if (!string.IsNullOrEmpty(elseCondition))
                sql += elseCondition;
            var result = dbHelper.Select(sql);
            foreach (HashObject row in result)
            {
                // Property titles come from the joined product flags, so a suite row gets an empty
                // string.
                row["propnames"] = GetEnabledPropNames(row);

            }
            return result;
        }

        private string GetTaobaoItemKey(string taobao_iid, string taobao_pids, string taobao_vids)
        {
            return string.Format("{0}_{1}_{2}", taobao_iid, taobao_pids, taobao_vids);
        }

        #region 建立新对应关系

        //删除表中定义的关系
        private void DeletePTypeRelations()
        {
            // Removes every relation of the profile, across all stores.
            string sqlDel = @"delete from ptype_relation where profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(sqlDel);
        }

        /// <summary>
        /// 得到必填的属性id列表
        /// </summary>
        public static IHashObject GetEnabledPropIds(IHashObject ptype)
        {
            // Keys are 1 to 3 as strings, with null values, one for each enabled flag; callers
            // test membership by key.
            IHashObject ptypePropIds = new HashObject();
            for (ulong id = 1; id <= 3; id++)
            {
                var enableProp = string.Format("prop{0}_enabled", id);
                if (ptype.GetValue<bool>(enableProp))
                    ptypePropIds.Add(id.ToString(), null);
            }
            return ptypePropIds;
        }

        //将<组合id,选项id>的映射 插入到ptype_ptypepropvalues表中，保证唯一性
        public static void InsertPtypePropValues(DbHelper dbHelper, string ptypeid, ulong propId, ulong value)
        {
            // Existence is checked by product and value, not by propId, so a value already stored
            // for that product under any property is not inserted again.
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@value", value);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var propValues = dbHelper.SelectFirstRow(
            @"select 1 from ptype_ptypepropvalues where profileid=@profileid and ptypeid=@ptypeid and value = @value");
            if (propValues == null)
            {
                HashObject nProp = new HashObject();
                nProp["id"] = DbHelper.NewCuid();
                nProp["ptypeid"] = ptypeid;
                nProp["propid"] = propId;
                nProp["profileid"] = AppUtils.GetProfileId();
                nProp["value"] = value;
                dbHelper.Insert("ptype_ptypepropvalues", nProp);
            }
        }


        #endregion


        //保存对应关系   //已经通过对应关系对话框提交对应关系
        public void SaveSetting(HashObjectList list)
        {
            // The profile must be modifiable before any write happens.
            AppUtils.CheckProfileCanModify(dbHelper);
            ulong profileid = AppUtils.GetProfileId();              //login用户ID
            string sql = string.Empty;

            foreach (HashObject item in list)     //通过对应关系的用户列表，循环处理每一个list
            {
                // Rows without ptypeid are skipped. A ptype_suiter_id of 0 throws and stops the
                // save, and the page's transaction then rolls back what was already written.
                if (!item.ContainsKey("ptypeid")) continue;
                if (ulong.Parse(item["ptype_suiter_id"].ToString()) == 0) throw new Exception("部分网店商品未设置对应关系,请将对应关系设置完全!");
                // linktype 1 means a product link; any other value is handled as a suite link.
                if (item["linktype"].ToString() == "1")
                {
                    dbHelper.AddParameter("@profileid", profileid);   //login的用户ID
                    dbHelper.AddParameter("@iid", item["taobao_iid"]);    //对应关系中淘宝商品IDE
                    dbHelper.AddParameter("@pids", item["taobao_pids"]);
                    dbHelper.AddParameter("@vids", item["taobao_vids"]);
                    // Existence is checked by profile and the full item key, without the store.
                    var oldPType= dbHelper.SelectFirstRow("select taobao_iid from ptype_relation where profileid=@profileid and taobao_iid=@iid and taobao_pids = @pids and taobao_vids = @vids limit 1");
                    if (oldPType == null)  //数据也没有产品对应记录
                    {
                        DownLoadTaobaoPtypesHelper helper = new DownLoadTaobaoPtypesHelper(dbHelper);
                        helper.InsertPtype_Relation(dbHelper, item, ulong.Parse((item["eshopid"]).ToString()));  //insert记录到表ptype_relation 
                    }
                    else  //Update修改后的产品对应记录
                    {
                        // ptypeid is the product the row was loaded with, and ptype_suiter_id the
                        // chosen one. When they differ, the relation is repointed, and the
                        // previous product is deleted if it is not marked deleted. Any exception
                        // from that deletion is swallowed.
                        if (!((item["ptypeid"]).ToString()).Equals((item["ptype_suiter_id"]).ToString())) //如果重新选择了新的产品关系
                        {
                            sql = "update ptype_relation set ptypeid=@setid where profileid=@profileid and taobao_iid=@iid and taobao_pids = @pids and taobao_vids = @vids";
                            dbHelper.AddParameter("@profileid", profileid);
                            dbHelper.AddParameter("@setid", item["ptype_suiter_id"]);
                            dbHelper.AddParameter("@iid", item["taobao_iid"]);
                            dbHelper.AddParameter("@pids", item["taobao_pids"]);
                            dbHelper.AddParameter("@vids", item["taobao_vids"]);
                            dbHelper.ExecuteNonQuerySQL(sql);

                            sql = "select id,typeid from ptype where profileid=@profileid and id=@ptypeid and deleted=0";  //deleted等于0
                            dbHelper.AddParameter("@profileid", profileid);
                            dbHelper.AddParameter("@ptypeid", item["ptypeid"]);  //该产品原来对应的ID
                            var editType= dbHelper.SelectFirstRow(sql);   //原始产品对应记录 
                            if(editType != null)
                            {
                                try
                                {
                                    BaseInfo.PTypeListHelper helper = new BaseInfo.PTypeListHelper(dbHelper, profileid);
                                    helper.DeletePType(Convert.ToUInt64(editType["id"]), editType["typeid"].ToString());
                                }
                                catch
                                {

                                }
                            }
                        }
                        //可能修改了计价方式
                        sql = " update ptype_relation set ucode = @ucode where profileid=@profileid and taobao_iid=@iid and taobao_pids=@pids and taobao_vids=@vids";
                        // The unit code is rewritten for every existing product relation, whether
                        // or not the product changed.
                        dbHelper.AddParameter("@profileid", profileid);
                        dbHelper.AddParameter("@iid", item["taobao_iid"]);
                        dbHelper.AddParameter("@ucode", item["ucode"]);
                        dbHelper.AddParameter("@pids", item["taobao_pids"]);
                        dbHelper.AddParameter("@vids", item["taobao_vids"]);                        
                        dbHelper.ExecuteNonQuerySQL(sql);
                    }
                }
                else  //对应套件
                {
                    // Sets the suite id and zeroes ptypeid, so the next load reports linktype 2.
                    // When no relation exists yet, nothing is inserted.
                    sql = "update ptype_relation set suiteid=@setid ,ptypeid=0  where profileid=@profileid and taobao_iid=@iid and taobao_pids=@pids and taobao_vids=@vids";
                    dbHelper.AddParameter("@profileid", profileid);
                    dbHelper.AddParameter("@iid", item["taobao_iid"]);
                    dbHelper.AddParameter("@setid", item["ptype_suiter_id"]);
                    dbHelper.AddParameter("@pids", item["taobao_pids"]);
                    dbHelper.AddParameter("@vids", item["taobao_vids"]);
                    dbHelper.ExecuteNonQuerySQL(sql);
                }
            }
        }
        #endregion
    }

    [Serializable]
    public class TaobaoPtypesParams
    {
        /// <summary>
        /// Filters for the store item listing; GetListData fills eshopId, name, status and
        /// filterDownloaded.
        /// </summary>
        public ulong eshopId;
        public string eshopName;
        public string status; //库存，对应淘宝API isApproveOk
        public string name;
        public string outerId;
        public string sellerCName;  //卖家类目
        public bool filterDownloaded;
    }
}
