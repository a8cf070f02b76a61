/*
 * Loads a shop's Taobao listings through TaobaoGateway and turns them into rows with readable
 * property names: one row per SKU, or one row per item without SKUs. It also writes edited outer
 * ids and prices back. GetEShopProdcutList runs GetPidAndVid to gather property ids per category,
 * BuildCidAndPidAndVid_KeyAndValue to fetch their names, then BuildEShopProductList to build the
 * rows. Rows for items without SKUs carry skuid 0, which SaveRelation uses to send each edited row
 * to either ModifySkus or ModifyPtype.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Carpa.Data;
using Carpa.Data.Schema;
using Carpa.Data.SqlClient;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Validation.Validators;
using Carpa.Web.Script;
using Carpa.Web.UI.WebControls.Interface;
using Narnia.Bill;
using Narnia.Common;
using Narnia.Component;
using Narnia.Report;
using Narnia.Report.Component;
using Narnia.Report.Export;
using Smartac;
using Taobao.Top.Api.Domain;

namespace Narnia.EShop2
{
    /// <summary>
    ///  商品本地数据库交互对象
    /// </summary>
    public class PTypeRelationHelper
    {
        /// <summary>
        /// Passed to EShopUtils.CreateTaobaoGateway. The parameterless constructor leaves it unset.
        /// </summary>
        DbHelper dbHelper;

        /// <summary>
        /// 初始化函数
        /// </summary>
        public PTypeRelationHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public PTypeRelationHelper()
        { 
        
        }

        /// <summary>
        /// 电子商城本地商品查询函数
        /// </summary>
        public HashObjectList GetEShopProdcutList(EShopProductParams queryParams)
        {
            // Null parameters give an empty list without contacting the shop.
            if (queryParams == null)
                return new HashObjectList();

            TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(dbHelper, queryParams.eshopId);


            int tickA = System.Environment.TickCount;


            //参数1-所属店铺分类
            List<EShopPType> onsaleItems = gateway.DownLoadPtypeList(queryParams.sellerCid, queryParams.name, queryParams.status);

            IHashObjectList ptypeCidAndPidVidList = GetPidAndVid(onsaleItems);
            HashObject cidpidvidVid_Key_Value = BuildCidAndPidAndVid_KeyAndValue(ptypeCidAndPidVidList, gateway);

            // Elapsed time of the download and property lookup, in milliseconds.
            tickA = System.Environment.TickCount - tickA;
            
            return BuildEShopProductList(onsaleItems, cidpidvidVid_Key_Value, queryParams);
        }

        private HashObjectList BuildEShopProductList(List<EShopPType> onsaleItems, HashObject cn, EShopProductParams queryParams)
        {

            HashObjectList list = new HashObjectList();
            HashObjectList errors = new HashObjectList();

            
            foreach (EShopPType info in onsaleItems)
            {
                try
                {
                    //拉取属性信息
                    if (info.Skus != null && info.Skus.Count != 0)
                    {
                        // Each item gets its own copy, so its property aliases replace names only
                        // for this item's rows and not in the shared map.
                        HashObject pcn = (HashObject)cn.Clone();

                        //将商品属性名称对应UTF8字符，添加到表头
                        if (!string.IsNullOrEmpty(info.propAlias))
                        {
                            // propAlias holds "pid:vid:alias" entries separated by ';'. In
                            // category 50, for example, "10:1:Crimson" turns the name under key
                            // "50:10:1" into "Crimson", but only if that key was fetched. An entry
                            // with fewer than three parts throws, and the item is reported as an
                            // error.
                            string[] alias = info.propAlias.Split(';');
                            foreach (string al in alias)
                            {
                                string[] als = al.Split(':');
                                string key = info.Cid + ":" + als[0].ToString() + ":" + als[1].ToString();
                                if (cn.ContainsKey(key))
                                    pcn[key] = als[2].ToString();
                            }
                        }

                        foreach (EShopPTypeSku sku in info.Skus)
                        {
                              // With an outer id filter, only SKUs whose outer id contains the
                              // filter text are kept. A null outer id counts as "".
                              if ((!string.IsNullOrEmpty(queryParams.outerId)) && !((sku.OuterSkuId != null ? sku.OuterSkuId : "").Contains(queryParams.outerId)))
                              {
                                  continue;
                              }

                              // outerIdIsEmpty keeps only SKUs without an outer id. Combined with
                              // a non-empty outerId filter, no SKU passes both checks.
                              if (queryParams.outerIdIsEmpty && (!string.IsNullOrEmpty(sku.OuterSkuId)))
                              {
                                  continue;
                              }


                            HashObject obj4sku = new HashObject();
                            obj4sku["title"] = info.Name;
                            obj4sku["numiid"] = info.Num_Iid;
                            obj4sku["skuid"] = sku.SkuId;
                            obj4sku["price"] = sku.Price;
                            obj4sku["outerid"] = sku.OuterSkuId != null ? sku.OuterSkuId : "";
                            obj4sku["properties"] =sku.Properties;

                            string propsName = string.Empty;
                            string[] props = sku.Properties.Split(';');
                            
                            // Properties has the form "pid:vid;pid:vid". Each pair is looked up
                            // under "cid:pid:vid", and the names found are joined with ';'. With
                            // cid 50, "10:1;20:2" and only "50:10:1" known as "Red", props becomes
                            // "Red;".
                            foreach (string prop in props)
                            {
                                if (pcn.ContainsKey(info.Cid + ":" + prop))
                                    propsName += pcn.GetValue<string>(info.Cid + ":" + prop) + ";";
                            }

                            obj4sku["props"] = propsName;
                            obj4sku["id"] = DbHelper.NewCuid();

                            list.Add(obj4sku);
                        }
                    } //end if(info.Skus.Count != 0)
                    else
                    {
                        if ((!string.IsNullOrEmpty(queryParams.outerId)) && !((info.OutId != null ? info.OutId : "").Contains(queryParams.outerId)))
                        {
                            continue;
                        }

                        if (queryParams.outerIdIsEmpty && (!string.IsNullOrEmpty(info.OutId)))
                        {
                            continue;
                        }

                        HashObject obj4sku = new HashObject();
                        obj4sku["title"] = info.Name;
                        obj4sku["numiid"] = info.Num_Iid;
                        obj4sku["props"] = "";
                        // skuid 0 marks an item without SKUs, and SaveRelation relies on it.
                        obj4sku["skuid"] = 0;
                        obj4sku["price"] = info.Price;
                        obj4sku["outerid"] = info.OutId != null ? info.OutId : "";
                        obj4sku["properties"] = "";
                        obj4sku["id"] = DbHelper.NewCuid();

                        list.Add(obj4sku);
                    }
                }
                catch (Exception)
                {
                    // A failure while building one item's rows skips that item's remaining SKUs
                    // and records its title. The other items are still processed.
                    HashObject obj = new HashObject();
                    obj["title"] = info.Name;
                    errors.Add(obj);
                }
            }//end  foreach (EShopPType info in onsaleItems)    

            if (errors.Count != 0)
            {
                StringBuilder e = new StringBuilder();
                e.AppendLine("以下商品数据有误，请到淘宝修改后再进行此操作");
                foreach (HashObject error in errors)
                {
                    e.AppendLine(error["title"].ToString());
                }
                // After the loop, the titles of all failed items go to AppUtils.CheckError in one
                // message.
                AppUtils.CheckError(true, e.ToString());
            }


            return list;
        }

        /// <summary>
        /// Builds a map from "cid:pid:vid" to property value name. Each category's combined pid:vid
        /// string goes to DownLoadTaobaoCatProps, and when a key repeats, the first name returned
        /// is kept.
        /// </summary>
        public HashObject BuildCidAndPidAndVid_KeyAndValue(IHashObjectList cpvList, TaobaoGateway gateway)
        {
            HashObject obj4CidAndPidVidValue = new HashObject();
            IDictionary<long, string> cidpidvidList = new Dictionary<long, string>();

            foreach (HashObject line in cpvList)
            {
                // Dictionary.Add throws on a repeated cid. GetPidAndVid yields one line per cid,
                // so its list has no repeats.
                cidpidvidList.Add(line.GetValue<long>("cid"), line.GetValue<string>("pidvid"));
            }

            IDictionary<long, System.Collections.Generic.List<PropValue>> pvnameByPid4ID = gateway.DownLoadTaobaoCatProps(cidpidvidList);

            foreach (var kv in pvnameByPid4ID)
            {
                foreach (var v in kv.Value)
                {
                    string key = string.Format("{0}:{1}:{2}", kv.Key,v.Pid,v.Vid);
                    
                    if (!obj4CidAndPidVidValue.ContainsKey(key))
                    {
                        obj4CidAndPidVidValue[key] = v.Name.ToString();    
                    }
                    //将各个商品分类的商品属性值放在obj4CidAndPidVidValue的HashObject里面
                }
            }
            return obj4CidAndPidVidValue;
        }

        /// <summary>
        /// 得到商品分类和属性ID的组合
        /// </summary>
        public IHashObjectList GetPidAndVid(List<EShopPType> onsaleItems)
        {
            // Collects one line per category, joining every SKU property string of that category's
            // items with ';' and keeping duplicates. For example, two items of category 50 with
            // SKUs "10:1;20:2" and "10:3" give the pidvid "10:1;20:2;10:3".
            IHashObjectList cpvList = new HashObjectList();
            foreach (EShopPType info in onsaleItems)
            {
                // Items without SKUs contribute no property ids.
                if (info.Skus == null)
                {
                    continue;
                }

                List<EShopPTypeSku> skus = info.Skus;
                IHashObject cpvObj = cpvList.Find("cid", info.Cid);

                //cpvList里面存储的是商品分类ID和属性ID的列表
                if (cpvObj != null)
                {
                    string pidvid = cpvObj.GetValue<string>("pidvid") + ";";

                    foreach (EShopPTypeSku sku in skus)
                    {
                        EShopPTypeSku obj = sku;
                        pidvid = pidvid + obj.Properties + ";";
                    }
                    // Trimming removes the trailing ';', and also the leading one when the stored
                    // value was empty.
                    cpvObj["pidvid"] = pidvid.Trim(';');
                }
                else
                {
                    HashObject cpv = new HashObject();
                    cpv["cid"] = info.Cid;
                    string pidvid = string.Empty;

                    foreach (EShopPTypeSku sku in skus)
                    {
                        EShopPTypeSku obj = sku;
                        pidvid = pidvid + obj.Properties + ";";
                    }

                    cpv["pidvid"] = pidvid.Trim(';');
                    cpvList.Add(cpv);
                }
            }
            return cpvList;
        }

        /// <summary>
        /// Splits edited rows into SKU updates and item updates by skuid, sends each non-empty
        /// batch to the gateway, and returns the gateway errors as text lines.
        /// </summary>
        public ArrayList SaveRelation(ulong eshopId, ArrayList productList)
        {

            TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(dbHelper, eshopId);

            List<EShopPTypeSku> skusToUpdate = new List<EShopPTypeSku>();
            List<EShopPType> ptypesToUpdate = new List<EShopPType>();
            ArrayList errorInfos = new ArrayList();

            foreach (HashObject line in productList)
            {
                if (line.GetValue<long>("skuid") != 0)
                {
                    EShopPTypeSku sku = new EShopPTypeSku();
                    sku.NumIId = line.GetValue<long>("numiid");
                    sku.OuterSkuId = line.GetValue<string>("outerid");
                    // A blank outer id is replaced by a new generated id, so every SKU sent
                    // carries one.
                    if (string.IsNullOrEmpty(sku.OuterSkuId))
                        sku.OuterSkuId = DbHelper.NewCuid().ToString();
                    sku.Price = line.GetValue<decimal>("price");
                    sku.Properties = line.GetValue<string>("properties");
                    sku.SkuId = line.GetValue<long>("skuid");
                    // The SKU name is the title followed directly by the property names; for
                    // example, "Shirt" and "Red;" give "ShirtRed;".
                    sku.Name = line.GetValue<string>("title") + line.GetValue<string>("props");
                    skusToUpdate.Add(sku);
                }
                else
                {
                    EShopPType ptype = new EShopPType();
                    ptype.Num_Iid = line.GetValue<string>("numiid");
                    ptype.OutId = line.GetValue<string>("outerid");
                    if (string.IsNullOrEmpty(ptype.OutId))
                        ptype.OutId = DbHelper.NewCuid().ToString();
                    ptype.Price = line.GetValue<decimal>("price");
                    ptypesToUpdate.Add(ptype);
                }
            }

            if (skusToUpdate.Count != 0)
                errorInfos.AddRange(gateway.ModifySkus(skusToUpdate,false));
            if (ptypesToUpdate.Count != 0)
                errorInfos.AddRange(gateway.ModifyPtype(ptypesToUpdate,false));
            return BuildErrorInfos(errorInfos);
        }

        private ArrayList BuildErrorInfos(ArrayList errors)
        {
            ArrayList results = new ArrayList();
            foreach (HashObject error in errors)
            {
                // Each error becomes a line of the form "pname:【msg】".
                results.Add(string.Format("{0}:【{1}】", error["pname"], error["msg"]));
            }
            return results;
        }
    }
}
