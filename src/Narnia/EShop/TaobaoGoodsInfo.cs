/*
 * For each chosen shop, reads the shop's Taobao session, loads every linked item with its stock
 * summed over the chosen warehouses, and then sends a quantity update, a SKU quantity update or a
 * delisting through TaobaoGateway. The constructor only stores the helper, the shops, the
 * warehouses and the zero-stock flag. UpdataGoodsQty drives the loop and calls GetItems once per
 * shop; GetItems uses SkuProperties to build each row's SKU key. Failures are caught item by item,
 * so one bad item does not stop the others, and their messages are returned together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    /// <summary>
    /// 按所选仓库的库存修改所选网店中对应宝贝的数量：有库存的改为库存数量；没有库存的，
    /// 选了“库存改为0”时把数量改为0，否则下架宝贝
    /// </summary>
    public class TaobaoGoodsInfo
    {
        private DbHelper dbHelper;
        private HashObject[] eshops;
        private HashObject[] stockIds;
        /// <summary>
        /// When true, items with no stock are set to quantity 0 instead of being delisted.
        /// </summary>
        private bool isUpdataZeroQty;

        public TaobaoGoodsInfo(DbHelper dbHelper, HashObject[] eshops, HashObject[] stockIds, bool isUpdataZeroQty)
        {
            this.dbHelper = dbHelper;
            this.eshops = eshops;
            this.stockIds = stockIds;
            this.isUpdataZeroQty = isUpdataZeroQty;
        }

        /// <summary>
        /// 返回出错的宝贝及原因
        /// </summary>
        public ArrayList UpdataGoodsQty()
        {
            ArrayList errors = new ArrayList();
            foreach (HashObject eshop in eshops)
            {
                IHashObject shopInfo = EShopUtils.GetTaobaoSessionInfo(dbHelper, eshop.GetValue<ulong>("id"));
                TaobaoGateway gateway = new TaobaoGateway();
                gateway.TaobaoAccount = shopInfo.GetValue<string>("shopaccount");
                gateway.TaobaoSessionKey = shopInfo.GetValue<string>("taobao_sessionkey");
                List<TaobaoUpdataQtyParam> items = GetItems(eshop.GetValue<ulong>("id"));
                // Item ids already delisted in this shop. Several SKU rows share one iid, so
                // without this list the same item would be delisted once per row.
                List<long> delisted = new List<long>();
                foreach (TaobaoUpdataQtyParam item in items)
                {
                    try
                    {
                        // An item is delisted only when all its rows together have no stock. For
                        // example, SKU rows with 0 and 5 give allqty 5, so both rows are updated
                        // instead and the first one is set to 0.
                        if (item.allqty <= 0 && !isUpdataZeroQty)
                        {
                            if (delisted.Contains(item.iid)) continue;
                            delisted.Add(item.iid);
                            gateway.ItemsDelisting(item.iid, gateway.TaobaoSessionKey);
                        }
                        else if (item.property == "")
                            gateway.ItemsUpdateQty(item.iid, item.qty);
                        else
                            gateway.ItemsUpdateSkuQty(item.iid, item.qty, item.property);
                    }
                    catch (Exception ex)
                    {
                        // The message is keyed by the item title, and the loop goes on with the
                        // next row.
                        errors.Add(string.Format("宝贝【{0}】：{1}", item.pfullname, ex.Message));
                    }
                }
            }
            return errors;
        }

        /// <summary>
        /// 网店中与商品对应的宝贝（套餐除外）及其在所选仓库的库存
        /// </summary>
        private List<TaobaoUpdataQtyParam> GetItems(ulong eshopId)
        {
            // Builds "@k0,@k1,…" with one parameter per warehouse. With no warehouses the filter
            // is dropped, and stock from every warehouse is summed.
            string ktypeIds = "";
            for (int i = 0; i < stockIds.Length; i++)
            {
                dbHelper.AddParameter("@k" + i, stockIds[i].GetValue<ulong>("id"));
                ktypeIds += (i == 0 ? "@k" : ",@k") + i;
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@eshopid", eshopId);
            // Rows with ptypeid 0 are linked to no product and are left out. ifnull turns a
            // product that has no stock rows into 0.
            string sql = @"select r.taobao_iid, r.taobao_title, r.taobao_pids, r.taobao_vids,
                            (select ifnull(sum(s.qty), 0) from goodsstocks s where s.profileid = r.profileid and s.ptypeid = r.ptypeid"
                            + (ktypeIds == "" ? "" : " and s.ktypeid in (" + ktypeIds + ")") + @") as qty
                            from ptype_relation r where r.profileid = @profileid and r.eshopid = @eshopid and r.ptypeid <> 0";
            List<TaobaoUpdataQtyParam> items = new List<TaobaoUpdataQtyParam>();
            Dictionary<long, int> allQty = new Dictionary<long, int>();
            foreach (IHashObject row in dbHelper.Select(sql))
            {
                TaobaoUpdataQtyParam item = new TaobaoUpdataQtyParam();
                item.iid = row.GetValue<long>("taobao_iid");
                item.pfullname = row.GetValue<string>("taobao_title");
                // Negative stock is clamped to 0 and the int cast truncates fractions, so 3.7
                // becomes 3 and -2 becomes 0.
                item.qty = Math.Max(0, (int)row.GetValue<decimal>("qty"));
                item.property = SkuProperties(row.GetValue<string>("taobao_pids", ""), row.GetValue<string>("taobao_vids", ""));
                // Sums the clamped quantities of all rows that share an iid. The second loop
                // copies the total onto each row, because the total is only known once every row
                // has been read.
                allQty[item.iid] = (allQty.ContainsKey(item.iid) ? allQty[item.iid] : 0) + item.qty;
                items.Add(item);
            }
            foreach (TaobaoUpdataQtyParam item in items)
                item.allqty = allQty[item.iid];
            return items;
        }

        /// <summary>
        /// "pid1,pid2" 与 "vid1,vid2" 组成淘宝的 "pid1:vid1;pid2:vid2"
        /// </summary>
        private static string SkuProperties(string pids, string vids)
        {
            // An empty pid list marks an item without SKUs, which UpdataGoodsQty updates with
            // ItemsUpdateQty.
            if (pids == "") return "";
            string[] pidArr = pids.Split(',');
            string[] vidArr = vids.Split(',');
            string properties = "";
            // Pairs stop at the shorter list. Pids "1,2" with vids "10,20" give "1:10;2:20", while
            // vids "10" gives only "1:10".
            for (int i = 0; i < pidArr.Length && i < vidArr.Length; i++)
                properties += (i == 0 ? "" : ";") + pidArr[i] + ":" + vidArr[i];
            return properties;
        }
    }
}
