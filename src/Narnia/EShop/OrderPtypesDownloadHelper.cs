/*
 * Saves product settings for order items and rebuilds their trade list. DoDownloadAndSaveSetting
 * skips deleted items and splits the rest into two groups. Items without a linked product or suite
 * go to DownLoadTaobaoPtypesHelper, but only when download parameters are given. Items with one
 * become ptype_relation rows. It then returns the distinct trades carried by the same posted
 * items. All writes use the constructor's DbHelper, so the caller's transaction covers them.
 */
using System.Collections.Generic;
using Carpa.Web.Script;
using Narnia.Other;
using System;
using System.Data;
using Carpa;
namespace Narnia.EShop{
    public class OrderPtypesDownloadHelper{
        /// <summary>
        /// The caller owns this DbHelper and any transaction on it; this class never begins one.
        /// </summary>
        DbHelper dbHelper;

        public OrderPtypesDownloadHelper(DbHelper dbHelper){
            this.dbHelper = dbHelper;
        }

        public List<EShopOrder> DoDownloadAndSaveSetting(IHashObject ptypeParam, IHashObjectList list,
                                                                        bool combineOuterId, ulong eshopId){
            IHashObject result = GetNeedDownloadPtypes(list);
            IHashObjectList needDownloadPtypes = (IHashObjectList)result["needDownloadPtypes"];
            IHashObjectList needSetRelationPtypes = (IHashObjectList)result["needSetRelationPtypes"];

            // Without ptypeParam nothing is downloaded and unlinked items stay unlinked; only
            // relations are saved.
            if (ptypeParam != null) {
                DownLoadTaobaoPtypesHelper downLoadHelper = new DownLoadTaobaoPtypesHelper(dbHelper);
                downLoadHelper.DownloadOrderPTypes(ptypeParam, needDownloadPtypes, combineOuterId, eshopId);
            }
            if (needSetRelationPtypes.Count > 0) InsertRelation(eshopId, needSetRelationPtypes);
            // The result comes from the posted items, not the database, so it matches what
            // GetReloadList returns for them.
            return GetTradeList(list);
        }

        public List<EShopOrder> GetTradeList(IHashObjectList list){
            try{
                IHashObject allIds = new HashObject();
                List<EShopOrder> trades = new List<EShopOrder>();
                foreach (IHashObject listItem in list){
                    // Each posted item carries its orders in a trades array, and the same trade
                    // may sit under several items.
                    foreach (object item in (object[])listItem["trades"]){
                        EShopOrder tradeObj = HashObjectConverter.ConvertTo<EShopOrder>((IHashObject)item);
                        // Only the first order with a given TradeId is kept: two items that both
                        // hold trade 1001 yield one entry.
                        if (!allIds.ContainsKey(tradeObj.TradeId)){
                            trades.Add(tradeObj);
                            allIds[tradeObj.TradeId] = tradeObj.TradeId;
                        }
                    }
                }
                return trades;
            }catch (Exception e) { throw e; }
        }

        void InsertRelation(ulong eshopId, IHashObjectList needSetRelationPtypes){
            foreach (IHashObject item in needSetRelationPtypes){
                IHashObject values = new HashObject();
                values["taobao_iid"] = item["iid"];
                values["taobao_title"] = item["taobao_title"];
                values["taobao_cid"] = item["taobao_cid"];
                values["taobao_cname"] = item["taobao_cname"];                
                string cid = item.GetValue<string>("taobao_sellercid");
                // A missing or empty seller category is stored as "0".
                values["taobao_sellercid"] = string.IsNullOrEmpty(cid) ? "0" : cid;
                values["taobao_sellercname"] = item.GetValue<string>("taobao_sellercname");

                values["taobao_pids"] = item["taobao_pids"];
                values["taobao_vids"] = item["taobao_vids"];
                int linkType = Convert.ToInt16(item["linktype"]);
                // ptype_suiter_id holds either a product id or a suite id, and linktype decides
                // which column gets it; the other column is set to 0. For example, a Normal item
                // with id 57 is stored as ptypeid 57, suiteid 0.
                if (linkType == (int)PTypeLinkType.Normal){
                    values["ptypeid"] = item["ptype_suiter_id"];
                    values["suiteid"] = 0;
                }else{
                    values["ptypeid"] = 0;
                    values["suiteid"] = item["ptype_suiter_id"];
                }
                values["ucode"] = item["ucode"];
                values["profileid"] = AppUtils.GetProfileId();
                values["eshopid"] = eshopId;

                values["have_qtyfactor"] = item["have_qtyfactor"];

                dbHelper.Insert("ptype_relation", values);
            }
        }

        IHashObject GetNeedDownloadPtypes(IHashObjectList list){
            IHashObject result = new HashObject();
            IHashObjectList needDownloadPtypes = new HashObjectList();
            IHashObjectList needSetRelationPtypes = new HashObjectList();
            foreach (IHashObject item in list){
                // Every item must carry an isdel boolean. Flagged items go into neither list.
                if ((bool)item["isdel"])
                    continue;
                // An empty ptype_suiter_id sends the item to download; any other value makes it a
                // relation to insert.
                if (item.GetValue<string>("ptype_suiter_id").Equals(string.Empty))
                    needDownloadPtypes.Add(item);
                else
                    needSetRelationPtypes.Add(item);
            }
            result["needDownloadPtypes"] = needDownloadPtypes;
            result["needSetRelationPtypes"] = needSetRelationPtypes;
            return result;
        }
    }
}
