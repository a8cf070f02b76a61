/*
 * Runs the batch seller-appraisal page for Taobao shops. Initialize sets a default 15-day date
 * range, permission flags, grid sizes, the shop list and a pager source that keeps the downloaded
 * order list. AddSellerAppraise fills random appraisal templates into orders, either the posted
 * rows or the pager's whole list, and copies the results into the pager's rows when only posted
 * rows were used. UpdataTaobaoAppraise then sends rows to Taobao through a gateway set up from the
 * shop's stored session info.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Collections;
using Top4Net;


namespace Narnia.EShop {
    [NeedLogin]
    public class BatchAppraise : DbPage {

        public override void Initialize() {
            base.Initialize();
            Context["begin"] = DateTime.Now.AddDays(-15).ToShortDateString();
            Context["end"] = DateTime.Now.ToShortDateString();
            Context["canAppraiseEdit"] = UserLimitPower.GetLoginUserPower(LimitName.EshopAppraiseEdit, LimitAction.View);
            Context["canBatchAppraise"] = UserLimitPower.GetLoginUserPower(LimitName.EshopBatchAppraise, LimitAction.Input);
            int clientHeight = Context.GetClientHeight(555);

            // With the fallback height of 555 the grid gets 425.
            int gridHeight = clientHeight - 130;
            Context["gridHeight"] = gridHeight;

            int clientWidth = Context.GetClientWidth(984);
            Context["clientWidth"] = clientWidth;
            Context["eshops"] = EShopUtils.GetTaobaoEShops(DbHelper);
            // A fresh query has eshopId 0, so the pager downloads nothing until the client sets a
            // shop.
            Context["orderList"] = new BatchAppraisePagerSource(new AppraiseOrderQueryParam());
       }



        [WebMethod]
        public IHashObjectList AddSellerAppraise(HashObjectList data, bool isDefault, int isAll, string pagerid) {
            BatchAppraiseHelper dbHelpler = new BatchAppraiseHelper(DbHelper);
            // isAll 1 means every row in the pager's list; the helper then fills those rows in
            // place, because GetDataSourece hands back the list the pager holds.
            if (isAll == 1) {
                data = (HashObjectList)((BatchAppraisePagerSource)GetPagerDataSource(pagerid)).GetDataSourece();
            }
            HashObjectList localData = dbHelpler.AddSellerBatchAppraise(data, isDefault);

            //如果不是批量修改则需要更新缓存
            if (isAll == 0) {
                // Otherwise the posted rows are separate objects, so the pager's rows are indexed
                // by trimmed tradeid plus orderid and given the new rating and text, keeping later
                // pages and re-sorts in step.
                HashObject orderChanged = new HashObject();
                IHashObjectList pagerData = GetCachedDataList(pagerid);
                foreach (HashObject order in pagerData) {
                    orderChanged.Add(order["tradeid"].ToString().Trim() + order["orderid"].ToString().Trim(), order);
                }
                string orderKey;
                foreach (HashObject order in localData) {
                    orderKey = order["tradeid"].ToString().Trim() + order["orderid"].ToString().Trim();
                    if (orderChanged.ContainsKey(orderKey)) {
                        orderChanged.GetValue<HashObject>(orderKey)["saleappraise"] =order["saleappraise"];
                        orderChanged.GetValue<HashObject>(orderKey)["saleappraisecontent"] = order["saleappraisecontent"];
                    }
                }
            }
            return localData;
        }

        /// <summary>
        /// Returns the pager's whole downloaded list, not just the current page.
        /// </summary>
        private IHashObjectList GetCachedDataList(string pagerid) {
            return (HashObjectList)((BatchAppraisePagerSource)GetPagerDataSource(pagerid)).GetDataSourece();
        }

        [WebMethod]
        public bool UpdataTaobaoAppraise(HashObjectList data, ulong eshopId, int isAll,string pagerid) {
            BatchAppraiseHelper dbHelper = new BatchAppraiseHelper(DbHelper);
            if (isAll == 1) {
                data = (HashObjectList)((BatchAppraisePagerSource)GetPagerDataSource(pagerid)).GetDataSourece();
            }
            using (DbHelper db = AppUtils.CreateDbHelper()) {
                TaobaoGateway taobao = new TaobaoGateway();
                IHashObject taobaoSession = EShopUtils.GetTaobaoSessionInfo(db, eshopId);
                taobao.TaobaoAccount = taobaoSession.GetValue<string>("shopaccount");
                taobao.TaobaoSessionKey = taobaoSession.GetValue<string>("taobao_sessionkey");
                taobao.taobaoAppKey = taobaoSession.GetValue<string>("appkey");
                taobao.taobaoAppSecret = taobaoSession.GetValue<string>("appsecret");
                ArrayList taobaoErrList = taobao.UpdataTaotaoAppraise(data);

                // True means some updates failed, with the failures left in
                // Session["ListingGoodsError"]; false means none failed.
                if (taobaoErrList.Count > 0) {
                    Session["ListingGoodsError"] = taobaoErrList;
                    return true;
                }
                return false;
            }
        }
    }
}
