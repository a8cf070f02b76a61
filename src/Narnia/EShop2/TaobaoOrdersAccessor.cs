/*
 * Downloads sold trades and refunds for one shop through the Taobao TOP client and turns them into
 * EShopOrder records, with each item's payment rescaled to what the buyer actually paid. It also
 * sends offline or dummy delivery notices back to Taobao. Each download stage first asks for a
 * one-row page to learn the total, then builds one TaskParam per page or per trade id. It runs
 * these through a TaskDispatcher whose callbacks write results into the shared tempTaoBaoData and
 * exceptions into errors. Each stage clears tempTaoBaoData before filling it, so ids, trades and
 * refunds are fetched one after another and copied out before the next stage begins.
 */
using System;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;

using Carpa;
using Carpa.Net;
using Carpa.Utility;
using Carpa.Logging;
using Carpa.Asynchronous;
using Carpa.ActiveRecords;
using Carpa.Web.Script;

using Taobao.Top.Api;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Request;
using Carpa.Web;
using Narnia.Common;

namespace Narnia.EShop2
{
    /// <summary>
    /// Adds per-run state on top of the base accessor: the TaskAgent of the current run, its
    /// progress message id and a progress counter. A public download fills tempTaoBaoData and
    /// errors and then reads them back, so two downloads running at once on one instance would
    /// clear and mix each other's results.
    /// </summary>
    public class TaobaoOrdersAccessor : TaobaoAccessor
    {
        //需要网店抓取订单数量
        private int needLoadCount = 0;
        /// <summary>
        /// Assigned only by the six-argument DownloadEShopOrdersByTradeStatus.
        /// ThreadDownLoadRefundFullInfo, NewThreadDownLoadTradeFullInfo and the four-argument
        /// BuildTradeList read IsStop or ErrorTradeList from it, so those members depend on that
        /// overload having stored the agent first.
        /// </summary>
        private TaskAgent orderloadagent;
        /// <summary>
        /// Id returned by AppendProgressMsg for this run's progress line;
        /// NewThreadDownLoadTradeFullInfo rewrites that same line through ModifyProgressMsg instead
        /// of appending new ones.
        /// </summary>
        private int msgId=0;
        /// <summary>
        /// The setter takes a lock on the instance, while the getter reads the field without one.
        /// </summary>
        public int MsgId
        {
            get { return msgId; }
            set { lock(this){msgId=value;} }
        }
        /// <summary>
        /// Backing counter for Doing. It starts at 0, so the first read of Doing yields 1.
        /// </summary>
        private int doing=0;

        /// <summary>
        /// When false, the six-argument download neither creates a progress line nor updates it. It
        /// defaults to true through needMsg.
        /// </summary>
        public bool NeedMsg
        {
            get { return needMsg; }
            set { needMsg = value; }
        }
        /// <summary>
        /// Reading this property has a side effect: each get increments the counter under a lock
        /// and then returns it. The progress callback reads it once per trade request, so the shown
        /// position advances by one per request. Nothing in this class assigns it back to 0, so
        /// counts carry over between runs unless a caller sets it.
        /// </summary>
        public int Doing
        {
            get { lock(this){
                doing ++;
            } return doing; }
            set { lock(this) {doing = value; } }
        }
        private bool needMsg = true;
        
        
             
        /// <summary>
        /// All connection values go straight to the base accessor; this class adds no setup of its
        /// own.
        /// </summary>
        public TaobaoOrdersAccessor(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret, string eshopAccount, string sessionKey)
            : base(taobaoGetway, taobaoAppKey, taobaoAppSecret, eshopAccount, sessionKey) { }

