/*
 * After goods are shipped, sets the stock of matching Taobao SKUs to zero for products that have
 * run out locally. AutoDelisting walks every detail line of the shipped bills and handles each
 * distinct product/property combination once. For each one, DoItemAutoDelisting checks the stock
 * tables and then zeroes the SKU from a one-to-one relation and the SKUs of every suite that
 * contains the product. SKU strings are "pid:vid" pairs joined by ';', built from ptype_propvalue
 * and from the pids/vids stored on relations. All queries share one DbHelper, and API failures are
 * logged without stopping the loop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Carpa.Web.Script;
using Carpa.Logging;
using Narnia.TaoBaoApis;

namespace Narnia.EShop
{
    /// <summary>
    ///  销售发货后自动下架及单品单映射方式下，自动修改淘宝库存Sku数量
    /// </summary>
    public class GoodsSendAutoDelisting
    {
        /// <summary>
        /// Each query method binds its parameters on this shared helper just before executing its
        /// SQL.
        /// </summary>
        private DbHelper dbHelper;
        public GoodsSendAutoDelisting(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// 发货后自动下架
        /// </summary>
        /// <param name="bills">发货单列表</param>
        public void AutoDelisting(IHashObjectList bills)
        {
            //查询指定发货项是否需要自动下架
            IHashObject unit = new HashObject();

            foreach (IHashObject bill in bills)
            {
                // Every bill must carry a "details" list, and each entry is read as a hash with
                // ptypeid, prop1-3 and unit.
                foreach (IHashObject item in ((IDictionary<string, object>)bill)["details"] as IList)
                {
                    ulong ptypeid = item.GetValue<ulong>("ptypeid");
                    ulong prop1 = item.GetValue<ulong>("prop1");
                    ulong prop2 = item.GetValue<ulong>("prop2");
                    ulong prop3 = item.GetValue<ulong>("prop3");
                    int ucode = item.GetValue<int>("unit");
                    // The key leaves out the unit, so a combination shipped in several units is
                    // handled once, with the unit of the first line seen. For example, product 5
                    // with props 3, 0, 0 gives "5_3_0_0".
                    string key = string.Format("{0}_{1}_{2}_{3}",ptypeid,prop1,prop2,prop3);

                    if (((IDictionary<string, object>)unit).ContainsKey(key))
                    {
                        continue;
                    }
                    else 
                    {
                        ((IDictionary<string, object>)unit).Add(key, null);
                        // Only the current bill's details are passed, and they are used later to
                        // find the suite's main product line.
                        DoItemAutoDelisting(ptypeid, prop1, prop2, prop3, ucode, ((IDictionary<string, object>)bill)["details"] as IList);
                    }
                }          
            }
        }
        /// <summary>
        /// 单品种自动下架处理
        /// </summary>
        /// <param name="ptypeid"></param>
        /// <param name="prop1"></param>
        /// <param name="prop2"></param>
        /// <param name="prop3"></param>
        /// <param name="unit"></param>
        /// <param name="details"></param>
        private void DoItemAutoDelisting(ulong ptypeid, ulong prop1, ulong prop2, ulong prop3, int unit, IList details)
        {
            IEshopApi eshopApi = AppUtils.CurrentEShopApi;
            string taobaoSku = string.Empty;
            //商品映射，最多存在一个映射关系，否则取第一个映射关系
            //标志，商品是否有库存(包括预订出库的商品)
            bool haveStocks = HaveStocks(ptypeid);
            // Null when the product has no ptype_relation row for this unit.
            IHashObject hashItem = GetTaobaoInfoOneToOne(ptypeid, unit);            
            string pids;
            string vids;
            long taobao_iid;
            bool havePids;
            if (hashItem != null)
            {
                pids = hashItem.GetValue<string>("taobao_pids");
                vids = hashItem.GetValue<string>("taobao_vids");
                taobao_iid = hashItem.GetValue<long>("taobao_iid");
                havePids = pids != "";        
            }
            //判断当前商品型号组合是否有库存(注意有些有型号，有些没有型号)
            if (haveStocks && ((prop1 == 0 && prop2 == 0 && prop3 == 0) || PropHaveStock(ptypeid, prop1, prop2, prop3)))
            {
                return;  
            }
            /************ 以下情况需要自动下架 *************/
            //一对一可下架，一对无型号可下架情况
            if (hashItem != null)
                UpdateSkuQty(hashItem.GetValue<long>("taobao_iid"), GetTaobaoSkuProperty(prop1, prop2, prop3, hashItem.GetValue<string>("taobao_pids"), hashItem.GetValue<string>("taobao_vids")).Trim(';'));
            //如果为多品单一映射,此商品映射为多款发货的主商品，将套餐中的所有从商品一起下架
            IHashObjectList list = GetTaobaoInfoOneToMulti(ptypeid);
            ulong suiteid;

            foreach (IHashObject suitItem in list)
            {
                pids = suitItem.GetValue<string>("taobao_pids");
                vids = suitItem.GetValue<string>("taobao_vids");
                taobao_iid = suitItem.GetValue<long>("taobao_iid");
                suiteid = suitItem.GetValue<ulong>("suiteid");
                /****************** 从套餐中找到对应淘宝型值id ********************/
                //注：在营业窗体发货中此型号组合一定存在
                string mainSkuPidVids = GetSuiteMainProductSkuPidVids(suiteid, details);
                //剩余的无管理型号部分肯定有且只有一个值,并且没有多个商品映射关系
                string nManagedSkuPidVids = GetUnManagedSkuPidVids(pids, vids);
                //在管理型号没有则不需要管理值
                taobaoSku = mainSkuPidVids + ";" + nManagedSkuPidVids;
                // The trim drops the separator when either part is empty. For example, "" + ";" +
                // "p:v" becomes "p:v".
                taobaoSku = taobaoSku.Trim(';');
                UpdateSkuQty(taobao_iid, taobaoSku);
            }         
        }
        /// <summary>
        /// 修改淘宝商品库存
        /// </summary>
        private static void UpdateSkuQty(long taobao_iid,string taobaoSku)
        {
            // Quantity 0 is sent for the given item and SKU, using the API's visitor session key.
            IEshopApi eshopApi = AppUtils.CurrentEShopApi;
            try
            {
                eshopApi.ItemsUpdateSkuQty(taobao_iid, eshopApi.VisitorSessionKey, 0, taobaoSku);
            }
            catch
            {
                // Any failure is swallowed after logging a fixed text, without the exception
                // details, so the remaining SKUs are still processed.
                Log.Info("GoodsSendAutoDelistings");
            }
        }
        /// <summary>
        /// 获取淘宝Sku属性组合规格
        /// </summary>
        /// <param name="prop1"></param>
        /// <param name="prop2"></param>
        /// <param name="prop3"></param>
        /// <param name="pids"></param>
        /// <param name="vids"></param>
        /// <returns></returns>
        private string GetTaobaoSkuProperty(ulong prop1, ulong prop2, ulong prop3, string pids, string vids)
        {
            string taobaoSku = string.Empty;
            string skuPropert = GetManagedSkuPidVids(prop1, prop2, prop3);
            //有淘宝映射属性
            if (pids != "")
            {
                taobaoSku = skuPropert + ";" + GetUnManagedSkuPidVids(pids, vids);
            }
            else
            {
                taobaoSku = skuPropert;
            }
            return taobaoSku;
        }
        /// <summary>
        /// 获取管理的商品淘宝映射型号组合
        /// </summary>
        /// <param name="prop1"></param>
        /// <param name="prop2"></param>
        /// <param name="prop3"></param>
        /// <returns></returns>
        private string GetManagedSkuPidVids(ulong prop1, ulong prop2, ulong prop3)
        {
            //管理型号淘宝Sku组合
            string skuPidVids = string.Empty;
            // Each nonzero prop adds one "pid:vid" pair. Props set to zero add nothing, although a
            // zero prop1 with a nonzero prop2 leaves a leading ';'.
            if (prop1 != 0) skuPidVids = GetTaobaoProperty(prop1);
            if (prop2 != 0) skuPidVids = skuPidVids + ";" + GetTaobaoProperty(prop2);
            if (prop3 != 0)
            {
                // Separators are trimmed before and after adding prop3, so that with only prop3
                // set, "" becomes ";q" and then "q".
                skuPidVids = skuPidVids.Trim(';');
                skuPidVids = skuPidVids + ";" + GetTaobaoProperty(prop3);
                //防止属性最后含有";"
                skuPidVids = skuPidVids.Trim(';');
            }
            return skuPidVids;
            
        }
        /// <summary>
        /// 获取无管理型号的淘宝SkuPidVids
        /// </summary>
        /// <param name="pids"></param>
        /// <param name="vids"></param>
        /// <returns></returns>
        private static string GetUnManagedSkuPidVids(string pids, string vids)
        {
            //未管理型号淘宝Sku组合
            string[] pidArr = pids.Split(',');
            string[] vidArr = vids.Split(',');
            string pidVids = string.Empty;
            for (int i = 0; i < pidArr.Length; i++)
            {
                pidVids = pidVids + ";" + pidArr[i] + ":" + vidArr[i];
            }
            return pidVids.Trim(';').Trim(':');
        }
        /// <summary>
        /// 根据套餐获取指定型号组合对应的淘宝Sku组合
        /// </summary>
        /// <param name="suiteid"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        private string GetSuiteMainProductSkuPidVids(ulong suiteid, IList details)
        {
            //查询出套餐中的主商品
            string sql = @"select ptypeid from ptype_suitedetail where ismain = 1 and profileid = @profileid and suiteid = @suiteid";
            dbHelper.AddParameter("@suiteid", suiteid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            object obj = dbHelper.ExecuteScalerSQL(sql);
            if (obj == null) throw new Exception("此套餐没有主商品，不能进行下架处理！");
            ulong mainPtypeid = ulong.Parse(obj.ToString());
            // The first detail line for the main product supplies the properties. If the main
            // product is absent from the details, an empty string is returned and the SKU relies
            // on the unmanaged part alone.
            foreach (IHashObject item in details)
            {
                ulong ptypeid = item.GetValue<ulong>("ptypeid");
                if (ptypeid != mainPtypeid) continue;
                ulong prop1 = item.GetValue<ulong>("prop1");
                ulong prop2 = item.GetValue<ulong>("prop2");
                ulong prop3 = item.GetValue<ulong>("prop3");
                return GetManagedSkuPidVids(prop1, prop2, prop3);
            }
            return "";
        }
        /// <summary>
        /// 获取发货项中所有的商品(ptype,prop1,prop2,prop3,unit)
        /// </summary>
        /// <returns></returns>
        private static IHashObject GetPtypeList(IHashObjectList bills)
        {
            IHashObject unit = new HashObject();

            foreach (IHashObject bill in bills)
            {
                foreach (IHashObject item in ((IDictionary<string, object>)bill)["details"] as IList)
                {
                    ulong ptypeid = item.GetValue<ulong>("ptypeid");
                    ulong prop1 = item.GetValue<ulong>("prop1");
                    ulong prop2 = item.GetValue<ulong>("prop2");
                    ulong prop3 = item.GetValue<ulong>("prop3");
                    string key = string.Format("{0}_{1}_{2}_{3}", ptypeid, prop1, prop2, prop3);
                    if (!((IDictionary<string, object>)unit).ContainsKey(key))
                        ((IDictionary<string, object>)unit)[key] = item.GetValue<int>("unit");
                }
            }
            return unit;
        }
        /// <summary>
        /// 获取和此商品一对一映射关系的淘宝商品信息
        /// </summary>
        /// <param name="ptypeid"></param>
        /// <param name="unit"></param>
        /// <returns></returns>
        private IHashObject GetTaobaoInfoOneToOne(ulong ptypeid, int unit)
        {
            // Only the first matching relation row is used, even when several exist for this
            // product and unit.
            string sql = @"select taobao_iid,taobao_pids,taobao_vids 
                            from ptype_relation where ptypeid = @ptypeid and ucode = @ucode and profileid = @profileid";
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@ucode", unit);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectFirstRow(sql);
        }
        /// <summary>
        /// 获取此商品多品单一映射关系中的淘宝型号Id串
        /// </summary>
        /// <param name="ptypeid"></param>
        /// <returns></returns>
        private IHashObjectList GetTaobaoInfoOneToMulti(ulong ptypeid)
        {
            IHashObjectList taobaoItems = new HashObjectList();
            // A suite that has no ptype_relation row is skipped, and for each other suite only its
            // first relation row is kept.
            string sql = @"select suiteid from ptype_suitedetail where ptypeid = @ptypeid and profileid = @profileid";
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList suites = dbHelper.Select(sql);
            foreach (IHashObject suite in suites)
            {
                ulong suiteid = suite.GetValue<ulong>("suiteid");
                sql = @"select taobao_iid,taobao_pids,taobao_vids,suiteid 
                            from ptype_relation where suiteid = @suiteid and profileid = @profileid";
                dbHelper.AddParameter("@suiteid", suiteid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObject taobaoItem = dbHelper.SelectFirstRow(sql);
                if (taobaoItem != null) taobaoItems.Add(taobaoItem);
            }
            return taobaoItems;
        }
        /// <summary>
        /// 当前商品是否有库存(包括预订出库虚拟库存)
        /// </summary>
        /// <returns></returns>
        private bool HaveStocks(ulong ptypeid)
        {
            //包括预订出库虚拟库存
            string sql = @"select ifnull(sum(qty),0) qty from goodsstocks where profileid=@profileid and 
                            ptypeid=@ptypeid";
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            decimal qty = (decimal)dbHelper.ExecuteScalerSQL(sql);
            return qty > 0;
        }
        /// <summary>
        /// 检查当前型号组合商品是否有库存(包括预订出库虚拟库存)
        /// </summary>
        /// <returns></returns>
        private bool PropHaveStock(ulong ptypeid, ulong prop1, ulong prop2, ulong prop3)
        {
            // With all props zero, this returns false without querying; the caller only reaches
            // this method when some prop is nonzero.
            if (prop1 != 0 || prop2 != 0 || prop3 != 0)
            {
                string sql = @"select ifnull(sum(qty),0) qty from goodsstocks_detail where profileid=@profileid and 
                        ptypeid=@ptypeid and prop1=@prop1 and 
                        prop2=@prop2 and prop3=@prop3";
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@prop1", prop1);
                dbHelper.AddParameter("@prop2", prop2);
                dbHelper.AddParameter("@prop3", prop3);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                decimal qty = (decimal)dbHelper.ExecuteScalerSQL(sql);
                return qty > 0;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// 获取指定管理型号id所对应的淘宝型号
        /// </summary>
        /// <param name="id">属性id</param>
        /// <returns></returns>
        private string GetTaobaoProperty(ulong id)
        {
            string sql = @"select taobao_pid,taobao_vid from ptype_propvalue where id = @id and profileid = @profileid";
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject hash = dbHelper.SelectFirstRow(sql);
            // Produces one "pid:vid" pair for the property value, read from the first row for the
            // id in this profile.
            return hash.GetValue<string>("taobao_pid") + ":" + hash.GetValue<string>("taobao_vid");
        }
    }
}
