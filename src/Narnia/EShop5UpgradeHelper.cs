/*
 * Rebuilds a profile's product catalogue so that each combination of property values becomes its
 * own son product with its own SKU codes. It then carries opening stock and commission figures
 * over to the new products and links their codes to the online shop listings. Upgrade reads units,
 * property values and shop relations into memory, builds the parent/son plan, and reconciles codes
 * with listings downloaded through TaobaoGateway. Only after that does it delete and re-insert
 * rows. Opening data is read into fields before its tables are cleared. It is matched back through
 * oldPtypeid and a findkey of old product id plus three property ids.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Carpa;
using Carpa.Logging;
using System.Web;
using System.Data;
using Narnia.BaseInfo2;
using Narnia.EShop2;
namespace Narnia
{
    /// <summary>
    /// Every read and write is scoped to the profile from AppUtils.GetProfileId. One instance holds
    /// the state of one Upgrade run: its lists are filled in one step and read in later ones.
    /// </summary>
    [NeedLogin]
    public class EShop5UpgradeHelper : DbPage
    {
        /// <summary>
        /// All queries, inserts and deletes go through this helper, including those made by the
        /// PTypeEditHelper and PTypeListHelper instances built around it.
        /// </summary>
        DbHelper dbHelper;
        /// <summary>
        /// Holds one row per product and property-value combination, built by analyzePropsAndUnits.
        /// BuildPtype drops the rows of removed stopped products and adds xcodeUnits to the rest;
        /// FormatProp then reads both relations and xcodeUnits from it.
        /// </summary>
        HashObjectList descartPtypes;
        /// <summary>
        /// Gathers parent products whose insert failed, via CollectErrors, and one entry per xcode
        /// that hit a duplicate-key error in InsertPtype_sku.
        /// </summary>
        IHashObjectList errList = new HashObjectList();
        /// <summary>
        /// Keyed by old product id: a wrapper whose "values" holds opening stock rows split by
        /// warehouse and property combination, each tagged with a findkey. GetStockDataForInsert
        /// fills it.
        /// </summary>
        IHashObjectList goodsstockForInsert = new HashObjectList();
        /// <summary>
        /// Same shape as goodsstockForInsert but for opening commission rows. GetStockDataForInsert
        /// replaces this list with a new one before filling it.
        /// </summary>
        IHashObjectList commissionsForInsert = new HashObjectList();
        /// <summary>
        /// Stores the caller's helper; no database work happens until Upgrade is called.
        /// </summary>
        public EShop5UpgradeHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// Runs the whole upgrade in a fixed order and logs each timed step in milliseconds from
        /// Environment.TickCount. Every step before ClearPtype only reads, so an exception there,
        /// such as an unauthorised shop in FormatProp, stops the run before any row is deleted.
        /// delStopPtype lets stopped products with no opening quantity be dropped.
        /// outerIdsUpdateList is the caller's list, which FormatProp fills with per-shop outer-id
        /// updates.
        /// </summary>
        public void Upgrade(bool delStopPtype,IHashObjectList outerIdsUpdateList)
        {
            int tick = System.Environment.TickCount;
            // Must come first, because it fills descartPtypes, which BuildPtype and FormatProp
            // both read.
            analyzePropsAndUnits();
            Log.Info(string.Format("调用analyzePropsAndUnits花费{0}", System.Environment.TickCount - tick));
            tick = System.Environment.TickCount;
            // Returns the surviving leaf product rows, each now carrying its sons and units. This
            // same list is passed to InsertPtype and to both opening-data inserts.
            IHashObjectList ptypesForInsert = BuildPtype(delStopPtype);
            Log.Info(string.Format("调用BuildPtype花费{0}", System.Environment.TickCount - tick));
            tick = System.Environment.TickCount;
            // Runs after BuildPtype because it edits the xcode on the unit objects BuildPtype
            // created. Those same objects are what InsertPtype_sku later writes, so the edits must
            // happen before InsertPtype.
            FormatProp(outerIdsUpdateList);            
            Log.Info(string.Format("调用FormatProp花费{0}", System.Environment.TickCount - tick));
            // Removes leaf products together with their SKUs, relations and unit prices; from here
            // on the run writes to the database.
            ClearPtype();
            tick = System.Environment.TickCount;
            InsertPtype(ptypesForInsert);
            Log.Info(string.Format("调用InsertPtype花费{0}", System.Environment.TickCount - tick));
            tick = System.Environment.TickCount;
            // Reads opening stock and commissions before ClearIniGoodstocks and
            // ClearIniCommissions empty those tables. Swapping the order would leave nothing to
            // carry over.
            GetStockDataForInsert();
            Log.Info(string.Format("调用GetStockDataForInsert花费{0}", System.Environment.TickCount - tick));
            ClearIniGoodstocks();
            tick = System.Environment.TickCount;
            // Needs InsertPtype to have run first, since products whose insert failed lack
            // oldPtypeid and are skipped here.
            InsertIniGoodsstocks(ptypesForInsert);
            Log.Info(string.Format("调用InsertIniGoodsstocks花费{0}", System.Environment.TickCount - tick));
            // Cleared only now, but its contents were already read by GetStockDataForInsert above.
            ClearIniCommissions();
            tick = System.Environment.TickCount;
            InsertIniCommission(ptypesForInsert);
            Log.Info(string.Format("调用InsertIniCommission花费{0}", System.Environment.TickCount - tick));
            // Last step: sets the code-relation setting and deletes the property, suite, price,
            // draft and order data tied to the old product layout.
            SetSetting();
        }

        /// <summary>
        /// Sets the system value xcoderelationmode to "1". Then, in one batch for the current
        /// profile, it disables every product property and deletes the property values, per-product
        /// property links, suites, price rows, draft bills and the listed order and shop-send
        /// tables.
        /// </summary>
        private void SetSetting()
        {
            AppUtils.SetSysData(dbHelper, "xcoderelationmode", "1");
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // ptype_prop rows are kept but disabled. From dlyndx only rows with draft=1 are
            // removed; every other delete here removes all rows of the profile.
            dbHelper.ExecuteNonQuerySQL(@"update ptype_prop set enabled=0 where profileid=@profileid;
                                                          delete from ptype_prop_taobaoprop where  profileid=@profileid; 
                                                          delete from ptype_propvalue  where profileid=@profileid; 
                                                          delete from ptype_ptypepropvalues where profileid=@profileid;
                                                          delete from ptype_suite  where profileid=@profileid;
                                                          delete from ptype_suitedetail where profileid=@profileid; 
                                                          delete from ptype_taobaovalue where profileid=@profileid;
                                                          delete from bakdly_detail where profileid=@profileid;
                                                          delete from bakdly where profileid=@profileid;
                                                          delete from dlyndx where profileid=@profileid and draft=1;
                                                          delete from price where profileid=@profileid;
                                                          delete from dlyndxorder where profileid=@profileid;
                                                          delete from bakdlyorder where profileid=@profileid;
                                                          delete from bakdlyorder_detail where profileid=@profileid;
                                                          delete from dlyndx_eshoporder_send where profileid=@profileid;
                                                          delete from bakdly_eshoporder_send where profileid=@profileid;
                                                          delete from bakdly_eshoporder_send_detail where profileid=@profileid;
                                                      ");
               
        }
        /// <summary>
        /// Empties both opening-commission tables for the profile. It must run after
        /// GetStockDataForInsert has read them.
        /// </summary>
        private void ClearIniCommissions()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(@"delete from inicommission where profileid=@profileid ;
                                                          delete from inicommission_detail where profileid=@profileid; ");
        }
        /// <summary>
        /// Writes the opening commission rows read earlier onto the new products. A product without
        /// sons gets every row of its old id. For a parent, each row goes to the son whose findkey
        /// (old id plus three property ids) matches. Rows that match no son are not written, and
        /// neither are rows for products without oldPtypeid.
        /// </summary>
        private void InsertIniCommission(IHashObjectList ptypesForInsert)
        {

            if (commissionsForInsert == null) return;
            IHashObjectList comissionValues = new HashObjectList();
            foreach (IHashObject ptype in ptypesForInsert)
            {
                // Set by InsertPtype and InsertByParPtype on products that were inserted or
                // reused. A product whose insert failed has no key and is skipped.
                if (!ptype.ContainsKey("oldPtypeid")) continue;
                // oldPtypeid holds the id the product had before re-insertion, which is the id the
                // opening rows were keyed on.
                ulong oldPtypeid = ulong.Parse(ptype["oldPtypeid"].ToString());
                IHashObject findComission = commissionsForInsert.Find("ptypeid", oldPtypeid);
                if (findComission == null)
                { 
                    continue; 
                }
                // These are the same row objects stored in commissionsForInsert, so the rekeying
                // and removals below change that list too.
                IHashObjectList comissions = (IHashObjectList)findComission["values"];
                // BuildPtype sets "sons" on every product it returns, so the list is present even
                // when empty.
                IHashObjectList descartptypes = (IHashObjectList)ptype["sons"];
                if (descartptypes.Count > 0)
                {                    
                    foreach (IHashObject descartptype in descartptypes)
                    {
                        // Walks backwards so matched rows can be removed inside the loop. Each
                        // row is then given to at most one son, and a son takes every row that
                        // shares its findkey.
                        for (int i = comissions.Count - 1; i > -1; i--)
                        {
                            IHashObject comission = comissions[i];
                            if (descartptype["findkey"].ToString() == comission["findkey"].ToString())
                            {
                                // Rekeys the row to the son's new id and drops findkey, so that
                                // matching key is not part of the insert.
                                comission["ptypeid"] = descartptype["id"];
                                comission.Remove("findkey");
                                comissionValues.Add(comission);
                                comissions.RemoveAt(i);
                            }
                        }
                    }
                }
                else
                {
                    foreach (var comission in comissions)
                    {
                        // Without sons, every row of the old id goes to the product, whatever
                        // property ids the row had.
                        comission["ptypeid"] = ptype["id"];
                        comission.Remove("findkey");
                        comissionValues.Add(comission);
                    
                    }
                
                
                }
            }
            // Each commission row is inserted whole into inicommission. It is then mirrored into
            // inicommission_detail with all three property ids set to 0, matching the zero
            // property ids written to ptype_sku.
            foreach (IHashObject comissionValue in comissionValues)
            {
                 dbHelper.Insert("inicommission", comissionValue);
                 IHashObject iniCommissionDetail = new HashObject();
                 iniCommissionDetail["ptypeid"] = comissionValue["ptypeid"];
                 iniCommissionDetail["btypeid"] = comissionValue["btypeid"];
                 iniCommissionDetail["type"] = comissionValue["type"];
                 iniCommissionDetail["qty"] = comissionValue["qty"];
                 iniCommissionDetail["prop1"] = 0;
                 iniCommissionDetail["prop2"] = 0;
                 iniCommissionDetail["prop3"] = 0;
                 iniCommissionDetail["profileid"] = comissionValue["profileid"];
                dbHelper.Insert("inicommission_detail", iniCommissionDetail);
            }
        }

        /// <summary>
        /// Empties the opening stock header and detail tables for the profile. The data to restore
        /// was read by GetStockDataForInsert before this call.
        /// </summary>
        private void ClearIniGoodstocks()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(@"delete from inigoodsstocks where profileid=@profileid ;
                                                          delete from inigoodsstocks_detail where profileid=@profileid; ");
        }
        /// <summary>
        /// Mirrors InsertIniCommission for opening stock: rows of the old id go to the product
        /// itself, or to each son whose findkey matches. Unlike the commission path, matched rows
        /// are copied into new hashes and are not removed from the source list.
        /// </summary>
        private void InsertIniGoodsstocks(IHashObjectList ptypesForInsert)
        {
            if (goodsstockForInsert == null) return;
            IHashObjectList stockValues = new HashObjectList();
            foreach (IHashObject ptype in ptypesForInsert)
            {
                if (!ptype.ContainsKey("oldPtypeid")) continue;
                ulong oldPtypeid = ulong.Parse(ptype["oldPtypeid"].ToString());
                IHashObject findstock = goodsstockForInsert.Find("ptypeid", oldPtypeid);
                if (findstock == null)
                {
                    continue;
                }
                IHashObjectList stocks = (IHashObjectList)findstock["values"];
                IHashObjectList descartptypes = (IHashObjectList)ptype["sons"];
                if (descartptypes.Count > 0)
                {
                    foreach (IHashObject descartptype in descartptypes)
                    {                        
                            // Every stock row whose findkey equals the son's goes to that son,
                            // giving one new row per warehouse entry. Rows matching no son are
                            // left out.
                            foreach (var stock in stocks)
                            {
                                if (descartptype["findkey"].ToString() == stock["findkey"].ToString())
                                {
                                    IHashObject stockvalue = new HashObject();                                  
                                    stockvalue["ptypeid"] = descartptype["id"];
                                    stockvalue["ktypeid"] = stock["ktypeid"];
                                    stockvalue["qty"] = stock["qty"];
                                    stockvalue["price"] = stock["price"];
                                    stockvalue["total"] = stock["total"];
                                    stockvalue["profileid"]=AppUtils.GetProfileId();
                                    stockValues.Add(stockvalue);
                                }
                            
                            }
                        
                    }
                }
                else
                {
                    // With no sons, all stock rows of the old id are written under the product's
                    // id, one per row read, whatever property ids they had.
                    foreach (var stock in stocks)
                    {
                        IHashObject stockvalue = new HashObject();
                        stockvalue["ptypeid"] = ptype["id"];
                        stockvalue["ktypeid"] = stock["ktypeid"];
                        stockvalue["qty"] = stock["qty"];
                        stockvalue["price"] = stock["price"];
                        stockvalue["total"] = stock["total"];
                        stockvalue["profileid"] = AppUtils.GetProfileId();
                        stockValues.Add(stockvalue);
                    }


                }
            }
            // The header insert keeps price and total. The same hash then loses them and gains
            // zero property ids for the detail insert, so the order of these two inserts matters.
            foreach (IHashObject stockValue in stockValues)
            {
                dbHelper.Insert("inigoodsstocks", stockValue);
                stockValue.Remove("price");
                stockValue.Remove("total");
                stockValue["prop1"] = 0;
                stockValue["prop2"] = 0;
                stockValue["prop3"] = 0;
                dbHelper.Insert("inigoodsstocks_detail", stockValue);
            }
        }

        /// <summary>
        /// Reconciles the codes generated in BuildPtype with the online listings. It groups every
        /// relation's Taobao item id by shop, downloads those items once per shop, then runs
        /// BuildProperties for each combination against each of its relations. A combination with
        /// one relation may take over the online code; with several relations, its own code is
        /// queued for every listing instead.
        /// </summary>
        private void FormatProp(IHashObjectList outerIdsUpdateList)
        {
            // These lists are passed by ref, but BuildProperties repoints them to the per-shop
            // lists inside outerIdsUpdateList, which is where the results end up.
            List<EShopPTypeSku> skusForUpdate = new List<EShopPTypeSku>();
            List<EShopPType> ptypesForUpdate = new List<EShopPType>();
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList ptypeRelations = dbHelper.Select("select * from ptype_relation where profileid=@profileid");
            IHashObjectList taobaoPtypes = new HashObjectList();
            // Builds one entry per shop holding the distinct item ids from all of that shop's
            // relations. Example: relations (shop 1, iid A), (shop 1, iid A), (shop 2, iid B) give
            // shop 1 → [A] and shop 2 → [B].
            foreach (IHashObject relation in ptypeRelations)
            {
                IHashObject eshopIdtaobaoPtypes = taobaoPtypes.Find("eshopid",ulong.Parse(relation["eshopid"].ToString()));
                if (eshopIdtaobaoPtypes == null)
                {
                    IHashObject gatewayInfomation = new HashObject();
                    gatewayInfomation["eshopid"] = relation["eshopid"];
                    List<string> num_iids = new List<string>();
                    num_iids.Add(relation["taobao_iid"].ToString());
                    gatewayInfomation["num_iids"] = num_iids;
                    taobaoPtypes.Add(gatewayInfomation);
                }
                else
                {
                    List<string> num_iids = (List<string>)eshopIdtaobaoPtypes["num_iids"];
                    if (!num_iids.Contains(relation["taobao_iid"].ToString()))
                        num_iids.Add(relation["taobao_iid"].ToString());                
                }
            }
            List<EShopPType>tponLinePtypes = new List<EShopPType>();
            foreach (IHashObject gatewayInfomation in taobaoPtypes)
            {                
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@eshopid", gatewayInfomation["eshopid"]);
                // The session key is read back under the lower-case column name. An empty key
                // throws, and this happens before Upgrade deletes anything.
                IHashObject eshop = dbHelper.SelectFirstRow(@"select id, taobao_sessionKey from eshop where profileid=@profileid and id=@eshopid");
                string sessionKey =AppUtils.FetchValue<string>(eshop, "taobao_sessionkey", "");
                if (string.IsNullOrEmpty(sessionKey)) throw new Exception("请先将对应关系中涉及到的所有网店授权!");
                TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(dbHelper, (ulong)eshop["id"]);
                List<string> num_iids=(List<string>)gatewayInfomation["num_iids"];
                // Downloads the listed items with their SKUs. Results from all shops are pooled
                // into tponLinePtypes, so later lookups match on item id alone.
                List<EShopPType> onLinePtypes=gateway.DownLoadPtypeList(num_iids);
                tponLinePtypes.AddRange(onLinePtypes);
            }
            
            // Combinations with no relation are skipped. One relation is passed with ifrelations
            // false; with more than one, each is passed with ifrelations true.
            foreach (IHashObject descartPtype in descartPtypes)
            {
                IHashObjectList relations = (IHashObjectList)descartPtype["relations"];
                if (relations.Count == 1)
                {
                    BuildProperties(outerIdsUpdateList, ref skusForUpdate, ref ptypesForUpdate, descartPtype, relations[0], tponLinePtypes,false);
                }
                if (relations.Count > 1)
                {
                    foreach (IHashObject relation in relations)
                    {
                        BuildProperties(outerIdsUpdateList, ref skusForUpdate, ref ptypesForUpdate, descartPtype, relation, tponLinePtypes, true);
                    }
                }
           
            
            }            
        }

        /// <summary>
        /// Builds the Taobao property string for one combination and relation, then looks for the
        /// matching online item or SKU for each unit whose ucode equals the relation's. The string
        /// joins the combination's pid:vid pairs for non-zero props with the relation's own pids
        /// and vids, separated by ';'. Example: prop1pidvid "10:100", taobao_pids "20" and
        /// taobao_vids "200" give "10:100;20:200". An empty string means the listing is an item
        /// without SKUs.
        /// </summary>
        private static void BuildProperties(IHashObjectList outerIdsUpdateList, ref List<EShopPTypeSku> skusForUpdate, ref List<EShopPType> ptypesForUpdate,  IHashObject descartPtype, IHashObject relation, List<EShopPType>tponLinePtypes, bool ifrelations)
        {
            string properties = string.Empty;

            // Walks prop1 to prop3 in order. A zero id means the combination has no value for that
            // property, so nothing is added for it.
            for (int i = 1; i <= 3; i++)
            {
                string propXname = string.Format(@"prop{0}name", i);
                string propXpidvid = string.Format(@"prop{0}pidvid", i);
                string propX = string.Format(@"prop{0}", i);
                if (descartPtype.GetValue<ulong>(propX) != 0)
                {
                    properties += descartPtype[propXpidvid] + ";";
                }
            }
            // pids and vids are paired by position, so vids needs at least as many entries as
            // pids.
            string[] pids = relation["taobao_pids"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string[] vids = relation["taobao_vids"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (pids.Length > 0)
            {
                for (int i = 0; i < pids.Length; i++)
                {
                    properties += pids[i].ToString() + ":" + vids[i].ToString() + ";";
                }
            }
            // Drops the trailing ';' left by the last appended pair; an empty string stays empty.
            properties = properties.TrimEnd(new char[] { ';' });
            // Finds or creates this shop's entry in outerIdsUpdateList. The entry holds two lists:
            // whole items whose outer id is to be set, and SKUs whose outer sku id is to be set.
            IHashObject outerIdsUpdate = outerIdsUpdateList.Find("eshopid", ulong.Parse(relation["eshopid"].ToString()));
            if( outerIdsUpdate == null)
            { 
                outerIdsUpdate=new HashObject();
                // Repointing the ref parameters makes the caller's variables refer to this shop's
                // lists as well.
                skusForUpdate = new List<EShopPTypeSku>();
                ptypesForUpdate = new List<EShopPType>();
                outerIdsUpdate["skusForUpdate"] = skusForUpdate;
                outerIdsUpdate["ptypesForUpdate"] = ptypesForUpdate;
                outerIdsUpdate["eshopid"] = relation["eshopid"];
                outerIdsUpdateList.Add(outerIdsUpdate);
            }
            else 
            {
                skusForUpdate = (List<EShopPTypeSku>)outerIdsUpdate["skusForUpdate"];
                ptypesForUpdate = (List<EShopPType>)outerIdsUpdate["ptypesForUpdate"];
            
            }
            // xcodeUnits holds the unit clones made in BuildPtype. Writing unit["xcode"] here
            // changes the code that InsertPtype_sku later stores.
            IHashObjectList xcodeUnits = (IHashObjectList)descartPtype["xcodeUnits"];
            foreach (IHashObject unit in xcodeUnits)
            {
                // Only the unit whose ucode equals the relation's ucode is linked to this listing.
                if (unit.GetValue<int>("ucode") == relation.GetValue<int>("ucode"))
                {
                    // With no property string, the relation points at a whole item, which is
                    // matched by its item id.
                    if (string.IsNullOrEmpty(properties))
                    {
                        EShopPType eshopPType = null;
                        // If several downloaded items share the id, the last one wins.
                        foreach (var eshopPtype in tponLinePtypes)
                        {
                            if (eshopPtype.Num_Iid == relation["taobao_iid"].ToString())
                                eshopPType = eshopPtype;
                        }
                        // No downloaded item matches, so break leaves the unit loop and nothing is
                        // linked for this combination and relation.
                        if (eshopPType == null)
                            break;
                        // The listing has no outer id, so the local code is queued to be written
                        // to it.
                        if (string.IsNullOrEmpty(eshopPType.OutId))
                        {
                            EShopPType pTypeForUpdate = new EShopPType();
                            pTypeForUpdate.Num_Iid = relation["taobao_iid"].ToString();
                            pTypeForUpdate.OutId = unit.GetValue<string>("xcode");
                            ptypesForUpdate.Add(pTypeForUpdate);
                        }
                        else
                        {
                            // With a single relation, the local unit adopts the listing's existing
                            // outer id. With several relations, one local code cannot take on each
                            // listing's id, so the local code is queued for every listing instead.
                            if(!ifrelations) unit["xcode"] = eshopPType.OutId;
                            else
                            {
                                EShopPType pTypeForUpdate = new EShopPType();
                                pTypeForUpdate.Num_Iid = relation["taobao_iid"].ToString();
                                pTypeForUpdate.OutId = unit.GetValue<string>("xcode");
                                ptypesForUpdate.Add(pTypeForUpdate);
                            }
                        }
                    }
                    else
                    {
                        // For an item with SKUs, only the first downloaded item with this id is
                        // examined; the loop then ends.
                        foreach (EShopPType eshopPtype in tponLinePtypes)
                        {
                            if (eshopPtype.Num_Iid == relation["taobao_iid"].ToString())
                            {
                                bool ifFind = false;
                                List<EShopPTypeSku> skus = eshopPtype.Skus;
                                // An item downloaded without SKUs cannot be matched, so the search
                                // ends for this unit.
                                if (skus == null)
                                {
                                    break;
                                }
                                ifFind =BuildSkuProp( skusForUpdate,relation,ifrelations,properties ,  unit,ifFind,skus);

                                // A miss is retried once with the pairs in reverse order. Example:
                                // "10:100;20:200" is retried as "20:200;10:100". Only the full
                                // reversal is tried, so three pairs in another order still miss.
                                if (!ifFind)
                                {
                                    string[] array = properties.Split(';');
                                    string reversProp = string.Empty;
                                    for (int j = array.Length - 1; j > -1; j--)
                                    {
                                        reversProp += array[j] + ";";
                                    }
                                    // The retry's return value is not used; a second miss leaves
                                    // this unit and listing unlinked.
                                    BuildSkuProp( skusForUpdate, relation,ifrelations,reversProp.TrimEnd(';') ,   unit,ifFind,skus);
                              
                                }
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans the item's SKUs for one whose property string equals properties exactly; the first
        /// match sets the result to true and ends the scan. On a match with no outer sku id, or
        /// with several relations, a SKU update carrying the local xcode is queued. With one
        /// relation and an existing outer sku id, the local unit adopts that id. When nothing
        /// matches, the incoming ifFind is returned unchanged.
        /// </summary>
        private static bool BuildSkuProp(List<EShopPTypeSku> skusForUpdate, IHashObject relation, bool ifrelations,string properties , IHashObject unit, bool ifFind, List<EShopPTypeSku> skus)
        {
            foreach (EShopPTypeSku sku in skus)
            {
                if (sku.Properties == properties)
                {
                    ifFind = true;
                    if (string.IsNullOrEmpty(sku.OuterSkuId))
                    {
                        EShopPTypeSku skuForUpdate = new EShopPTypeSku();
                        // The item id is parsed as long for the SKU record, so a non-numeric
                        // taobao_iid throws here.
                        skuForUpdate.NumIId = long.Parse(relation["taobao_iid"].ToString());
                        skuForUpdate.Properties = properties;
                        skuForUpdate.OuterSkuId = unit.GetValue<string>("xcode");
                        skusForUpdate.Add(skuForUpdate);
                    }
                    else
                    {
                        if (!ifrelations) unit["xcode"] = sku.OuterSkuId;
                        else
                        {
                            EShopPTypeSku skuForUpdate = new EShopPTypeSku();
                            skuForUpdate.NumIId = long.Parse(relation["taobao_iid"].ToString());
                            skuForUpdate.Properties = properties;
                            skuForUpdate.OuterSkuId = unit.GetValue<string>("xcode");
                            skusForUpdate.Add(skuForUpdate);
                        }
                    }
                    break;
                }
            }
            return ifFind;
        }
        /// <summary>
        /// Deletes the profile's leaf products except typeid '00000', along with all relations, SKU
        /// rows and unit prices. Product rows that have sons are kept and can still be found by
        /// CheckIfExist.
        /// </summary>
        private void ClearPtype()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(@"delete from ptype where profileid=@profileid and typeid<>'00000' and sonnum=0;                                                       
                                                          delete from ptype_relation where profileid=@profileid;
                                                          delete from ptype_sku where profileid=@profileid;
                                                          delete from unitprice where profileid=@profileid;");
        }
        /// <summary>
        /// Turns the combinations in descartPtypes into an insert plan on the product rows from
        /// FilterStoppedPtypes. Combinations are first grouped by product id into wrappers. Each
        /// product then gets fresh unit clones with new xcodes per combination. It either keeps
        /// those units itself, when a combination has no property values, or gains one son per
        /// combination. Example: two colours and three sizes give six sons named
        /// fullname_colour_size.
        /// </summary>
        private IHashObjectList BuildPtype(bool delStopPtype)
        {
            IHashObject stopPtypesDeleting = new HashObject();
            // Fills stopPtypesDeleting with the ids of stopped products dropped from the list, so
            // their combinations can be discarded below.
            IHashObjectList ptypes = FilterStoppedPtypes(delStopPtype, stopPtypesDeleting);
            IHashObjectList ptypesForInsert = new HashObjectList();
            // Walks backwards so combinations of dropped products can be removed from
            // descartPtypes in place, and FormatProp never sees them. As a result, each wrapper
            // lists its product's combinations in reverse order.
            for (int i = descartPtypes.Count - 1; i > -1; i--)
            {
                IHashObject sku = descartPtypes[i];
                if (stopPtypesDeleting.ContainsKey(sku["ptypeid"].ToString()))
                {
                    descartPtypes.RemoveAt(i);
                    continue;
                }
                IHashObject ptype = ptypesForInsert.Find("ptypeid", ulong.Parse(sku["ptypeid"].ToString()));
                if (ptype == null)
                {
                    ptype = new HashObject();
                    ptype["ptypeid"] = sku["ptypeid"];
                    ptype["descartptypes"] = new HashObjectList();
                    ((IHashObjectList)ptype["descartptypes"]).Add(sku);
                    ptypesForInsert.Add(ptype);
                }
                else
                {
                    ((IHashObjectList)ptype["descartptypes"]).Add(sku);
                }
            }
            foreach (IHashObject ptype in ptypes)
            {
                // The rebuilt products carry no property switches and no Taobao category; property
                // values move into separate sons.
                ptype["prop1_enabled"] = 0;
                ptype["prop2_enabled"] = 0;
                ptype["prop3_enabled"] = 0;
                ptype["taobao_cid"] = string.Empty;
                IHashObjectList tempUnits = new HashObjectList();
                IHashObjectList sons = new HashObjectList();
                ptype["sons"] = sons;
                // Relies on every row having a wrapper, which holds because analyzePropsAndUnits
                // reads the same set of live leaf products.
                IHashObject descartPtypeWrapper = ptypesForInsert.Find("ptypeid", ulong.Parse(ptype["id"].ToString()));
                IHashObjectList descartPtypelist = (IHashObjectList)descartPtypeWrapper["descartptypes"];
                foreach (IHashObject descartPtype in descartPtypelist)
                {
                    bool ifPtypeProp = false;
                    // Reset for each combination, so each son's name is the product's full name
                    // plus the names of its own non-zero property values, joined by '_'.
                    string oldFullname = ptype["fullname"].ToString();
                    for (int i = 1; i <= 3; i++)
                    {
                        string propXname = string.Format(@"prop{0}name", i);
                        string propXpidvid = string.Format(@"prop{0}pidvid", i);
                        string propX = string.Format(@"prop{0}", i);
                        if (descartPtype.GetValue<ulong>(propX) != 0)
                        {
                            ifPtypeProp = true;
                            oldFullname = oldFullname + "_" + descartPtype[propXname].ToString();
                        }
                    }
                    IHashObjectList tempUnits1 = new HashObjectList();
                    foreach (IHashObject unit in (IHashObjectList)descartPtype["units"])
                    {
                        // Clones each unit so every combination has its own objects and its own
                        // new xcode; without this, combinations would share one units list.
                        IHashObject xcodeUnit = unit.Clone();
                        xcodeUnit["xcode"] = DbHelper.NewCuid();
                        tempUnits1.Add(xcodeUnit);
                    }
                    descartPtype["xcodeUnits"] = tempUnits1;
                    // When a product has no property values, Descartes yields one all-zero
                    // combination. In that case the product keeps these units and no son is made.
                    if (!ifPtypeProp)
                    {
                        ptype["units"] = descartPtype["xcodeUnits"];
                        break;
                    }
                    BuildSon(tempUnits1, ptype, descartPtype, oldFullname, sons);
                }
                // A product that gains sons is written as not stopped. The sons were already built
                // with the product's previous isstop value.
                if (sons.Count > 0) ptype["isstop"] = 0;
                // For a product with sons, no combination set units, so it takes the raw list of
                // the first wrapper entry, which has no xcode. InsertByParPtype writes no SKU rows
                // for this parent.
                if (!ptype.ContainsKey("units")) ptype["units"] = descartPtypelist[0]["units"];
            }
            return ptypes;
        }

        /// <summary>
        /// Reads the profile's live leaf products (parid&lt;&gt;0, sonnum=0, not deleted), each
        /// with the summed quantity of its opening stock and opening commission rows. The UNION
        /// joins each product once to each table, and GROUP BY a.id folds the result to one row per
        /// product. When delStopPtype is set, stopped products with a null or zero sum are removed,
        /// and their ids become keys of stopPtypesDeleting.
        /// </summary>
        private IHashObjectList FilterStoppedPtypes(bool delStopPtype, IHashObject stopPtypesDeleting)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList ptypes = dbHelper.Select(@"SELECT a.*,SUM(qty) AS sumqty FROM 
                                                                            (
                                                                                SELECT p.*,s.qty FROM ptype p LEFT JOIN inigoodsstocks s ON p.id=s.ptypeid AND p.profileid=s.profileid 
                                                                                WHERE p.profileid=@profileid AND deleted=0 AND parid<>0 AND sonnum=0                                                                        
                                                                                    UNION 
                                                                                SELECT p.*,s.qty FROM ptype p LEFT JOIN inicommission s ON p.id=s.ptypeid AND p.profileid=s.profileid 
                                                                                WHERE p.profileid=@profileid AND deleted=0 AND parid<>0 AND sonnum=0
                                                                            ) a  GROUP BY a.id");
            if (delStopPtype)
            {
                // Walks backwards so RemoveAt does not shift rows that are still to be checked.
                for (int i = ptypes.Count - 1; i > -1; i--)
                {
                    IHashObject ptype = ptypes[i];
                    // With the default of 0, a product that has no stock or commission rows counts
                    // as having no quantity.
                    if (ptype.GetValue<int>("isstop") == 1 && AppUtils.FetchValue<int>(ptype, "sumqty", 0) == 0)
                    {
                        if(!stopPtypesDeleting.ContainsKey(ptype["id"].ToString()) )
                        {
                        stopPtypesDeleting.Add(ptype["id"].ToString(),null);
                        }
                        ptypes.RemoveAt(i);
                    }
                }
            }
            return ptypes;
        }

        /// <summary>
        /// Builds one son for a parent product and one combination, copying most fields from the
        /// parent and the property ids from the combination. name is the first four characters of
        /// the full name and namepy the first 30 of its pinyin code; Math.Min keeps Substring in
        /// range for shorter values. findkey joins the parent's old id with the three property ids.
        /// Example: parent 1001 with props 5, 7, 0 gives "1001_5_7_0".
        /// </summary>
        private void BuildSon(IHashObjectList tempUnits, IHashObject parPtype, IHashObject descartPtype, string oldFullname, IHashObjectList sons)
        {
            IHashObject son = new HashObject();
            son["id"] = DbHelper.NewCuid();
            son["fullname"] = oldFullname;
            son["name"] = oldFullname.Substring(0, Math.Min(4, oldFullname.Length));
            son["feature1"] = descartPtype["prop1name"];
            son["feature2"] = descartPtype["prop2name"];
            son["feature3"] = descartPtype["prop3name"];
            son["pic_url"] = parPtype["pic_url"];
            son["createtype"] = parPtype["createtype"];
            son["usercode"] = "";
            // The son owns this combination's unit clones, so FormatProp's xcode edits reach the
            // son's SKU rows.
            son["units"] = tempUnits;
            son["taobao_cid"] = "";
            son["type"] = parPtype["type"];
            son["area"] = parPtype["area"];
            son["supplyinfo"] = parPtype["supplyinfo"];
            son["comment"] = parPtype["comment"];
            // Copied before BuildPtype clears isstop on the parent, so a son keeps the parent's
            // earlier stop flag.
            son["isstop"] = parPtype["isstop"];
            String pinyin = AppUtils.GetPinyinCode((string)son["name"]);
            son["namepy"] = pinyin.Substring(0, Math.Min(30, pinyin.Length));
            son["standard"] = parPtype["standard"];
            son["prop1_enabled"] = false;
            son["prop2_enabled"] = false;
            son["prop3_enabled"] = false;
            // The parent's id before re-insertion. findkey is built from it, so it matches the
            // keys made from the old opening data.
            son["oldptypeid"] = parPtype["id"];
            son["prop1"] = descartPtype["prop1"];
            son["prop2"] = descartPtype["prop2"];
            son["prop3"] = descartPtype["prop3"];
            son["findkey"] = string.Format("{0}_{1}_{2}_{3}", son["oldptypeid"], son["prop1"], son["prop2"], son["prop3"]);
            son["p_bartype"] = 8;
            sons.Add(son);
        }

        /// <summary>
        /// Inserts each planned product. Products with sons go through InsertByParPtype. The rest
        /// are inserted as they stand under their partypeid and get one ptype_sku row per unit.
        /// oldPtypeid is recorded before the insert and removed on failure, so the opening-data
        /// steps only handle products that were written.
        /// </summary>
        private void InsertPtype(IHashObjectList ptypesForInsert)
        {
            PTypeListHelper pTypeListHelper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
            PTypeEditHelper pTypeEditHelper = new PTypeEditHelper(dbHelper);
            foreach (IHashObject ptype in ptypesForInsert)
            {
                IHashObjectList sons = (IHashObjectList)ptype["sons"];
                if (sons.Count > 0)
                {
                    InsertByParPtype(ptype);
                }
                else
                {
                    try
                    {
                        ulong oldPtypeId = ulong.Parse(ptype["id"].ToString());
                        ptype["oldPtypeid"] = oldPtypeId;
                        // A failure here, such as a duplicate name, is only logged; it is not
                        // added to errList.
                        string typeid = pTypeEditHelper.InsertPType((HashObject)ptype, "", 0, ptype["partypeid"].ToString());
                        InsertPtype_sku(ptype, typeid);
                      
                    }
                    catch (Exception ex)
                    {
                        ptype.Remove("oldPtypeid");
                        Log.Info(ex.Message);
                    
                    }
                }
            }
        }

        /// <summary>
        /// Writes a product that has sons as a class, with the sons below it. An existing active
        /// product with the same full name is reused as the class once CheckCanBeClassed accepts
        /// it; otherwise the planned row is inserted. If that step throws, the error is collected
        /// and no son is written. Each son is then inserted under the class with its SKU rows. Son
        /// failures are collected one by one, and the loop goes on.
        /// </summary>
        private void InsertByParPtype(IHashObject ptype)
        {
            string typeid = string.Empty;
            PTypeListHelper pTypeListHelper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
            PTypeEditHelper pTypeEditHelper = new PTypeEditHelper(dbHelper);
            ulong newParPtypeid=0;
            bool parCreated = false;
            try
            {
                IHashObject ptypeExist =CheckIfExist(ptype);
                if (ptypeExist != null)
                {
                    // Throws if the existing product cannot become a class; the catch below turns
                    // that into a collected error.
                    pTypeListHelper.CheckCanBeClassed(ulong.Parse(ptypeExist["id"].ToString()));
                    typeid = ptypeExist["typeid"].ToString();
                    ptype["oldPtypeid"] = ulong.Parse(ptype["id"].ToString());
                    // The reused row's id becomes the class id, and the planned row itself is not
                    // inserted.
                    newParPtypeid = (ulong)ptypeExist["id"];
                }
                else
                {
                    ulong oldPtypeId = ulong.Parse(ptype["id"].ToString());
                    ptype["oldPtypeid"] = oldPtypeId;
                    typeid = pTypeEditHelper.InsertPType((HashObject)ptype, "", 0, ptype["partypeid"].ToString());
                    newParPtypeid = (ulong)ptype["id"];
                    parCreated = true;
                    
                }
            }
            catch(Exception ex)
            {
                ptype.Remove("oldPtypeid");
                CollectErrors(ex, ptype, errList);                
                return;
            }            
            IHashObjectList sons = (IHashObjectList)ptype["sons"];
            int tag = sons.Count;
            foreach (IHashObject son in sons)
            {
                try
                {
                    // Sons are placed under newParPtypeid, with the class typeid passed as the
                    // parent code.
                    string sontypeid = pTypeEditHelper.InsertPType((HashObject)son, "", newParPtypeid, typeid);
                    InsertPtype_sku(son, sontypeid);
                    tag--;
                    
                }
                catch (Exception exception)
                {
                    // The error is recorded against the parent hash. Repeated son failures
                    // therefore add the same parent object to errList again, carrying the latest
                    // message.
                    CollectErrors(exception, ptype, errList);
                }
            }
            // tag still equals the son count only when every son failed. If the parent was
            // created here, the empty class and its SKU rows are then deleted by typeid.
            if (tag == sons.Count && parCreated)
            {
                // The class is looked up again by its typeid to get its stored id before deleting
                // it and any SKU rows under that id.
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@typeid", typeid);
                IHashObject newParPtype = dbHelper.SelectFirstRow("select id from ptype where profileid=@profileid and typeid=@typeid");
                ulong parPtypeid = ulong.Parse(newParPtype["id"].ToString());
                dbHelper.AddParameter("@id", parPtypeid);
                dbHelper.ExecuteNonQuerySQL(@"delete from  ptype  where id=@id;
                                                                      delete from ptype_sku where ptypeid=@id");              
            }
        }

        /// <summary>
        /// Writes one ptype_sku row per unit of the product, with property ids 0 and the unit's
        /// xcode. If a row already exists for the same product and unit, only its xcode is updated.
        /// Each unit has its own try, so one failing unit does not stop the others; a duplicate-key
        /// message records the xcode in errList once.
        /// </summary>
        private void InsertPtype_sku(IHashObject ptype, string typeid)
        {
            IHashObjectList xcodeUnits = (IHashObjectList)ptype["units"];
            // The unboxing cast needs "id" to hold a ulong. A value of another type throws here,
            // outside the per-unit try.
            ulong ptypeid = (ulong)ptype["id"];
            foreach (IHashObject unit in xcodeUnits )
            {                
                try
                {
                    IHashObject ptypesku = new HashObject();
                    ptypesku["id"] = DbHelper.NewCuid();
                    ptypesku["ptypeid"] = ptypeid;
                    ptypesku["prop1"] = 0;
                    ptypesku["prop2"] = 0;
                    ptypesku["prop3"] = 0;
                    ptypesku["unit"] = unit.GetValue<int>("ucode");
                    // No barcode is carried over to the new SKU row.
                    ptypesku["fullbarcode"] = DBNull.Value;
                    ptypesku["xcode"] = unit["xcode"];
                    ptypesku["profileid"] = AppUtils.GetProfileId();
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@unit", unit.GetValue<int>("ucode"));
                    dbHelper.AddParameter("@ptypeid", ptypeid);
                    IHashObject findPtypesKu = dbHelper.SelectFirstRow("select 1 from ptype_sku where profileid=@profileid and ptypeid=@ptypeid and unit=@unit");
                    if (findPtypesKu == null)
                        dbHelper.Insert("ptype_sku", ptypesku);
                    else
                    {
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        dbHelper.AddParameter("@unit",unit.GetValue<int>("ucode"));
                        dbHelper.AddParameter("@ptypeid", ptypeid);
                        dbHelper.AddParameter("@xcode", unit["xcode"]);
                        dbHelper.ExecuteNonQuerySQL(@"update ptype_sku set xcode=@xcode where profileid=@profileid and ptypeid=@ptypeid and unit=@unit");
                    }
                }                        
                catch(Exception ex)
                {
                    // Matching is on the message text, so only errors containing "Duplicate entry"
                    // are recorded in errList; every error is logged.
                    if (ex.Message.Contains("Duplicate entry"))
                    {
                        if (errList.Find("errorInfo", unit["xcode"].ToString()) == null)
                        {
                            IHashObject error = new HashObject();
                            error["errorInfo"] = unit["xcode"];
                            errList.Add(error);
                        }
                    }
                    Log.Info(ex.Message);
                }
            }
        }
        /// <summary>
        /// Rewrites three known messages (duplicate full name, over-long Name column, record
        /// already in use and not classifiable) into user-facing text stored as msg. It then copies
        /// fullname to pname and adds the product hash to the errList field.
        /// </summary>
        private void CollectErrors(Exception ex, IHashObject ptype, IHashObjectList errorList)
        {
            ptype["msg"] = ex.Message.Replace("商品全名不能重复", "商品名称已存在");
            ptype["msg"] = ptype["msg"].ToString().Replace("Data too long for column 'Name' at row 1", "商品名称太长");
            ptype["msg"] = ptype["msg"].ToString().Replace("此记录已使用，此记录不能再分类！", string.Format("本地商品【{0}】已被使用,不能进行分类.", ptype["fullname"].ToString()));
            ptype["pname"] = ptype["fullname"];
            errList.Add(ptype);
        }

        /// <summary>
        /// Looks for an active, non-deleted product of the profile with the same full name; the
        /// caller treats a null result as no match. FOR UPDATE locks the matched row until the
        /// surrounding transaction ends.
        /// </summary>
        private IHashObject CheckIfExist(IHashObject ptype)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@fullname", ptype["fullname"]);
            return dbHelper.SelectFirstRow("select * from ptype where profileid=@profileid and fullname=@fullname and deleted=0 and isstop=0 for update");
        }

        /// <summary>
        /// Reads opening stock and opening commissions into goodsstockForInsert and
        /// commissionsForInsert, split per property combination. Detail quantities are summed per
        /// key. The header's money totals are then spread over those rows so the parts add up to
        /// the header exactly: each row but the last takes its own rounded share, and the last
        /// takes the remainder.
        /// </summary>
        private void GetStockDataForInsert()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Per product, warehouse and property combination, sums the detail quantity. It
            // attaches the header price, qty*price rounded to two places as total, and the header
            // total as alltotal. Rows with zero quantity or no matching header are left out.
            DataTable stockDetail = dbHelper.ExecuteSQL(@"SELECT a.*,b.price,round((a.qty*b.price),2) total,b.total alltotal FROM 
                                                                                                (SELECT a.ptypeid,a.ktypeid,a.prop1,a.prop2,a.prop3,a.profileid,SUM(a.qty) qty FROM inigoodsstocks_detail a 
                                                                                                GROUP BY  a.ptypeid,a.ktypeid,a.prop1,a.prop2,a.prop3,a.profileid) a 
                                                                                                LEFT JOIN  inigoodsstocks b ON a.ptypeid = b.ptypeid 
                                                                                                AND a.ktypeid=b.ktypeid AND  a.profileid = b.profileid WHERE a.profileid=@profileid AND a.qty<>0 AND b.price IS NOT NULL");

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList keys = dbHelper.Select("select distinct ptypeid,ktypeid  from inigoodsstocks where profileid=@profileid");
            foreach (IHashObject key in keys)
            {
                // DataTable.Select picks the rows for one product and warehouse. The order of the
                // matched rows decides which row takes the remainder.
                DataRow[] stockValues = stockDetail.Select(string.Format("ptypeid='{0}' and ktypeid='{1}' ", key["ptypeid"], key["ktypeid"]));
                decimal alltotal = 0;
                for (int j = 0; j < stockValues.Length; j++)
                {
                    DataRow stockValue = stockValues[j];
                    // alltotal starts at the header total, and each earlier row subtracts its own
                    // total. Example: header total 100.00 at price 3.3333, rows of qty 10 and 20.
                    // The first row keeps 33.33; the last gets 66.67, with price 66.67/20 = 3.3335
                    // at four places.
                    if (j == 0)
                    {
                        alltotal = Convert.ToDecimal(stockValue["alltotal"]);

                    }                    
                    if (j == stockValues.Length - 1)
                    {
                        stockValue["total"] = alltotal;
                        // The query drops zero quantities, so the divisor here is never zero.
                        stockValue["price"] = AppUtils.Round(alltotal / Convert.ToDecimal(stockValue["qty"]), 4);

                    }
                    else
                    {
                        decimal total = Convert.ToDecimal(stockValue["total"]);
                        alltotal -= total;
                    }
                    IHashObject stockForInsert = new HashObject();
                    stockForInsert["ptypeid"] = stockValue["ptypeid"];
                    stockForInsert["ktypeid"] = stockValue["ktypeid"];
                    stockForInsert["prop1"] = stockValue["prop1"];
                    stockForInsert["prop2"] = stockValue["prop2"];
                    stockForInsert["prop3"] = stockValue["prop3"];
                    stockForInsert["qty"] = stockValue["qty"];
                    stockForInsert["total"] = stockValue["total"];
                    stockForInsert["price"] = stockValue["price"];
                    // Uses the same key format as a son's findkey, so stock rows can be matched to
                    // sons by old product id and property ids.
                    string findkey = string.Format("{0}_{1}_{2}_{3}", stockValue["ptypeid"], stockValue["prop1"], stockValue["prop2"], stockValue["prop3"]);
                    stockForInsert["findkey"] = findkey;
                    IHashObject stockForInsertWrapper = goodsstockForInsert.Find("ptypeid", ulong.Parse(stockValue["ptypeid"].ToString()));
                    if (stockForInsertWrapper == null)
                    {
                        stockForInsertWrapper = new HashObject();
                        stockForInsertWrapper["ptypeid"] = stockValue["ptypeid"];
                        stockForInsertWrapper["values"] = new HashObjectList();
                        ((HashObjectList)stockForInsertWrapper["values"]).Add(stockForInsert);
                        goodsstockForInsert.Add(stockForInsertWrapper);
                    }
                    else
                    {
                        ((HashObjectList)stockForInsertWrapper["values"]).Add(stockForInsert);
                    }

                }
            
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Per product, client, commission type and property combination, sums the detail
            // quantity as aqty. It keeps the header columns (qty, total, costtotal, taxtotal,
            // prodate, blockno, tax) from the matched inicommission row. Zero sums and rows
            // without a header are dropped.
            DataTable comissionDetail = dbHelper.ExecuteSQL(@"
                                                                                        SELECT * FROM (SELECT a.ptypeid aptypeid,a.btypeid abtypeid,a.type atype,SUM(a.qty) aqty,a.prop1,a.prop2,a.prop3,a.profileid FROM inicommission_detail a
                                                                                        GROUP BY  a.ptypeid,a.btypeid,a.type,a.prop1,a.prop2,a.prop3,a.profileid
                                                                                         ) a LEFT JOIN  inicommission b ON a.aptypeid = b.ptypeid AND a.abtypeid = b.btypeid AND a.atype=b.type AND
                                                                                        a.profileid = b.profileid WHERE a.profileid=@profileid AND a.aqty<>0 AND b.ptypeid IS NOT NULL");
            commissionsForInsert = new HashObjectList();
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList comissions = dbHelper.Select("select distinct ptypeid,btypeid,type from inicommission where profileid=@profileid");
            foreach (IHashObject comission in comissions)
            {
                // The filter uses the aliased columns aptypeid, abtypeid and atype from the query
                // above.
                DataRow[] comissionValues = comissionDetail.Select(string.Format("aptypeid='{0}' and abtypeid='{1}' and atype='{2}'", comission["ptypeid"], comission["btypeid"], comission["type"]));
                decimal total = 0;
                decimal costtotal = 0;
                decimal taxtotal = 0;
                // The three money totals are spread by quantity share: each row but the last gets
                // aqty/qty of the header amount rounded to two places, and the last gets what
                // remains. Example: header qty 30 and total 100 with rows of aqty 10 and 20 give
                // 33.33, then 66.67.
                for (int j = 0; j < comissionValues.Length; j++)
                {
                    DataRow comissionValue = comissionValues[j];
                    if (j == 0)
                    {
                        total = Convert.ToDecimal(comissionValue["total"]);
                        costtotal = Convert.ToDecimal(comissionValue["costtotal"]);
                        taxtotal = Convert.ToDecimal(comissionValue["taxtotal"]);
                    }
                    IHashObject commissionForInsert = new HashObject();
                    commissionForInsert["ptypeid"] = comission["ptypeid"];
                    commissionForInsert["btypeid"] = comission["btypeid"];
                    commissionForInsert["type"] = comission["type"];
                    commissionForInsert["prodate"] = comissionValue["prodate"];
                    commissionForInsert["blockno"] = comissionValue["blockno"];
                    commissionForInsert["tax"] = comissionValue["tax"];
                    commissionForInsert["qty"] = comissionValue["aqty"];
                    commissionForInsert["profileid"] = AppUtils.GetProfileId();
                    if (j == comissionValues.Length - 1)
                    {
                        commissionForInsert["total"] = total;
                        commissionForInsert["costtotal"] = costtotal;
                        commissionForInsert["taxtotal"] = taxtotal;

                    }
                    else
                    {
                        decimal ctotal = Math.Round(Convert.ToDecimal(comissionValue["aqty"]) / Convert.ToDecimal(comissionValue["qty"]) * Convert.ToDecimal(comissionValue["total"]), 2);
                        decimal ccosttotal = Math.Round(Convert.ToDecimal(comissionValue["aqty"]) / Convert.ToDecimal(comissionValue["qty"]) * Convert.ToDecimal(comissionValue["costtotal"]), 2);
                        decimal ctaxtotal = Math.Round(Convert.ToDecimal(comissionValue["aqty"]) / Convert.ToDecimal(comissionValue["qty"]) * Convert.ToDecimal(comissionValue["taxtotal"]), 2);
                        total -= ctotal;
                        costtotal -= ccosttotal;
                        taxtotal -= ctaxtotal;
                        commissionForInsert["total"] = ctotal;
                        commissionForInsert["costtotal"] =ccosttotal;
                        commissionForInsert["taxtotal"] =ctaxtotal;
                       
                    }
                    // findkey uses the header's ptypeid and the row's property ids, in the same
                    // format as a son's findkey.
                    commissionForInsert["findkey"] = string.Format("{0}_{1}_{2}_{3}", comission["ptypeid"], comissionValue["prop1"], comissionValue["prop2"], comissionValue["prop3"]);
     
                    IHashObject valuesFromList = commissionsForInsert.Find("ptypeid", ulong.Parse(comission["ptypeid"].ToString()));
                    if (valuesFromList == null)
                    {
                        valuesFromList = new HashObject();
                        valuesFromList["ptypeid"] = comission["ptypeid"];
                        valuesFromList["values"] = new HashObjectList();
                        ((HashObjectList)valuesFromList["values"]).Add(commissionForInsert);
                        commissionsForInsert.Add(valuesFromList);
                    }
                    else
                    {
                        ((HashObjectList)valuesFromList["values"]).Add(commissionForInsert);
                    }
                }

            }
        
        
        }
        /// <summary>
        /// Loads every live leaf product's units and property values and expands them into
        /// descartPtypes, one row per combination of values. It then attaches each product's shop
        /// relations to its rows. Units come from unitprice, plus a base unit with ucode 1 built
        /// from the product row itself. Property values are grouped by propid into prop1values,
        /// prop2values and prop3values.
        /// </summary>
        private void analyzePropsAndUnits()
        {
            IHashObjectList ptypes = new HashObjectList();
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The second SELECT adds the product's own unit1 as ucode 1 with rate 1. UNION drops a
            // row identical to one already read from unitprice.
            IHashObjectList unitprices = dbHelper.Select(@"SELECT ptypeid,ucode,uname, urate,preprice,preprice2,preprice3,preprice4 
                                                                      FROM unitprice WHERE profileid=@profileid
                                                                        UNION 
                                                                      SELECT id ptypeid, 1 ucode,unit1 uname,1 urate,preprice,preprice2,preprice3,preprice4  FROM ptype 
                                                                      WHERE profileid=@profileid AND deleted=0 AND parid<>0 AND sonnum=0 ");
            foreach (IHashObject unitprice in unitprices)
            {
                // Groups unit rows by product id, giving one entry per product.
                IHashObject ptype = ptypes.Find("ptypeid", unitprice["ptypeid"]);
                if (ptype == null)
                {
                    IHashObject newPtype = new HashObject();
                    IHashObjectList units = new HashObjectList();
                    newPtype["ptypeid"] = unitprice["ptypeid"];
                    units.Add(unitprice);
                    newPtype["units"] = units;
                    ptypes.Add(newPtype);
                }
                else
                {
                    IHashObjectList units = (IHashObjectList)ptype["units"];
                    units.Add(unitprice);
                }
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList ptypepropvalues = dbHelper.Select(@"select * from ptype_ptypepropvalues a left join ptype_propvalue b on a.value = b.id and a.profileid=b.profileid
                                                                    where a.profileid=@profileid ");
            IHashObjectList propvalues = new HashObjectList();
            foreach (IHashObject propvalue in ptypepropvalues)
            {
                IHashObject findpropvalue = propvalues.Find("ptypeid", ulong.Parse(propvalue["ptypeid"].ToString()));
                if (findpropvalue == null)
                {
                    findpropvalue = new HashObject();
                    findpropvalue["ptypeid"] = propvalue["ptypeid"];
                    findpropvalue["prop1values"] = new HashObjectList();
                    findpropvalue["prop2values"] = new HashObjectList();
                    findpropvalue["prop3values"] = new HashObjectList();
                    // propid picks the bucket; for example, a value with propid 2 lands in
                    // prop2values.
                    string propXvalues = string.Format("prop{0}values", propvalue["propid"]);
                    ((IHashObjectList)findpropvalue[propXvalues]).Add(propvalue);
                    propvalues.Add(findpropvalue);
                }
                else
                {
                    string propXvalues = string.Format("prop{0}values", propvalue["propid"]);

                    ((IHashObjectList)findpropvalue[propXvalues]).Add(propvalue);
                }
            }
            foreach (IHashObject ptype in ptypes)
            {
                ulong ulptypeid = ulong.Parse(ptype["ptypeid"].ToString());
                IHashObject findptypeInPropValues = propvalues.Find("ptypeid", ulptypeid);
                // A product with no property values gets three empty lists, which Descartes turns
                // into one all-zero combination.
                if (findptypeInPropValues == null)
                {
                    ptype["prop1values"] = new HashObjectList();
                    ptype["prop2values"] = new HashObjectList();
                    ptype["prop3values"] = new HashObjectList();

                }
                else
                {
                    for (int i = 1; i <= 3; i++)
                    {
                        string propXvalues = string.Format("prop{0}values", i);
                        ptype[propXvalues] = findptypeInPropValues[propXvalues];
                    }


                }

            }
            descartPtypes = BuildDescartes(ptypes);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Relations are grouped by product id, and every combination of a product shares the
            // same relations list object.
            IHashObjectList ptypeRelations = dbHelper.Select("select * from ptype_relation where profileid=@profileid");
            IHashObjectList taobaoPtypes = new HashObjectList();
            foreach (IHashObject relation in ptypeRelations)
            {
                IHashObject taobaoPtype = taobaoPtypes.Find("ptypeid", ulong.Parse(relation["ptypeid"].ToString()));
                if (taobaoPtype == null)
                {
                    taobaoPtype = new HashObject();
                    taobaoPtype["ptypeid"] = relation["ptypeid"];
                    taobaoPtype["relations"] = new HashObjectList();
                    ((IHashObjectList)taobaoPtype["relations"]).Add(relation);
                    taobaoPtypes.Add(taobaoPtype);
                }
                else
                {
                    ((IHashObjectList)taobaoPtype["relations"]).Add(relation);
                }
            }
            foreach (IHashObject descartPtype in descartPtypes)
            {
                IHashObject taobaoPtype = taobaoPtypes.Find("ptypeid", ulong.Parse(descartPtype["ptypeid"].ToString()));
                if (taobaoPtype == null)
                    descartPtype["relations"] = new HashObjectList();
                else
                    descartPtype["relations"] = taobaoPtype["relations"];
            
            }
        }

        /// <summary>
        /// Calls BuildSku for each grouped product and concatenates the results in product order.
        /// </summary>
        private HashObjectList BuildDescartes(IHashObjectList ptypes)
        {
            HashObjectList descartPtypes = new HashObjectList();
            foreach (IHashObject ptypesku in ptypes)
            {
                ulong ptypeId = ptypesku.GetValue<ulong>("ptypeid");
                string usercode = ptypesku.GetValue<string>("usercode");
                IList values1 = ptypesku.GetValue<IList>(string.Format("prop{0}values", 1));
                IList values2 = ptypesku.GetValue<IList>(string.Format("prop{0}values", 2));
                IList values3 = ptypesku.GetValue<IList>(string.Format("prop{0}values", 3));
                IList units = ptypesku.GetValue<IList>("units");
                IHashObjectList descartProp = BuildSku(ptypeId,  values1, values2, values3, units,usercode);
                descartPtypes.AddRange(descartProp);
            }
            return descartPtypes;
        }

        /// <summary>
        /// Applies Descartes three times, once per property, starting from an empty list. The
        /// result holds one row per combination of the three value lists, with an empty list
        /// counting as one. Example: 2 colours, 3 sizes and no third property give 2 × 3 × 1 = 6
        /// rows. Each row then gets the product id, profile id, an empty relations list, the shared
        /// units list and usercode.
        /// </summary>
        private IHashObjectList BuildSku(ulong ptypeId,  IList values1, IList values2, IList values3, IList units,string usercode)
        {
            HashObjectList tempDescartPtypeList = new HashObjectList();
            tempDescartPtypeList = Descartes(tempDescartPtypeList, values1, "value", "name", "prop1", "prop1name","prop1pidvid");
            tempDescartPtypeList = Descartes(tempDescartPtypeList, values2, "value", "name", "prop2", "prop2name", "prop2pidvid");
            tempDescartPtypeList = Descartes(tempDescartPtypeList, values3, "value", "name", "prop3", "prop3name", "prop3pidvid");
            ulong profileid = AppUtils.GetProfileId();
            foreach (IHashObject descardPtype in tempDescartPtypeList)
            {
                descardPtype["ptypeid"] = ptypeId;
                descardPtype["profileid"] = profileid;
                descardPtype["relations"] = new HashObjectList();
                descardPtype["units"] = units;
                descardPtype["usercode"] = usercode;
            }
            return tempDescartPtypeList;
         
        }
        /// <summary>
        /// Writes a five-part findkey: product id, the three property ids read as ulong, and unit,
        /// joined by '_'.
        /// </summary>
        private void BuildSkuFindKey(IHashObjectList list)
        {
            foreach (IHashObject hash in list)
            {
                hash["findkey"] = string.Format("{0}_{1}_{2}_{3}_{4}", hash["ptypeid"], hash.GetValue<ulong>("prop1"), hash.GetValue<ulong>("prop2"), hash.GetValue<ulong>("prop3"), hash["unit"]);
            }
        
        }

        /// <summary>
        /// Returns a new list holding, for each row of destList, one clone per entry of srcList.
        /// Each clone gets that entry's value id, name and taobao_pid:taobao_vid pair under the
        /// three destination keys. An empty srcList gives one clone with id 0 and empty strings, so
        /// a missing property never empties the product. Null inputs count as empty. Example: 2
        /// rows times 3 values give 6 rows.
        /// </summary>
        private HashObjectList Descartes(IList destList, IList srcList, string srcKeyName, string srcKeyName1, string destKeyName, string destKeyName1,string destKeyName2)
        {
            if (destList == null) destList = new HashObjectList();
            if (srcList == null) srcList = new HashObjectList();
            // Seeding adds a blank row to the list passed in. BuildSku replaces that list with the
            // return value, so the extra row is not kept.
            if (destList.Count == 0) destList.Add(new HashObject());
            HashObjectList result = new HashObjectList();
            foreach (IHashObject hash in destList)
            {
                if (srcList.Count == 0)
                {
                    IHashObject descardHash = hash.Clone();
                    descardHash[destKeyName] = 0;
                    descardHash[destKeyName1] = string.Empty;
                    descardHash[destKeyName2] = string.Empty;
                    result.Add(descardHash);
                }
                else
                {
                    foreach (IHashObject hash1 in srcList)
                    {
                        IHashObject descardHash = hash.Clone();
                        descardHash[destKeyName] = hash1.GetValue<ulong>(srcKeyName);
                        descardHash[destKeyName1] = hash1.GetValue<string>(srcKeyName1);
                        descardHash[destKeyName2] = hash1.GetValue<string>("taobao_pid")+":"+hash1.GetValue<string>("taobao_vid");
                        result.Add(descardHash);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Performs the same expansion as the other overload, but writes only the value id under a
        /// single destination key.
        /// </summary>
        private HashObjectList Descartes(IList destList, IList srcList, string srcKeyName, string destKeyName)
        {
            if (destList == null) destList = new HashObjectList();
            if (srcList == null) srcList = new HashObjectList();
            if (destList.Count == 0) destList.Add(new HashObject());
            HashObjectList result = new HashObjectList();
            foreach (IHashObject hash in destList)
            {
                if (srcList.Count == 0)
                {
                    IHashObject descardHash = hash.Clone();
                    descardHash[destKeyName] = 0;
                    result.Add(descardHash);
                }
                else
                {
                    foreach (IHashObject hash1 in srcList)
                    {
                        IHashObject descardHash = hash.Clone();
                        descardHash[destKeyName] = hash1.GetValue<ulong>(srcKeyName);
                        result.Add(descardHash);
                    }
                }
            }
            return result;
        }
    }
}
