/*
 * Downloads online-shop orders for one shop and date range through a TaobaoGateway and turns each
 * one into a local delivery order: a header, detail lines, a property row per line, and buyer
 * info. Each Download call first saves the merge and date-span settings, then fetches orders and
 * maps each item's merchant code to a local suite or SKU. Unless reLoad is set, it stops before
 * saving when any item has no mapping, and returns those items for manual matching. When
 * everything maps, SaveOrders works out merge groups from the configured fields and address, saves
 * the original orders, then saves the merged orders and flags their sources. All SQL goes through
 * the shared DbHelper, with parameters added just before each statement, while progress messages,
 * stop requests and failed trades pass through the shared TaskAgent.
 */
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Logging;
using Narnia.Bill;
using Narnia.Common;
using System;
using System.Text;
using System.Collections;

namespace Narnia.EShop2
{
    public class DownloadTaobaoOrdersHelper
    {
        /// <summary>
        /// When true, BuildLocalOrderList skips the merchant-code matching pass, and lines with a
        /// nonzero LinkType take their local item from GetInfo instead of a barcode lookup. Only
        /// the six-argument constructor sets it.
        /// </summary>
        private bool reLoad = false;//重新读取定制商品
        /// <summary>
        /// Running count of orders AutoAuditOrder has committed on this instance. It is not reset
        /// between calls, so the progress message reports the total so far.
        /// </summary>
        private int autoAuditCount = 0;

        private DbHelper dbHelper;
        /// <summary>
        /// Platform fee rate rows for the profile from ptype_taobaoclass. BuildOrderList loads
        /// them, and BuildPtye and BuildSuit search them by taobao_cid, so no lines may be built
        /// before that load.
        /// </summary>
        private IHashObjectList ServiceRateList;
        private IHashObjectList ptypesList;

        /// <summary>
        /// Shared progress channel. Messages are appended or rewritten by id, IsStop is polled
        /// inside the loops to end work early, and ErrorTradeList supplies the trades reported as
        /// failed after saving.
        /// </summary>
        private TaskAgent orderloadagent;
        /// <summary>
        /// Turns AutoAuditOrder on; when false that method does nothing.
        /// </summary>
        private bool cekAutoAudit;

        /// <summary>
        /// Queries and inserted rows in this class are scoped by this profile id.
        /// </summary>
        private ulong profileid;

        /// <summary>
        /// The order list handed to SaveOrders; merge groups are computed from it before it is
        /// saved.
        /// </summary>
        private IHashObjectList savehylist = null;//送货单列表
        private string receiver = null;
        private string receivermobile = null;
        private string receivereshopaccount = null;
        private string receiveraddress = null;
        private ulong loginUserId;

        /// <summary>
        /// Stock assigner used by AutoAuditOrder, one call per detail line; a false result marks
        /// that line as short.
        /// </summary>
        private EShopOrderAssignedStocksHelper helper;

        /// <summary>
        /// Leaves reLoad false, so items go through merchant-code matching before any order is
        /// built.
        /// </summary>
        public DownloadTaobaoOrdersHelper(TaskAgent orderloadagent, DbHelper dbHelper, ulong profileid, bool cekAutoAudit, ulong loginUserId)
        {
            this.dbHelper = dbHelper;
            this.profileid = profileid;
            this.orderloadagent = orderloadagent;
            this.cekAutoAudit = cekAutoAudit;
            this.loginUserId = loginUserId;
        }

        /// <summary>
        /// Same as the other constructor, but lets the caller set reLoad, which skips the matching
        /// pass in BuildLocalOrderList.
        /// </summary>
        public DownloadTaobaoOrdersHelper(TaskAgent orderloadagent, DbHelper dbHelper, ulong profileid, bool cekAutoAudit, bool reLoad, ulong loginUserId)
        {
            this.dbHelper = dbHelper;
            this.profileid = profileid;
            this.reLoad = reLoad;
            this.orderloadagent = orderloadagent;
            this.cekAutoAudit = cekAutoAudit;
            this.loginUserId = loginUserId;
        }

        /// <summary>
        /// Builds 24 rows with ids 0 to 23, each holding the hour as text under "hour".
        /// </summary>
        public static IHashObjectList GetHours()
        {
            IHashObjectList List = new HashObjectList();

            for (int i = 0; i <= 23; i++)
            {
                IHashObject temp = new HashObject();
                temp["id"] = i;
                temp["hour"] = i.ToString();
                List.Add(temp);
            }
            return List;
        }

        /// <summary>
        /// Builds 60 rows with ids 0 to 59, each holding the minute as text under "minute".
        /// </summary>
        public static IHashObjectList GetMinutes()
        {
            IHashObjectList List = new HashObjectList();

            for (int i = 0; i <= 59; i++)
            {
                IHashObject temp = new HashObject();
                temp["id"] = i;
                temp["minute"] = i.ToString();
                List.Add(temp);
            }
            return List;
        }

        /// <summary>
        /// Returns all fee rate rows for the profile. The parameter is added just before the query,
        /// which is the pattern used throughout.
        /// </summary>
        public IHashObjectList GetServiceRateConfig()
        {
            dbHelper.AddParameter("@profileid", profileid);
            string SQL = @"select * from ptype_taobaoclass  where profileid=@profileid ";

            return dbHelper.Select(SQL);
        }

        /// <summary>
        /// Returns id, typeid and partypeid of items that are not deleted and have sonnum 0.
        /// ModifyEShopOrder expects a list in this shape and searches it by id.
        /// </summary>
        public IHashObjectList GetPtypesList()
        {
            dbHelper.AddParameter("@profileid", profileid);
            string SQL = @"select id,typeid,partypeid from ptype where profileid=@profileid and deleted=0 and sonnum=0";

            return dbHelper.Select(SQL);
        }

        /// <summary>
        /// Downloads orders of one status and builds local orders from them. It returns an empty
        /// HashObject if stopped or if nothing was downloaded; otherwise it returns the
        /// BuildOrderList result plus loadedTrades. The merge settings and day span are written to
        /// sysdata before anything is fetched, so they persist even when the download yields
        /// nothing.
        /// </summary>
        public IHashObject Download(ulong eshopId, DateTime beginDate, DateTime endDate,
            int orderStatusId, string receiver, string receivermobile, string receivereshopaccount, string receiveraddress)
        {
            if (orderloadagent.IsStop)
                return new HashObject();

            SaveMergeAndDateSpanConfig(receiver, receivermobile, receivereshopaccount, receiveraddress, beginDate, endDate);
            // Status ids 1 to 5 map to platform status strings. Any other id yields null, which is
            // passed to the gateway as is.
            string orderStatus = GetTradeStatus(orderStatusId);
            List<EShopOrder> eshopOrders = DownloadEShopOrders(eshopId, beginDate, endDate, orderStatus, true);
            if (eshopOrders == null || eshopOrders.Count == 0)
            {
                orderloadagent.AppendProgressMsg("无订单需要下载，下载结束！");
                return new HashObject();
            }
            else
            {
                // The returned id lets BuildLocalOrderList rewrite this message with a running
                // count.
                int odmsgId = orderloadagent.AppendProgressMsg("马上进行本地订单数据构建！");

                IHashObjectList list = new HashObjectList();
                // list is replaced through ref with the built orders. orderPtypes carries
                // notDownLoadPtype and tradesList, filled during the build.
                IHashObject orderPtypes = BuildOrderList(eshopOrders, ref list, eshopId, receiver, receivermobile, receivereshopaccount, receiveraddress, odmsgId);

                IHashObjectList notDownLoadPtype = (IHashObjectList)orderPtypes["notDownLoadPtype"];
                orderPtypes["loadedTrades"] = list;//加载的淘宝订单列表

                // If even one item lacks a mapping, nothing is saved, including orders that mapped
                // fully. The caller gets notDownLoadPtype to match by hand, and the built orders
                // only as loadedTrades.
                if (notDownLoadPtype.Count > 0)
                {	//返回下载信息
                    orderloadagent.AppendProgressMsg("部分淘宝订单中的商品未能根据对照码找到本地商品，请手动设置对应");
                    return orderPtypes;
                }

                // Reached only when every item mapped, or when reLoad skipped the check.
                // SaveOrders then saves, merges and reports.
                SaveOrders(list, receiver, receivermobile, receivereshopaccount, receiveraddress);//list;
                return orderPtypes;
            }

        }

        /// <summary>
        /// 根据开始和结束时间自动下载等待发货和等待付款订单，并把等待发货订单中其购买者还有未付款订单的过滤掉不下载
        /// </summary>
        public IHashObject Download(ulong eshopId, DateTime beginDate, DateTime endDate, string receiver, string receivermobile, string receivereshopaccount, string receiveraddress)
        {
            // Stop requests are honoured before any settings are written.
            if (orderloadagent.IsStop)
                return new HashObject();

            SaveMergeAndDateSpanConfig(receiver, receivermobile, receivereshopaccount, receiveraddress, beginDate, endDate);
            string waitseller = GetTradeStatus(2);
            string waitbuyer = GetTradeStatus(1);

            // Paid orders awaiting shipment are fetched with progress messages. The unpaid list
            // below is fetched only for filtering, with messages off.
            List<EShopOrder> eshopOrders = DownloadEShopOrders(eshopId, beginDate, endDate, waitseller, true); //等待卖家发货下载
            List<EShopOrder> fileredOrders = new List<EShopOrder>();
            List<EShopOrder> waitIdList = DownloadEShopOrders(eshopId, beginDate, endDate, waitbuyer, false); //等待买家付款列表
            // Filtering runs only when both lists are non-empty. Example: buyer A has one unpaid
            // order and paid orders P1 and P2, and buyer B has paid order P3; P1 and P2 move to
            // fileredOrders and only P3 is built. A buyer with several unpaid orders is handled on
            // the first match, because later passes find none of that buyer's paid orders left.
            if (waitIdList != null && waitIdList.Count > 0 && eshopOrders != null && eshopOrders.Count > 0)
            {
                foreach (var waitBuyer in waitIdList)
                {
                    // Each unpaid order holds back every paid order from the same buyer account.
                    // Removing while iterating is safe because the loop runs over a copy of the list.
                    foreach (var waitseller1 in eshopOrders.ToArray())
                    {
                        if (waitseller1.CustomerShopAccount == waitBuyer.CustomerShopAccount)
                        {
                            fileredOrders.Add(waitseller1);
                            eshopOrders.Remove(waitseller1);
                        }
                    }
                }
            }

            if (fileredOrders.Count > 0)//将屏蔽掉的订单打印处理
            {
                // Reports each held-back order with its trade id and buyer account.
                orderloadagent.AppendProgressMsg(GetFileredOrders(fileredOrders));
            }


            // Also reached when the filter removed every paid order.
            if (eshopOrders == null || eshopOrders.Count == 0)
            {
                orderloadagent.AppendProgressMsg("无订单需要下载，下载结束！");
                return new HashObject();
            }

            else
            {
                int odmsgId = orderloadagent.AppendProgressMsg("马上进行本地订单数据构建！");
                IHashObjectList list = new HashObjectList();
                IHashObject orderPtypes = BuildOrderList(eshopOrders, ref list, eshopId, receiver, receivermobile, receivereshopaccount, receiveraddress, odmsgId);

                IHashObjectList notDownLoadPtype = (IHashObjectList)orderPtypes["notDownLoadPtype"];
                orderPtypes["loadedTrades"] = list;//加载的淘宝订单列表

                if (notDownLoadPtype.Count > 0)
                {	//返回下载信息
                    orderloadagent.AppendProgressMsg("部分淘宝订单中的商品未能根据对照码找到本地商品，请手动设置对应");
                    return orderPtypes;
                }

                SaveOrders(list, receiver, receivermobile, receivereshopaccount, receiveraddress);//list;
                return orderPtypes;
            }
        }

