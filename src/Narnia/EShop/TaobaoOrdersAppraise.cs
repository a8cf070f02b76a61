/*
 * Downloads the shop's finished Taobao trades created within a date range and filtered by rating
 * status, and flattens them into one EShopOrder row per non-refunded sub-order. For status "3" it
 * also fills in buyer and seller ratings, and it can post seller ratings for edited rows. Each
 * download first sends a query whose only purpose is to get the total, which sizes the job in
 * pages of 100. It then dispatches one task per page through TaskDispatcher. The tasks write into
 * inherited shared collections and the errors list, and the public methods read these after
 * Execute. Task failures are collected rather than thrown, so callers see them only afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Narnia.Common;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api;
using Carpa.Logging;
using Carpa.Utility;
using Carpa.Web.Extensions;
using Carpa.Web.Script;
using Carpa;

namespace Narnia.EShop
{
    public class TaobaoOrdersAppraise : TaobaoAccessor
    {
        public TaobaoOrdersAppraise(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret, string eshopAccount, string sessionKey)
            : base(taobaoGetway, taobaoAppKey, taobaoAppSecret, eshopAccount, sessionKey)
        {
        }

        public List<EShopOrder> DownloadEShopOrders(string begindate, string enddate, string status, int buyappraise)
        {
            try
            {
                // Only this call's task failures should be checked below, and the page tasks add
                // to errors instead of throwing.
                errors.Clear();
                // A cheap first query gives the number of pages of 100 orders.
                int dowloadOrdersTaskCount = GetDowloadOrdersTaskCount(begindate, enddate, status);
                List<EShopOrder> list = DownloadOrders(begindate, enddate, status, dowloadOrdersTaskCount);

                //当是已评论时，去获取买家评论
                if (!status.Equals("3"))
                {
                    // Only the first collected error is rethrown. The order tasks add only
                    // exceptions, so the cast holds.
                    if (errors.Count > 0)
                        throw (Exception)errors[0];
                    return list;
                }

                // Ratings are fetched in two passes, one stored as buyer ratings and one as seller
                // ratings, each sized by its own count query. They cover a fixed window of the
                // last 15 days, not begindate to enddate, so orders rated outside that window get
                // no rating.
                int downloadRateTaskCount = GetDownloadRateTaskCount(buyappraise, "buyer");
                List<TradeRate> buyerRateList = DownloadRate(buyappraise, downloadRateTaskCount, "buyer");

                int s2 = GetDownloadRateTaskCount(buyappraise, "seller");
                List<TradeRate> sellerRateList = DownloadRate(buyappraise, s2, "seller");

                // Orders and ratings are matched by trade id plus order id. Orders with no
                // matching rating are returned unchanged.
                List<EShopOrder> tmpOrderList = this.AddRateToTrades(list, buyerRateList, sellerRateList);

                if (errors.Count > 0)
                    throw (Exception)errors[0];
                return tmpOrderList;
            }
            catch (Exception ex)
            {
                // Each check pairs a test for a known phrase in the TOP error text with a
                // user-facing message (expired session, wrong AppKey or AppSecret). The bare throw
                // then rethrows the original exception with its stack trace.
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid signature"), "请检查此店铺淘宝AppKey，AppSecret是否正确!");
                AppUtils.CheckError(ex.Message.ToString().Contains("Invalid app Key"), "请检查此店铺淘宝AppKey，AppSecret是否正确!");
                throw;
            }
        }

        /// <summary>
        /// Indexes the orders by TradeId plus OrderId, both trimmed and joined without a separator;
        /// for example, trade "1001" and order "2002" give "10012002". A rating whose Tid and Oid
        /// strings build the same key writes its result and content onto that order. Ratings with
        /// no matching order are skipped.
        /// </summary>
        private List<EShopOrder> AddRateToTrades(List<EShopOrder> tradeList, List<TradeRate> buyerRateList, List<TradeRate> sellerRateList)
        {
            HashObject tradeHash = new HashObject();
            foreach (EShopOrder trade in tradeList)
            {
                tradeHash.Add(trade.TradeId.Trim() + trade.OrderId.Trim(), trade);
            }
            foreach (TradeRate buyerRate in buyerRateList)
            {
                TradeRate rate = buyerRate;
                string key = rate.Tid.ToString().Trim() + rate.Oid.ToString().Trim();
                if (tradeHash.ContainsKey(key))
                {
                    tradeHash.GetValue<EShopOrder>(key).BuyerRate = rate.Result;
                    tradeHash.GetValue<EShopOrder>(key).BuyerRateContent = rate.Content;
                }
            }

            foreach (TradeRate sellerRate in sellerRateList)
            {
                TradeRate rate = sellerRate;
                string key = rate.Tid.ToString().Trim() + rate.Oid.ToString().Trim();
                if (tradeHash.ContainsKey(key))
                {
                    tradeHash.GetValue<EShopOrder>(key).SalerRate = rate.Result;
                    tradeHash.GetValue<EShopOrder>(key).SalerRateContent = rate.Content;
                }
            }

            // The result is built from the index, so it holds the same order objects, updated in
            // place.
            List<EShopOrder> returnTradeList = new List<EShopOrder>();
            foreach (KeyValuePair<string, object> tradePair in tradeHash)
            {
                returnTradeList.Add(tradePair.Value as EShopOrder);
            }
            return returnTradeList;
        }

        #region 下载淘宝信息

        /// <summary>
        /// Asks only for tid with PageSize 1, because just TotalResults is needed. Any status other
        /// than "0", "1" or "2", including "3", leaves RateStatus unset. The filter must match
        /// DownloadOrders, or the page count will not fit the pages fetched.
        /// </summary>
        private int GetDowloadOrdersTaskCount(string begindate, string enddate, string status)
        {
            TradesSoldGetRequest req = new TradesSoldGetRequest();
            Trade trade = new Trade();
            req.Fields = "tid";
            req.Status = "TRADE_FINISHED";
            req.PageSize = 1;
            req.StartCreated = Convert.ToDateTime(begindate);
            req.EndCreated = Convert.ToDateTime(enddate);

            switch (status)
            {
                case "0":
                    req.RateStatus = "RATE_UNSELLER";
                    break;
                case "1":
                    req.RateStatus = "RATE_BUYER_UNSELLER";
                    break;
                case "2":
                    req.RateStatus = "RATE_UNBUYER";
                    break;
            }
            PageList<Trade> topList = topClient.TradesSoldGet(req, SessionKey);
            // The count rounds up to whole pages of 100. For example, 250 results give 250/100 =
            // 2, plus 1 for the remainder of 50, so 3 pages; 200 results give 2 pages. 0 results
            // give 0 pages, and then no tasks are created.
            int count = 0;
            //百位整 
            count = topList.TotalResults % 100 > 0 ? Convert.ToInt32(topList.TotalResults) / 100 + 1 : Convert.ToInt32(topList.TotalResults) / 100;
            return count;
        }


        /// <summary>
        /// Clears the shared tempTaoBaoData so trades from an earlier call are not rebuilt. It then
        /// builds one request for each page from 1 to count, with PageSize 100 and the same date
        /// range and rating filter as the count query, so the page numbers line up with that total.
        /// </summary>
        private List<EShopOrder> DownloadOrders(string begindate, string enddate, string status, int count)
		{
            //清除所有
			tempTaoBaoData.Clear();
			ArrayList taskArray = new ArrayList();
			for (int i = 1; i <= count; i++)
			{
                TaskParam task = new TaskParam();
				TradesSoldGetRequest req = new TradesSoldGetRequest();
				req.Fields = "tid,created,end_time,buyer_nick,orders.title,price,num,buyer_rate,seller_rate," +
                    "orders.num,orders.payment,orders.oid,orders.buyer_rate, orders.seller_rate,orders.seller_type,orders.refund_status";
				req.Status = "TRADE_FINISHED";
				req.StartCreated = Convert.ToDateTime(begindate);
				req.EndCreated = Convert.ToDateTime(enddate);
				switch (status)
				{
					case "0":
						req.RateStatus = "RATE_UNSELLER";
						break;
					case "1":
						req.RateStatus = "RATE_BUYER_UNSELLER";
						break;
					case "2":
						req.RateStatus = "RATE_UNBUYER";
						break;
				}
				req.PageNo = i;
                req.PageSize = 100;
                task.requestParam = req;
				taskArray.Add(task);
			}
			if (taskArray.Count != 0)
			{
				// ReBuildTrades reads tempTaoBaoData right after Execute, so every page must be
				// stored by then.
				TaskDispatcher td = new TaskDispatcher(ThreadDownOrders, taskArray.ToArray());
				td.Execute();
			}
            return ReBuildTrades();

        }

        /// <summary>
        /// Flattens each stored trade. A trade without sub-orders yields one row built from the
        /// trade. Otherwise, each sub-order whose RefundStatus is not "success" (in any case)
        /// yields a row with the trade header plus that sub-order's title, quantity, payment as
        /// Total, Oid as OrderId and seller type. A trade whose sub-orders were all refunded yields
        /// no row.
        /// </summary>
        private List<EShopOrder> ReBuildTrades()
        {
            List<EShopOrder> list = new List<EShopOrder>();
            foreach (Trade trade in tempTaoBaoData.Values)
            {
                EShopOrder eTrade = RebuildEshopOrder(trade);
                #region 构建订单
                //没有子单
                if (trade.Orders == null || trade.Orders.Count == 0)
                {
                    list.Add(eTrade);
                }
                else//有子单
                {
                    foreach (Order order in trade.Orders)
                    {
                        //过滤掉退款成功的子单
                        if (!order.RefundStatus.ToLower().Equals("success"))
                        {
                            EShopOrder subEShopOrder = RebuildEshopOrder(trade);
                            subEShopOrder.Title = order.Title;
                            subEShopOrder.Num = order.Num;
                            subEShopOrder.Total = Convert.ToDecimal( order.Payment);
                            subEShopOrder.OrderId = order.Oid.ToString();
                            subEShopOrder.SellerType = order.SellerType;
                            if (!string.IsNullOrEmpty(trade.EndTime))
                            {
                                subEShopOrder.TradeEndTime = Convert.ToDateTime(trade.EndTime);
                            }
                            list.Add(subEShopOrder);
                        }
                    }
                }
                #endregion
            }
            return list;
        }

        /// <summary>
        /// Copies the trade-level fields shared by every row of a trade. TradeEndTime is set only
        /// when EndTime is non-empty, and otherwise stays at its default.
        /// </summary>
        private static EShopOrder RebuildEshopOrder(Trade trade)
        {
            EShopOrder eTrade = new EShopOrder();
            eTrade.TradeId = trade.Tid.ToString();
            eTrade.TradeStatus = trade.Status;
            eTrade.TradeCreateTime = Convert.ToDateTime(trade.Created);
            eTrade.CustomerShopAccount = trade.BuyerNick;
            eTrade.Total = Convert.ToDecimal(trade.Payment);
            eTrade.Num = trade.Num;
            eTrade.Title = trade.Title;
            eTrade.BuyerIsRate = trade.BuyerRate;
            eTrade.SalerIsRate = trade.SellerRate;
            if (!string.IsNullOrEmpty(trade.EndTime))
            {
                eTrade.TradeEndTime = Convert.ToDateTime(trade.EndTime);
            }
            return eTrade;
        }

        /// <summary>
        /// Handles one page by storing each returned trade in tempTaoBaoData, keyed by Tid. A page
        /// with null Content counts as success. Exceptions are logged and added to errors instead
        /// of propagating, and true is returned in both cases; DownloadEShopOrders rethrows the
        /// first error later.
        /// </summary>
        private bool ThreadDownOrders(object task)
        {
            try
            {
                TaskParam taskItem = (TaskParam)task;
                TradesSoldGetRequest req = (TradesSoldGetRequest)taskItem.requestParam;
                PageList<Trade> topList = topClient.TradesSoldGet(req, SessionKey);
                if (topList.Content == null) return true;
                foreach (Trade trade in topList.Content)
                {
                    tempTaoBaoData.Add(trade.Tid, trade);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Info(ex);
                errors.Add(ex);
                return true;
            }
        }
        #endregion

        #region 下载淘宝评论

        /// <summary>
        /// Sizes the rating download the same way as the order count. The role "buyer" queries rate
        /// type get, and any other role queries give. The window runs from midnight 15 days ago to
        /// midnight today; for example, at 14:00 on day D it is D-15 00:00 to D 00:00, so today's
        /// ratings fall outside it. A non-zero buyappraise becomes the name of the RateResult
        /// member with that value, and 0 applies no result filter.
        /// </summary>
        private int GetDownloadRateTaskCount(int buyappraise, string roler)
        {
            TraderatesGetRequest req = new TraderatesGetRequest();
            req.Fields = "tid";
            req.Role = roler;
            if (roler.Equals("buyer"))
                req.RateType = "get";
            else
                req.RateType = "give";

            req.StartTime = DateTime.Parse(DateTime.Now.AddDays(-15).ToShortDateString() + "  00:00:00");
            req.EndTime = DateTime.Parse(DateTime.Now.ToShortDateString() + "  00:00:00");
            if (buyappraise != 0)
                req.Result = Enum.GetName(typeof(RateResult), buyappraise).ToString();
            PageList<TradeRate> topList = topClient.TraderatesGet(req, SessionKey);
            int count = 0;
            //百位整 
            count = topList.TotalResults % 100 > 0 ? Convert.ToInt32(topList.TotalResults) / 100 + 1 : Convert.ToInt32(topList.TotalResults) / 100;
            return count;
        }
        /// <summary>
        /// The buyer and seller passes share tempTaobaoRate, which is cleared first. Copying it
        /// into a new list keeps the buyer result intact when the seller pass clears it. The
        /// requests must match the count query's filter so the page count fits.
        /// </summary>
        private List<TradeRate> DownloadRate(int buyappraise, int count, string roler)
        {
            tempTaobaoRate.Clear();
            ArrayList taskArray = new ArrayList();
            for (int i = 1; i <= count; i++)
            {
                TaskParam task = new TaskParam();
                TraderatesGetRequest req = new TraderatesGetRequest();
                req.Fields = "tid,oid,result,content";
                req.Role = roler;
                if (roler.Equals("buyer"))
                    req.RateType = "get";
                else
                    req.RateType = "give";
                req.StartTime = DateTime.Parse(DateTime.Now.AddDays(-15).ToShortDateString() + "  00:00:00"); ;
                req.EndTime = DateTime.Parse(DateTime.Now.ToShortDateString() + "  00:00:00");
                if (buyappraise != 0)
                    req.Result = Enum.GetName(typeof(RateResult), buyappraise).ToString();
                req.PageNo = i;
                req.PageSize = 100;
                task.requestParam = req;
                taskArray.Add(task);
            }
            if (taskArray.Count != 0)
            {
                TaskDispatcher td = new TaskDispatcher(ThreadDownRates, taskArray.ToArray());
                td.Execute();
            }
            List<TradeRate> list = new List<TradeRate>();
            foreach (TradeRate one in tempTaobaoRate.Values)
            {
                list.Add(one);
            }
            return list;
        }
        /// <summary>
        /// Stores each rating on one page, keyed by one.Tid + one.Oid. On failure it logs, records
        /// the exception in errors and returns false, unlike ThreadDownOrders.
        /// </summary>
        private bool ThreadDownRates(object task)
        {
            try
            {
                TaskParam taskItem = (TaskParam)task;
                TraderatesGetRequest req = (TraderatesGetRequest)taskItem.requestParam;
                PageList<TradeRate> topList = topClient.TraderatesGet(req, SessionKey);
                if (topList.Content == null) return true;
                foreach (TradeRate one in topList.Content)
                {
                    tempTaobaoRate.Add(one.Tid + one.Oid, one);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Info(ex);
                errors.Add(ex);
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Builds one seller rating request per row and posts the requests through TaskDispatcher.
        /// The first failing check adds a message to errors and skips the row. The checks are: the
        /// trade ended 15 or more days ago (one that ended at day D 10:00 is rejected from D+15
        /// 10:00 on), there is no saleappraise key, the seller type is "B", or saleappraise is not
        /// a RateResult value.
        /// </summary>
        public ArrayList UpdataTaotaoAppraise(HashObjectList data)
        {
            ArrayList taskArray = new ArrayList();
            for (int i = 0; i < data.Count; i++)
            {
                TaskParam task = new TaskParam();
                TraderateAddRequest req = new TraderateAddRequest();
                req.Tid = Convert.ToInt64(data[i]["tradeid"]);
                req.Oid = Convert.ToInt64(data[i]["orderid"]);
                DateTime tradeEndTime = data[i].GetValue<DateTime>("tradeendtime");
                //交易结束时间--判断是否可以评论【交易结束后15天不能再评价】
                if (data[i].GetValue<DateTime>("tradeendtime").AddDays(15) <= DateTime.Now)
                {
                    errors.Add("单据【" + req.Tid + "】已经交易成功超过15天，不能进行评价！");
                }//交易结果--判断是否可以评论【评论为空时不进行评论】
                else if (!data[i].ContainsKey("saleappraise"))
                {
                    errors.Add("单据【" + req.Tid + "】未输入评价结果，不能进行评价！");
                }
                else if (data[i]["sellertype"].Equals("B"))
                {
                    errors.Add("单据【" + req.Tid + "】为商城订单，该系统不能对商城订单进行评价！");
                }
                else
                {
                    //构建正确的数据，交给淘宝 
                    try
                    {
                        // Enum.GetName returns null for a value with no matching member, so
                        // ToString throws. It throws ArgumentException for a value of the wrong
                        // type. Both cases land in the catch, which records the error and skips
                        // the row.
                        req.Result = Enum.GetName(typeof(RateResult), data[i]["saleappraise"]).ToString();
                    }
                    catch
                    {
                        errors.Add("单据【" + req.Tid + "】评价结果有错，只有填写【好评】【中评】【差评】！");
                        continue;
                    }
                    req.Role = "seller";


                    // Missing or null content is sent as an empty string.
                    if (!data[i].ContainsKey("saleappraisecontent") || data[i]["saleappraisecontent"] == null)
                        req.Content = "";
                    else
                        req.Content = data[i]["saleappraisecontent"].ToString();


                    task.requestParam = req;
                    taskArray.Add(task);
                }

            }

            if (taskArray.Count != 0)
            {
                TaskDispatcher td = new TaskDispatcher(ThreadUpdataTaotaoAppraise, taskArray.ToArray());
                td.Execute();
            }
            // The errors list itself is returned, not a copy, and it is not cleared here. It is
            // read after Execute, so it also holds the posting failures.
            return errors;
        }


        /// <summary>
        /// Posts one rating. When Tid equals Oid (for example, both 1001), Oid is set to null so
        /// the request names only the trade. A failed post adds the trade id and the error text to
        /// errors, with double quotes turned into spaces. True is returned in both cases.
        /// </summary>
        private bool ThreadUpdataTaotaoAppraise(object task)
        {

            TaskParam taskItem = (TaskParam)task;
            TraderateAddRequest req = (TraderateAddRequest)taskItem.requestParam;
            try
            {
                if (Object.Equals(req.Tid, req.Oid))
                    req.Oid = null;
                topClient.TraderateAdd(req, SessionKey);
                return true;
            }
            catch (Exception ex)
            {

                errors.Add("订单【" + req.Tid + "】" + ex.Message.Replace('"', ' ') + "！");
                return true;
            }
        }
    }

}
