/*
 * Lists online-store items beside the local product links saved in ptype_relation, and saves the
 * user's choices back, creating local products for items marked for download. QueryData loads the
 * saved links and gives each one a key made from item id, pids and vids. It then optionally pulls
 * the store's item list and appends only items whose key is not already saved, filling property
 * flags from the profile's ptype_taobaoclass rows. Save runs in one transaction: it deletes every
 * link for the profile, creates or reuses parent products for seller categories, then inserts a
 * product (once per name) with its property values and a link row for each row it keeps. Per-row
 * errors are collected, and any error rolls back the whole transaction.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;
using Narnia.TaoBaoApis;
using Carpa.Web.Script;
using Carpa.Logging;
using Carpa.Web.Collections;
using Top4Net;
using Narnia.BaseInfo;

namespace Narnia.EShop
{
    /// <summary>
    /// 淘宝产品关系的帮助类
    /// </summary>
    public class PtypeRelationHelperTemp
    {
        /// <summary>
        /// Shared by every method here; Save passes it to each insert so that a single commit or
        /// rollback covers them all. Parameters are added to it just before each query that uses
        /// them.
        /// </summary>
        private DbHelper dbHelper = null;

        public PtypeRelationHelperTemp(DbHelper DbHelper)
        {
            dbHelper = DbHelper;
        }

        /// <summary>
        /// 获取所有宝贝列表
        /// </summary>
        /// <returns></returns>
        public IHashObjectList GetTaoBaoItems()
        {
            // Uses the store API of the current session and asks for the full product list,
            // passing empty strings for both arguments.
            IEshopApi eshopApi = AppUtils.CurrentEShopApi;
            return eshopApi.DownAllProducts("", "");
        }

        /// <summary>
        /// Returns the saved links first, then new store items. With loadTaoBao false, the store is
        /// queried only when no link is saved yet; with true, it is always queried.
        /// </summary>
        public IHashObjectList QueryData(bool loadTaoBao)
        {
            var dataList = LoadPTypeRelations(dbHelper, "");

            HashObject excludeItems = new HashObject();
            string itemKey;
            foreach (var item in dataList)
            {
                // Example: iid 123, pids "1627207", vids "28341" gives "123_1627207_28341". An
                // item without SKUs gives "123__".
                itemKey = GetTaobaoItemKey(item.GetValue<string>("taobao_iid"),
                    item.GetValue<string>("taobao_pids"), item.GetValue<string>("taobao_vids"));
                item["taobao_item_key"] = itemKey;
                // Used only as a set of keys; the null value is never read.
                excludeItems[itemKey] = null;
            }

            #region 从淘宝读取商品
            if (dataList.Count == 0 || loadTaoBao) //第二种情况，一般要在点击“重新下载”按钮时发生
            {
                // A second helper on the same dbHelper, used only to reach the store API.
                PtypeRelationHelperTemp helper = new PtypeRelationHelperTemp(dbHelper);
                IHashObjectList saleItems = helper.GetTaoBaoItems();
                // Loaded once before the loop, so each item's category is found with an in-memory
                // search on taobao_cid.
                var ptypeClass = GetPTypeClass(dbHelper);

                ulong profileId = AppUtils.GetProfileId();

                // If the store returns no list, only the saved links come back.
                if (saleItems == null) return dataList;
                Log.Info("开始准备显示到界面上的商品数为：" + saleItems.Count);
                foreach (HashObject row in saleItems)
                {
                    string taobao_pids = string.Empty;
                    string taobao_vids = string.Empty;
                    // Example: "_1627207_28341_20509_28315" is trimmed and split into four parts,
                    // and the pairs give pids "1627207,20509" and vids "28341,28315". The i + 1
                    // bound drops an unpaired last part.
                    if (row.GetValue<string>("skustr") != "")
                    {
                        string[] skuArr = row.GetValue<string>("skustr").
                            TrimStart('_').Split('_');
                        for (int i = 0; i + 1 < skuArr.Length; i = i + 2)
                        {
                            taobao_pids += skuArr[i] + ",";
                            taobao_vids += skuArr[i + 1] + ",";
                        }
                        taobao_pids = taobao_pids.TrimEnd(',');
                        taobao_vids = taobao_vids.TrimEnd(',');
                    }

                    string taobao_iid = row.GetValue<string>("num_iid");
                    itemKey = GetTaobaoItemKey(taobao_iid, taobao_pids, taobao_vids);
                    // Items that already have a saved link are skipped so they are not listed
                    // twice.
                    if (excludeItems.ContainsKey(itemKey)) //排除掉维护过的商品
                    {
                        Log.Debug("排除了：" + itemKey);
                        continue;
                    }

                    long taobao_cid = row.GetValue<long>("cid");
                    HashObject data = new HashObject();
                    data["taobao_item_key"] = itemKey; 
                    data["taobao_title"] = row.GetValue<string>("name");
                    data["taobao_iid"] = taobao_iid;
                    data["taobao_pids"] = taobao_pids;
                    data["taobao_vids"] = taobao_vids;
                    // New rows start unchecked with unit code 1 and linktype 0. Save writes no
                    // link for them unless the user sets a link type or marks them for download.
                    data["ucode"] = 1;
                    data["checked"] = false;
                    data["taobao_cid"] = taobao_cid;
                    data["taobao_cname"] = row["cname"];
                    data["ptype_suiter_id"] = 0;
                    data["linktype"] = 0;
                    data["pname"] = "";
                    data["profileid"] = profileId;
                    // Only the first of the item's seller categories is kept; see
                    // GetTaobaoSellercid.
                    data["taobao_sellercid"] = GetTaobaoSellercid(row.GetValue<string>("sellercids", string.Empty));
                    data["taobao_sellercname"] = row["sellercname"];
                    data["taobao_activeskus"] = row["activesku"];

                    // Store name and id come from the session entry stored under
                    // "currentEshopInfo".
                    HashObject currentEshopInfo = (HashObject)AppUtils.CurrentSession["currentEshopInfo"];
                    data["eshopname"] = currentEshopInfo["fullname"]; //在读取配置时设置网点的名称和ID
                    data["eshopid"] = currentEshopInfo["id"];
                    
                    // allowset is true only when the item's category has a row in
                    // ptype_taobaoclass. Otherwise the property flags and names are left unset.
                    var ptypeClassRow = ptypeClass.Find("taobao_cid", taobao_cid);
                    if (ptypeClassRow != null)
                    {
                        data["allowset"] = true;
                        data["prop1_enabled"] = ptypeClassRow["prop1_enabled"];
                        data["prop2_enabled"] = ptypeClassRow["prop2_enabled"];
                        data["prop3_enabled"] = ptypeClassRow["prop3_enabled"];
                        data["propnames"] = GetEnabledPropNames(ptypeClassRow);
                    }
                    else
                    {
                        data["allowset"] = false;
                        data["status"] = "";
                    }
                    dataList.Add(data);
                }
            }
            #endregion

            Log.Info("最后显示到界面上的商品数为：" + dataList.Count);
            return dataList;
        }

        /// <summary>
        /// Joins the titles of enabled properties 1 to 3 with '、'. Example: with prop1 and prop3
        /// enabled the result is "title1、title3"; with none enabled it is "".
        /// </summary>
        private string GetEnabledPropNames(IHashObject ptypeClass)
        {
            StringBuilder sb = new StringBuilder();
            for (ulong i = 1ul; i <= 3ul; i++)
            {
                string propEnabled = string.Format("prop{0}_enabled", i);
                bool enabled = ptypeClass.GetValue<bool>(propEnabled);
                if (enabled)
                {
                    if (sb.Length > 0) sb.Append('、');
                    string propTitle = AppUtils.PTypePropInfos.GetPropTitle(i);
                    sb.Append(propTitle);
                }
            }
            return sb.ToString();
        }
        
        /// <summary>
        /// 从数据库中读取数据
        /// </summary>
        /// <returns></returns>
        public IHashObjectList LoadPTypeRelations(DbHelper dbHelper, string elseCondition)
        {
            // The query gives linktype 1 when ptypeid is non-zero and 2 otherwise, and
            // ptype_suiter_id takes whichever id is set. The name comes from the product or the
            // suite. For ucode 1 the unit is unit1 with rate 1; otherwise both come from
            // unitprice. Suites get 0 for all property flags. elseCondition is appended as raw SQL
            // after the where clause, so it must begin with a connector such as "and".
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string sql = @"select 
                   r.*,es.fullname eshopname,
                   if(r.ptypeid != 0, 1, 2) as linktype,
                   if(r.ptypeid!=0, r.ptypeid, r.suiteid) as ptype_suiter_id, 
                   IFNULL(p.fullname, s.name) as pname,
                   if(r.ptypeid!=0, if(r.ucode=1, p.unit1, u.uname), '') as ptypeunit,
                   cast(if(r.ptypeid!=0, if(r.ucode=1, 1, u.urate), 1) as decimal(18,4)) as urate,
                   ifnull(p.prop1_enabled, 0) prop1_enabled, 
                   ifnull(p.prop2_enabled, 0) prop2_enabled,
                   ifnull(p.prop3_enabled, 0) prop3_enabled,
                   1 as allowset
                 from ptype_relation r
                   left join ptype p on r.ptypeid=p.id
                   left join ptype_suite s on r.suiteid=s.id
                   left join unitprice u on u.ptypeid=r.ptypeid and r.ucode=u.ucode
                   left join eshop es on r.eshopid=es.id
                 where r.profileid=@profileid ";
            // Changes the '' empty literal in the unit column to "".
            sql = sql.Replace('\'', '"');
            if (!string.IsNullOrEmpty(elseCondition)) sql += elseCondition;
            var list = dbHelper.Select(sql);
            foreach (var row in list)
            {
                // Property names are computed per row from the joined prop flags.
                row["propnames"] = GetEnabledPropNames(row);
            }
            return list;
        }

        /// <summary>
        /// Returns every category setting row of the current profile.
        /// </summary>
        private IHashObjectList GetPTypeClass(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select("select * from ptype_taobaoclass where profileid=@profileid");
        }

        private string GetTaobaoItemKey(string taobao_iid, string taobao_pids, string taobao_vids)
        {
            return string.Format("{0}_{1}_{2}", taobao_iid, taobao_pids, taobao_vids);
        }

        /// <summary>
        /// 保存商品对应关系，勾选下载的商品会新建为商品
        /// </summary>
        /// <param name="dataList"></param>
        public IHashObjectList Save(IHashObjectList dataList)
        {
            // Everything below runs inside one transaction, including removal of all existing
            // links. The link table is rebuilt from dataList, so a row that is left out, or that
            // has linktype 0 and is not marked for download, has no link after commit.
            dbHelper.BeginTransaction();
            try
            {
                // Deleting first lets every kept row be inserted again without duplicates.
                DeletePTypeRelations();

                //1.准备数据
                IHashObject sellercidList = GetDownloadSellercids(dataList);
                // Seller-category products must exist before SetParentPTypeInfo reads their ids
                // and type ids into each downloaded row's parid and partypeid.
                var sellercat_ptypeList = DownloadSellercats(dataList, sellercidList);
                SetParentPTypeInfo(dataList, sellercat_ptypeList);

                HashObjectList errorItems = new HashObjectList();
                //商品使用的淘宝授权读取的信息是依赖与当前商品所对应的类目属性的

                Dictionary<string, string> dnPName = new Dictionary<string, string>();
                // dnPName maps a product name to the id of the product created for it. Rows
                // sharing a pname, such as several SKUs of one item, reuse that product, and only
                // the first row inserts the product and its property values.
                foreach (HashObject data in dataList)
                {
                    try
                    {
                        int linktype = data.GetValue<int>("linktype");
                        string pName = data.GetValue<string>("pname");
                        // != 0:依赖于商品，服务或者虚拟宝贝（以前叫套装）
                        if (data.GetValue<bool>("download")) //下载出的
                        {
                            // A downloaded row always links to a product, never to a suite.
                            data["linktype"] = 1;
                            if (!dnPName.ContainsKey(pName))
                            {
                                HashObject ptype = new HashObject();
                                ptype = InsertPtype(dbHelper, data, false);
                                string ptypeid = ptype["id"].ToString();
                                dnPName.Add(pName, ptypeid);

                                //根据pid,vid把数据插入到ptype_ptypepropvalues表中
                                InsertPtypeValues(dbHelper, ptype, (string)data["taobao_activeskus"]);

                                // The relation insert reads the new id from ptype_suiter_id.
                                data["ptype_suiter_id"] = ptypeid;
                                //下载时加入子类或父类
                                InsertPtype_Relation(dbHelper, data);
                            }
                            else
                            {
                                data["ptype_suiter_id"] = dnPName[pName];
                                //下载时加入子类或父类
                                InsertPtype_Relation(dbHelper, data);
                            }
                            // Marks the row in the caller's list as handled.
                            data["download"] = false;
                            data["status"] = "";
                        }
                        else if (linktype > 0)
                        {
                            // Rows not marked for download keep their chosen product (1) or suite
                            // (2) link.
                            InsertPtype_Relation(dbHelper, data);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching per row lets the remaining rows run, so all failures are
                        // reported together. Known database messages are reworded into shorter
                        // Chinese text.
                        Log.Debug("下载商品时出错", ex);
                        HashObject error = new HashObject();
                        error["pname"] = data["pname"];
                        error["msg"] = ex.Message.Replace("商品全名不能重复", "商品名称已存在");
                        error["msg"] = error["msg"].ToString().Replace("商品编码不能重复", "商品编码已存在");
                        error["msg"] = error["msg"].ToString().Replace("Data too long for column 'Name' at row 1", "商品名称太长");
                        errorItems.Add(error);
                    }
                }

                // Commits only when no row failed; one failure undoes every row, including the
                // deletion.
                if (errorItems.Count == 0) dbHelper.CommitTransaction();
                else dbHelper.RollbackTransaction();

                return errorItems;
            }
            catch
            {
                // Failures outside the per-row loop, such as the deletion or seller-category
                // preparation, also roll back and are rethrown.
                dbHelper.RollbackTransaction();
                throw;
            }
        }

        /// <summary>
        /// Removes every link of the current profile; Save calls it inside its transaction.
        /// </summary>
        private void DeletePTypeRelations()
        {
            string sql = "delete from ptype_relation where profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(sql);
        }
       
        /// <summary>
        /// 创建卖家自定义类目
        /// </summary>
        /// <returns>卖家自定义类目对应的商品，没有则建</returns>
        private Dictionary<string, IHashObject> DownloadSellercats(IHashObjectList dataList, IHashObject sellercidList)
        {
            // Keeps only seller categories with a cid that is used by a downloaded row. For each
            // one it reuses a non-deleted product with the same full name, after CheckPTypeUsed is
            // run with a message about ordinary-product use. Otherwise it creates a class product
            // at the top level (partypeid "00000", parid 0).
            IEshopApi eshopApi = AppUtils.CurrentEShopApi;
            IHashObjectList sellercats = eshopApi.GetSellerClass(eshopApi.VisitorNick); //直接读取到列表中了
            Dictionary<string, IHashObject> sellercat_ptypeList = new Dictionary<string, IHashObject>();
            foreach (IHashObject sellercat in sellercats)
            {
                string cid = AppUtils.FetchValue<string>(sellercat, "cid"); //卖家自定义类目
                if (string.IsNullOrEmpty(cid))
                {
                    continue;
                }
                //如果的cid在dataList中没有则不加入
                if (!sellercidList.ContainsKey(cid))
                {
                    continue;
                }
                dbHelper.AddParameter("@name", sellercat["name"]); //卖家类目名称
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObject ptype = dbHelper.SelectFirstRow("select * from ptype where fullname = @name and profileid=@profileid and deleted=0 ");
                if (ptype != null) //如果已存在返回已有的id
                {
                    ulong ptypeid = ptype.GetValue<ulong>("id");
                    //检查是否被用做普通商品
                    string messageTemplate = string.Format(
                        "卖家类目【{0}】在商品信息中已经存在，并且已被当做普通商品使用，下载失败！请重命名该商品再下载。", sellercat["name"]);
                    PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                    helper.CheckPTypeUsed(ptypeid, messageTemplate);

                    // Dictionary.Add throws if the store lists the same cid twice.
                    sellercat_ptypeList.Add(cid, ptype);
                }
                else //新建
              {
                    HashObject data = new HashObject();
                    data["pname"] = sellercat["name"];
                    data["pic_url"] = AppUtils.FetchValue<string>(sellercat,"pic_url");
                    data["partypeid"] = "00000";
                    data["parid"] = 0;
                    ptype = InsertPtype(dbHelper, data, true);
                    sellercat_ptypeList.Add(cid, ptype);
                }
            }
            return sellercat_ptypeList;
        }

        /// <summary>
        /// Downloaded rows whose seller category has a product are placed under it; all other
        /// downloaded rows go to the top level.
        /// </summary>
        private void SetParentPTypeInfo(IHashObjectList dataList, Dictionary<string, IHashObject> sellercat_ptypeList)
        {
            foreach (HashObject data in dataList)
            {
                if (data.GetValue<bool>("download")) //下载出的
                {
                    string sellercid = data.GetValue<string>("taobao_sellercid");
                    if (sellercat_ptypeList.ContainsKey(sellercid)) //已有预先设置了的庄家类目
                    {
                        IHashObject parentPType = sellercat_ptypeList[sellercid];
                        data["parid"] = parentPType["id"];
                        data["partypeid"] = parentPType["typeid"];
                    }
                    else
                    {
                        data["parid"] = 0ul;
                        data["partypeid"] = "00000";
                    }
                }
            }
        }

        /// <summary>
        /// Example: ",12,34," gives "12". An input of "" or a first category of "-1" gives "0".
        /// </summary>
        private string GetTaobaoSellercid(string sellercids)
        {
            string[] ss = sellercids.Trim(',').Split(',');
            string sellercid = ss[0];
            if (sellercid == "" || sellercid == "-1") return "0";
            else return sellercid;
        }

        /// <summary>
        /// 获取要下载的商品的所有自定义类目
        /// </summary>
        private IHashObject GetDownloadSellercids(IHashObjectList dataList)
        {
            // Builds a set of the seller category ids of downloaded rows, skipping empty ones.
            HashObject sellercidList = new HashObject();
            foreach (HashObject data in dataList)
            {
                if (data.GetValue<bool>("download")) //下载出的
                {
                    string sellercid = data["taobao_sellercid"].ToString();
                    if (string.IsNullOrEmpty(sellercid))
                    {
                        continue;
                    }
                    sellercidList[sellercid] = null;
                }
            }
            return sellercidList;
        }

        /// <summary>
        /// 插入商品属性值表
        /// 如果在activeskus中有默认值，就用该值
        /// 没有就取默认的属性编码
        /// </summary>
        /// <param name="ptype"></param>
        /// <param name="activeSkus"></param>
        private void InsertPtypeValues(DbHelper dbHelper, IHashObject ptype, string activeSkus)
        {
            //已经启用的属性ID
            IHashObject propIds = GetEnabledPropIds(ptype);
            // If the product has no enabled property, nothing is written.
            if (propIds.Count == 0) return;

            if (!string.IsNullOrEmpty(activeSkus))
            {
                #region 如果有默认值
                // Each entry gives pid and vid before the ':'. For "20000_21766:82925806", pid is
                // 20000 and vid is 21766, and the part after ':' is not used.
                string ptypeid = ptype.GetValue<string>("id");
                //skus的格式类似于：20000_21766:82925806;20000_21765:699333323;20000_21764:816653622
                string[] skus = activeSkus.Split(';');
                HashObject propertyValuesByKey = TaoBaoPropertyHelper.GetPropertyValuesByKey();
                foreach(string pv in skus)
                {
                    string[] arr = pv.Split('_');
                    string pid = arr[0];
                    string vid = arr[1].Split(':')[0];
                    //从类目属性中取得类目属性ID
                    var taobaoPropertyValue = TaoBaoPropertyHelper.GetPropertyValue(pid, vid); 
                    // These unboxing casts need the stored values to be ulong. The value id comes
                    // from propertyValuesByKey under "pid_vid".
                    ulong propId = (ulong)taobaoPropertyValue["propid"];
                    string key = string.Format("{0}_{1}", pid, vid);
                    ulong valueid = (ulong)propertyValuesByKey[key];

                    InsertPtypePropValues(dbHelper, ptypeid, propId, valueid);
                    // propIds keys are "1" to "3", so only a property index in that range is
                    // removed here.
                    propIds.Remove(propId.ToString());//剩下的就是没有默认值的
                }
                #endregion
            }

            // Properties without a value from the SKUs get their category default.
            if (propIds.Count > 0) AddDefaultValue(dbHelper, ptype, propIds);
        }

        /// <summary>
        /// For each remaining property index, looks up the default value for the product's
        /// taobao_cid and inserts it. taobao_cid was copied onto the product by InsertPtype.
        /// </summary>
        private static void AddDefaultValue(DbHelper dbHelper, IHashObject ptype, IHashObject enabledPropIds)
        {
            //获取该启用的属性编码也就是属性ID对应的默认属性属性值编码
            string taobao_cid = ptype.GetValue<string>("taobao_cid");
            string ptypeid = ptype.GetValue<string>("id");

            foreach (KeyValuePair<string, object> propId in enabledPropIds)
            {
                ulong cuid = DbHelper.ParseCuid(propId.Key);
                IHashObject defaultValue = EShopUtils.GetDefaultValue(dbHelper, taobao_cid, cuid);
                InsertPtypePropValues(dbHelper, ptypeid, cuid, defaultValue.GetValue<ulong>("id"));
            }
        }

        /// <summary>
        /// 获取已启用了的属性ID，也就是属性编码
        /// </summary>
        /// <returns></returns>
        public static IHashObject GetEnabledPropIds(IHashObject ptype)
        {
            // Returns a key per enabled property index, "1" to "3"; values are null.
            IHashObject propIds = new HashObject();
            for (ulong i = 1ul; i <= 3ul; i++)
            {
                string propEnabled = string.Format("prop{0}_enabled", i);
                if (ptype.GetValue<bool>(propEnabled)) propIds.Add(i.ToString(), null);
            }
            return propIds;
        }

        /// <summary>
        /// Writes one product-property value row with a fresh id for the current profile.
        /// </summary>
        public static void InsertPtypePropValues(DbHelper dbHelper, string ptypeid, ulong propId, ulong value)
        {
            HashObject data = new HashObject();
            data["id"] = DbHelper.NewCuid();
            data["ptypeid"] = ptypeid;
            data["propid"] = propId;
            data["profileid"] = AppUtils.GetProfileId();
            data["value"] = value;
            dbHelper.Insert("ptype_ptypepropvalues", data);
        }

        /// <summary>
        /// 插入商品对应关系
        /// </summary>
        /// <param name="dbHelper"></param>
        /// <param name="data"></param>
        private void InsertPtype_Relation(DbHelper dbHelper, IHashObject data)
        {
            // Copies the store fields of the row; ucode falls back to 1 when absent.
            HashObject temp = new HashObject();
            temp["taobao_iid"] = data["taobao_iid"];
            temp["taobao_cid"] = data["taobao_cid"];
            temp["taobao_cname"] = data["taobao_cname"];
            temp["taobao_sellercid"] = data["taobao_sellercid"];
            temp["taobao_sellercname"] = data["taobao_sellercname"];
            temp["taobao_title"] = data["taobao_title"];
            temp["taobao_pids"] = data["taobao_pids"];
            temp["taobao_vids"] = data["taobao_vids"];
            temp["taobao_activeskus"] = data["taobao_activeskus"];
            temp["ucode"] = data.GetValue<int>("ucode", 1);
            temp["eshopid"] = data["eshopid"];

            temp["ptypeid"] = 0;
            temp["suiteid"] = 0;
            // linktype "1" fills ptypeid, and any other value fills suiteid. Example: linktype 2
            // with ptype_suiter_id 55 gives ptypeid 0 and suiteid 55.
            ulong ptype_suiter_id = data.GetValue<ulong>("ptype_suiter_id");
            if (data["linktype"].ToString() == "1") temp["ptypeid"] = ptype_suiter_id;
            else temp["suiteid"] = ptype_suiter_id;

            temp["profileid"] = AppUtils.GetProfileId();
            dbHelper.Insert("ptype_relation", temp);
        }

        /// <summary>
        /// Builds a product with blank text fields and one unit (ucode 1, rate 1). isClass true is
        /// for seller-category products and skips the category lookup. Item products take their
        /// property flags and taobao_cid from the ptype_taobaoclass row of their category.
        /// </summary>
        private HashObject InsertPtype(DbHelper dbHelper, IHashObject data, bool isClass)
        {
            HashObject ptype = new HashObject();
            string fullname = (string)data["pname"];
            ptype["fullname"] = fullname;
            ptype["usercode"] = GetNextUserCode(); //设为用户编码
            ptype["pic_url"] = AppUtils.FetchValue<string>(data,"pic_url");
            // Short name is the first four characters: "ABCDEFG" gives "ABCD".
            ptype["name"] = fullname.Substring(0, Math.Min(4, fullname.Length)); //保存的时候会与全名不同
            string aliasPy = AppUtils.GetPinyinCode((string)data["pname"]);
            // The pinyin code is cut to 30 characters.
            ptype["namepy"] = aliasPy.Substring(0, Math.Min(30, aliasPy.Length)); //长度最长设为30
            ptype["unit1"] = "";
            ptype["standard"] = "";
            ptype["type"] = "";
            ptype["area"] = "";
            ptype["supplyinfo"] = "";
            ptype["comment"] = "";
            ptype["preprice"] = 0;

            HashObjectList units = new HashObjectList();
            HashObject unit = new HashObject();
            unit["ucode"] = 1;
            unit["urate"] = 1;
            unit["uname"] = "";
            unit["barcode"] = "";
            unit["preprice"] = 0;
            unit["preprice2"] = 0;
            unit["preprice3"] = 0;
            unit["preprice4"] = 0;
            unit["weight"] = 0;
            
            units.Add(unit);
            ptype["units"] = units;
            ptype["prop1_enabled"] = 0;
            ptype["prop2_enabled"] = 0;
            ptype["prop3_enabled"] = 0;
            ptype["taobao_cid"] = 0;
            ptype["taobao_cid1"] = 0;
            ptype["taobao_cid2"] = 0;
            ptype["taobao_cid3"] = 0;
            ptype["createtype"] = 1; //这里允许商品添加的商品可以修改编号,第一个是：Narnia-TaoBao
            if (!isClass)
            {
                //先准备下面需要的数据
                IHashObject ptypeClass = new HashObject();
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@cid", data["taobao_cid"].ToString());
                ptypeClass =
                    dbHelper.SelectFirstRow("select * from ptype_taobaoclass where profileid=@profileid and taobao_cid=@cid");

                HashObject taobaoPropValues = TaoBaoPropertyHelper.GetPropertyById(); //根据属性ID获取淘宝的主值列表
                // The category row supplies the three flags and taobao_cid below. The missing-row
                // case goes to CheckError with a message naming the item and its category.
                AppUtils.CheckError(ptypeClass == null, string.Format(
                    "网店商品【{0}】对应淘宝类目【{1}】未在指定范围中，下载失败！", fullname, data["taobao_cname"]));
                ptype["prop1_enabled"] = ptypeClass["prop1_enabled"];
                ptype["prop2_enabled"] = ptypeClass["prop2_enabled"];
                ptype["prop3_enabled"] = ptypeClass["prop3_enabled"];
                ptype["taobao_cid"] = ptypeClass["taobao_cid"];
            }

            PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
            // The parent type id is passed twice to InsertPType.
            string ptypeid = data["partypeid"].ToString();
            ulong parid = data.GetValue<ulong>("parid");
            try
            {
                helper.InsertPType(ptype, ptypeid, parid, ptypeid);
            }
            catch (Exception ex)
            {
                // Seller-category products share the full-name space with item products, so the
                // message names both.
                if (ex.Message.Contains("商品全名不能重复"))
                    throw new Exception("商品全名及买家类目名称不能重复，请修改后再下载！");
                else
                    throw;
            }
            return ptype;
        }

        private string GetNextUserCode()
        {
            // The counter is stored as "p" plus a number; the default "p0" gives "p1", and "p41"
            // gives "p42". The new value is saved through a separate helper, not the one passed to
            // Save.
            long len = Convert.ToInt64(AppUtils.GetSysData("ptypeUserCode", "p0").Replace("p", "")) + 1;
            using (DbHelper dbh = AppUtils.CreateDbHelper())
            {
                AppUtils.SetSysData(dbh, "ptypeUserCode", "p" + len);
            }
            return "p" + len;
        }

    }
}
