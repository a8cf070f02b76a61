/*
 * Pages Taobao orders for the batch appraisal grid. The full order list is held in the data field
 * and is downloaded from Taobao only when the query parameters ask for a reload and name a shop;
 * after that, page requests slice the held list and re-sort it by the grid's chosen column.
 * needreload is cleared after a download, so fetching fresh orders for new filters needs the flag
 * set again. GetDataSourece hands the same list to batch operations.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;


using Top4Net;

namespace Narnia.EShop
{
    [Serializable]
    public class BatchAppraisePagerSource : PagerDataSource<AppraiseOrderQueryParam>
    {
        /// <summary>
        /// Holds the last downloaded orders; every page is cut from this list.
        /// </summary>
        HashObjectList data = new HashObjectList();
        public BatchAppraisePagerSource(AppraiseOrderQueryParam queryPar)
            : base()
        {
            queryParams = queryPar;

        }

        public IHashObjectList GetDataSourece()
        {
            return data;
        }
       

        public IHashObjectList QueryData
        {
            get
            {
                return GetQueryData();
            }
        }

        public override object GetItemList(int first, int count)
        {
            return GetResultList(QueryData, first, count);
        }


        /// <summary>
        /// Counts the list from the last load, so a new query shows in the count only after
        /// GetItemList has run it.
        /// </summary>
        public override int GetItemCount()
        {
            return data.Count;
        }

        private IHashObjectList GetResultList(IHashObjectList table, int first, int count)
        {
            IHashObjectList resultList = new HashObjectList();
            // For example first 20, count 20 and 35 rows give rows 20 to 34; a start past the end
            // gives an empty page.
            int last = Math.Min(first + count, table.Count);
            for (int i = first; i < last; i++)
            {
                resultList.Add(table[i]);
            }
            return resultList;
        }

        private IHashObjectList GetQueryData()
        {
            if (queryParams.needreload)
            {
                // With no shop chosen the held list is returned and needreload stays set, so the
                // download happens once a shop is given.
                if (queryParams.eshopId != 0)
                {
                    // 先在这里从淘宝动态下载
                    data = DownloadEShopOrders(queryParams.eshopId,queryParams.begin,queryParams.end,queryParams.orderstatus.ToString(),queryParams.buyappraise);
                    // Fresh downloads are sorted by creation time ascending before any column sort
                    // the grid asks for.
                    data.Sort("tradecreatetime",true);
                    queryParams.needreload = false;
                }
                return data;
            }
            else {
                if (Order != null)
                    data.Sort(Order.DataField, Order.Ascending);
                return data;
            }
        }
       

        /// <summary>
        /// Copies the shop's stored credentials into the gateway, downloads orders and turns each
        /// kept order into a grid row.
        /// </summary>
        private HashObjectList DownloadEShopOrders(ulong eshopId, DateTime beginDate, DateTime endDate,string orderStatus,int buyappraise) {
            TaobaoGateway taobao = new TaobaoGateway();
            IHashObject taobaoSession;
            using (DbHelper db = AppUtils.CreateDbHelper())
            {

                taobaoSession = EShopUtils.GetTaobaoSessionInfo(db, eshopId);
                taobao.TaobaoAccount = taobaoSession.GetValue<string>("shopaccount");
                taobao.TaobaoSessionKey = taobaoSession.GetValue<string>("taobao_sessionkey");
                taobao.taobaoAppKey = taobaoSession.GetValue<string>("appkey");
                taobao.taobaoAppSecret = taobaoSession.GetValue<string>("appsecret");
            }
            
            // The end date is moved on by one day so orders placed during the end day itself are
            // included; a null result gives an empty list.
            List<EShopOrder> orderList = taobao.DownLoadOrdersAppraise(beginDate.ToShortDateString(), endDate.AddDays(1).ToShortDateString(), orderStatus,buyappraise);
            if (orderList == null) return new HashObjectList();
            HashObjectList orderHas = new HashObjectList();
            foreach (EShopOrder order in orderList) {
                // A non-zero buyappraise is turned into its RateResult name, which must equal the
                // order's buyer rating text.
                if (buyappraise != 0) {
                    if (!System.Enum.GetName(typeof(RateResult), buyappraise).ToString().Equals(order.BuyerRate)) continue;
                }
                // Status "0" and "2" keep orders the seller has not rated, "1" keeps all, "3"
                // keeps orders both sides have rated, and any other status keeps none.
                if ((orderStatus.Equals("0") && order.SalerIsRate == false)
                    || orderStatus.Equals("1")
                    || (orderStatus.Equals("2") && order.SalerIsRate == false)
                    || (orderStatus.Equals("3") && order.SalerIsRate == true && order.BuyerIsRate == true)) {
                    HashObject orderHasItem = new HashObject();
                    orderHasItem["tradeid"] = order.TradeId;
                    orderHasItem["orderid"] = order.OrderId;
                    orderHasItem["tradestatus"] = order.TradeStatus;
                    orderHasItem["tradecreatetime"] = Convert.ToDateTime(order.TradeCreateTime);
                    orderHasItem["customershopaccount"] = order.CustomerShopAccount;
                    orderHasItem["total"] = Convert.ToDecimal(order.Total);
                    orderHasItem["num"] = order.Num;
                    orderHasItem["buyappraise"] = order.BuyerRate;
                    orderHasItem["buyappraisecontent"] = order.BuyerRateContent;

                    // A missing seller rating becomes -1; otherwise its RateResult name is parsed
                    // case-insensitively to the enum's number.
                    orderHasItem["saleappraise"] = order.SalerRate == null ? -1 : (int)Enum.Parse(typeof(RateResult), order.SalerRate, true);
                    orderHasItem["saleappraisecontent"] = order.SalerRateContent;
                    orderHasItem["title"] = order.Title;
                    // The rated flags are stored as display text meaning yes or no.
                    orderHasItem["sellerrate"] = order.SalerIsRate ? "是" : "否";
                    orderHasItem["buyerrate"] = order.BuyerIsRate ? "是" : "否";
                    orderHasItem["sellertype"] = order.SellerType;
                    orderHasItem["tradeendtime"] = order.TradeEndTime;
                    orderHas.Add(orderHasItem);
                }
            }
            return orderHas;
        }
    }
}