        /// <summary>
        /// 下载淘宝交易摘要
        /// </summary>
        /// <param name="DateFrom">起始时间</param>
        /// <param name="DateTo">结束时间</param>
        /// <param name="Status">状态</param>
        /// <returns></returns>
        public List<EShopOrder> DownloadOrdersDigests(string begindate, string enddate, string status)
        {
            try
            {
                // Callbacks append to the same errors collection on every stage, so exceptions
                // left over from an earlier call are removed before counting starts.
                errors.Clear();
                // Number of 40-row pages reported for the date range and status. A result of 0
                // means no page requests are built below.
                int count = GetDowloadOrdersTaskCount(begindate, enddate, status);
                var list = QueryOrdersForGatheringDesktop(begindate, enddate, status, count);
                if (list == null || list.Count == 0)
                {
                    // Only reached with an empty result, so an error here means every page request
                    // failed or the range held no trades while a page still failed.
                    if (errors.Count > 0) throw (Exception)errors[0];
                }
                return list;
            }
            catch (Exception e)
            {
                // AppUtils.CheckError is given whether the message mentions an invalid session,
                // together with a prompt to re-authorize the shop. The bare throw that follows
                // rethrows the original exception with its stack.
                AppUtils.CheckError(e.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                throw;
            }
        }

        /// <summary>
        /// Builds one TradesSoldGet request per page number from 1 to count, each asking for 100
        /// rows of tid and status. TheradDownOrders stores each returned Trade in tempTaoBaoData
        /// keyed by Tid. The result holds one EShopOrder per stored trade with only TradeId and
        /// TradeStatus set. With count 0 no request is sent and the list is empty.
        /// </summary>
        private List<EShopOrder> QueryOrdersForGatheringDesktop(string begindate, string enddate, string status, int count)
        {            
            // Drops data left by any earlier stage, since the callback adds into this same
            // collection.
            tempTaoBaoData.Clear();
            ArrayList tasks = new ArrayList();
            for (int i = 1; i <= count; i++)
            {
                TaskParam task = new TaskParam();
                // TheradDownOrders calls ToString on tempData, so the status string is carried
                // along with each page request.
                task.tempData = status;
                task.requestParam = new TradesSoldGetRequest
                {
                    Fields = "tid, status",
                    StartCreated = Convert.ToDateTime(begindate),
                    EndCreated = Convert.ToDateTime(enddate),  
                    Status = status,     
                    PageNo = i, 
                    PageSize = 100
                };
                tasks.Add(task);
            }
            if (tasks.Count != 0)
            {
                // This dispatcher is built without the extra numeric argument the id, trade-detail
                // and refund stages pass.
                TaskDispatcher dispatcher = new TaskDispatcher(TheradDownOrders, tasks.ToArray());
                dispatcher.Execute();
            }
            List<EShopOrder> list = new List<EShopOrder>();
            //遍历结果集
            EShopOrder myTrade;
            foreach (Trade trade in tempTaoBaoData.Values)
            {
                myTrade = new EShopOrder();
                myTrade.TradeId = trade.Tid.ToString();
                myTrade.TradeStatus = trade.Status;
                list.Add(myTrade);
            }
            return list;
        }

        /// <summary>
        /// 下载淘宝交易
        /// </summary>
        /// <param name="DateFrom">起始时间</param>
        /// <param name="DateTo">结束时间</param>
        /// <param name="Status">状态</param>
        /// <returns></returns>
        public List<EShopOrder> DownloadEShopOrders(string begindate, string enddate, string status)
        {
            try
            {
                errors.Clear();
                // Page count based on 40 rows per page, while DownloadOrders asks for 100 rows per
                // page with it.
                int count = GetDowloadOrdersTaskCount(begindate, enddate, status);
                //下载订单
                List<Trade> tradeList = DownloadOrders(begindate, enddate, status, count);

                //退款订单
                PageList<Refund> refundTrades = GetRefundTrades(begindate);

                //组装订单
                List<EShopOrder> list = BuildTradeList(tradeList, refundTrades);
                // Build errors are also added to errors by the two-argument BuildTradeList, so one
                // bad trade fails the call here.
                if (errors.Count > 0) throw (Exception)errors[0];
                return list;
            }
            catch (Exception e)
            {
                AppUtils.CheckError(e.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                throw;
            }
        }

        /// <summary>
        /// 下载指定交易状态交易
        /// </summary>
        /// <param name="DateFrom">起始时间</param>
        /// <param name="DateTo">结束时间</param>
        /// <param name="Status">状态</param>
        /// <returns></returns>
        public List<EShopOrder> DownloadEShopOrdersByTradeStatus(string begindate, string enddate, string status)
        {
            try
            {
                // Cleared first so the check before returning only sees exceptions from this run.
                errors.Clear();
                // Page count used to request tid-only pages of 40 rows each.
                int count = GetDowloadOrdersTaskCount(begindate, enddate, status);
                //先下载相关状态订单ID
                List<long> tradesId = GetDowloadTradesId(begindate, enddate, status, "", count);
                //过滤已下载的
                tradesId = FilterOrders(tradesId, begindate, enddate);

                //下载订单
                List<Trade> tradeList = DownloadOrders(begindate, enddate, status, "", tradesId);

                //再获得退款订单
                PageList<Refund> refundTrades = GetRefundTrades(begindate);

                //组装订单
                List<EShopOrder> list = BuildTradeList(tradeList, refundTrades);


                if (errors.Count > 0) throw (Exception)errors[0];
                return list;
            }
            catch (Exception e)
            {
                AppUtils.CheckError(e.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                throw;
            }
        }

        /// <summary>
        /// 下载指定交易状态交易
        /// </summary>
        /// <param name="DateFrom">起始时间</param>
        /// <param name="DateTo">结束时间</param>
        /// <param name="Status">状态</param>
        /// <returns></returns>
        public List<EShopOrder> DownloadEShopOrdersByTradeStatus(string begindate, string enddate, string status,DbHelper dbHelper, ulong profileid, TaskAgent orderloadagent)
        {
            try
            {
                errors.Clear();
                // Stored before any dispatcher runs, because the refund callback, the progress
                // callback and BuildTradeList read IsStop from this field while they work.
                this.orderloadagent = orderloadagent;
                if (NeedMsg)
                {
                    // The returned id is kept so each trade request can rewrite this line with the
                    // running count.
                    msgId = orderloadagent.AppendProgressMsg("开始获取订单...");
                }
                // Counting uses a single one-row request; its failure goes straight to the catch
                // below rather than into errors.
                int count = GetDowloadOrdersTaskCount(begindate, enddate, status);
                //先下载相关状态订单ID
                List<long> tradesId = GetDowloadTradesId(begindate, enddate, status, "", count);
                //过滤已下载的
                tradesId = FilterOrders(tradesId, begindate, enddate,dbHelper, profileid);
                //需要下载的订单数量
                needLoadCount = tradesId.Count;
                //下载订单
                List<Trade> tradeList = NewDownloadOrders(begindate, enddate, status, "", tradesId);

                // Page count for refunds at 40 per page, matching the PageSize
                // NewDownloadRefundOrders uses.
                int refundCount = GetRefundOrdersCount(begindate);
                //再获得退款订单
                PageList<Refund> refundTrades = NewDownloadRefundOrders(begindate, refundCount);

                //组装订单
                List<EShopOrder> list = BuildTradeList(tradeList, refundTrades,dbHelper,profileid);

                // Trades that fail to build are reported through orderloadagent.ErrorTradeList; a
                // failed trade or refund download fails the whole call, as on the other paths.
                if (errors.Count > 0) throw (Exception)errors[0];
                // Orders built here may be fewer than tradesId when trades failed or a stop was
                // requested during the build.
                return list;
            }
            catch (Exception e)
            {
                // Each CheckError call gets a test on the API message and a user-facing hint. The
                // session check asks for re-authorization, and the signature and app key checks
                // both point to the shop's AppKey and AppSecret.
                AppUtils.CheckError(e.Message.ToString().Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                AppUtils.CheckError(e.Message.ToString().Contains("Invalid signature"), "请检查此店铺淘宝AppKey，AppSecret是否正确!");
                AppUtils.CheckError(e.Message.ToString().Contains("Invalid app Key"), "请检查此店铺淘宝AppKey，AppSecret是否正确!");
                throw;
            }
        }

        /// <summary>
        /// Requests one refund row so the response carries TotalResults, then rounds the page count
        /// up at 40 per page. For example, 85 refunds give 85 % 40 = 5, so the count is 2 + 1 = 3.
        /// Exactly 80 gives 2, and 0 gives 0, which means no refund pages are requested.
        /// </summary>
        private int GetRefundOrdersCount(string begindate)
        {
            RefundsReceiveGetRequest refundRequest = new RefundsReceiveGetRequest();
            refundRequest.Fields = "refund_id";
            refundRequest.PageSize = 1;
            refundRequest.StartModified = Convert.ToDateTime(begindate);
            // StartModified is the only filter, so refunds modified any time after begindate are
            // counted, with no end date.
            PageList<Refund> getpage = topClient.RefundsReceiveGet(refundRequest, SessionKey);
            int count = 0;
            if (getpage.TotalResults % 40 > 0)
            {
                count = Convert.ToInt32(getpage.TotalResults / 40) + 1;
            }
            else
            {
                count = Convert.ToInt32(getpage.TotalResults / 40);
            }
            return count;
        }

        /// <summary>
        /// Builds one RefundsReceiveGet request per page from 1 to count at 40 rows each and runs
        /// them through ThreadDownLoadRefundFullInfo. It then copies the refunds stored in
        /// tempTaoBaoData into a new PageList. Only Content is filled on that PageList, which is
        /// the only part BuildTradeList and GetReCalculateRate read.
        /// </summary>
        private PageList<Refund> NewDownloadRefundOrders(string begindate, int count)
        {
            // Clearing here discards the trades that NewDownloadOrders stored, so the trade list
            // must already have been copied out, as the caller does.
            tempTaoBaoData.Clear();

            ArrayList refundRequestTasks = new ArrayList();
            for (int i = 1; i <= count; i++)
            {
                TaskParam task = new TaskParam();
                RefundsReceiveGetRequest refundRequest = new RefundsReceiveGetRequest();
                // These fields cover what the build step matches and computes with: tid and oid to
                // find the sub-order, payment to replace its amount, and refund_fee to subtract
                // from the trade total.
                refundRequest.Fields = "refund_id,tid,oid,refund_fee,total_fee,payment";
                refundRequest.StartModified = Convert.ToDateTime(begindate);
                refundRequest.PageNo = i;
                refundRequest.PageSize = 40;
                task.requestParam = refundRequest;
                refundRequestTasks.Add(task);
            }
            if (refundRequestTasks.Count != 0)
            {
                // Uses the refund callback, which checks orderloadagent.IsStop, so this method
                // relies on that field being set.
                TaskDispatcher refunddispatcher = new TaskDispatcher(ThreadDownLoadRefundFullInfo, 10, refundRequestTasks.ToArray());
                refunddispatcher.Execute();
            }

            PageList<Refund> reponse = new PageList<Refund>();
            reponse.Content = new List<Refund>();
            foreach (Refund item in tempTaoBaoData.Values)
            {
                reponse.Content.Add(item);
            }
            return reponse;
        }

        /// <summary>
        /// 线程内实际调用接口的方法
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool ThreadDownLoadRefundFullInfo(object task)
        {
            // After a stop request the page is skipped without a call. It adds neither refunds nor
            // an error, so later trades may be built without their refund data.
            if (orderloadagent.IsStop) return true;
            try
            {
                TaskParam info = (TaskParam)task;
                RefundsReceiveGetRequest param = (RefundsReceiveGetRequest)info.requestParam;
                PageList<Refund> getpage = topClient.RefundsReceiveGet(param, SessionKey);
                foreach (Refund itme in getpage.Content)
                {
                    // Unlike TheadTradeIds, there is no ContainsKey check before this Add.
                    tempTaoBaoData.Add(itme.RefundId, itme);
                }
                return true;
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                return true;
            }
        }

        /// <summary>
        /// 获取下载订单ID
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="tradeStatus"></param>
        /// <param name="rateStatus"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private List<long> GetDowloadTradesId(string begindate, string enddate, string tradeStatus, string rateStatus, int count)
        {
            tempTaoBaoData.Clear();
            ArrayList tasks = new ArrayList();
            for (int i = 1; i <= count; i++)
            {
                TaskParam task = new TaskParam();
                task.tempData = tradeStatus;
                task.requestParam = new TradesSoldGetRequest
                {
                    Fields = "tid",
                    StartCreated = Convert.ToDateTime(begindate),
                    EndCreated = Convert.ToDateTime(enddate),  
                    Status = tradeStatus,     
                    RateStatus = rateStatus,
                    PageNo = i, 
                    PageSize = 40
                };
                tasks.Add(task);
            }
            if (tasks.Count != 0)
            {
                TaskDispatcher dispatcher = new TaskDispatcher(TheadTradeIds, 10, tasks.ToArray());
                dispatcher.Execute();
            }
            List<long> tradeslist = new List<long>();
            // The cast to long works because TheadTradeIds stores each tid as both key and value.
            foreach (long i in tempTaoBaoData.Values)
            {
                tradeslist.Add(i);
            }
            return tradeslist;
        }

        /// <summary>
        /// 线程内实际调用接口的方法
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool TheadTradeIds(object task)
        {
            try
            {
                TaskParam info = (TaskParam)task;
                TradesSoldGetRequest param = (TradesSoldGetRequest)info.requestParam;
                PageList<Trade> getpage = topClient.TradesSoldGet(param, SessionKey);
                List<long> list = new List<long>();
                if (getpage.Content == null) return true;
                foreach (var item in getpage.Content)
                {
                    // The ContainsKey check keeps a tid that appears on two pages from being added
                    // twice.
                    if (!tempTaoBaoData.ContainsKey(item.Tid)) tempTaoBaoData.Add(item.Tid, item.Tid);
                }
                return true;
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                return true;
            }
        }

        /// <summary>
        /// 下载淘宝交易
        /// </summary>
        /// <param name="DateFrom">起始时间</param>
        /// <param name="DateTo">结束时间</param>
        /// <param name="Status">状态</param>
        /// <returns></returns>
        private List<Trade> DownloadOrders(string begindate, string enddate, string tradeStatus, string rateStatus, List<long> tradesId)
        {
            tempTaoBaoData.Clear();
            ArrayList rateTasks = new ArrayList();
            //先获取tid
            foreach (long i in tradesId)
            {
                TaskParam task = new TaskParam();
                task.tempData = tradeStatus;
                // The requested fields include seller_flag, buyer_message, seller_memo and
                // orders.cid, which BuildTradeList reads. cod_fee is not among them;
                // GetReCalculateRate treats a null CodFee as 0.
                task.requestParam = new TradeFullinfoGetRequest
               {
                   Fields = @"seller_nick, buyer_nick, title, type, created, tid, seller_rate, buyer_rate, status, 
                               payment, post_fee, total_fee,
                               pic_path, num_iid, seller_flag,buyer_message,seller_memo,
                               num, price, shipping_type, receiver_name, receiver_state, receiver_city, receiver_district, 
                               receiver_address, receiver_zip, receiver_mobile, receiver_phone,
                               orders.title, orders.pic_path, orders.price, orders.num, orders.refund_status, orders.cid,  
                               orders.status, orders.oid, orders.total_fee, orders.payment, orders.num_iid,orders.sku_properties_name,
                               orders.buyer_rate, orders.seller_rate, orders.outer_iid,orders.sku_id,
                               orders.outer_sku_id, orders.refund_id, orders.seller_type ",
                   Tid = i
               };
                rateTasks.Add(task);
            }
            //再用线程获取订单详细信息
            if (rateTasks.Count != 0)
            {
                // Uses the callback without a stop check or progress text, so this path works when
                // orderloadagent has never been set.
                TaskDispatcher rateDispatcher = new TaskDispatcher(ThreadDownLoadTradeFullInfo, 10, rateTasks.ToArray());
                rateDispatcher.Execute();
            }

            List<Trade> list = new List<Trade>();
            //遍历结果集
            foreach (Trade trade in tempTaoBaoData.Values)
            {
                list.Add(trade);
            }
            return list;
        }

        /// <summary>
        /// 线程内实际调用接口的方法
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool ThreadDownLoadTradeFullInfo(object task)
        {
            try
            {
                TaskParam info = (TaskParam)task;
                TradeFullinfoGetRequest param = (TradeFullinfoGetRequest)info.requestParam;
                Trade tread = topClient.TradeFullinfoGet(param, SessionKey);
                tempTaoBaoData.Add(tread.Tid, tread);
                return true;
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                return true;
            }
        }

        //订单下载优化
        //主要包括减少数据量，下载一个效果相当与下载三个
        private List<Trade> NewDownloadOrders(string begindate, string enddate, string tradeStatus, string rateStatus, List<long> tradesId)
        {
            tempTaoBaoData.Clear();
            ArrayList rateTasks = new ArrayList();
            //先获取tid
            foreach (long i in tradesId)
            {
                TaskParam task = new TaskParam();
                task.tempData = tradeStatus;
                task.requestParam = new TradeFullinfoGetRequest
               {
                   Fields = @"seller_nick, buyer_nick, title, type, created, tid, seller_rate, buyer_rate, status, 
                               payment, post_fee, total_fee,cod_fee,buyer_cod_fee,seller_cod_fee,
                               pic_path, num_iid, seller_flag,buyer_message,seller_memo,
                               num, price, shipping_type, receiver_name, receiver_state, receiver_city, receiver_district, 
                               receiver_address, receiver_zip, receiver_mobile, receiver_phone,
                               orders.title, orders.pic_path, orders.price, orders.num, orders.refund_status, orders.cid,  
                               orders.status, orders.oid, orders.total_fee, orders.payment, orders.num_iid,orders.sku_properties_name,
                               orders.buyer_rate, orders.seller_rate, orders.outer_iid,orders.sku_id,
                               orders.outer_sku_id, orders.refund_id, orders.seller_type ",
                   Tid = i
               };
                rateTasks.Add(task);
            }
            //再用线程获取订单详细信息
            if (rateTasks.Count != 0)
            {
                // Needs orderloadagent, because the callback reads IsStop and calls
                // ModifyProgressMsg on it.
                TaskDispatcher rateDispatcher = new TaskDispatcher(NewThreadDownLoadTradeFullInfo, 10, rateTasks.ToArray());
                rateDispatcher.Execute();
            }

            List<Trade> list = new List<Trade>();
            //遍历结果集
            foreach (Trade trade in tempTaoBaoData.Values)
            {
                list.Add(trade);
            }
            return list;
        }

        /// <summary>
        /// 线程内实际调用接口的方法
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool NewThreadDownLoadTradeFullInfo(object task)
        {
            // A stopped run leaves the remaining trades unfetched without adding errors, so the
            // download returns only what was already stored.
            if (orderloadagent.IsStop) return true;
            try
            {
                if (needMsg)
                {
                    // needLoadCount is the number of ids left after filtering, and reading Doing
                    // advances the counter. The line is updated before the request, so the
                    // position counts requests started rather than finished.
                    orderloadagent.ModifyProgressMsg(msgId, "本次需要获取订单总数 {0} 条,当前正在获取第 {1} 条...",
                        new object[] { needLoadCount, Doing });
                }
                TaskParam info = (TaskParam)task;
                TradeFullinfoGetRequest param = (TradeFullinfoGetRequest)info.requestParam;
                Trade tread = topClient.TradeFullinfoGet(param, SessionKey);
                tempTaoBaoData.Add(tread.Tid, tread);
                return true;
            }
            catch (Exception ex)
            {
                errors.Add(ex);
                return true;
            }
        }

        /// <summary>
        /// 发货到淘宝
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="out_sid"></param>
        /// <param name="company_code"></param>
        /// <returns></returns>
        public bool DeliverySend(string tid, string company_code, string out_sid)
        {
            OfflineDeliverySendRequest request = new OfflineDeliverySendRequest();
            // The conversion runs before the try, so a non-numeric tid throws a FormatException
            // without the tid prefix added below.
            request.Tid = Convert.ToInt64(tid);
            request.OutSid = out_sid;
            // Upper-casing lets callers pass the carrier code in any case; a null company_code
            // throws here.
            request.CompanyCode = company_code.ToUpper();
            try
            {
                Shipping shipping = topClient.OfflineDeliverySend(request, SessionKey);
                return shipping.IsSuccess;
            }
            catch (Exception ex)
            {
                // Only the message text of the API error is kept, prefixed with the tid; the
                // original exception is not attached as an inner exception.
                throw new Exception(request.Tid + ":" + ex.Message);
            }
        }

        /// <summary>
        /// Marks a trade as shipped without any carrier or tracking number, using the dummy
        /// delivery call.
        /// </summary>
        public bool DeliverySend(string tid)
        {
            DummyDeliverySendRequest request = new DummyDeliverySendRequest();
            request.Tid = Convert.ToInt64(tid);
            try
            {
                Shipping shipping = topClient.DummyDeliverySend(request, SessionKey);
                return shipping.IsSuccess;
            }
            catch (Exception ex)
            {
                // Same tid-prefixed rewrap as the offline overload.
                throw new Exception(request.Tid + ":" + ex.Message);
            }
        }

        /// <summary>
        /// 获取退款订单
        /// </summary>
        /// <param name="beginDate"></param>
        /// <returns></returns>
        private PageList<Refund> GetRefundTrades(string begindate)
        {
            RefundsReceiveGetRequest refundRequest = new RefundsReceiveGetRequest();
            refundRequest.Fields = "refund_id,tid,oid,refund_fee,total_fee,payment";
            refundRequest.StartModified = Convert.ToDateTime(begindate);
            return topClient.RefundsReceiveGet(refundRequest, SessionKey);
        }

        /// <summary>
        /// 获取订单多少页
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="endDate"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        private int GetDowloadOrdersTaskCount(string begindate, string enddate, string status)
        {
            TradesSoldGetRequest request = new TradesSoldGetRequest();
            Trade myTrade = new Trade();
            request.Fields = "tid";
            request.PageSize = 1;
            request.StartCreated = Convert.ToDateTime(begindate);
            request.EndCreated = Convert.ToDateTime(enddate);
            request.Status = status;
            // This call is made outside any dispatcher, so its exceptions reach the public
            // methods' catch blocks directly.
            PageList<Trade> getpage = topClient.TradesSoldGet(request, SessionKey);
            int count = 0;
            if (getpage.TotalResults % 40 > 0)
            {
                count = Convert.ToInt32(getpage.TotalResults / 40) + 1;
            }
            else
            {
                count = Convert.ToInt32(getpage.TotalResults / 40);
            }
            return count;
        }

        /// <summary>
        /// 开始下载订单快照
        /// </summary>
        /// <param name="begindate"></param>
        /// <param name="enddate"></param>
        /// <param name="status"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private List<Trade> DownloadOrders(string begindate, string enddate, string status, int count)
        {
            tempTaoBaoData.Clear();
            ArrayList tasks = new ArrayList();
            for (int i = 1; i <= count; i++)
            {
                TaskParam task = new TaskParam();
                task.tempData = status;
                // This field list has no orders.cid, seller_flag, buyer_message, seller_memo or
                // cod_fee. BuildTradeList sets Cid to 0 whenever CID is empty, and
                // GetReCalculateRate treats a null CodFee as 0.
                task.requestParam = new TradesSoldGetRequest
                {
                    Fields = @"seller_nick, buyer_nick, title, type, created, tid, seller_rate, buyer_rate, status, 
                               payment, discount_fee, adjust_fee, post_fee, total_fee, pay_time, end_time, 
                               received_payment, commission_fee, pic_path, num_iid, 
                               num, price, shipping_type, receiver_name, receiver_state, receiver_city, receiver_district, 
                               receiver_address, receiver_zip, receiver_mobile, receiver_phone,
                               orders.title, orders.pic_path, orders.price, orders.num, orders.refund_status, orders.sku_properties_name,
                               orders.status, orders.oid, orders.total_fee, orders.payment, 
                               orders.buyer_rate, orders.seller_rate, orders.outer_iid,orders.sku_id,orders.num_iid,
                               orders.outer_sku_id, orders.refund_id, orders.seller_type ",
                    StartCreated = Convert.ToDateTime(begindate),
                    EndCreated = Convert.ToDateTime(enddate),  
                    Status = status,     
                    PageNo = i, 
                    PageSize = 100
                };
                tasks.Add(task);
            }
            if (tasks.Count != 0)
            {
                // The same callback serves both this full download and the tid and status digest.
                TaskDispatcher dispatcher = new TaskDispatcher(TheradDownOrders, tasks.ToArray());
                dispatcher.Execute();
            }
            List<Trade> list = new List<Trade>();
            //遍历结果集
            foreach (Trade trade in tempTaoBaoData.Values)
            {
                list.Add(trade);
            }
            return list;
        }       

        /// <summary>
        /// 线程内实际调用接口的方法
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private bool TheradDownOrders(object task)
        {
            try
            {
                TaskParam info = (TaskParam)task;
                TradesSoldGetRequest param = (TradesSoldGetRequest)info.requestParam;
                PageList<Trade> getpage = topClient.TradesSoldGet(param, SessionKey);

                String targetdate = info.tempData.ToString();
                String status = String.Empty;
                foreach (var trade in getpage.Content)
                {
                    // No ContainsKey check is made here, unlike TheadTradeIds.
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

        /// <summary>
        /// 构建对象列表
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private List<EShopOrder> BuildTradeList(List<Trade> list, PageList<Refund> refundTrades, DbHelper dbHelper, ulong profileid)
        {
            List<EShopOrder> rt = new List<EShopOrder>();
            //如果订单明细错误，那么显示到DataGridView
            IHashObjectList errorTradeList = new HashObjectList();
            //BIT2说明修改成一个交易为一个单子
            foreach (Trade sourceTrade in list)
            {
                // Stopping keeps the orders built so far. ErrorTradeList is still assigned after
                // the loop, so the caller gets both partial results.
                if (orderloadagent.IsStop)
                {
                    break;
                }
                try
                {
                    // Points to the last detail that went through rescaling; that detail absorbs
                    // the rounding leftover after the loop.
                    EShopOrderDetail detailTmp = null;
                    // Filled through ref by GetReCalculateRate with the trade's actual paid
                    // amount. It stays 0 when that method returns early for a closed single
                    // sub-order.
                    decimal tempTotal = 0;
                    
                    //交易退款不为 0  表示订单成功退款，退款后无发退货下单商品
                    //根据退款成功之后的实际支付情况，计算每一个商品的应付换算比例
                    decimal recalculaterate = GetReCalculateRate(sourceTrade, refundTrades, ref tempTotal);

                    // Starts at the actual amount, and each rescaled payment is subtracted from
                    // it, so what remains after the loop is the rounding difference.
                    decimal totalspare = tempTotal;

                     EShopOrder trade = new EShopOrder();

                     List<EShopOrderDetail> details = new List<EShopOrderDetail>();                   

                    // Index order matters: detailTmp ends up on the last kept sub-order, and the
                    // buyer message goes to the first kept one.
                    for (int i = 0; i < sourceTrade.Orders.Count; i++)
                    {
                        var subtrade = sourceTrade.Orders[i];
                        EShopOrderDetail detail = new EShopOrderDetail();

                        //子订单已经关闭时，继续循环，不取这个关闭的交易
                        if (subtrade.Status == "TRADE_CLOSED_BY_TAOBAO")
                        {
                            // Sub-orders closed by Taobao produce no detail, and
                            // GetReCalculateRate also leaves them out of its sums.
                            continue;
                        }
                        //如果退货成功，在明细表中更新实际支付的钱
                        if (subtrade.RefundStatus.ToLower() == "success")
                        {
                            //退款订单
                            foreach (Refund refundset in refundTrades.Content)
                            {
                                //此退款订单对应的订单
                                if (refundset.Tid == sourceTrade.Tid && refundset.Oid == subtrade.Oid)
                                {
                                    // For a successfully refunded sub-order, the Payment of the
                                    // first refund record with the same Tid and Oid replaces the
                                    // order's own; with no match the order keeps its Payment. A
                                    // null RefundStatus throws on ToLower, and the catch below
                                    // records the trade.
                                    subtrade.Payment = refundset.Payment;
                                    break;
                                }
                            }
                        }
                        //如果只有一个子订单。实际支付需要减去邮费。防止下多单时，只差一个邮费导致总价不一致的问题
                        if (sourceTrade.Orders.Count == 1)
                            subtrade.Payment = (Convert.ToDecimal(subtrade.Payment) - Convert.ToDecimal(sourceTrade.PostFee)).ToString();
                        //计算后如果实付为0时，则表示不需要走这个订单，继续执行下一个
                        if (subtrade.Payment == null || Convert.ToDecimal(subtrade.Payment) <= 0)
                        {
                            // A lone sub-order has the trade's postage subtracted first, so one
                            // item paid 10.00 with PostFee 10.00 drops to 0 and is skipped. The
                            // trade then has no details and goes to the error list.
                            continue;
                        }
                        //买家留言只需要添加到第一个订单
                        if (details.Count == 0)
                        {
                            // Here the message and memo go to the first detail actually kept. The
                            // two-argument overload tests i == 0 instead.
                            detail.BuyerMessage = string.IsNullOrEmpty(sourceTrade.BuyerMessage) ? "" : sourceTrade.BuyerMessage;
                            detail.SellerMemo = string.IsNullOrEmpty(sourceTrade.SellerMemo) ? "" : sourceTrade.SellerMemo;
                        }     

                        
                        //如果重计算比率不是1。说明这个交易有退款的。把各个子订单的实付进行重算
                        if (recalculaterate != 1)
                        {
                            // Rounding to 2 places can leave the rescaled details a cent or so
                            // away from the trade's actual amount; totalspare tracks that gap.
                            subtrade.Payment = AppUtils.Round(Convert.ToDecimal(subtrade.Payment) * recalculaterate, 2).ToString();
                            totalspare -= Convert.ToDecimal(subtrade.Payment);
                            // Whenever the ratio is not 1, every kept detail passes through here,
                            // so detailTmp is non-null by the time any detail exists.
                            detailTmp = detail;
                        }


                        // Unit price is the payment divided by quantity, to 4 places: 10.00 over 3
                        // gives 3.3333. A Num of 0 throws a DivideByZeroException, which the catch
                        // records for this trade.
                        detail.Price = Math.Round(Convert.ToDecimal(subtrade.Payment) / subtrade.Num, 4);//必填，精度为4位小数
                        detail.OuterID = string.IsNullOrEmpty(subtrade.OuterIid) ? string.Empty : subtrade.OuterIid.Trim();
                        detail.OuterSkuID = string.IsNullOrEmpty(subtrade.OuterSkuId) ? string.Empty : subtrade.OuterSkuId.Trim();
                        detail.SkuPropertiesName = subtrade.SkuPropertiesName;
                        detail.SkuId = subtrade.SkuId;
                        detail.Qty = subtrade.Num;      //必填，精度为4位小数
                        // A CID that is present but not numeric makes long.Parse throw, and the
                        // trade is recorded as failed.
                        detail.Cid = string.IsNullOrEmpty(subtrade.CID) ? 0 : long.Parse(subtrade.CID);     //必填
                        // Total keeps the 2-place payment, while Price above may carry 4 places,
                        // so Price times Qty need not equal Total exactly.
                        detail.Total = Convert.ToDecimal(subtrade.Payment);  //必填
                        detail.Title = subtrade.Title; //必填
                        detail.Oid = subtrade.Oid.ToString();
                        detail.Num_iid = subtrade.Num_iid;
                        detail.SkuPropertiesName = subtrade.SkuPropertiesName;
                        // Only this overload copies the picture path onto the detail.
                        detail.Pic_Url = subtrade.PicPath;
                        //明细不为空才放到子订单列表
                        details.Add(detail);
                    }
                    //必须有明细才组装整单数据。没有明细直接跳过后续处理。放到错误记录里
                    if (details.Count == 0)
                    {
                        // A trade with no usable sub-order is reported by tid and buyer nick and
                        // produces no order.
                        IHashObject record = new HashObject();
                        record["tid"] = sourceTrade.Tid;
                        record["buyer_nick"] = sourceTrade.BuyerNick;
                        errorTradeList.Add(record);
                        continue;
                    }
                    // The leftover goes onto the last rescaled detail. For example, actual 10.00
                    // over three sub-orders of 10.00 gives a ratio of 1/3, so each becomes 3.33,
                    // summing to 9.99. totalspare is then 0.01, so the last detail becomes 3.34
                    // and its price, for a quantity of 1, becomes 3.34.
                    if (totalspare != 0 && recalculaterate != 1)
                    {
                        decimal realtotal = Convert.ToDecimal(detailTmp.Total) + totalspare;
                        decimal realprice = AppUtils.Round(realtotal / Convert.ToDecimal(detailTmp.Qty), 4);
                        detailTmp.Total = realtotal;
                        detailTmp.Price = realprice;
                    }

                    // VisitorNick comes from the base accessor and identifies the shop that the
                    // orders belong to.
                    trade.EShopAccount = VisitorNick;
                    trade.CustomerShopAccount = sourceTrade.BuyerNick;
                    // Taken from the first sub-order even when that sub-order was skipped above.
                    trade.SellerType = sourceTrade.Orders[0].SellerType;
                    trade.BuyerMessage = string.IsNullOrEmpty(sourceTrade.BuyerMessage) ? "" : sourceTrade.BuyerMessage;
                    trade.SellerMemo = string.IsNullOrEmpty(sourceTrade.SellerMemo) ? "" : sourceTrade.SellerMemo;

                    // The order total is the actual amount from GetReCalculateRate, after postage,
                    // COD fee and refund fees, not a sum of the details. It is 0 or negative when
                    // that method returned early or found nothing left to pay.
                    trade.Total = Math.Round(tempTotal, 4);   //精度4位小数
                    trade.CustomerPayAccount = sourceTrade.BuyerAlipayNo;
                    trade.CustomerReceiver = sourceTrade.ReceiverName;
                    trade.CustomerReceiverProvince = sourceTrade.ReceiverState;
                    trade.CustomerReceiverCity = sourceTrade.ReceiverCity;
                    trade.CustomerReceiverDistrict = sourceTrade.ReceiverDistrict;
                    trade.CustomerReceiverAddress = sourceTrade.ReceiverAddress;
                    trade.CustomerReceiverPhone = sourceTrade.ReceiverPhone;
                    trade.CustomerReceiverMobile = sourceTrade.ReceiverMobile;
                    // A zip of six zeros is stored as blank, both here and on the buyer record
                    // below.
                    trade.CustomerReceiverZipcode = sourceTrade.ReceiverZip == "000000" ? "" : sourceTrade.ReceiverZip;
                    // A null PostFee becomes a freight fee of 0.
                    trade.CustomerFreightFee = (sourceTrade.PostFee) == null ? 0 : Convert.ToDecimal(sourceTrade.PostFee);
                    trade.TradeCreateTime = Convert.ToDateTime(sourceTrade.Created);
                    trade.TradeStatus = sourceTrade.Status;
                    trade.TradeId = sourceTrade.Tid.ToString();
                    // The shipping type string is mapped to a small integer code by
                    // GetShippingType.
                    trade.EhippingType = GetShippingType(sourceTrade.ShippingType);
                    trade.SellerFlag = sourceTrade.SellerFlag;
                    // Only the trade type cod sets the flag; every other type gives 0.
                    trade.IsCod = sourceTrade.Type == "cod" ? 1 : 0;
                    trade.Details = details;


                    // No profile lookup is made on this path: sex, credit counters and birthday
                    // are fixed placeholder values, while nick, address and contact come from the
                    // trade.
                    BuyerInfos buyer = new BuyerInfos();
                    buyer.Nick = sourceTrade.BuyerNick;
                    buyer.Sex = "男";
                    buyer.Credit = 0;
                    buyer.ReputablyCount = 0;
                    buyer.ReputablyPercent = 0.0M;
                    buyer.Province = sourceTrade.ReceiverState;
                    buyer.City = sourceTrade.ReceiverCity;
                    buyer.District = sourceTrade.ReceiverDistrict;
                    buyer.Address = sourceTrade.ReceiverAddress;
                    buyer.ZipCode = sourceTrade.ReceiverZip == "000000" ? "" : sourceTrade.ReceiverZip;
                    buyer.Birthday = Convert.ToDateTime("2010-01-01");
                    buyer.Email = sourceTrade.BuyerEmail;
                    buyer.Phone = sourceTrade.ReceiverPhone;
                    buyer.Mobile = sourceTrade.ReceiverMobile;
                    buyer.Contactor =sourceTrade.ReceiverName;
                    // The buyer's pay account comes from AlipayNo, while the order's
                    // CustomerPayAccount above uses BuyerAlipayNo.
                    buyer.PayAccount =  sourceTrade.AlipayNo;
                    
                    trade.buyerInfos = buyer;

                    rt.Add(trade);



                }
                catch (Exception ex)
                {
                    // Any exception while building this trade, from parsing, division or a null
                    // field, is logged with the tid and listed for display. The loop then moves on
                    // to the next trade.
                    IHashObject record = new HashObject();
                    record["tid"] = sourceTrade.Tid;
                    record["buyer_nick"] = sourceTrade.BuyerNick;
                    errorTradeList.Add(record);
                    Log.Error("订单下载数据准备错误", new Exception("淘宝订单号：" + sourceTrade.Tid + "，异常信息：" + ex.Message));
                }
            }
            // Replaces whatever list the agent held, so only the failures of this build are shown.
            orderloadagent.ErrorTradeList = errorTradeList;
            return rt;
        }

        /// <summary>
        /// 构建对象列表
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private List<EShopOrder> BuildTradeList(List<Trade> list, PageList<Refund> refundTrades)
        {
            List<EShopOrder> rt = new List<EShopOrder>();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                //BIT2说明修改成一个交易为一个单子
                foreach (Trade sourceTrade in list)
                {
                    try
                    {
                        // Last rescaled detail, which takes the rounding leftover.
                        EShopOrderDetail detailTmp = null;
                        decimal tempTotal = 0;

                        //交易退款不为 0  表示订单成功退款，退款后无发退货下单商品
                        //根据退款成功之后的实际支付情况，计算每一个商品的应付换算比例
                        decimal recalculaterate = GetReCalculateRate(sourceTrade, refundTrades, ref tempTotal);

                        // Rounding gap tracker, as in the four-argument overload.
                        decimal totalspare = tempTotal;

                        EShopOrder trade = new EShopOrder();

                        List<EShopOrderDetail> details = new List<EShopOrderDetail>();

                        for (int i = 0; i < sourceTrade.Orders.Count; i++)
                        {
                            var subtrade = sourceTrade.Orders[i];
                            EShopOrderDetail detail = new EShopOrderDetail();

                            //子订单已经关闭时，继续循环，不取这个关闭的交易
                            if (subtrade.Status == "TRADE_CLOSED_BY_TAOBAO")
                            {
                                // Closed sub-orders are left out here and in GetReCalculateRate
                                // alike.
                                continue;
                            }
                            //如果退货成功，在明细表中更新实际支付的钱
                            if (subtrade.RefundStatus.ToLower() == "success")
                            {
                                //退款订单
                                foreach (Refund refundset in refundTrades.Content)
                                {
                                    //此退款订单对应的订单
                                    if (refundset.Tid == sourceTrade.Tid && refundset.Oid == subtrade.Oid)
                                    {
                                        // First matching refund record replaces the sub-order's
                                        // payment.
                                        subtrade.Payment = refundset.Payment;
                                        break;
                                    }
                                }
                            }
                            //如果只有一个子订单。实际支付需要减去邮费。防止下多单时，只差一个邮费导致总价不一致的问题
                            if (sourceTrade.Orders.Count == 1)
                                subtrade.Payment = (Convert.ToDecimal(subtrade.Payment) - Convert.ToDecimal(sourceTrade.PostFee)).ToString();
                            //计算后如果实付为0时，则表示不需要走这个订单，继续执行下一个
                            if (subtrade.Payment == null || Convert.ToDecimal(subtrade.Payment) <= 0)
                            {
                                // Non-positive payment after postage or refund means the sub-order
                                // yields no detail.
                                continue;
                            }
                            //买家留言只需要添加到第一个订单
                            if (i == 0)
                            {
                                // Tests the index, so when sub-order 0 is closed or has nothing
                                // left to pay, no detail carries the buyer message or seller memo.
                                detail.BuyerMessage = string.IsNullOrEmpty(sourceTrade.BuyerMessage) ? "" : sourceTrade.BuyerMessage;
                                detail.SellerMemo = string.IsNullOrEmpty(sourceTrade.SellerMemo) ? "" : sourceTrade.SellerMemo;
                            }
                            //如果重计算比率不是1。说明这个交易有退款的。把各个子订单的实付进行重算
                            if (recalculaterate != 1)
                            {
                                // Same 2-place rescale, feeding totalspare and detailTmp.
                                subtrade.Payment = AppUtils.Round(Convert.ToDecimal(subtrade.Payment) * recalculaterate, 2).ToString();
                                totalspare -= Convert.ToDecimal(subtrade.Payment);
                                detailTmp = detail;
                            }


                            // Unit price to 4 places; a Num of 0 throws and the trade goes into
                            // errors.
                            detail.Price = Math.Round(Convert.ToDecimal(subtrade.Payment) / subtrade.Num, 4);//必填，精度为4位小数
                            detail.OuterID = string.IsNullOrEmpty(subtrade.OuterIid) ? string.Empty : subtrade.OuterIid.Trim();
                            detail.OuterSkuID = string.IsNullOrEmpty(subtrade.OuterSkuId) ? string.Empty : subtrade.OuterSkuId.Trim();
                            detail.SkuPropertiesName = subtrade.SkuPropertiesName;
                            detail.SkuId = subtrade.SkuId;
                            detail.Qty = subtrade.Num;      //必填，精度为4位小数
                            // A non-numeric CID throws here and sends the trade into errors.
                            detail.Cid = string.IsNullOrEmpty(subtrade.CID) ? 0 : long.Parse(subtrade.CID);     //必填
                            detail.Total = Convert.ToDecimal(subtrade.Payment);  //必填
                            detail.Title = subtrade.Title; //必填
                            detail.Oid = subtrade.Oid.ToString();
                            detail.Num_iid = subtrade.Num_iid;
                            detail.SkuPropertiesName = subtrade.SkuPropertiesName;
                            //明细不为空才放到子订单列表
                            details.Add(detail);
                        }
                        // Here a trade with no details is dropped without being recorded anywhere.
                        if (details.Count == 0)
                        {
                            continue;
                        }
                        // Adds the rounding leftover to the last rescaled detail, as in the
                        // four-argument overload.
                        if (totalspare != 0 && recalculaterate != 1)
                        {
                            decimal realtotal = Convert.ToDecimal(detailTmp.Total) + totalspare;
                            decimal realprice = AppUtils.Round(realtotal / Convert.ToDecimal(detailTmp.Qty), 4);
                            detailTmp.Total = realtotal;
                            detailTmp.Price = realprice;
                        }

                        trade.EShopAccount = VisitorNick;
                        trade.CustomerShopAccount = sourceTrade.BuyerNick;
                        trade.SellerType = sourceTrade.Orders[0].SellerType;

                        // Order total is the actual paid amount from GetReCalculateRate.
                        trade.Total = Math.Round(tempTotal, 4);   //精度4位小数
                        trade.CustomerPayAccount = sourceTrade.BuyerAlipayNo;
                        trade.CustomerReceiver = sourceTrade.ReceiverName;
                        trade.CustomerReceiverProvince = sourceTrade.ReceiverState;
                        trade.CustomerReceiverCity = sourceTrade.ReceiverCity;
                        trade.CustomerReceiverDistrict = sourceTrade.ReceiverDistrict;
                        trade.CustomerReceiverAddress = sourceTrade.ReceiverAddress;
                        trade.CustomerReceiverPhone = sourceTrade.ReceiverPhone;
                        trade.CustomerReceiverMobile = sourceTrade.ReceiverMobile;
                        trade.CustomerReceiverZipcode = sourceTrade.ReceiverZip == "000000" ? "" : sourceTrade.ReceiverZip;
                        trade.CustomerFreightFee = (sourceTrade.PostFee) == null ? 0 : Convert.ToDecimal(sourceTrade.PostFee);
                        trade.TradeCreateTime = Convert.ToDateTime(sourceTrade.Created);
                        trade.TradeStatus = sourceTrade.Status;
                        trade.TradeId = sourceTrade.Tid.ToString();
                        trade.EhippingType = GetShippingType(sourceTrade.ShippingType);
                        trade.SellerFlag = sourceTrade.SellerFlag;
                        trade.Details = details;


                        // One API call per trade, made one after another inside the loop, so build
                        // time grows with the number of trades; a failed lookup fails only this
                        // trade.
                        UserGetRequest getAccount = new UserGetRequest();
                        getAccount.Fields = "nick,sex,buyer_credit,location,birthday,alipay_account,alipay_no,email";
                        getAccount.Nick = sourceTrade.BuyerNick;
                        global::Taobao.Top.Api.Domain.User user = topClient.UserGet(getAccount, SessionKey);

                        BuyerInfos buyer = new BuyerInfos();
                        buyer.Nick = sourceTrade.BuyerNick;
                        buyer.Sex = user.Sex;
                        UserCredit credit = user.BuyerCredit;
                        // A null BuyerCredit throws here and the trade goes into errors.
                        buyer.Credit = credit.Level;
                        buyer.ReputablyCount = credit.GoodNum;
                        // The percentage is computed only when there are rated orders: 45 good out
                        // of 50 gives 90. A TotalNum of 0 leaves the default value.
                        if (credit.TotalNum != 0)
                            buyer.ReputablyPercent = (decimal)credit.GoodNum / credit.TotalNum * 100;
                        buyer.Province = sourceTrade.ReceiverState;
                        buyer.City = sourceTrade.ReceiverCity;
                        buyer.District = sourceTrade.ReceiverDistrict;
                        buyer.Address = sourceTrade.ReceiverAddress;
                        buyer.ZipCode = sourceTrade.ReceiverZip == "000000" ? "" : sourceTrade.ReceiverZip;
                        buyer.Birthday = Convert.ToDateTime(user.Birthday);
                        // The as cast yields null when BuyerEmail is not a string.
                        buyer.Email = (sourceTrade.BuyerEmail) as string;
                        buyer.Phone = sourceTrade.ReceiverPhone;
                        buyer.Mobile = sourceTrade.ReceiverMobile;
                        buyer.Contactor = sourceTrade.ReceiverName;
                        buyer.PayAccount = sourceTrade.AlipayNo; 

                        trade.buyerInfos = buyer;

                        rt.Add(trade);



                    }
                    catch (Exception ex)
                    {
                        // Unlike the four-argument overload, failed trades are not listed for
                        // display. The caller throws the first error instead.
                        errors.Add(ex);
                    }
                }
                return rt;
            }
        }

        /// <summary>
        /// 重计算交易金额，起始每单的实际金额是交易表的实际金额 各个子订单 实际金额 退款订单金额 邮费 计算得来
        /// </summary>
        /// <param name="trade">当前主交易</param>
        /// <param name="refundTrades">退款订单</param>
        /// <returns></returns>
        private decimal GetReCalculateRate(Trade trade, PageList<Refund> refundTrades, ref decimal tempTotal)
        {
            //改为主交易实际支付总额-邮费-COD费用，而不是使用子订单计算
            //这样更为精确，不过特别慢，那么改为用主交易优先使用，当某一子单退款成功时
            //再从退款里读实际支付数计算

            decimal codFee = trade.CodFee == null ? 0 : decimal.Parse(trade.CodFee);

            // decimal.Parse throws on a null Payment or PostFee, which the callers' per-trade
            // catch handles. For example, 105.00 − 5.00 − 0 gives an actual amount of 100.00.
            decimal actualAmount = decimal.Parse(trade.Payment) - decimal.Parse(trade.PostFee) - codFee;

            // Gross amount that the ratio divides by; it is built the same way BuildTradeList
            // builds the payments it later scales.
            decimal _actualAmount = 0.0M;
            
            //退款成功，根据退款成功之后的实际支付情况，计算每一个商品的应付换算比例
            //如果整单退款成功，不处理退款订单 如果某一子单退款成功，累计可退款总金额
            //退款成功之后实际金额 = 退款成功之后的退款订单总退款金额-总邮费

            //单个子订单
            if (trade.Orders.Count == 1)
            {

                // A lone sub-order closed by Taobao returns 1 before tempTotal is set, so the
                // caller's total stays 0. That sub-order is also skipped in the build, so the
                // trade yields no details.
                Order order = trade.Orders[0];

                //交易已经关闭了，不统计此交易
                if (order.Status == "TRADE_CLOSED_BY_TAOBAO")
                    return 1;

                //退款订单
                if (order.RefundStatus.ToLower() == "success")
                {

                    // Postage is taken off the refund's payment here because BuildTradeList
                    // subtracts PostFee from a lone sub-order too, so both sides of the ratio
                    // exclude it.
                    foreach (Refund refund in refundTrades.Content)
                    {
                        if (refund.Tid == trade.Tid && refund.Oid == order.Oid)
                        {
                            //粗单订单实际金额 +退款成功之后各个子订单的退款订单的（实际下单金额 - 邮费）
                            _actualAmount += (Convert.ToDecimal(refund.Payment) - Convert.ToDecimal(trade.PostFee));
                            // Amounts already refunded are no longer part of what the buyer paid.
                            actualAmount -= Convert.ToDecimal(refund.RefundFee);
                            break;
                        }
                    }

                }
                else
                    _actualAmount += (Convert.ToDecimal(order.Payment) - Convert.ToDecimal(trade.PostFee));

                // Example: Payment 105, PostFee 5, with the lone sub-order refunded with refund
                // Payment 105 and RefundFee 40. The actual amount is 100 − 40 = 60 and the gross
                // is 105 − 5 = 100, so the ratio is 0.6, and the build turns 105 − 5 = 100 into a
                // payment of 60. If no refund record matches, the gross stays 0 and a positive
                // actual amount throws on division.
                tempTotal = actualAmount;
                //以淘宝主交易实际支付为准！
                if (actualAmount <= 0)
                    return 1;
                else
                    return actualAmount / _actualAmount;
            }
            else
            {
                //多单，碰到第一张退款成功将拿实际付款的方式来
                for (int i = trade.Orders.Count - 1; i >= 0; i--)
                {

                    // The walk runs from the last sub-order to the first; the direction does not
                    // change the sums. Postage is not taken off per sub-order, since it is removed
                    // once from the actual amount.
                    Order order = trade.Orders[i];

                    //交易已经关闭了，不统计此交易
                    if (order.Status == "TRADE_CLOSED_BY_TAOBAO") continue;

                    if (order.RefundStatus.ToLower() == "success")
                    {
                        foreach (Refund refund in refundTrades.Content)
                        {
                            // Only the first refund record with the same Tid and Oid counts; a
                            // refunded sub-order with no matching record adds nothing to the gross
                            // amount.
                            if (refund.Tid == trade.Tid && refund.Oid == order.Oid)
                            {
                                //粗单订单实际金额 +退款成功之后各个子订单的退款订单的实际下单金额
                                _actualAmount += (Convert.ToDecimal(refund.Payment));
                                // Each matched refund lowers the actual amount by its RefundFee.
                                actualAmount -= Convert.ToDecimal(refund.RefundFee);
                                break;
                            }
                        }

                    }
                    else
                        _actualAmount += (Convert.ToDecimal(order.Payment));

                }
                // Example: Payment 35, PostFee 5, and three sub-orders of 10, the third refunded
                // with refund Payment 10 and RefundFee 10. The actual amount is 30 − 10 = 20 and
                // the gross is 30, so the ratio is 2/3. The build gives 6.67 each, summing to
                // 20.01, so totalspare is −0.01 and the last detail becomes 6.66.
                tempTotal = actualAmount;
                //以淘宝主交易实际支付为准！
                if (actualAmount <= 0)
                    return 1;
                else
                    return actualAmount / _actualAmount;
            }
        }

        /// <summary>
        /// 过滤掉已下载的订单
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        private List<long> FilterOrders(List<long> list, string beginDate, string endDate)
        {
            // An empty list returns before any database work.
            if (list.Count == 0)
                return list;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@begindate", beginDate);
                dbHelper.AddParameter("@enddate", endDate);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // Rows with discarded set to a nonzero value are not returned, so their trades are
                // downloaded again.
                IHashObjectList allOrders = dbHelper.Select
                    (@"select tradeid from Dlyndx_EShopOrder_Send 
                  where profileid=@profileid and createtime between @begindate and @enddate and discarded=0");
                // Walking backwards keeps RemoveAt from shifting the indexes not yet visited.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    long tradeId = list[i];
                    // Find compares against the string form of the trade id.
                    if (allOrders.Find("tradeid", tradeId.ToString()) != null)
                        list.RemoveAt(i);
                }
                // The same list instance is modified and returned, so the caller's original list
                // shrinks too.
                return list;
            }
        }

        /// <summary>
        /// Same filter, but it uses the caller's DbHelper and profile id. The parameters are added
        /// to that helper, and the helper is not disposed here.
        /// </summary>
        private List<long> FilterOrders(List<long> list, string beginDate, string endDate,DbHelper dbHelper, ulong profileid)
        {
            if (list.Count == 0)
                return list;
                dbHelper.AddParameter("@begindate", beginDate);
                dbHelper.AddParameter("@enddate", endDate);
                dbHelper.AddParameter("@profileid", profileid);
                IHashObjectList allOrders = dbHelper.Select
                    (@"select tradeid from Dlyndx_EShopOrder_Send 
                  where profileid=@profileid and createtime between @begindate and @enddate and discarded=0");
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    long tradeId = list[i];
                    if (allOrders.Find("tradeid", tradeId.ToString()) != null)
                        list.RemoveAt(i);
                }
                return list;
        }

        /// <summary>
        /// 运输方式
        /// </summary>
        /// <param name="shippingType"></param>
        /// <returns></returns>
        private int GetShippingType(string shippingType)
        {
            switch (shippingType)
            {
                case "ems":
                    return 1;
                case "express":
                    return 2;
                case "post":
                    return 3;
                case "free":
                    return 4;
                case "virtual":
                    return 5;
                default:
                    return 0;
            }
        }
        /// <summary>
        /// 订单状态
        /// </summary>
        /// <param name="status"></param>
        /// <returns></returns>
        private string GetTradeState(string status)
        {
            switch (status.ToLower())
            {
                case "trade_closed":
                    return "交易已关闭";
                case "trade_closed_by_taobao":
                    return "交易已关闭";
                case "wait_seller_send_goods":
                    return "买家已付款";
                case "wait_buyer_pay":
                    return "买家未付款";
                default:
                    return "交易完成";
            }
        }

    }
}
