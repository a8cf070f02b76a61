/*
 * Serves the e-shop API from a local database instead of a remote shop service: session values
 * give the visitor nick and key, and every query runs through a DbHelper built on one configured
 * connection string. Product download reads item rows and expands each multi-SKU item into one row
 * per SKU, using the shared property map and quantity-factor ids. It then attaches category names.
 * Order download builds a filtered query and decodes each row's SKU string into prop columns, a
 * quantity factor and a skustr. It reshapes the rows into header/detail objects and splits skustr
 * into comma lists of pids and vids. Delivery and closing only rewrite the order's state column.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Taobao.Top.Api;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Response;

using System.IO;
using System.Data;
using Carpa.Web.Script;
using System.Configuration;
using System.Web;
using Narnia.EShop;
using Narnia.Entity;
using System.Collections;
using Carpa.Web.Script.Entity;
using Carpa.Entity;

using Aspose.Excel;
using Narnia;
using Narnia.Express;
namespace Narnia.TaoBaoApis{
    /// <summary>
    /// Each public member fulfils IEshopApi; some members keep no state and return fixed results,
    /// so callers get the same answer for any arguments.
    /// </summary>
    public sealed class TaoBaoTestApi : IEshopApi {
        /// <summary>
        /// Read once, when the type is first used; if the connection string name is missing from
        /// configuration, the lookup yields null and the type fails to initialise.
        /// </summary>
        static string connstr = ConfigurationManager.ConnectionStrings["taobaodata_connstr"].ConnectionString;

        public TaoBaoTestApi() {

        }

        public string VisitorNick {
            // Returns an empty string rather than null when the session holds no value; the
            // session key is read exactly as spelled here.
            get { return AppUtils.CurrentSession["visitorNnick"] == null ? "" : (string)AppUtils.CurrentSession["visitorNnick"]; }
        }

        public string VisitorSessionKey {
            get {
                // Falls back to an empty string when unset, which is also what ClearVisitorSession
                // stores, so callers cannot tell a cleared key from a never-set one.
                return AppUtils.CurrentSession["taoBaoKey"] == null ? "" : AppUtils.CurrentSession["taoBaoKey"].ToString();
            }
        }
        public string AuthUrl {
            get {
                // Plain concatenation adds no separator, so the configured base URL must already
                // end with a slash; a missing setting makes ToString throw.
                return ConfigurationManager.AppSettings["taobaoAppUrl"].ToString()+ "TaoBaoLogin.gspx";
            }
        }

        public IHashObjectList DownloadAreas() {
           // The area list comes from a file in the application's bin folder, not from a remote
           // call, and is decoded as gb2312 so Chinese names survive.
           string filepath = AppDomain.CurrentDomain.BaseDirectory + "bin\\areas.txt";
           string text = System.IO.File.ReadAllText(filepath, Encoding.GetEncoding("gb2312"));
           // The file text must have the same JSON shape as an areas_get response with "area"
           // elements, or parsing yields no usable content.
           PageList<global::Taobao.Top.Api.Domain.Area> areaList = PageList<global::Taobao.Top.Api.Domain.Area>.ParseJsonResponse("areas_get", "area", text);

           IHashObjectList result = new HashObjectList();
            // Copies five fields per area into a plain hash so callers depend only on the keys id,
            // name, parentid, type and zip.
            foreach(global::Taobao.Top.Api.Domain.Area ar in areaList.Content){
                IHashObject h = new HashObject();
                h["id"] = ar.Id;
                h["name"] = ar.Name;
                h["parentid"] = ar.Parent_Id;
                h["type"] = ar.Type;
                h["zip"] = ar.Zip;
                result.Add(h);
            }
            return result;
        }

        public IHashObjectList DownOnSaleProduct(string name,string cid,string type)
        {
           // Only the {1} placeholder appears in the template, so the name argument reaches the
           // query solely as the @name parameter wrapped in % wildcards.
           string sql=@"select id ,name ,type,cid,outer_id from items where profileid=@pid and name like @name {1} ";
            string parms="";
            // Each optional filter is appended only when non-empty; for example cid "50" with an
            // empty type gives " and cid=@cid " and no type clause.
            if (!string.IsNullOrEmpty(cid))
            {
                parms += " and cid=@cid ";
            }
            if (!string.IsNullOrEmpty(type))
            {
                parms += " and type=@type ";
            }
            sql=string.Format(sql,name,parms);
            using (DbHelper dbHepler = CreateDbHelper())
            {
                dbHepler.AddParameter("@name", "%" + name + "%");
                dbHepler.AddParameter("@pid", AppUtils.GetProfileId());
                // Parameters are added under the same conditions as their clauses, so every
                // placeholder in the final SQL has a value.
                if (!string.IsNullOrEmpty(cid))
                {
                    dbHepler.AddParameter("@cid", cid);
                }
                if (!string.IsNullOrEmpty(type))
                {
                    dbHepler.AddParameter("@type", type);
                }

                return dbHepler.Select(sql);
            }
        }

        public void ItemsDelisting(long num_iid,string eshopid,DbHelper dbHelper) {
        }

        public void ItemsListing(long num_iid,int num,string eshopid, DbHelper dbHelper) {
        }
        public void ItemsUpdataNum(long num_iid, string eshopId, int num, DbHelper dbHelpe)
        {
        }
        /// <summary>原子接口:更新一个sku对应的库存</summary>
        public void ItemsUpdateSkuQty(long num_iid, string key, int qty, string properties) {
        }
        public IHashObjectList DownAllProducts(string name,string cid)
        {    
            IHashObjectList result = new HashObjectList();
            
            // Seller categories are fetched through the session's current shop API, not
            // necessarily this instance, and are later matched against each row's cid.
            IEshopApi ea=AppUtils.CurrentEShopApi;
            
            IHashObjectList sc=ea.GetSellerClass(ea.VisitorNick);
            #region 下载程序
            // sellercids is aliased to the item's cid, so the seller-category names resolved later
            // come from the same id as the standard category.
            string sql = @"select i.id,i.id as num_iid ,i.name ,i.type,i.cid,i.cid as sellercids,
                          '' as outer_id,'' as pic_url ,proper as properties,issku,sku,'' as skustr,proper_alias as property_alias
                          from items i  
                          where i.profileid=@pid and eshop=@eshop and i.name like @name {1} ";
            string parms = "";
            if (!string.IsNullOrEmpty(cid))
            {
                parms += " and i.cid like @cid";
            }
            sql = string.Format(sql, name, parms);
            using (DbHelper dbHelper = CreateDbHelper())
            {
                dbHelper.AddParameter("@name", "%" + name + "%");
                // @cid is always added, even when the cid clause is absent; the LIKE pattern comes
                // from AppUtils.GetLikeStr.
                dbHelper.AddParameter("@cid", AppUtils.GetLikeStr(cid));
                dbHelper.AddParameter("@pid", AppUtils.GetProfileId());
                // Rows are limited to the current profile and to the shop whose nick is stored in
                // the session.
                dbHelper.AddParameter("@eshop", VisitorNick);
               
                IHashObjectList list = dbHelper.Select(sql);

                //数据组装
                IHashObject h = new HashObject();
                string ProductCode = string.Empty;
                Random rdm = new Random();
                
                //为Sku处理而准备的数据
                HashObject cids = new HashObject();
                // Properties named in this map go into targetSku and prop columns; all other
                // properties become name suffixes and skustr pairs.
                HashObject propertys = TaoBaoPropertyHelper.GetProperty();//所有类目共有的属性
                HashObjectList skuObjectList = new HashObjectList();
                HashObject qtyFactorPids = AppUtils.QtyFactorPids();
                foreach (HashObject obj in list) {
                    // Set before cloning, so every row, SKU or not, carries an activesku key.
                    obj["activesku"] = "";
                    if (obj.GetValue<bool>("issku"))
                    {
                        // The sku column holds SKUs separated by ';', each a '|'-separated list of
                        // pid:vid:name:value tokens.
                        string[] sSku = obj.GetValue<string>("sku").Split(';');
                        // Computed once per item and copied into every SKU row, so all rows of one
                        // item share the same activesku string.
                        string targetSku=GetPropertySkuStr(obj["cid"].ToString(),obj.GetValue<string>("sku"),propertys,qtyFactorPids,obj["property_alias"].ToString());
                        foreach (string s in sSku)
                        {
                            HashObject t = new HashObject();
                            // Each SKU gets its own clone, so the name and skustr suffixes added
                            // below do not leak into the item's other SKUs.
                            t =(HashObject)obj.Clone();
                            string[] sSkuProperty = s.Split('|');
                            foreach (string p in sSkuProperty)
                            {
                                //跳过数量因子属性(由于属性值附加上了因子数量，所以要特殊处理一下)
                                if (qtyFactorPids.ContainsKey(p.Split(':')[0]))
                                {
                                    continue;
                                }
                                // Looks up the SKU token inside the item's full properties string
                                // to get its value name and its pid/vid pair, skipping shared
                                // properties.
                                string[] temp = getLastSkuName(t.GetValue<string>("properties"),p,propertys);
                                t["name"] = t["name"].ToString() + temp[0];
                                t["skustr"] = t["skustr"].ToString() + temp[1];
                                
                            }
                            t["activesku"] = targetSku;

                            //无属性的情况下不需要增加下载条目
                            if(string.IsNullOrEmpty(t["skustr"].ToString())) {
                                skuObjectList.Add (t);
                                break;
                            }
                            skuObjectList.Add(t);
                        }
                  
                    }
                    else {
                        // Items without SKUs pass through unchanged as one cloned row.
                        skuObjectList.Add (obj.Clone());
                    }
                }
                foreach (HashObject obj in skuObjectList)
                {
                    
                    ProductCode = obj["outer_id"].ToString();
                    
                    // Expects a sellercat row for every item cid, because GetTaoBaoCat indexes the
                    // first result directly.
                    IHashObject catObject=GetTaoBaoCat(obj["cid"].ToString(),"");
                    obj["cname"] = catObject["name"];
                    
                    obj["sellercname"] = GetSellerCatNames(obj["cid"].ToString(),sc);
                  
                    
                    result.Add(obj);
                }
                return result;
                
                
                #endregion
            }

        }
        /// <summary>判定一个商品是否只有一个sku</summary>
        public bool ItemHaveOnlyOneSku(long iid) {
          return false;
        }

        public bool VerifyTopResponse(string callbackUrl) {
          return true;
        }
        #region 私有成员和方法
        /// <summary>获取SKU串中当前没有被处理过的属性名称值集合</summary>
        private string[] getLastSkuName(string aimstr,string proper,HashObject downLoadProperty){
            // aimstr uses the same layout as the sku column, and every token must split into at
            // least four ':' parts or indexing fails.
            string[] sSku = aimstr.Split(';');
            string[] sSkuNew=null;
            string[] result=new string[2];
            foreach (string s in sSku)
            {
                string[] sSkuProperty = s.Split('|');
                foreach (string p in sSkuProperty)
                {
                    sSkuNew = p.Split(':');
                    
                    // Tokens whose third field names a shared property are skipped, because they
                    // are reported through activesku instead.
                    if(downLoadProperty.ContainsKey(sSkuNew[2])){
                        continue;
                    }
                    // This is a substring test, so proper "10:20" matches the token "10:20:size:M"
                    // and yields ["_M", "_10_20"] when size is not a shared property.
                    if (p.Contains(proper))
                    {
                        // The array elements start as null and C# concatenates null as empty, so
                        // the first match begins with "_"; with no match both stay null and the
                        // caller's strings stay unchanged.
                        result[0] = result[0] + "_" + sSkuNew[3];
                        result[1] = result[1] + "_" + sSkuNew[0] + "_" + sSkuNew[1];
                    }
                }
            }
            return result;
        }
        /// <summary>得到含有属性Id_属性值Id_类目Id;的字符串</summary>
        private string GetPropertySkuStr(string cid, string prop, HashObject downLoadProperty,HashObject qtyFactorPids,string propertyAlias)
        {
            string[] sSku = prop.Split(';');
            string[] sSkuNew = null;
            string targetStr = "";
            HashObject hashMy=new HashObject();
            string result = string.Empty;
            // Empty input returns an empty string before any token is indexed.
            if (prop == "") return result;
            foreach (string s in sSku)
            {
                string[] sSkuProperty = s.Split('|');

                foreach (string p in sSkuProperty)
                {
                    sSkuNew = p.Split(':');
                    //跳过数量因子属性
                    if(qtyFactorPids.ContainsKey(sSkuNew[0])){
                        continue;
                    }
                    if (downLoadProperty.ContainsKey(sSkuNew[2]))
                    {
                        // Deduplicates by pid_vid across SKUs, so a value shared by several SKUs
                        // is listed once.
                        if (hashMy.ContainsKey(sSkuNew[0] + "_" + sSkuNew[1]))
                            continue;
                        hashMy.Add(sSkuNew[0] + "_" + sSkuNew[1], null);
                        // Example: prop "1:2:c:r|3:4:s:M;1:2:c:r|3:5:s:L" with c and s shared and
                        // cid 9 gives "1_2_9;3_4_9;3_5_9" after the trailing ';' is trimmed.
                        result += string.Format("{0}_{1}_{2};", sSkuNew[0], sSkuNew[1], cid);
                    }
                }
            }
            return result.TrimEnd(';');
        }
        /// <summary>以逗号分隔的卖家类目Id字符串获取对应的类目描述字符串</summary>
        private string GetSellerCatNames(string sellerCids, IHashObjectList sellercatlist)
        {
            string sellercat = string.Empty;
            // Example: "3,-1,,5" keeps ids 3 and 5; empty entries and -1 are dropped before
            // matching.
            string[] idArray = sellerCids.Split(',');
            IHashObject result = new HashObject();
            foreach (string s in idArray)
            {
                if (!s.Equals(string.Empty) && !s.Equals("-1"))
                    result.Add(s, "");
            }
            foreach (IHashObject h in sellercatlist)
            {
                // Skips rows with an empty cid, such as the default entry that GetSellerClass
                // inserts at index 0.
                if (AppUtils.FetchValue<string>(h, "cid").Equals(string.Empty))
                {

                }
                else
                    if (result.ContainsKey(AppUtils.FetchValue<string>(h, "cid")))
                        sellercat += AppUtils.FetchValue<string>(h, "name") + ",";
            }
            // Drops the trailing comma, so two matches give "A,B" and no match gives an empty
            // string.
            if (sellercat.Length > 0) return sellercat.Substring(0, sellercat.Length - 1);
            return sellercat;
        }
        #endregion
        /// <summary>发货接口</summary>
        public bool DeliverySend(string tid, string company_code, string out_sid, 
            string seller_name, string seller_area_id, string seller_address, string seller_zip, 
            string seller_phone, string seller_mobile, string memo) {
            // Only tid and memo are passed on; the carrier, tracking number and seller details are
            // not stored.
            return DeliverySend(tid, memo);
            }
        public bool DeliverySend(string tid, string memo)
        {
            using (DbHelper dbHepler = CreateDbHelper())
            {
                try
                {
                    dbHepler.AddParameter("@id", tid);
                    dbHepler.AddParameter("@pid",AppUtils.GetProfileId());
                    // Marks the order finished in the current profile; true means exactly one row
                    // changed, so an unknown tid gives false.
                    return dbHepler.ExecuteNonQuerySQL("update taobaodata.order set state='TRADE_FINISHED' where id=@id and profileid=@pid") == 1;
                }
                catch { 
                    // Any database exception is swallowed and reported as false, so callers see a
                    // failed delivery rather than an error.
                    return false;
                }
            }
        }
        public void ClearVisitorSession() {
            // Only the key is cleared; the visitor nick stays in the session.
            AppUtils.CurrentSession["taoBaoKey"]="";
        }


        public IHashObjectList GetSellerClass(string nick) {
            IHashObjectList results = new HashObjectList();

            using (DbHelper dbHepler = CreateDbHelper())
            {
                // The nick argument plays no part in the query; every category with a non-zero
                // parent is returned.
                results = dbHepler.Select("select * from taobaodata.sellercat where par_cid!=0");
            }

            HashObject hash = new HashObject();
            hash["name"] = "所有";
            hash["cid"] = "";
            // The default "all" entry at index 0 has an empty cid so that filters treat it as "no
            // category".
            results.Insert(0, hash);//默认选择项

            return results;
        }

        public IHashObjectList GetTradeList(string begindate, string enddate, string buyer,string itemname, string state, TradeType type) {

            try {
                #region 下载订单
                using (DbHelper dbHepler = CreateDbHelper()) {
                    // Orders are joined to items by name, and both sides are limited to the
                    // current profile and session shop; several display columns are fixed
                    // literals, not stored data.
                    string sql = @"select items.outer_id,items.cid ,items.id as num_iid,o.*,o.id as tid,'test' as eshopname, customerphone as customermobile, 1 as ordernum,
                                       'test@alipay.com' as customerpayaccount,'大小大小，大大小小' as buyer_memo,
                                         '是我卖的哦' as  sellermemo, '我要特大号的:)' as buyermessage,'http://files.example:8080/bbs/attachment/16_4620.jpg' as picurl ,'610041' as customerzipcode,'buyer@mail.example' as customeremail 
                                           from  taobaodata.order o
                                     left join items on o.name=items.name
                                    where o.profileid=@pid and o.eshop=@eshop and items.profileid=@pid and items.eshop=@eshop ";
                    // The date range applies only when both ends are given; a single bound is
                    // ignored.
                    if (!string.IsNullOrEmpty(begindate) && !string.IsNullOrEmpty(enddate))
                    {
                        sql += " and datetime between @begindate and @enddate ";
                        dbHepler.AddParameter("@begindate", begindate);
                        dbHepler.AddParameter("@enddate", enddate);
                    }
                    if (!string.IsNullOrEmpty(buyer))
                    {
                        sql += " and buyer like @buyer ";
                        dbHepler.AddParameter("@buyer", "%"+buyer+"%");
                    }
                    if (!string.IsNullOrEmpty(itemname))
                    {
                        sql += " and o.name like @name ";
                        dbHepler.AddParameter("@name", "%" + itemname + "%");
                    }
                    // The All value skips the trade-type filter; any other value is matched with
                    // LIKE on the enum member's name.
                    if (type.ToString() != "All") {
                        sql += " and o.tradetype like @tradetype ";
                        dbHepler.AddParameter("@tradetype", "%" + type.ToString() + "%");
                    }
                    if (!string.IsNullOrEmpty(state))
                    {
                        sql += " and state=@state ";
                        dbHepler.AddParameter("@state", state);
                    }
                    dbHepler.AddParameter("@pid", AppUtils.GetProfileId());
                    dbHepler.AddParameter("@eshop", VisitorNick);
                    IHashObjectList orders = dbHepler.Select(sql);

                    IHashObjectList newOrders = new HashObjectList();

                    HashObject cat = TaoBaoPropertyHelper.GetProperty();//所有类目共有的属性

                    HashObject skuPropertyKeyValues = TaoBaoPropertyHelper.GetPropertyValuesByKey();//所有类目共有的属性值
                    HashObject qtyFactorPids = AppUtils.QtyFactorPids();

                    foreach (HashObject hor in orders) {
                       //为组合卖法下bom件定义的数量因子
                        hor["skustr"] = "";
                        // Stays 1 unless a quantity-factor token is found, so ordinary lines keep
                        // their ordered quantity.
                        hor["qtyfactor"] = 1;//默认数量因子为1
                        if (!string.IsNullOrEmpty(hor.GetValue<string>("skus"))) {
                            // An order's skus column is one SKU: '|'-separated pid:vid:name:value
                            // tokens, each needing four parts.
                            string[] skus = hor.GetValue<string>("skus").Split('|');
                            string pid = string.Empty;
                            string vid = string.Empty;
                            foreach (string sku in skus) {
                                string[] sSkuProperties = sku.Split(':');

                                if (qtyFactorPids.ContainsKey(sSkuProperties[0])) {

                                    // Removes the "X" from the value text, so "X3" gives factor
                                    // "3"; UniteOrder later reads it as a decimal.
                                    hor["qtyfactor"] = sSkuProperties[3].Replace("X", "");
                                    continue;
                                }
                                
                                if (cat.ContainsKey(sSkuProperties[2])) {
                                    // The column number comes from the shared property's id in the
                                    // map, so an id of 2 fills prop2 and prop2name.
                                    pid = ((HashObject)cat[sSkuProperties[2]])["id"].ToString();
                                    vid = sSkuProperties[0] + "_" + sSkuProperties[1];
                                    // Stores the value id found under "pid_vid", or 0 when the
                                    // pair is not in the value map.
                                    hor[string.Format("prop{0}", pid)] = skuPropertyKeyValues.ContainsKey(vid) ? skuPropertyKeyValues[vid] : 0;
                                    hor[string.Format("prop{0}name", pid)] = sSkuProperties[3];
                                   
                                }
                                else {
                                    // Properties that are not shared are appended to the product
                                    // name and recorded as _pid_vid pairs for BuildTaobaoPidsVids.
                                    hor["name"] = hor["name"] + "_" + sSkuProperties[3];
                                    hor["skustr"] = hor["skustr"] + "_" + sSkuProperties[0] + "_" + sSkuProperties[1];
                                }
                            }
                        }
                        //交易状态
                        hor["state"] = hor["state"].ToString().ToLower() == "trade_closed" ? "交易已关闭" :
                                      (hor["state"].ToString().ToLower() == "trade_closed_by_taobao" ? "交易已关闭" : (hor["state"].ToString().ToLower()
                                       == "wait_seller_send_goods" ? "买家已付款" :
                                       (hor["state"].ToString().ToLower() == "wait_buyer_pay" ? "买家未付款" : "交易完成")));
                  
                        newOrders.Add(hor);
                    }
                    // Reshapes the rows into order headers, each with a one-line details list,
                    // then fills the pid and vid lists on those lines.
                    IHashObjectList idlist = UniteOrder(newOrders, false, dbHepler);
                    BuildTaobaoPidsVids(idlist);
                    return idlist;
                }
                #endregion
            } catch (Exception e) {
                Carpa.Logging.Log.Error(e);
                // Errors are logged and null is returned, so callers must check for null instead
                // of catching an exception.
                return null;
            }
        }


        /// <summary>建立taobao_pids和taobao_vids</summary>
        private void BuildTaobaoPidsVids(IHashObjectList orderList) {
            //详细组织结构
            foreach (IHashObject order in orderList)
            {
                #region " 3.订单详细信息 "
                //必填：details-多个之间用逗号分隔 属性id列表 string长度单位：Byte
                //必填：pids-多个之间用逗号分隔 属性id列表 string长度单位：Byte
                //必填：vids-多个之间用逗号分隔 属性值列表 string长度单位：Byte
                foreach (IHashObject detail in (IList)order["details"])
                {
                    string pids = string.Empty;
                    string vids = string.Empty;

                    string skuStr = detail.GetValue<string>("skustr", string.Empty);//8_70010_10000012_err_88_47312

                    if (!string.IsNullOrEmpty(skuStr))
                    {
                        // Leading underscores are trimmed first; for example "_8_70010_88_47312"
                        // gives pids "8,88" and vids "70010,47312".
                        var sku_arr = skuStr.TrimStart('_').Split('_');

                        // Reads the pieces in pairs; an odd final piece has no partner and is
                        // ignored by the loop condition.
                        for (int i = 0; i + 1 < sku_arr.Length; i += 2)
                        {
                            pids += sku_arr[i] + ",";
                            vids += sku_arr[i + 1] + ",";
                        }
                        pids = pids.TrimEnd(',');
                        vids = vids.TrimEnd(',');
                    }

                    // Both keys are always set, to empty strings when skustr is empty, so
                    // downstream readers find them on every detail.
                    detail["taobao_pids"] = pids;
                    detail["taobao_vids"] = vids;
                }
                #endregion
            }
        }
        /// <summary>做一步订单转化</summary>
        private static IHashObjectList UniteOrder(IHashObjectList data, bool Auto, DbHelper dbHelper) {

            IHashObjectList datas = new HashObjectList();

            IHashObject previousH = new HashObject();

            string str = string.Empty;
            // Each input row becomes its own order with one detail; rows that share a tid are not
            // merged.
            foreach (HashObject h in data) {

                IHashObject dbObj = new HashObject();
                List<Dictionary<string, object>> Details = new List<Dictionary<string, object>>();
                var itemObj = new HashObject();
                //获取入库资讯
                itemObj["usercode"] = h["outer_id"];
                itemObj["pfullname"] = h["name"];
                itemObj["num_iid"] = h["num_iid"];
                // Unit price per base unit: total 90, num 3 and qtyfactor 2 give 15, and assqty
                // becomes 6; num of 0 makes the decimal division throw.
                itemObj["assdpprice"] =h.GetValue<decimal>("total")/(h.GetValue<decimal>("num")*h.GetValue<decimal>("qtyfactor"));
                itemObj["assqty"] = h.GetValue<decimal>("num") * h.GetValue<decimal>("qtyfactor");
                itemObj["total"] = h["total"];
                itemObj["comment"] = h["buyer_memo"];//备注栏的listBox
                itemObj["eshoporderno"] = h["id"];//TID==》id
                itemObj["sellermemo"] = h["sellermemo"];
                itemObj["buyermessage"] = h["buyermessage"];
                itemObj["customerfreightfee"] = h["customerfreightfee"];
                itemObj["sellerflag"] = h["sellerflag"];
                itemObj["picurl"] = h["picurl"];
                itemObj["skustr"] = h["skustr"];
                
                // Only prop1 to prop3 are copied, so shared properties whose map id is above 3 do
                // not reach the detail.
                itemObj["prop1"] = h.ContainsKey("prop1")?h["prop1"].ToString():"";
                itemObj["prop2"] =h.ContainsKey("prop2")?h["prop2"].ToString():"";
                itemObj["prop3"] = h.ContainsKey("prop3") ? h["prop3"].ToString() : "";
                itemObj["prop1name"] =h.ContainsKey("prop1name")? h["prop1name"].ToString():"";
                itemObj["prop2name"] = h.ContainsKey("prop2name") ? h["prop2name"].ToString() : "";
                itemObj["prop3name"] = h.ContainsKey("prop3name") ? h["prop3name"].ToString() : "";
                
               
                Details.Add(itemObj);

                dbObj["freighttype"] = h["freighttype"];
                dbObj["eshopname"] = h["eshopname"];

                dbObj["total"] = h["total"];
                dbObj["customerzipcode"] = h["customerzipcode"];
                dbObj["tradetype"] = h["tradetype"];
                dbObj["customershopaccount"] = h["buyer"];
                dbObj["customerpayaccount"] = h["customerpayaccount"];
                dbObj["customerreceiver"] = h["customerreceiver"];

                dbObj["customeraddress"] = h["address"];
                // Province, city and district are fixed values, not read from the order row.
                dbObj["customerprovince"] = "四川省";
                dbObj["customercity"] = "成都市";
                dbObj["customerdistrict"] = "金牛区";
                dbObj["customerphone"] = h["customerphone"];
                dbObj["customermobile"] = h["customermobile"];
                dbObj["customerfreightfee"] = h["customerfreightfee"];
                dbObj["customeremail"] = h["customeremail"];

                dbObj["date"] = h["datetime"];
                dbObj["state"] = h["state"];
                dbObj["qty"] = h["ordernum"];
                // Both this and the detail's eshoporderno come from the order id, through the tid
                // alias and the id column.
                dbObj["eshoporderno"] = h["tid"];
                dbObj["details"] = Details;

                datas.Add(dbObj);


            }
            return datas;
        }
        private DbHelper CreateDbHelper() {
                // A new helper is created on every call; each caller disposes it with using.
                return new DbHelper(connstr, true);
        }



        /// <summary>检查所选订单是否有关闭或完成的订单</summary>
        public void CheckTradeClosed(IHashObjectList items) {
            using (DbHelper dbHepler = CreateDbHelper()) {
                IHashObject result = new HashObject();
                // Parameters are added again for each item before its lookup; the first closed or
                // finished order throws and stops the check.
                foreach (HashObject h in items) {
                    dbHepler.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHepler.AddParameter("@tid", h["eshoporderno"]);
                    result = dbHepler.SelectFirstRow(" select * from  taobaodata.order where profileid=@profileid and id=@tid and (state='TRADE_CLOSED' or state='TRADE_FINISHED')");
                    if (result != null) {
                        throw new Exception("订单中部分订单已关闭或已完成，不能合并！");
                    }
                }
            }
        }
        public void CloseOrder(IHashObjectList data, HashObjectList details,string closeReason) {
            using (DbHelper dbHepler = CreateDbHelper()) {
              
                IHashObject result = new HashObject();
                // The first pass removes orders that are already closed or finished; i-- undoes
                // the increment so the element shifted into slot i is still checked.
                for(int i=0;i<details.Count;i++){
                    dbHepler.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHepler.AddParameter("@tid", details[i]["eshoporderno"]);
                    result = dbHepler.SelectFirstRow(" select * from  taobaodata.order where profileid=@profileid and id=@tid and (state='TRADE_CLOSED' or state='TRADE_FINISHED')");
                    //订单已完成或已关闭
                    if (result != null) {
                        // Removes the entry from the caller's own list, so the caller's details
                        // shrink.
                        details.RemoveAt(i);
                        i--;
                    }
                }
                // Only the orders still in the list are set to closed.
                foreach (HashObject h in details)
                {
                    dbHepler.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHepler.AddParameter("@tid", h["eshoporderno"]);
                    dbHepler.ExecuteNonQuerySQL(" update taobaodata.order set state = 'TRADE_CLOSED' where profileid=@profileid and id=@tid");
                }
            }
        }
        /// <summary>发送注册信息到目标</summary>
        public string SendShopRegisterInfo(string nickName, DateTime beginDate, DateTime endDate, string outer_tradeId) {
            // Returns a constant string whatever the arguments are.
            return "http://www.163.com";
        }


    

        /// <summary>获取sellercat部分</summary>
        public IHashObject GetTaoBaoCat(string cids, string approve_status) {
            using (DbHelper dbHepler = CreateDbHelper()) {
                // approve_status plays no part in the query; the first sellercat row with this cid
                // is returned.
                dbHepler.AddParameter("@cid", cids);
                IHashObjectList ss = dbHepler.Select("select * from sellercat where cid=@cid");
                return ss[0];
            }
        }
       public void ItemListing(long num_iid)
        {
        }
       public DataTable GetTaoBaoStandardCat(long parent_id)
        {
            using (DbHelper dbHepler = CreateDbHelper())
            {
                dbHepler.AddParameter("@pid", parent_id);
                // Reshapes child categories into the tree columns expected by callers, with
                // is_used and checked always false and haschild taken from is_parent.
                return dbHepler.ExecuteSQL("select cid as id,name,par_cid as parentid,false as is_used,false as checked, is_parent as  haschild from sellercat where par_cid=@pid");
            }
        }
        public IHashObjectList GetChildCatSkuProperty(long cid, long pid)
        {
            using (DbHelper dbHepler = CreateDbHelper())
            {
                // cid plays no part in the query; the values are looked up by property id alone.
                dbHepler.AddParameter("@pid", pid);
                return dbHepler.Select("select * from propervalue where pid=@pid");
            }
        }
        public IHashObjectList GetChildCatSkuProperty(long cid)
        {
            using (DbHelper dbHepler = CreateDbHelper())
            {
                dbHepler.AddParameter("@cid",cid);
                // Finds the properties linked to the category through cid_pid, then runs one more
                // query per property to attach its values under propertyvalue.
                IHashObjectList ss = dbHepler.Select("select * from proper where pid in (select pid from cid_pid where cid=@cid)");
                IHashObjectList values;
                foreach (HashObject h in ss)
                {
                    dbHepler.AddParameter("@pid", h["pid"].ToString());
                    values = dbHepler.Select("select * from propervalue where pid=@pid");
                    h["propertyvalue"] = values;
                }
                return ss;
            }
        }
    }
}
