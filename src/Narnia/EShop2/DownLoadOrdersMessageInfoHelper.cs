/*
 * Applies the user's hand-made item links to downloaded e-shop orders and saves them. Save first
 * drops list rows marked with linktype -1, together with the trades they refer to; if no rows
 * remain, only the already-loaded orders are saved. Otherwise ModifyBarcode writes each row's item
 * id, link type, unit and unit rate onto the matching order details. SaveOrders then builds order
 * records from the trades, appends them to the loaded ones and saves everything through
 * DownloadTaobaoOrdersHelper. When update is set, UpdateToTaobao is called with the newSkus list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.EShop2
{
    public class DownLoadOrdersMessageInfoHelper
    {
        DbHelper dbHelper;
        ulong profileid;
        TaskAgent orderloadagent;
        bool cekAutoAudit;
        private ulong loginuserid;
        public DownLoadOrdersMessageInfoHelper(DbHelper dbHelper, ulong profileid, TaskAgent orderloadagent, bool cekAutoAudit, ulong loginuserid)
        {
            this.dbHelper = dbHelper;
            this.profileid = profileid;
            this.orderloadagent = orderloadagent;
            this.cekAutoAudit = cekAutoAudit;
            this.loginuserid = loginuserid;
        }
        /// <summary>
        /// 按条件过滤订单
        /// </summary>
        /// <param name="list"></param>
        /// <param name="trades"></param>
        private void FilterOrders(HashObjectList list, List<EShopOrder> trades)
        {
            // The loop walks backwards so RemoveAt does not shift rows still to be visited; with
            // rows 0 to 3, removing row 3 leaves 0 to 2 in place.
            for (Int32 i = list.Count - 1; i > -1;i--)
            {
                // A linktype of -1 marks a row to skip: every trade whose TradeId is a key in that
                // row's "tid" object is removed, then the row itself.
                if (Convert.ToInt32(list[i]["linktype"]) == -1)
                {
                    for (Int32 i1 = trades.Count - 1; i1 > -1; i1--)
                    {
                        if (((IHashObject)list[i]["tid"]).ContainsKey(trades[i1].TradeId))
                            trades.RemoveAt(i1);
                    }
                    list.RemoveAt(i);
                }
            }
        }
        public void Save(HashObjectList list, IHashObjectList loadedTrades, bool update, List<EShopOrder> trades, ulong eshopId, String reseiver, String reseivermobile, String reseivereshopaccount, String reseiveraddress)
        {
            FilterOrders(list, trades);
            DownloadTaobaoOrdersHelper pageHelper = new DownloadTaobaoOrdersHelper(this.orderloadagent,this.dbHelper, this.profileid, this.cekAutoAudit, true, this.loginuserid);
            // An empty list after filtering means no links were set by hand, so a count of 0 is
            // reported and only the loaded orders are saved.
            if (list.Count == 0)
            {
                this.orderloadagent.AppendProgressMsg("手动设置对应共设置了{0}个订单", 0);
                pageHelper.SaveOrders(loadedTrades, reseiver, reseivermobile, reseivereshopaccount, reseiveraddress);
            }
            else
            {
                this.orderloadagent.AppendProgressMsg("手动设置商品对应共设置对应了{0}个订单", trades.Count);
                IHashObjectList newSkus = new HashObjectList();
                // Details are changed before SaveOrders because the same trade objects are then
                // passed to BuildOrderList.
                ModifyBarcode(list, trades,newSkus);
                SaveOrders(pageHelper, trades, loadedTrades, eshopId, reseiver, reseivermobile, reseivereshopaccount, reseiveraddress);
                if(update)
                    UpdateToTaobao(eshopId,newSkus);
            }
        }
        private void SaveOrders(DownloadTaobaoOrdersHelper pageHelper, List<EShopOrder> trades, IHashObjectList loadedTrades, ulong eshopId, String reseiver, String reseivermobile, String reseivereshopaccount, String reseiveraddress)
        {
            // With no trades left, nothing is built and only the already-loaded orders are saved.
            if (trades.Count > 0)
            {
                IHashObjectList list = new HashObjectList();
                Int32 logId = this.orderloadagent.AppendProgressMsg("马上构建手动设置好的订单数据！");
                // BuildOrderList fills the list through ref, and each built order is appended to
                // loadedTrades so that one SaveOrders call covers both sets.
                pageHelper.BuildOrderList(trades, ref list, eshopId, reseiver, reseivermobile, reseivereshopaccount, reseiveraddress, logId);
                foreach (IHashObject order in list)
                {
                    loadedTrades.Add(order);
                }
            }
            pageHelper.SaveOrders(loadedTrades, reseiver, reseivermobile, reseivereshopaccount, reseiveraddress);
        }

        private void UpdateToTaobao(ulong eshopId, IHashObjectList newskus)
        {
            List<string> items = new List<string>();
            foreach (var hash in newskus)
            {
                // Only entries with a skuid need their current SKU records, so only their num_iid
                // values are sent to GetItemSkus.
                if (hash["skuid"] != null)
                    items.Add(hash["num_iid"].ToString());
            }
            TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(this.dbHelper, eshopId);
            List<EShopPTypeSku> oldskus = gateway.GetItemSkus(items.ToArray());
            var skus = new List<EShopPTypeSku>();
            var pty = new List<EShopPType>(); 
            foreach (var hash in newskus)
            {
                // An entry without a skuid is an item-level link, so its outer id goes through
                // ModifyPtype instead of a SKU update.
                if (hash["skuid"] == null)
                {
                    EShopPType p = new EShopPType();
                    p.Num_Iid = hash["num_iid"].ToString();
                    p.OutId = hash["outerid"].ToString();
                    pty.Add(p);
                    continue;
                }
                foreach (var sku in oldskus)
                {
                    // Ids are compared in string form; the first matching SKU takes the new outer
                    // sku id, and an entry with no match is left out of the update.
                    if (hash["skuid"].ToString() == sku.SkuId.ToString())
                    {
                        sku.OuterSkuId = (hash["outerskuid"].ToString());
                        skus.Add(sku);
                        break;
                    }
                }
            }
            gateway.ModifySkus(skus,false);
            gateway.ModifyPtype(pty, false);
        }

        private static void ModifyBarcode(HashObjectList list, List<EShopOrder> trades,IHashObjectList newskus)
        {
            IHashObject dic1, dic;
            foreach (HashObject hash in list)
            {
                // For each row, "tid" and "oids" act as key sets: a detail changes only when its
                // trade id is in "tid" and its Oid is in "oids".
                dic1 =(IHashObject )hash["tid"];
                dic = (IHashObject)hash["oids"];
                foreach (EShopOrder order in trades)
                {
                    if (dic1.ContainsKey(order.TradeId))
                    {
                        foreach (EShopOrderDetail detail in order.Details)
                        {
                            if (dic.ContainsKey(detail.Oid))
                            {
                                detail.Ptype_Suite_Id = hash.FetchValue<ulong>("id");
                                detail.LinkType = Convert.ToInt16(hash["linktype"]);
                                // Unit and unit rate fall back to 1 when the row does not supply
                                // them.
                                detail.Unit = hash.FetchValue<int>("unit", 1);
                                detail.Urate = hash.FetchValue<Decimal>("urate", 1);
                            }
                        }
                    }
                }
            }
        }
    }
}