        /// <summary>
        /// Builds a multi-line message: a heading line, then one line per order with its trade id
        /// and buyer account.
        /// </summary>
        private string GetFileredOrders(List<EShopOrder> orders)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("下列订单因为其购买者还有未付款订单不能下载");
            foreach (EShopOrder item in orders)
            {
                sb.AppendLine(string.Format("订单号【{0}】 购买者【{1}】", item.TradeId, item.CustomerShopAccount));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 从eshoporders到本地单据转换，转换前完成本地商品、商品属性读取
        /// ，对于未能转换的商品提供页面选择转换
        /// </summary>
        public IHashObject BuildOrderList(List<EShopOrder> eshopOrders,
            ref IHashObjectList list, ulong eshopId, string receiver, string receivermobile, string receivereshopaccount, string receiveraddress, int odmsgId)
        {
            // Result container that BuildLocalOrderList fills with notDownLoadPtype and
            // tradesList. Download reads the first key, so both are set even when there are no
            // orders.
            IHashObject orderPtypes = new HashObject();

            // The shop's warehouse, copied onto every header and line; an empty string when the
            // shop row is not found.
            string ktypeId = GetKtypeId(eshopId);

            // Fee rates must be loaded here, before BuildLocalOrderList, which reads
            // ServiceRateList for each line.
            ServiceRateList = GetServiceRateConfig();

            list = BuildLocalOrderList(eshopId, ktypeId, eshopOrders, orderPtypes, odmsgId);

            // Runs after the lines are attached, as the summary template refers to line fields
            // through @eshoppfullname and @lines.
            AutoCreateSummary(list);

            return orderPtypes;
        }

        /// <summary>
        /// 保存订单，把订单的下载信息和详细送货单信息插入到对应的两个表到数据库中
        /// </summary>
        public void SaveOrders(IHashObjectList list, string receiver, string receivermobile, string receivereshopaccount, string receiveraddress)
        {
            // Stores the list and the receiver settings on the instance, then works out merge
            // groups before anything is saved.
            savehylist = list;
            this.receiver = receiver;
            this.receiveraddress = receiveraddress;
            this.receivereshopaccount = receivereshopaccount;
            this.receiveraddress = receiveraddress;
            // Only settings whose value is not "0" become merge keys. With no keys, GetMergedList
            // returns an empty list and no merging happens.
            List<string> mergeConfigs = HandleMergeConfig(receiver, receivermobile, receivereshopaccount);
            // Merge groups must be computed before saving, because SaveOrder strips details and
            // buyerInfo off each order it inserts. The grouping works on clones of the orders and
            // their lines.
            IHashObjectList mergedList = GetMergedList(savehylist, mergeConfigs, receiveraddress);

            // Number of original trades absorbed by merged orders. Example: with 10 orders and
            // merged groups "101,102" and "103,104,105", 5 orders are merged into 2, so the
            // message shows 10 - 5 + 2 = 7 orders.
            int beMergedCount = FindMergedListCount(mergedList);
            int msgid = 0;
            if (savehylist.Count > 0)
                SaveLocalOrderList(savehylist);
            // Merged orders are saved after the originals because SaveMergedOrder flags existing
            // rows with those trade ids as merge sources.
            if (mergedList.Count > 0)
                SaveMergedList(mergedList);

            if (mergedList.Count > 0)
            {
                orderloadagent.AppendProgressMsg("本次订单下载完成，共获取订单{0}条，其中{1}条订单将被合并为{2}条，系统显示订单条数为{3}",
                    savehylist.Count, beMergedCount, mergedList.Count, savehylist.Count - beMergedCount + mergedList.Count);
            }
            else
            {
                orderloadagent.AppendProgressMsg("本次订单下载完成，共下载订单{0}条！", savehylist.Count);
            }

            // Trades the agent recorded as failed are listed by trade id and buyer nickname.
            IHashObjectList errorTradeList = orderloadagent.ErrorTradeList;
            if (errorTradeList.Count > 0)
            {
                orderloadagent.AppendProgressMsg("可能是由于订单已经存在退货，商品编码重复等问题，导致以下订单未能成功下载...");
                foreach (IHashObject item in errorTradeList)
                {
                    orderloadagent.AppendProgressMsg("淘宝订单号：{0}，买家昵称：{1}", item.GetValue<long>("tid"), item.GetValue<string>("buyer_nick"));
                }
            }
        }


        /// <summary>
        /// 自动审核符合条件的订单
        /// </summary>
        private void AutoAuditOrder(IHashObjectList orderList, int msgid)
        {
            // Auditing runs only when enabled, and each eligible order gets its own transaction.
            // Stock is assigned line by line; if any line is short, the transaction is rolled back
            // and the shortages are kept in lastauditerrormsg. Otherwise sendstatus becomes 1,
            // etypeid becomes the logged-in user, and the transaction is committed. The order's
            // own fields change only in memory. An exception is logged and rolled back, and the
            // loop moves on.
            if (cekAutoAudit)	//自动审核
            {
                foreach (IHashObject order in orderList)
                {
                    ulong vchcide = order.GetValue<ulong>("vchcode");
                    bool isAudit = CheckAuditOrderStatus(order);

                    if (isAudit)
                    {
                        dbHelper.BeginTransaction();
                        try
                        {
                            ulong ktypeid = order.GetValue<ulong>("ktypeid");

                            bool flag = true;

                            StringBuilder memo = new StringBuilder();
                            //订单明细
                            IHashObjectList details = (IHashObjectList)order["details"];
                            foreach (IHashObject item in details)
                            {
                                IHashObject product = (IHashObject)item["propdetail"];
                                // Reserves the line's base-unit qty from its property row (prop1
                                // to prop3) in the order's warehouse. Every line is tried, so the
                                // memo lists all short items, not just the first.
                                bool ret = helper.AssignStocks(ktypeid, item.GetValue<ulong>("ptypeid"),
                                    product.GetValue<ulong>("prop1"),
                                    product.GetValue<ulong>("prop2"),
                                    product.GetValue<ulong>("prop3"),
                                    product.GetValue<decimal>("qty"));

                                if (!ret)
                                {
                                    flag = false;
                                    if (memo.Length > 0)
                                        memo.Append("、");
                                    memo.Append(string.Format("商品【{0}】缺货", item.GetValue<string>("eshoppfullname", "")));
                                }

                            }

                            string memoResult = memo.ToString();

                            if (!flag)
                            {
                                dbHelper.RollbackTransaction();
                                // The shortage text is cut to its first 1000 characters. On
                                // success the memo is empty, so writing it clears any earlier
                                // message.
                                order["lastauditerrormsg"] = memoResult.Length > 1000 ? memoResult.Substring(0, 1000) : memoResult;
                                continue;
                            }

                            autoAuditCount++;
                            order["sendstatus"] = 1;
                            order["etypeid"] = loginUserId;
                            order["lastauditerrormsg"] = memoResult;

                            orderloadagent.ModifyProgressMsg(msgid, "正在进行订单自动审核，成功审核订单{0}条...",
                                autoAuditCount);

                            dbHelper.CommitTransaction();
                        }
                        catch (Exception ex)
                        {
                            dbHelper.RollbackTransaction();
                            Log.Error(ex.Message);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// 检查订单是否满入系统自动审核条件
        /// </summary>
        private bool CheckAuditOrderStatus(IHashObject order)
        {
            // An order qualifies only if iscod is 0 (a missing value counts as 1), sendstatus is
            // not above 0, it is not a merge source, and it has no memo. Every check runs, and any
            // one of them can veto.
            bool flag = true;
            if (order == null)
                flag = false;
            if (order.GetValue<int>("iscod", 1) != 0)
                flag = false;
            if (order.GetValue<int>("sendstatus") > 0)
                flag = false;
            if (order.GetValue<bool>("ismergesrc"))
                flag = false;
            if (order.GetValue<bool>("hasmemo"))
                flag = false;

            return flag;
        }

        /// <summary>
        /// 计算要合并的订单个数
        /// </summary>
        public int FindMergedListCount(IHashObjectList mergedList)
        {
            // Sums the number of comma-separated trade ids across the merged orders; a single
            // "7,8" counts as 2.
            int beMergedCount = 0;
            foreach (IHashObject itm in mergedList)
            {
                string tradeid = itm.GetValue<string>("tradeid");
                string[] values = tradeid.Trim().Split(',');
                beMergedCount += values.Length;
            }
            return beMergedCount;
        }

        /// <summary>
        /// 修改订单中商品的平台使用费
        /// </summary>
        private void ModifyEShopOrder(IHashObjectList tradesInfo, IHashObjectList serviceRateList, IHashObjectList ptypesList)
        {
            // Recomputes platform fees for orders whose sellertype is "B". Each line's item is
            // found in ptypesList by id, and its typeid picks a rate. The line fee is the line
            // total times that rate, rounded to 2 places; for example, a total of 120 at rate 0.05
            // gives 6.00. The order fee becomes the sum of these line fees.
            decimal orderMallFee, detailMallFee;
            string ptypeId;
            IHashObject tempPtype;
            foreach (HashObject itm in tradesInfo)
            {
                if (!itm["sellertype"].ToString().Equals("B"))
                {
                    continue;
                }

                orderMallFee = 0;
                detailMallFee = 0;
                ptypeId = string.Empty;
                tempPtype = new HashObject();

                HashObjectList details = (HashObjectList)itm["details"];

                foreach (HashObject itmdetail in details)
                {
                    detailMallFee = 0;
                    // ptypeid must parse as ulong. Lines whose item is not in the list, or whose
                    // rate is 0, keep their existing fee and add nothing to the order fee.
                    tempPtype = ptypesList.Find("id", ulong.Parse(itmdetail["ptypeid"].ToString()));
                    if (tempPtype == null)
                    {
                        continue;
                    }

                    ptypeId = tempPtype["typeid"].ToString();

                    detailMallFee = GetTechnicalServiceRateByPtypeId(serviceRateList, ptypeId);

                    if (detailMallFee == 0)
                    {
                        continue;
                    }

                    itmdetail["mallfee"] = Math.Round(decimal.Parse(itmdetail["total"].ToString()) * detailMallFee, 2);
                    orderMallFee += decimal.Parse(itmdetail["mallfee"].ToString());
                }
                itm["mallfee"] = orderMallFee;
            }
        }
        private decimal GetTechnicalServiceRateByPtypeId(IHashObjectList serviceRateList, string ptypeId)
        {
            // Rates are looked up by typeid in 5-character steps. An id shorter than 5 gives 0,
            // and an exact row wins. A longer id without a row drops its last 5 characters and
            // retries. A 5-character id without a row falls back to the row with typeid "00000",
            // or else 0. Example: "0001200034" with no row retries as "00012".
            if (ptypeId.Length < 5)
                return 0;

            if (ptypeId.Length == 5)
            {
                IHashObject temp = serviceRateList.Find("typeid", ptypeId);
                if (temp == null)
                {
                    temp = serviceRateList.Find("typeid", "00000");
                    if (temp == null)
                        return 0;
                    else
                        return decimal.Parse(temp["technicalservicerate"].ToString());
                }
                else
                    return decimal.Parse(temp["technicalservicerate"].ToString());;
            }

            IHashObject item = serviceRateList.Find("typeid", ptypeId);
            if (item == null)
            {
                return GetTechnicalServiceRateByPtypeId(serviceRateList, ptypeId.Substring(0, ptypeId.Length - 5));
            }

            return decimal.Parse(item["technicalservicerate"].ToString());
        }

        private List<string> HandleMergeConfig(string receiver, string receivermobile, string receivereshopaccount)
        {
            // A flag of "0" leaves its field out; any other value, null included, adds the order
            // key to compare. The list order is the comparison order in FindMergeDestOrder, which
            // stops at the first mismatch.
            List<string> mergeConfigs = new List<string>();
            if (receiver != "0")
                mergeConfigs.Add("receiver");
            if (receivermobile != "0")
                mergeConfigs.Add("receiverMobile");
            if (receivereshopaccount != "0")
                mergeConfigs.Add("customershopaccount");
            return mergeConfigs;
        }

        /// <summary>
        /// 自动创制摘要
        /// </summary>
        private static void AutoCreateSummary(IHashObjectList list)
        {
            // Each order gets a summary naming its buyer account. The @eshoppfullname and @lines
            // markers stay in the template for BillUtils.AutoCreateSummary_EShopPTypeBill, which
            // receives the whole order.
            foreach (IHashObject detail in list)
            {
                string summery = String.Format("销售【@eshoppfullname】等【@lines】种商品给:【{0}】",
                    detail["customershopaccount"].ToString());
                BillUtils.AutoCreateSummary_EShopPTypeBill(detail, summery);
            }
        }

        /// <summary>
        /// 保存订单合并的配置
        /// </summary>
        private void SaveMergeAndDateSpanConfig(string receiver, string receivermobile, string receivereshopaccount, string receiveraddress, DateTime beginDate, DateTime endDate)
        {
            // Each merge setting is upserted into sysdata under its own name for this profile.
            SaveSysData("receiver", receiver);
            SaveSysData("receivermobile", receivermobile);
            SaveSysData("customershopaccount", receivereshopaccount);
            SaveSysData("receiveraddress", receiveraddress);
            // Stores the number of whole days between begin and end, minus one, with a floor of
            // zero. An end 3 days and 5 hours after the begin gives 3 - 1 = 2; an end less than a
            // day after the begin gives -1, which is stored as 0.
            int diff = (endDate - beginDate).Days - 1;
            if (diff < 0)
                diff = 0;
            SaveSysData("downloadOrderDaySpan", diff.ToString());
        }

        private void SaveSysData(string subName, string subValue)
        {
            // Upsert: the row is updated first, and a row is inserted only if the update affected
            // none. The insert adds all three parameters again before it runs.
            dbHelper.AddParameter("@subname", subName);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@subValue", subValue);
            int cnt = dbHelper.ExecuteNonQuerySQL("update sysdata set subvalue=@subvalue where subname =@subname and profileid=@profileid ");
            if (cnt == 0)
            {
                dbHelper.AddParameter("@subname", subName);
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@subValue", subValue);
                dbHelper.ExecuteNonQuerySQL("insert into sysdata (subname, subvalue, profileid) values (@subname, @subvalue, @profileid)");
            }
        }

        /// <summary>
        /// 将eshoporder转换为本地订单列表
        /// </summary>
        private IHashObjectList BuildLocalOrderList(ulong eshopId, string ktypeId, List<EShopOrder> eshopOrders,
            IHashObject orderPtypes, int odmsgId)
        {
            //未能转换的商品(将未能转换的退到eShopOrders，并且records数组为空，返回给上一层，上一层方法发现需要退回，就进行知道匹配，进行循环处理)
            HashObjectList notDownLoadPtype = new HashObjectList();
            //完全转换的商品单据
            List<EShopOrder> tradesList = new List<EShopOrder>();
            // Both result keys are published before any work, so callers can read them even when
            // the order list is empty.
            orderPtypes["notDownLoadPtype"] = notDownLoadPtype;
            orderPtypes["tradesList"] = tradesList;

            IHashObjectList list = new HashObjectList();
            int cnt = 0;

            // With no orders, the empty list is returned right after the result keys are set.
            if (eshopOrders.Count == 0)
                return list;

            List<EShopOrder> orders = new List<EShopOrder>();
            // Without reLoad, orders that have any unmatched line are set aside in tradesList, and
            // only fully matched orders are built. With reLoad, every order is built.
            if (!reLoad)
                orders = GetDownLoadPtypeTrades(eshopOrders, notDownLoadPtype, tradesList, dbHelper, profileid);
            else
                orders = eshopOrders;
            string barcode = string.Empty;
            foreach (EShopOrder eshopOrder in orders)
            {
                // A stop ends the loop, and the orders built so far are returned.
                if (orderloadagent.IsStop)
                {
                    break;
                }
                decimal tradeMallFee = 0;
                IHashObject localOrder = BuildLocalOrderMain(eshopId, ktypeId, eshopOrder);

                //订单买家信息
                IHashObject buyer = BuildBuyerInfo(eshopOrder);
                localOrder["buyerInfo"] = buyer;

                IHashObjectList propDetails = new HashObjectList();
                foreach (EShopOrderDetail eshopDetail in eshopOrder.Details)
                {

                    // The SKU merchant code is preferred; the item code is used when the SKU has
                    // none.
                    barcode = string.IsNullOrEmpty(eshopDetail.OuterSkuID) ? eshopDetail.OuterID : eshopDetail.OuterSkuID;
                    IHashObject ptypePropInfo = new HashObject();
                    // In reload mode, a line with a LinkType takes its mapping from the line
                    // itself. Otherwise the merchant code is looked up again, suites before SKUs.
                    if (reLoad && eshopDetail.LinkType != 0)
                        ptypePropInfo = GetInfo(eshopDetail);
                    else
                        ptypePropInfo = GetPTypeInfoByBarcode(barcode, dbHelper, profileid);
                    // Only type 1 builds a single line with a zero-property row. Every other type
                    // is expanded by BuildSuit, using the suite id under "id".
                    if (Convert.ToInt32(ptypePropInfo["type"]) == 1)
                    {
                        IHashObject ptype = BuildPtye(eshopId, ktypeId, localOrder, eshopDetail, ptypePropInfo, ref tradeMallFee);
                        IHashObject Suitedetail = BuildOrderDetail(ptype, profileid);

                        ptype["propdetail"] = Suitedetail;
                        propDetails.Add(ptype);
                    }
                    else
                    {
                        BuildSuit(eshopId, ktypeId, localOrder, eshopDetail, ptypePropInfo, propDetails, ref tradeMallFee);
                    }
                }

                localOrder["details"] = propDetails;
                // The fee summed over this order's lines replaces the platform's order fee set in
                // BuildLocalOrderMain, so orders whose sellertype is not "B" end with 0.
                localOrder["mallfee"] = tradeMallFee;
                list.Add(localOrder);
                cnt++;
                orderloadagent.ModifyProgressMsg(odmsgId, "正在进行本地订单数据构建，已构建{0}条...", cnt);
            }
            return list;
        }
        /// <summary>
        /// 分析当前商品（赠品、套餐、单品）加载全新集合
        /// </summary>
        private IHashObject GetInfo(EShopOrderDetail eshopDetail)
        {
            //把指定商品加入到订单中
            IHashObject temp = new HashObject();
            // For a SKU link, the line carries the replacement item, unit code and unit rate; for
            // any other link, it carries the suite id. "type" is the LinkType itself, which
            // BuildLocalOrderList uses to choose between single-item and suite handling.
            if (eshopDetail.LinkType == (int)EShopOrderDetail.Lk_Keys.Ptype_Sku)
            {
                temp["ptypeid"] = eshopDetail.Ptype_Suite_Id;//替换后的ptypeid
                temp["unit"] = eshopDetail.Unit;//替换后的单位ucode
                temp["unitrate"] = eshopDetail.Urate;//替换后的unitrate
            }
            else
                temp["id"] = eshopDetail.Ptype_Suite_Id;//定制品获取套餐的ID
            temp["type"] = eshopDetail.LinkType;
            return temp;
        }

        private IHashObject BuildBuyerInfo(EShopOrder eshopOrder)
        {
            // Copies the buyer fields into a record keyed by lower-case names. SaveOrder later
            // hands it to SaveBuyer, which reads only some of these keys.
            BuyerInfos buyerInfos = eshopOrder.buyerInfos;
            IHashObject item = new HashObject();
            //买家信息
            item["address"] = buyerInfos.Address;
            item["birthday"] = buyerInfos.Birthday;
            item["city"] = buyerInfos.City;
            item["contactor"] = buyerInfos.Contactor;
            item["credit"] = buyerInfos.Credit;
            item["district"] = buyerInfos.District;
            item["email"] = buyerInfos.Email;
            item["mobile"] = buyerInfos.Mobile;
            item["nick"] = buyerInfos.Nick;
            item["payaccount"] = buyerInfos.PayAccount;
            item["phone"] = buyerInfos.Phone;
            item["province"] = buyerInfos.Province;
            item["reputablycount"] = buyerInfos.ReputablyCount;
            item["reputablypercent"] = buyerInfos.ReputablyPercent;
            item["sex"] = buyerInfos.Sex;
            item["zipcode"] = buyerInfos.ZipCode;
            item["profileid"] = profileid;

            return item;
        }


        /// <summary>
        /// 构造单个商品对象
        /// </summary>
        private IHashObject BuildPtye(ulong eshopId, string ktypeId, IHashObject localOrder, EShopOrderDetail eshopDetail,
            IHashObject ptypePropInfo, ref decimal tradeMallFee)
        {
            // Builds one detail line for a matched SKU. It holds quantities and prices in the sale
            // unit (the ass* fields) and their base-unit values via the unit rate, plus the
            // platform fee, the warehouse, and a new dlyorder id for the line.
            IHashObject ptype = new HashObject();

            ptype["ptypeid"] = ptypePropInfo["ptypeid"].ToString();

            ////技术服务费处理 start 
            if (localOrder["sellertype"].ToString() == "B")
            {
                // For sellertype "B", the line's Cid picks a rate stored as a percentage. A rate
                // of 5 on a total of 200 gives 200 × 0.05 = 10.00, which is added to tradeMallFee;
                // an unknown Cid gives 0. Lines of other sellers get no mallfee key.
                IHashObject item = ServiceRateList.Find("taobao_cid", eshopDetail.Cid);
                if (item == null)
                    ptype["mallfee"] = 0;
                else
                {
                    decimal rate = Convert.ToDecimal(item["technicalservicerate"]) / 100;
                    ptype["mallfee"] = Math.Round(eshopDetail.Total * rate, 2);
                    tradeMallFee += Convert.ToDecimal(ptype["mallfee"]);
                }
            }
            ////技术服务费处理 end 

            if (!localOrder.ContainsKey("hasmemo"))
                localOrder["hasmemo"] = 0;

            // hasmemo is created as 0 only once and can only be raised to 1, so a single line with
            // a seller memo or buyer message flags the whole order.
            if ((!string.IsNullOrEmpty(eshopDetail.SellerMemo) || !string.IsNullOrEmpty(eshopDetail.BuyerMessage)) &&
                !localOrder.GetValue<bool>("hasmemo"))
                localOrder["hasmemo"] = 1;

            decimal assqty = AppUtils.Round(eshopDetail.Qty);
            decimal assprice = AppUtils.Round(eshopDetail.Price);
            ptype["assqty"] = assqty;
            ptype["assprice"] = assprice;
            ptype["assdpprice"] = assprice;
            ptype["asstpprice"] = assprice;
            ptype["total"] = eshopDetail.Total;
            ptype["vchcode"] = localOrder["vchcode"];

            ptype["etypeid"] = 0;
            ptype["ktypeid"] = ktypeId;

            ptype["unit"] = ptypePropInfo["unit"].ToString();
            decimal unitRate = decimal.Parse(ptypePropInfo["unitrate"].ToString());
            // Base-unit values are qty = assqty × unitRate and price = assprice ÷ unitRate.
            // Example: 2 boxes at 120 with unit rate 12 give qty 24 at price 10. The totals stay
            // at the platform line total.
            decimal trueQty = AppUtils.Round(assqty * unitRate);
            decimal assDPrice = AppUtils.Round(assprice / unitRate);
            ptype["unitrate"] = unitRate;
            ptype["qty"] = trueQty;
            ptype["dpprice"] = assDPrice;
            ptype["tpprice"] = assDPrice;
            ptype["price"] = assDPrice;
            ptype["dptotal"] = eshopDetail.Total;
            ptype["tptotal"] = eshopDetail.Total;

            ptype["date"] = DateTime.Today;
            ptype["vchtype"] = 0;
            // Fresh line id; BuildOrderDetail copies it so the line and its property row stay
            // linked.
            ptype["dlyorder"] = DbHelper.NewCuid();
            ptype["comment"] = string.Empty;
            ptype["memo"] = string.Empty;
            ptype["discount"] = 1;
            ptype["pstatus"] = 0;
            ptype["tax"] = 0;
            ptype["taxtotal"] = 0;
            ptype["eshopid"] = eshopId;

            ptype["eshoppfullname"] = eshopDetail.Title;
            ptype["buyermessage"] = eshopDetail.BuyerMessage;
            ptype["sellermemo"] = eshopDetail.SellerMemo;
            ptype["profileid"] = profileid;
            ptype["pic_url"] = eshopDetail.Pic_Url; //保存图片地址
            ptype["numiid"] = eshopDetail.Num_iid; //保存商品的numiid
            return ptype;
        }

        private static IHashObject BuildOrderDetail(IHashObject detail, ulong profileid)
        {
            // Property row for a line without properties: prop1 to prop3 are 0, and dlyorder,
            // assqty and qty are copied from the line. MergeToOrder later gives both the line and
            // this row a new shared dlyorder.
            IHashObject Suitedetail = new HashObject();
            Suitedetail["dlyorder"] = detail["dlyorder"];
            Suitedetail["prop1"] = 0;
            Suitedetail["prop2"] = 0;
            Suitedetail["prop3"] = 0;
            Suitedetail["assqty"] = detail["assqty"];
            Suitedetail["qty"] = detail["qty"];
            Suitedetail["profileid"] = profileid;
            return Suitedetail;
        }

        private IHashObjectList LoadSuiteDetails(ulong suiteid)
        {
            // Loads the suite's component rows. urate comes from the unit price row for the same
            // item and unit code, and is 1 when there is none.
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@suiteid", suiteid);
            IHashObjectList suiteDetails = dbHelper.Select(@"select a.*,ifnull(u.urate,1) urate from ptype_suitedetail a left join unitprice u on a.ptypeid = u.ptypeid and a.profileid=u.profileid  AND a.ucode=u.ucode  
                    where  a.profileid=@profileid and a.suiteid=@suiteid;");
            return suiteDetails;
        }

        private decimal BuildSuiteTotal(IHashObjectList suiteDetails)
        {
            // Sets each component's total to qty × price rounded to 4 places and writes it back
            // onto the row, where BuildSuit uses it as a weight; returns the sum. Example:
            // components 2 × 30 and 1 × 40 give 60 and 40, for a sum of 100.
            decimal sumTotal = 0;

            foreach (IHashObject item in suiteDetails)
            {
                decimal total = item.GetValue<decimal>("qty") * item.GetValue<decimal>("price");
                total = AppUtils.Round(total, 4);
                sumTotal += total;
                item["total"] = total;

            }

            return sumTotal;
        }
        /// <summary>
        /// 订单明细中包含套餐（拆分成单品）
        /// </summary>
        private void BuildSuit(ulong eshopId, string ktypeId, IHashObject localOrder, EShopOrderDetail eshopDetail, IHashObject ptypePropInfo,
            IHashObjectList details, ref decimal tradeMallFee)
        {
            // 本单明细字段
            decimal qty = eshopDetail.Qty; //数量
            // Replaces one platform line for a suite with one line per component. Gift components
            // (pstatus 1) get zero amounts. The platform total is shared among the other
            // components by their share of the suite's list total, each share rounded to 2 places,
            // and any rounding remainder is added to the last paid component.
            decimal total = eshopDetail.Total;//金额
            decimal price = eshopDetail.Price; //单价 
            decimal onlineTotal = eshopDetail.Mallfee; //实际支付金额（不含优惠）


            ulong suitId = ptypePropInfo.GetValue<ulong>("id");

            IHashObjectList suiteDetails = LoadSuiteDetails(suitId);

            decimal sumTotal = BuildSuiteTotal(suiteDetails); //获取套单总价

            //技术服务费处理 start 
            IHashObject ptype = null;

            decimal balance = total;

            decimal allserviceRate = 0;//淘宝技术服务费比例
            // The fee rate, a percentage divided by 100, is found once per suite line from its Cid
            // and applied to each component's share. For sellers other than "B" it stays 0.
            if (localOrder["sellertype"].ToString() == "B")
            {
                IHashObject item = ServiceRateList.Find("taobao_cid", eshopDetail.Cid);
                if (item != null)
                    allserviceRate = Convert.ToDecimal(item["technicalservicerate"]) / 100;
            }
            //技术服务费处理 end 


            for (int i = 0; i < suiteDetails.Count; i++)
            {
                IHashObject suiteDetail = suiteDetails[i];

                //构造子商品相关信息
                IHashObject hyPtye = new HashObject();//商品订单对象
                // The line is added to the list before it is filled in. It is the same object, so
                // later edits through ptype still reach the list.
                details.Add(hyPtye);

                hyPtye["vchcode"] = localOrder["vchcode"];
                hyPtye["eshopid"] = eshopId;
                hyPtye["etypeid"] = 0;
                hyPtye["ktypeid"] = ktypeId;
                hyPtye["date"] = DateTime.Today;
                hyPtye["vchtype"] = 0;
                hyPtye["dlyorder"] = DbHelper.NewCuid();
                hyPtye["profileid"] = profileid;
                hyPtye["comment"] = string.Empty;
                hyPtye["memo"] = string.Empty;
                hyPtye["discount"] = 1;
                hyPtye["pstatus"] = suiteDetail["pstatus"];

                hyPtye["eshoppfullname"] = eshopDetail.Title;   //eshoppfullname字段
                hyPtye["ptypeid"] = suiteDetail["ptypeid"];
                hyPtye["unit"] = suiteDetail["ucode"];

                decimal unitRate = (decimal)suiteDetail["urate"];
                hyPtye["unitrate"] = unitRate;
                // The buyer message and seller memo go on the first component only. GetMergedList
                // concatenates them line by line, so this keeps them from repeating per component.
                if (i == 0)
                {
                    hyPtye["buyermessage"] = eshopDetail.BuyerMessage;
                    hyPtye["sellermemo"] = eshopDetail.SellerMemo;
                }

                decimal suiteQty = suiteDetail.GetValue<decimal>("qty"); //获取套餐商品数量
                decimal oriTotal = suiteDetail.GetValue<decimal>("total"); //获取套餐某商品原价
                bool isGiftPtype = suiteDetail.GetValue<int>("pstatus") == 1;  //是否为买赠商品 singlemall
                // Component quantity scales with the ordered quantity: 2 suites holding 3 of an
                // item give assqty 6, and a base qty of 6 × urate.
                decimal assqty = qty * suiteQty;   //数量
                // pstatus was copied from the suite row above and is replaced here by the gift
                // flag.
                hyPtye["pstatus"] = isGiftPtype;
                hyPtye["assqty"] = assqty;
                hyPtye["qty"] = AppUtils.Round(assqty * unitRate);

                //判断此商品是不是赠品，若是则 total mallfee =0
                decimal avgDPrice;
                if (isGiftPtype)
                {
                    hyPtye["total"] = 0;
                    hyPtye["assdpprice"] = 0;
                    hyPtye["asstpprice"] = 0;
                    hyPtye["dpprice"] = 0;
                    hyPtye["tpprice"] = 0;
                    hyPtye["dptotal"] = 0;
                    hyPtye["tptotal"] = 0;
                    hyPtye["mallfee"] = 0;
                }
                else
                {
                    // sumTotal comes from the suite's own qty*price lines; if every line has zero
                    // price each line gets 0, so the whole total goes to the last paid line.
                    decimal average = sumTotal == 0 ? 0 : AppUtils.Round(oriTotal / sumTotal * total, 2);

                    //技术服务费处理 start
                    decimal ImparityMallFee = Math.Round(average * allserviceRate, 2);
                    tradeMallFee = tradeMallFee + ImparityMallFee;
                    //技术服务费处理 end

                    //设置
                    hyPtye["total"] = average;
                    hyPtye["mallfee"] = ImparityMallFee;
                    avgDPrice = AppUtils.Round(average / assqty);
                    decimal dp = AppUtils.Round(avgDPrice / unitRate);
                    hyPtye["dpprice"] = dp; //对应打折前单价(基本单位)
                    hyPtye["tpprice"] = dp; //对应实际单价(基本单位)
                    hyPtye["price"] = dp;   //当前传递过来的是套单的单价 ，这里改为对应实际单价(基本单位)
                    hyPtye["dptotal"] = average;
                    hyPtye["tptotal"] = average;

                    hyPtye["assdpprice"] = avgDPrice;
                    hyPtye["asstpprice"] = avgDPrice;
                    hyPtye["assprice"] = avgDPrice;

                    // Example: a total of 99 with weights 60 and 40 out of 100 gives 59.40 and
                    // 39.60, leaving a balance of 0. A total of 100 with three equal weights gives
                    // 33.33 each, leaving 0.01 for the last paid component.
                    balance -= average;

                    // Tracks the last non-gift component, which receives any leftover balance.
                    ptype = hyPtye;
                }

                IHashObject Suitedetail = BuildOrderDetail(hyPtye, profileid);
                hyPtye["propdetail"] = Suitedetail;
            }

            //处理赠品均摊后因为无法整除而造成的舍去部分到主商品中
            if (balance != 0)
            {
                //判断是否存在非赠品（如都是赠品，此时卖家赠送 total mallfee normalprice对应数量卖 设置为 0
                AppUtils.CheckError(ptype == null, "商品套餐不能全部是赠品！");
                // In the three-way example, the last paid line becomes 33.34, and its prices are
                // recomputed from that total. Its fee stays as computed from the unadjusted share.
                decimal totalValue = ptype.GetValue<decimal>("total") + balance;
                // The prices and totals of the item that takes the balance are recomputed from its
                // adjusted total.
                decimal balanceDPrice = AppUtils.Round(totalValue / ptype.GetValue<decimal>("assqty"));
                ptype["total"] = totalValue;
                ptype["assdpprice"] = balanceDPrice;
                ptype["assprice"] = balanceDPrice;
                ptype["asstpprice"] = balanceDPrice;
                decimal balanceDp = AppUtils.Round(balanceDPrice / ptype.GetValue<decimal>("unitrate"));
                ptype["dpprice"] = balanceDp;
                ptype["tpprice"] = balanceDp;
                ptype["price"] = balanceDp;
                ptype["dptotal"] = totalValue;
                ptype["tptotal"] = totalValue;
            }

            // Same one-way hasmemo rule as in BuildPtye.
            if (!localOrder.ContainsKey("hasmemo"))
                localOrder["hasmemo"] = 0;
            if ((!string.IsNullOrEmpty(eshopDetail.SellerMemo) || !string.IsNullOrEmpty(eshopDetail.BuyerMessage)) &&
                !localOrder.GetValue<bool>("hasmemo"))
                localOrder["hasmemo"] = 1;
        }

        /// <summary>
        /// 查询下载的eShop订单列表中包含的未能自动转换的商品运营人员需要捹这些商品建立对照表
        /// </summary>
        private static List<EShopOrder> GetDownLoadPtypeTrades(List<EShopOrder> eshopOrders, HashObjectList notDownLoadPtype,
            List<EShopOrder> tradesList, DbHelper dbHelper, ulong profileid)
        {
            // Splits orders into those whose every line maps to a local suite or SKU, which are
            // returned, and those with at least one unmatched line, which are added to tradesList.
            // Unmatched items are gathered once per title, merchant code and SKU property text.
            // Each record keeps trade ids and line ids as keys of a HashObject used as a set; the
            // same unmatched item in trades T1 and T2 gives one record with tid keys T1 and T2.
            List<EShopOrder> list = new List<EShopOrder>();

            string barcode = string.Empty;
            foreach (EShopOrder trade in eshopOrders)
            {
                bool iscontinue = false;
                foreach (EShopOrderDetail detail in trade.Details)
                {
                    // A line with neither merchant code gets an empty code, which finds nothing
                    // and counts as unmatched.
                    barcode = string.IsNullOrEmpty(detail.OuterSkuID) ? (string.IsNullOrEmpty(detail.OuterID) ? "" : detail.OuterID) : detail.OuterSkuID.ToString();  //商家编码
                    IHashObject prod = GetPTypeInfoByBarcode(barcode, dbHelper, profileid);
                    if (prod == null)
                    {
                        string findkey = detail.Title + "_" + barcode + "_" + detail.SkuPropertiesName;
                        IHashObject findPtype = notDownLoadPtype.Find("findkey", findkey);
                        if (findPtype == null)
                        {
                            IHashObject record = new HashObject();
                            record["indexouterid"] = barcode;
                            record["title"] = detail.Title;
                            record["skupropertiesname"] = detail.SkuPropertiesName;
                            record["skuid"] = detail.SkuId;
                            record["outerid"] = detail.OuterID;
                            record["skuouterid"] = detail.OuterSkuID;
                            IHashObject tid = new HashObject();
                            tid[trade.TradeId] = null;
                            record["tid"] = tid;
                            record["xcode"] = "";
                            record["linktype"] = -1;
                            record["id"] = 0;
                            record["unit"] = 1;
                            record["urate"] = 1;
                            record["fullname"] = string.Empty;
                            IHashObject oids = new HashObject();
                            oids[detail.Oid] = null;
                            record["oids"] = oids;
                            record["findkey"] = findkey;
                            notDownLoadPtype.Add(record);
                        }
                        else
                        {
                            IHashObject oids = (IHashObject)findPtype["oids"];
                            oids[detail.Oid] = null;
                            IHashObject tid = (IHashObject)findPtype["tid"];
                            if (!tid.ContainsKey(trade.TradeId))
                                tid[trade.TradeId] = null;
                        }
                        // The order is marked, but the loop keeps going so that every unmatched
                        // line in it is recorded.
                        iscontinue = true;
                    }
                }
                if (iscontinue)
                {
                    tradesList.Add(trade);
                }
                else
                    list.Add(trade);
            }

            return list;
        }

        /// <summary>
        /// 根据商家编码（对照码）查询对应的商品或者套餐
        /// </summary>
        private static IHashObject GetPTypeInfoByBarcode(string barcode, DbHelper dbHelper, ulong profileid)
        {
            // Suites are checked before SKUs, so a code used by both resolves to the suite. Suite
            // rows get unit rate 1 and type 2. SKU rows take the unit rate of the matching unit
            // price row (1 if none) and type 1. An empty code or no match returns null.
            if (string.IsNullOrEmpty(barcode))
                return null;

            IHashObject prod = null;

            dbHelper.AddParameter("@barcode", barcode);
            dbHelper.AddParameter("@profileid", profileid);

            prod = dbHelper.SelectFirstRow(@"select a.*,1 as unitrate from ptype_suite a 
                                                            where a.profileid=@profileid and a.xcode=@barcode ");
            if (prod != null)
            {
                prod["type"] = 2;
                return prod;
            }

            dbHelper.AddParameter("@barcode", barcode);
            dbHelper.AddParameter("@profileid", profileid);

            prod = dbHelper.SelectFirstRow(@"select a.*, IFNULL(b.urate,1) as unitrate  from ptype_sku a left join unitprice b on a.ptypeid =b.ptypeid and a.profileid=b.profileid and  a.unit = b.ucode
                                                            where a.profileid=@profileid and a.xcode=@barcode ");
            if (prod != null)
            {
                prod["type"] = 1;
                return prod;
            }
            return prod;
        }

        private TaobaoGateway BuildTaobaoGateway(ulong eshopId)
        {
            return EShopUtils.CreateTaobaoGateway(dbHelper, eshopId, profileid);
        }

        /// <summary>
        /// 根据商家设置的各计算规则的优先级（合并条件，比如【手机号码】【收货人】【购买者账号】【地址】）、ListView中的数据进行订单合并
        /// </summary>
        /// <param name="List">需要进行订单合并的数据 HashObjectList</param>
        /// <param name="mergeConfigs">用于描述订单合并规则的优先级 List</param>
        /// <param name="receiveraddress">地址是否为合并条件 string</param>
        /// <returns>返回 HashObjectList</returns>
        public IHashObjectList AutoMerge(IHashObjectList List, List<string> mergeConfigs, string receiveraddress)
        {
            // Returns copies of all orders, followed by the merged orders. In the copies, the
            // sources of each merged group are marked isMergeSrc and given the group's vchcode as
            // mergedVchcode. With no merge keys, the input list itself is returned.
            if (mergeConfigs.Count == 0)
                return List;
            //保存需要进行订单合并的数据的接收对象
            IHashObjectList TempList = new HashObjectList();
            for (int i = 0; i < List.Count; i++)
            {
                TempList.Add(List[i].Clone());
            }
            //根据商家设置的各项合并条件计算可以合并的订单，保存返回给合并结果数据接收对象
            IHashObjectList mergeDestList = new HashObjectList();
            for (int i = 0; i < List.Count; i++)
            {
                IHashObject order = List[i].Clone();
                // A setting of "1" lets orders merge regardless of address. Any other value
                // requires the same province, city, district and street.
                bool mergeDiffAddress = receiveraddress == "1";
                IHashObject destOrder;
                destOrder = FindMergeDestOrder(order, mergeDestList, mergeConfigs, mergeDiffAddress);
                if (destOrder == null)	//没有找到可以合并的单，直接把单放到可合并列表
                    mergeDestList.Add(order);
                else
                {
                    MergeToOrder(order, destOrder);
                }
            }
            IHashObjectList mergedList = new HashObjectList();
            //从合并结果数据接收对象中把tradeid大于1的信息保存到  客户收货单信息中
            for (int i = 0; i < mergeDestList.Count; i++)
            {
                // Only groups that absorbed at least one other order have a comma in tradeid;
                // single orders are dropped here.
                if (mergeDestList[i]["tradeid"].ToString().IndexOf(',') > 0)
                {
                    mergedList.Add(mergeDestList[i]);
                }
            }
            //客户收货单信息中，保存到  查看信息中
            for (int i = 0; i < mergedList.Count; i++)
            {
                for (int k = 0; k < TempList.Count; k++)
                {
                    if (mergedList[i]["tradeid"].ToString().Contains(TempList[k]["tradeid"].ToString()))
                    {
                        TempList[k]["isMergeSrc"] = true;
                        TempList[k]["mergedVchcode"] = mergedList[i]["vchcode"];
                    }
                }
            }
            //把该从列表中删除的订单删除之后，把返回的订单信息返回（此时包含了 查看信息 和 送货信息）
            for (int i = 0; i < mergedList.Count; i++)
            {
                TempList.Add(mergedList[i]);
            }
            return TempList;
        }

        /// <summary>
        /// 计算可以进行订单合并的数量
        /// </summary>
        public IHashObjectList GetMergedList(IHashObjectList List, List<string> mergeConfigs, string receiveraddress)
        {
            // Greedy grouping: each order, in list order, joins the first earlier group head that
            // matches, or else starts a new group. Group heads are clones, so merging does not
            // alter the orders that SaveLocalOrderList saves. Example with the key receiver:
            // orders A (X), B (Y) and C (X) form groups A+C and B, and only "A,C" is returned.
            if (mergeConfigs.Count == 0)
                return new HashObjectList();
            IHashObjectList TempList = new HashObjectList();
            for (int i = 0; i < List.Count; i++)
            {
                TempList.Add(List[i].Clone());
            }
            IHashObjectList mergeDestList = new HashObjectList();
            for (int i = 0; i < List.Count; i++)
            {
                IHashObject order = List[i].Clone();
                bool mergeDiffAddress = receiveraddress == "1";
                IHashObject destOrder;
                destOrder = FindMergeDestOrder(order, mergeDestList, mergeConfigs, mergeDiffAddress);
                if (destOrder == null)	//没有找到可以合并的单，直接把单放到可合并列表
                    mergeDestList.Add(order);
                else
                {
                    MergeToOrder(order, destOrder);
                }
            }
            IHashObjectList mergedList = new HashObjectList();
            for (int i = 0; i < mergeDestList.Count; i++)
            {
                if (mergeDestList[i]["tradeid"].ToString().IndexOf(',') > 0)
                {
                    mergedList.Add(mergeDestList[i]);
                }
            }
            // The memo text of a merged order is rebuilt from its lines. Seller memos and buyer
            // messages are each joined with ";" after every part, so memos "a" and "b" give
            // "a;b;", and hasmemo is true if any line had one.
            foreach (HashObject item in mergedList)
            {
                IHashObjectList mergedDetails = item.GetValue<IHashObjectList>("details");
                string orderSellerMemo = "";
                string orderBuyerMessage = "";
                bool hasmemo = false;
                foreach (HashObject details in mergedDetails)
                {
                    if (!string.IsNullOrEmpty(details.GetValue<string>("sellermemo")))
                    {
                        orderSellerMemo += details.GetValue<string>("sellermemo") + ";";
                        hasmemo = true;
                    }
                    if (!string.IsNullOrEmpty(details.GetValue<string>("buyermessage")))
                    {
                        orderBuyerMessage += details.GetValue<string>("buyermessage") + ";";
                        hasmemo = true;
                    }
                }
                item["sellermemo"] = orderSellerMemo;
                item["buyermessage"] = orderBuyerMessage;
                item["hasmemo"] = hasmemo;
            }
            return mergedList;
        }


        /// <summary>
        /// 合并订单数据
        /// </summary>
        /// <param name="mergedList">已经合并订单的数据集</param>
        public void SaveMergedList(IHashObjectList mergedList)
        {
            // Saves each merged order in its own transaction. A deadlock becomes an error telling
            // the user that others are downloading at the same time. Any failure is rethrown after
            // rollback, which stops the remaining saves while earlier commits stay.
            int msgid = orderloadagent.AppendProgressMsg("马上进行订单合并操作！");
            int cnt = 0;
            if (mergedList.Count == 0)
                return;
            // Locks at most one non-discarded row among the group's trades that is already a merge
            // source. Finding one means the group is skipped.
            string sql = @"select * from dlyndx_eshoporder_send where profileid=@profileid and tradeid in ({0}) and discarded=0 and isMergeSrc=1 limit 1 for update";

            foreach (IHashObject order in mergedList)
            {
                if (orderloadagent.IsStop)
                {
                    break;
                }
                dbHelper.BeginTransaction();
                try
                {
                    SaveMergedOrder(order, sql);
                    dbHelper.CommitTransaction();
                    cnt++;
                    orderloadagent.ModifyProgressMsg(msgid, "正在进行订单合并操作，成功生成合并订单订单{0}条...", cnt);
                }
                catch (Exception ex)
                {
                    dbHelper.RollbackTransaction();
                    if (ex.Message.Contains("Deadlock found when trying to get lock"))
                        throw new Exception("发现目前多人在同时下载订单，为保证数据准确，您的操作已被终止！");
                    throw;
                }
            }

        }
        /// <summary>
        ///  将传入的字符串数组信息转换为 HashObjectList
        /// </summary>
        public IHashObjectList ConvertData(string[] tradeidList)
        {
            // Wraps each trade id in a row under "tradeid", keeping the input order.
            IHashObjectList tradeList = new HashObjectList();
            foreach (string tid in tradeidList)
            {
                IHashObject temp = new HashObject();
                temp["tradeid"] = tid;
                tradeList.Add(temp);
            }
            return tradeList;
        }

        //获取订单号对应的参数占位符组合
        private string GetTradeIds(string[] tradeidStrs)
        {
            // Builds one placeholder per id; three ids give "@tradeid0,@tradeid1,@tradeid2".
            StringBuilder sbIds = new StringBuilder();
            for (int i = 0; i < tradeidStrs.Length; i++)
            {
                sbIds.Append("@tradeid" + i + ",");
            }
            return sbIds.ToString().TrimEnd(',');

        }

        //为订单号占位符添加参数
        private void AddTradeIdParameters(DbHelper dbHelper, string[] tradeidStrs)
        {
            // Binds the values under the same names GetTradeIds produces, so both must be given
            // the same array.
            for (int i = 0; i < tradeidStrs.Length; i++)
            {
                dbHelper.AddParameter("@tradeid" + i, tradeidStrs[i]);
            }
        }


        /// <summary>
        ///  联合订单（单据头和送货信息存放）
        /// </summary>
        /// <param name="sendOrder">送货单</param>
        /// <param name="sql">sql语句</param>
        public void SaveMergedOrder(IHashObject sendOrder, string sql)
        {
            // The group's trade ids come from its comma-joined tradeid.
            string[] tradeidStrs = sendOrder["tradeid"].ToString().Split(',');
            string tradeids = GetTradeIds(tradeidStrs);
            IHashObject exist = CheckOrderExist(dbHelper, sql, tradeidStrs);

            // Inserts only if none of the group's trades is already a merge source. For each line,
            // the property row is inserted, then the propdetail key is removed and the line row is
            // inserted. Next, the header is inserted with details, buyerInfo and sellertype
            // removed. Finally, the original rows with those trade ids are flagged as merge
            // sources pointing to the new vchcode. Buyer info is not saved here, because SaveOrder
            // already did that for each original.
            if (exist == null)
            {
                //根据送货单信息进行动态订单数据处理
                foreach (IHashObject detail in (IList)sendOrder["details"])
                {
                    IHashObject Suitedetail = (IHashObject)detail["propdetail"];
                    dbHelper.Insert("bakdly_eshoporder_send_detail", Suitedetail);
                    detail.Remove("propdetail");
                    dbHelper.Insert("bakdly_eshoporder_send", detail);
                }

                sendOrder.Remove("details");
                sendOrder.Remove("buyerInfo");
                sendOrder.Remove("sellertype");
                dbHelper.Insert("dlyndx_eshoporder_send", sendOrder);
                ulong vchcode = (ulong)sendOrder["vchcode"];
                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@vchcode", vchcode);
                AddTradeIdParameters(dbHelper, tradeidStrs);
                dbHelper.ExecuteNonQuerySQL(string.Format(@"update dlyndx_eshoporder_send set isMergeSrc=true,mergedVchcode = @vchcode where profileid=@profileid
                                                                  and tradeid in ({0})", tradeids));
            }
        }
        /// <summary>
        /// 查找可以合并到同一订单的商品单，返回查找到的商品单的数据结果（如果后面的订单和临时列表中的订单符合配置的合并条件，直接合并，不在遍历临时集合了）
        /// </summary>
        /// <param name="order">循环数据中的订单集合</param>
        /// <param name="TempList">临时集合</param>
        /// <param name="mergeConfigs">需要合并的条件</param>
        /// <param name="mergeDiffAddress">当地址为合并条件时，判断地址是否设置为合并条件 bool</param>
        private IHashObject FindMergeDestOrder(IHashObject order, IHashObjectList TempList,
            List<string> mergeConfigs, bool mergeDiffAddress)
        {
            // Returns the first group head in TempList whose merge-key values equal the order's
            // and which passes the address rule, or null.
            IHashObject destOrder = null;
            foreach (IHashObject temp in TempList)
            {
                // Only orders with iscod 0 can be merged, as target or as mergee, and a missing
                // iscod counts as 1, so it is excluded.
                if (temp.GetValue<int>("iscod", 1) != 0 || order.GetValue<int>("iscod", 1) != 0)
                {
                    continue;
                }
                bool equal = true;
                foreach (string mergeConfig in mergeConfigs)
                {
                    // Values are read as strings, and a missing or null value compares as "", so
                    // two orders that both lack a field count as equal.
                    string item = (string)order[mergeConfig] != null ? (string)order[mergeConfig] : "";
                    string t = (string)temp[mergeConfig] != null ? (string)temp[mergeConfig] : "";
                    if (item != t)
                    {
                        equal = false;
                        break;
                    }
                }

                if (equal)
                {
                    destOrder = temp;
                }
                // When the keys differ, destOrder is still null here, and CheckIsUseAddress
                // returns null for a null target in both modes, so the next head is tried.
                if (CheckIsUseAddress(order, mergeDiffAddress, destOrder) != null)
                {
                    return destOrder;
                }
                destOrder = null;
            }
            return destOrder;
        }
        /// <summary>
        /// 根据订单是否具备相同的地址信息（条件）来合并订单
        /// </summary>
        private IHashObject CheckIsUseAddress(IHashObject order, bool mergeDiffAddress, IHashObject destOrder)
        {
            // When addresses need not match, the target passes through. Otherwise province, city,
            // district and street must be equal after trimming, with missing values taken as "".
            // Example: "Road 1 " and "Road 1" match.
            if (mergeDiffAddress)
                return destOrder;
            else
            {
                if (destOrder == null)
                    return null;
                string orderp = order["receiverProvince"] != null ? order["receiverProvince"].ToString().Trim() : "";
                string orderc = order["receiverCity"] != null ? order["receiverCity"].ToString().Trim() : "";
                string orderd = order["receiverDistrict"] != null ? order["receiverDistrict"].ToString().Trim() : "";
                string orderaddress = order["receiverAddress"] != null ? order["receiverAddress"].ToString().Trim() : "";
                string destorderp = destOrder["receiverProvince"] != null ? destOrder["receiverProvince"].ToString().Trim() : "";
                string destorderc = destOrder["receiverCity"] != null ? destOrder["receiverCity"].ToString().Trim() : "";
                string destorderd = destOrder["receiverDistrict"] != null ? destOrder["receiverDistrict"].ToString().Trim() : "";
                string destorderaddress = destOrder["receiverAddress"] != null ? destOrder["receiverAddress"].ToString().Trim() : "";

                if (orderp == destorderp && orderc == destorderc && orderd == destorderd && orderaddress == destorderaddress)
                    return destOrder;
                return null;
            }
        }
        /// <summary>
        /// 合并订单，把查找到的小订单（可以合并的单）合并到指定单据中
        /// </summary>
        /// <param name="order">在临时集合中查找到的单据（可以符合合并条件的数组中的具体单据）</param>
        /// <param name="destOrder">数据集合中判断的具体单据</param>
        private void MergeToOrder(IHashObject order, IHashObject destOrder)
        {
            // Appends the trade id and adds up totals, freight fee and fee (as double) and weight.
            // Example: "101" with total 50 plus "102" with total 30 gives "101,102" and 80.
            destOrder["tradeid"] = destOrder["tradeid"] + "," + order["tradeid"].ToString();
            destOrder["total"] = destOrder.GetValue<double>("total") + order.GetValue<double>("total");
            destOrder["customerfreightfee"] = destOrder.GetValue<double>("customerfreightfee") + order.GetValue<double>("customerfreightfee");
            destOrder["ismerged"] = true;
            // A new vchcode is issued on each merge, so the group ends up with the id from its
            // last merge; its lines are repointed to it below.
            destOrder["vchcode"] = DbHelper.NewCuid();
            destOrder["mallfee"] = destOrder.GetValue<double>("mallfee") + order.GetValue<double>("mallfee");
            destOrder["weight"] = destOrder.GetValue<Decimal>("weight") + order.GetValue<Decimal>("weight");
            // If the target has freighttype 1 and the added order has 0, the target takes the
            // order's address and freighttype 0.
            if (destOrder["freighttype"].ToString() == "1")
            {
                if (order["freighttype"].ToString() == "0")
                {
                    destOrder["receiverProvince"] = order["receiverProvince"];
                    destOrder["receiverCity"] = order["receiverCity"];
                    destOrder["receiverDistrict"] = order["receiverDistrict"];
                    destOrder["receiverAddress"] = order["receiverAddress"];
                    destOrder["freighttype"] = 0;
                }
            }

            // The lines of both orders are cloned with their property rows and given fresh
            // dlyorder ids. This way the merged order's rows share neither ids nor objects with
            // the originals, which are saved separately.
            IHashObjectList newdetails = new HashObjectList();
            IHashObjectList destOrderdetails = (IHashObjectList)destOrder["details"];
            foreach (IHashObject item in destOrderdetails)
            {
                IHashObject newitem = item.Clone();
                newdetails.Add(newitem);
                newitem["propdetail"] = ((IHashObject)item["propdetail"]).Clone();
            }
            IHashObjectList orderdetails = (IHashObjectList)order["details"];
            foreach (IHashObject item in orderdetails)
            {
                IHashObject newitem = item.Clone();
                newdetails.Add(newitem);
                newitem["propdetail"] = ((IHashObject)item["propdetail"]).Clone();
            }
            foreach (IHashObject itm in newdetails)
            {
                ulong dlyorder = DbHelper.NewCuid();
                itm["vchcode"] = destOrder["vchcode"];
                itm["dlyorder"] = dlyorder;//替换订单号
                IHashObject Suitedetail = (IHashObject)itm["propdetail"];
                Suitedetail["dlyorder"] = itm["dlyorder"];//替换订单号
            }

            destOrder["details"] = newdetails;
        }

        /// <summary>
        /// 保存单据头子表和保存送货单数据
        /// </summary>
        public void SaveLocalOrderList(IHashObjectList sendOrderList)
        {
            // Saves each order in its own transaction, so a failure rolls back only that order.
            // The same deadlock handling as in SaveMergedList applies, and a stop ends the loop
            // with earlier orders kept.
            int msgid = orderloadagent.AppendProgressMsg("马上保存订单信息到本地！");
            int cnt = 0;
            // CheckOrderExist fills {0} with a single placeholder, @tradeid0, bound to the order's
            // trade id.
            string sql = "select * from dlyndx_eshoporder_send where profileid=@profileid and tradeid={0} and discarded=0 for update";
            foreach (IHashObject sendOrder in sendOrderList)
            {
                if (orderloadagent.IsStop)
                {
                    break;
                }
                dbHelper.BeginTransaction();
                try
                {
                    SaveOrder(sendOrder, sql);
                    dbHelper.CommitTransaction();
                    cnt++;
                    orderloadagent.ModifyProgressMsg(msgid, "正在进行订单保存，成功保存订单{0}条...", cnt);
                }
                catch (Exception ex)
                {
                    dbHelper.RollbackTransaction();
                    if (ex.Message.Contains("Deadlock found when trying to get lock"))
                        throw new Exception("发现目前多人在同时下载订单，为保证数据准确，您的操作已被终止！");
                    throw;
                }
            }
        }
        /// <summary>
        /// 保存下载到的淘宝订单到本地订单（送货单）中
        /// </summary>
        /// <param name="sendOrder">送货单HashObject</param>
        /// <param name="sql">sql语句 string</param>
        public void SaveOrder(IHashObject sendOrder, string sql)
        {
            // An order whose trade id already has a non-discarded row is skipped; the select locks
            // that row for the rest of the transaction.
            IHashObject exist = CheckOrderExist(dbHelper, sql, new string[] { sendOrder["tradeid"].ToString() });
            if (exist == null)
            {
                //根据送货单信息进行动态订单数据处理
                foreach (IHashObject detail in (IList)sendOrder["details"])
                {
                    // The property row is inserted first, then the line row without its propdetail
                    // key.
                    IHashObject Suitedetail = (IHashObject)detail["propdetail"];
                    dbHelper.Insert("bakdly_eshoporder_send_detail", Suitedetail);
                    detail.Remove("propdetail");
                    dbHelper.Insert("bakdly_eshoporder_send", detail);
                }

                sendOrder.Remove("details");

                //保存买家信息
                IHashObject buyrInfo = (IHashObject)sendOrder["buyerInfo"];
                // Buyer info must be read before buyerInfo is removed. The header is then inserted
                // without details, buyerInfo and sellertype.
                SaveBuyer(buyrInfo, dbHelper);
                sendOrder.Remove("buyerInfo");
                sendOrder.Remove("sellertype");
                dbHelper.Insert("dlyndx_eshoporder_send", sendOrder);

            }

        }
        /// <summary>
        /// 将买家信息保存到本地买家数据表中（Buyer是个已经定义好的表）
        /// </summary>
        private void SaveBuyer(IHashObject buyerInfo, DbHelper dbHelper)
        {
            // *******构造buyer表数据 看是否已经有这个买家，没有则插入
            dbHelper.AddParameter("@account", buyerInfo["nick"]);
            // Upserts the buyer by nickname account and profile, locking any existing row. A new
            // buyer gets zeroed rating fields, an empty comment, the email and buytimes 1. An
            // existing buyer has contact, address and credit fields replaced and buytimes raised
            // by one (3 becomes 4); email, zip code and pay account are left unchanged. Skipped
            // orders never reach here, so a re-downloaded order does not raise buytimes.
            dbHelper.AddParameter("@profileid", profileid);
            IHashObject buyer = dbHelper.SelectFirstRow("select * from buyer where account = @account and profileid = @profileid for update");
            IHashObject newBuyer = new HashObject();
            newBuyer["account"] = buyerInfo["nick"];
            newBuyer["contactor"] = buyerInfo["contactor"];
            newBuyer["phone"] = buyerInfo["phone"];
            newBuyer["mobile"] = buyerInfo["mobile"];
            newBuyer["province"] = buyerInfo["province"];
            newBuyer["city"] = buyerInfo["city"];
            newBuyer["district"] = buyerInfo["district"];
            newBuyer["address"] = buyerInfo["address"];
            newBuyer["credit"] = buyerInfo["credit"];
            newBuyer["reputablycount"] = buyerInfo["reputablycount"];
            newBuyer["reputablypercent"] = buyerInfo["reputablypercent"];
            newBuyer["zipcode"] = buyerInfo["zipcode"];
            newBuyer["payaccount"] = buyerInfo["payaccount"];
            newBuyer["profileid"] = profileid;
            if (buyer == null)
            {
                newBuyer["buypower"] = 0;
                newBuyer["pricesense"] = 0;
                newBuyer["communicatelevel"] = 0;
                newBuyer["isblack"] = 0;
                newBuyer["comment"] = "";
                newBuyer["email"] = buyerInfo["email"];
                newBuyer["buytimes"] = 1;
                dbHelper.Insert("buyer", newBuyer);
            }
            else
            {
                string SQL = @"update buyer set 
                                    contactor = @contactor, phone = @phone, mobile=@mobile,
                                    province=@province,city=@city,district=@district,
                                    address=@address,credit=@credit,reputablycount=@reputablycount,
                                    reputablypercent=@reputablypercent,buytimes = @buytimes 
                               where account = @account and profileid = @profileid";

                dbHelper.AddParameter("@contactor", newBuyer["contactor"]);
                dbHelper.AddParameter("@phone", newBuyer["phone"]);
                dbHelper.AddParameter("@mobile", newBuyer["mobile"]);
                dbHelper.AddParameter("@province", newBuyer["province"]);
                dbHelper.AddParameter("@city", newBuyer["city"]);
                dbHelper.AddParameter("@district", newBuyer["district"]);
                dbHelper.AddParameter("@address", newBuyer["address"]);
                dbHelper.AddParameter("@credit", newBuyer["credit"]);
                dbHelper.AddParameter("@reputablycount", newBuyer["reputablycount"]);
                dbHelper.AddParameter("@reputablypercent", newBuyer["reputablypercent"]);
                dbHelper.AddParameter("@account", newBuyer["account"]);
                dbHelper.AddParameter("@profileid", newBuyer["profileid"]);
                dbHelper.AddParameter("@buytimes", Convert.ToInt32(buyer["buytimes"]) + 1); //计算购买订单数
                dbHelper.ExecuteNonQuerySQL(SQL);
            }
        }

        private IHashObject CheckOrderExist(DbHelper dbHelper, string sql, string[] tradeidStrs)
        {
            // Adds the profile and trade id parameters, fills the query's {0} with the matching
            // placeholders, and returns the first row or null.
            dbHelper.AddParameter("@profileid", profileid);
            AddTradeIdParameters(dbHelper, tradeidStrs);

            return dbHelper.SelectFirstRow(string.Format(sql, GetTradeIds(tradeidStrs)));
        }

        /// <summary>
        /// 构造订单主体
        /// </summary>
        private IHashObject BuildLocalOrderMain(ulong eshopId, string ktypeId, EShopOrder eshopOrder)
        {
            // Builds the header of one local order: a new vchcode, a bill number from BillUtils
            // for each order, zeroed shipping and settlement fields, and the platform's receiver,
            // totals and flags.
            IHashObject localOrder = new HashObject();
            ulong vchcode = DbHelper.NewCuid();

            localOrder["vchcode"] = vchcode;
            localOrder["eshopid"] = eshopId;
            localOrder["tradeid"] = eshopOrder.TradeId;
            // *******商品列表中使用的下单时间，商家预暂存时间等等
            localOrder["createtime"] = eshopOrder.TradeCreateTime;
            // *******Date先做成根据系统时间，这里可以有可配置的参数读取，读取下载的时间或者淘宝下单的时间
            localOrder["Date"] = DateTime.Today;
            localOrder["number"] = BillUtils.GetAutoVchNumber(dbHelper, profileid, BillType.DLYORDER);
            localOrder["createtype"] = 0;
            localOrder["isMergeSrc"] = 0;
            // *******是不是被合并的单已经有字段了，但是合并单号没有
            localOrder["mergedVchcode"] = 0;
            localOrder["sendstatus"] = 0;
            localOrder["discarded"] = 0;
            localOrder["discardremark"] = string.Empty;
            localOrder["locked"] = 0;
            localOrder["lockedremark"] = string.Empty;
            localOrder["total"] = eshopOrder.Total;
            // This is the platform's value; BuildLocalOrderList overwrites it with the sum of the
            // line fees.
            localOrder["mallfee"] = eshopOrder.Mallfee;
            localOrder["customershopaccount"] = eshopOrder.CustomerShopAccount;
            localOrder["receiver"] = eshopOrder.CustomerReceiver;
            localOrder["receiverProvince"] = eshopOrder.CustomerReceiverProvince;
            localOrder["receiverCity"] = eshopOrder.CustomerReceiverCity;
            localOrder["receiverDistrict"] = eshopOrder.CustomerReceiverDistrict;
            localOrder["receiverAddress"] = eshopOrder.CustomerReceiverAddress;
            localOrder["receiverPhone"] = eshopOrder.CustomerReceiverPhone;
            localOrder["receiverMobile"] = eshopOrder.CustomerReceiverMobile;
            localOrder["receiverZipcode"] = eshopOrder.CustomerReceiverZipcode;
            localOrder["customerfreightfee"] = eshopOrder.CustomerFreightFee;
            localOrder["freightBTypeId"] = 0;
            localOrder["freightBillNo"] = string.Empty;
            localOrder["freightFee"] = 0;
            localOrder["expressPrinted"] = 0;
            localOrder["senddate"] = null;
            localOrder["sendremark"] = string.Empty;
            localOrder["weight"] = 0;
            localOrder["freightfeesettled"] = 0;
            localOrder["freightfeevchcode"] = 0;
            localOrder["freightfeesettledate"] = null;
            localOrder["summary"] = string.Empty;
            localOrder["comment"] = string.Empty;
            localOrder["ktypeid"] = ktypeId;
            localOrder["sellerflag"] = eshopOrder.SellerFlag;
            // Stored as a number through GetTradeStatusId; unknown statuses become 0.
            localOrder["tradestatus"] = GetTradeStatusId(eshopOrder.TradeStatus);
            //订单合并的条件，开始的配置
            localOrder["ismerged"] = false;
            // *******做成是不运费还是手动计算运费标志 淘宝订单没有此属性
            localOrder["freighttype"] = string.IsNullOrEmpty(eshopOrder.CustomerReceiverProvince) ? 1 : 0;
            localOrder["customerShippingType"] = eshopOrder.EhippingType;
            //取买家的卖家身份状态，B 表示卖家是商城卖家（天猫卖家），c表示卖家是普通卖家（淘宝卖家）
            localOrder["sellertype"] = eshopOrder.SellerType;
            // Kept as given; merging and auto audit consider only orders where iscod is 0.
            localOrder["iscod"] = eshopOrder.IsCod;
            localOrder["profileid"] = profileid;

            localOrder["buyermessage"] = eshopOrder.BuyerMessage;
            localOrder["sellermemo"] = eshopOrder.SellerMemo;
            return localOrder;
        }

        /// <summary>
        /// 根据网店获取对应的仓库ID
        /// </summary>
        private string GetKtypeId(ulong eshopId)
        {
            // Returns the shop's warehouse id as text, or "" when no row is found.
            string sql = @"select shopktypeid from EShop where profileid=@profileid and   id=@eshopid";
            dbHelper.AddParameter("@eshopid", eshopId);
            dbHelper.AddParameter("@profileid", profileid);
            object value = dbHelper.ExecuteScalerSQL(sql);

            if (value == null)
                return "";
            else
                return value.ToString();
        }

        /// <summary>
        /// 下载在获取的开始和结束时间内的statusId指定的订单信息
        /// </summary>
        public List<EShopOrder> DownloadEShopOrders(ulong eshopId, DateTime beginDate, DateTime endDate, string orderStatus, bool needMsg)
        {
            // Dates are passed as strings formatted with the current culture, and gateway errors
            // propagate to the caller. Both Download overloads handle a null result.
            List<EShopOrder> eshopOrders = null;//存放淘宝下载到的订单集合
            try
            {
                TaobaoGateway gate = BuildTaobaoGateway(eshopId);
                eshopOrders = gate.DownloadOrders(beginDate.ToString(), endDate.ToString(), orderStatus, dbHelper, profileid, orderloadagent, needMsg);

            }
            catch
            {
                throw;
            }
            return eshopOrders;
        }

        //将订单状态 string 转换为数字
        private int GetTradeStatusId(string status)
        {
            // Both closed statuses map to 5; anything else maps to 0.
            int statusId = 0;
            switch (status)
            {
                case "WAIT_BUYER_PAY":
                    statusId = 1;
                    break;
                case "WAIT_SELLER_SEND_GOODS":
                    statusId = 2;
                    break;
                case "WAIT_BUYER_CONFIRM_GOODS":
                    statusId = 3;
                    break;
                case "TRADE_FINISHED":
                    statusId = 4;
                    break;
                case "TRADE_CLOSED":
                case "TRADE_CLOSED_BY_TAOBAO":
                    statusId = 5;
                    break;
            }
            return statusId;
        }

        //获取订单的订单状态 string
        private string GetTradeStatus(int statusId)
        {
            // Maps 1 to 5 to query status strings. 5 gives "ALL_CLOSED", which is not one of the
            // strings GetTradeStatusId maps, so the two methods are not inverses at 5. Other ids
            // give null.
            string status = null;
            switch (statusId)
            {
                case 1:
                    status = "WAIT_BUYER_PAY";
                    break;
                case 2:
                    status = "WAIT_SELLER_SEND_GOODS";
                    break;
                case 3:
                    status = "WAIT_BUYER_CONFIRM_GOODS";
                    break;
                case 4:
                    status = "TRADE_FINISHED";
                    break;
                case 5:
                    status = "ALL_CLOSED";
                    break;
            }
            return status;
        }
    }
}
