/*
 * Turns web-shop orders picked by a caller into posted bills: shipped orders become sales bills,
 * refund orders become sales-return bills, and refunds whose backreason is 2 also become
 * stock-loss bills. Post (manual) and BackEShopOrderAutoPost (a single bill) both run
 * DoEShopOrderPost. That method re-reads and share-locks each order, resets its trading partner,
 * builds a summary text, splits and merges the orders by key, and hands the merged bills to
 * SaveBills. SaveBills checks every bill together before saving any. It then saves them under one
 * new post id, stamps that id on the source order rows and on dlyndx, moves assigned stock
 * quantities, and writes one eshoporder_post log row. All database work goes through the one
 * DbHelper passed to the constructor, with parameters added just before each statement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Narnia.Bill;

namespace Narnia.EShop2 {
    /// <summary>
    /// 网店订单后台结存
    /// </summary>
    public class EShopOrderPostHelper : AbstactGoodsBillHelper {
        /// <summary>
        /// Shared by every query, lock and save in this class, so the share locks taken in
        /// CheckOrder and the later writes all go through this one helper.
        /// </summary>
        DbHelper dbHelper;
        //是否是任务服务器触发结存
        bool isAutoPost;

        /// <summary>
        /// Manual posting: the post log row written by InsertEShopOrderPost gets false in its type
        /// column.
        /// </summary>
        public EShopOrderPostHelper(DbHelper dbHelper)
            : this(dbHelper, false) {
        }

        /// <summary>
        /// isAutoPost is only read by InsertEShopOrderPost, which stores it as the type of the post
        /// log row.
        /// </summary>
        public EShopOrderPostHelper(DbHelper dbHelper, bool isAutoPost) {
            this.dbHelper = dbHelper;
            this.isAutoPost = isAutoPost;
        }

        /// <summary>
        /// 手工结存
        /// </summary>
        public IHashObjectList Post(HashObject data) {
            // The profile-modifiable, expiry and closing-date checks run before any order is read,
            // so a rejected call reads and locks no order rows.
            AppUtils.CheckProfileCanModify(dbHelper);
            AppUtils.CheckExpireDate(dbHelper);
            //结存日期检查
            BillUtils.CheckInioverOnBillSave(dbHelper);

            IHashObjectList result = new HashObjectList();

            //网店订单数据
            checkIndex = AppUtils.FetchValue<int>(data, "__checkIndex");
            // The __checkIndex value from the request is passed on as the starting check marker;
            // the bills themselves are read from data["bills"] inside DoEShopOrderPost.
            return DoEShopOrderPost(data, checkIndex);
        }

        /// <summary>
        /// 结存服务自动过帐
        /// </summary>
        private IHashObjectList DoEShopOrderPost(IHashObject data, int existCheckIndex) {
            //开始检查标记
            checkIndex = existCheckIndex;

            // data["bills"] must be an IList of IHashObject orders; each needs vchcode, eshopid,
            // customershopaccount and number, and optionally backtype and backorder.
            IList bills = (IList)data["bills"];

            //检查订单是否可结存
            CheckOrder(bills);

            //重置往来单位信息
            ReSetBTypeInfo(bills);

            //生成结存摘要
            string summary = GetSummary(bills);

            //普通订单和退货订单分开
            IHashObject orderByGroup = GetOrdersByGroup(bills);
            // Both lists hold the caller's order objects themselves. ReSetBTypeInfo has already
            // written btypeid and bfullname into them, and the builders below clone them before
            // merging.
            IList posOrders = (IList)orderByGroup["orders"];
            IList backorders = (IList)orderByGroup["backorders"];

            //生成销售单
            IHashObjectList sendBills = BuildSaleBills(posOrders);
            // Every refund order goes into a return bill, including the lost ones. So a refund
            // with backreason 2 ends up in both a return bill and a loss bill.
            IHashObjectList backBills = BuildSaleBackBills(backorders);
            IHashObjectList lossBills = BuildLossBills(backorders);

            // Building only prepares bill data in memory; nothing is written until SaveBills.
            return SaveBills(sendBills, backBills, lossBills, summary);
        }

        private void CheckOrder(IList bills) {
            // Walks the list from the end; the loop only reads and throws, so the order affects
            // only which bad order is reported first.
            for (int i = bills.Count - 1; i > -1; i--) {
                IHashObject bill = (IHashObject)bills[i];
                //若是退货单则检查是否已过帐
                ulong vchcode = 0;
                IHashObject order;
                // A bill with a backtype key is a refund and is checked against
                // dlyndx_eshoporder_refund; any other bill is checked against
                // dlyndx_eshoporder_send.
                if (bill.ContainsKey("backtype")) {
                    vchcode = AppUtils.FetchValue<ulong>((IDictionary<string, object>)bill, "vchcode");
                    dbHelper.AddParameter("@vchcode", vchcode);
                    // LOCK IN SHARE MODE keeps the row from being changed by other transactions
                    // until this one ends, so the check still holds when SaveBills later stamps
                    // the row.
                    order = dbHelper.SelectFirstRow("select * from dlyndx_eshoporder_refund where vchcode = @vchcode  lock in share mode");
                    // A postid above 1 means the refund has already been tied to a post, for
                    // example by CreateBackBill in another run, so posting it again is refused.
                    if (order.GetValue<ulong>("postid") > 1)
                        throw new Exception("当前结存数据已被他人修改，请重新执行查询后进行结存！");
                }
                else {
                    vchcode = AppUtils.FetchValue<ulong>((IDictionary<string, object>)bill, "vchcode");
                    dbHelper.AddParameter("@vchcode", vchcode);
                    order = dbHelper.SelectFirstRow("select * from dlyndx_eshoporder_send where vchcode = @vchcode  lock in share mode");
                    // A shipped order may be posted only while sendstatus is exactly 100 and it
                    // carries no post id above 1; anything else means it changed since it was
                    // queried.
                    if (order.GetValue<Int32>("sendstatus") != 100 ||
                        order.GetValue<ulong>("postid") > 1)
                        throw new Exception("当前结存数据已被他人修改，请重新执行查询后进行结存！");
                }
            }
        }

        /// <summary>
        /// 自动结存
        /// </summary>
        public IHashObjectList BackEShopOrderAutoPost(IHashObject bill, int checkIndex) {
            // Wraps the single bill into the same { bills: [bill] } shape that Post receives, so
            // the automatic run takes the same path with a one-element list.
            ulong eshopId = AppUtils.FetchValue<ulong>(bill, "eshopid");
            IHashObject data = new HashObject();
            IHashObjectList bills = new HashObjectList();
            bills.Add(bill);
            data["bills"] = bills;
            return DoEShopOrderPost(data, checkIndex);
        }

        /// <summary>
        /// 按网店编号分组
        /// </summary>
        private IHashObject GetGroupByEShopId(IList orders) {
            // Groups orders by the text form of eshopid. Each key maps to a list that keeps the
            // orders in input order; for example shops 7, 9, 7 give {"7": [o1, o3], "9": [o2]}.
            IHashObject result = new HashObject();
            IHashObjectList group;
            foreach (IHashObject order in orders) {
                if (result.ContainsKey(order["eshopid"].ToString())) {
                    group = (IHashObjectList)result[order["eshopid"].ToString()];
                    group.Add(order);
                }
                else {
                    group = new HashObjectList();
                    group.Add(order);
                    result[order["eshopid"].ToString()] = group;
                }
            }
            return result;
        }

        private IHashObjectList SaveBills(IHashObjectList saleBills, IHashObjectList saleBackBills, IHashObjectList lossBills, string summary) {
            //结果集
            IHashObjectList billSaveResultList = new HashObjectList();
            // One post id is shared by every bill saved in this call and by the log row, which
            // links all of them to one posting run.
            ulong postid = DbHelper.NewCuid();
            try {
                //数据检查，避免插入一半出错
                foreach (IHashObject bill in saleBills) {
                    IHashObject order = bill;
                    // Sales and loss bills take goods out of stock (true); return bills bring
                    // goods back (false).
                    FillStockOutValue(order, true);
                    billSaveResultList.Add(order);
                }
                foreach (IHashObject bill in saleBackBills) {
                    IHashObject order = bill;
                    FillStockOutValue(order, false);
                    billSaveResultList.Add(order);
                }
                foreach (IHashObject bill in lossBills) {
                    IHashObject order = bill;
                    FillStockOutValue(order, true);
                    billSaveResultList.Add(order);
                }
                // If a check raises GoodsBillPostCheckException, control jumps to the catch below
                // before any bill has been saved.
                CheckBill(billSaveResultList);
            
                //生成销售单
                foreach (IHashObject bill in saleBills) {
                    IHashObject order = bill;
                    // Sales bills are saved first, then return bills, then loss bills; the loss
                    // bills come after the returns because SetCostPrice copies the return details'
                    // cost price onto them.
                    CreateSalesBill(order, postid);
                }

                //生成退货单
                foreach (IHashObject bill in saleBackBills) {
                    IHashObject order = bill;
                    CreateBackBill(order, postid);
                }

                //获得成本价
                SetCostPrice(saleBackBills, lossBills);
                //生成报损单
                foreach (IHashObject bill in lossBills) {
                    IHashObject order = bill;
                    CreateStockLossBill(order, postid);
                }
                //添加订单结存日志
                InsertEShopOrderPost(postid, summary);
                IHashObject result = CreateOkResult();
                return CreateResultList(result);
            }
            catch (Exception ex) {
                // A post-check exception is turned into a normal result list built from its
                // Result; any other exception is rethrown unchanged.
                if (ex is GoodsBillPostCheckException) {
                    IHashObject result = ((GoodsBillPostCheckException)ex).Result;
                    return CreateResultList(result);
                }
                throw;
            }
        }

        private void SetCostPrice(IHashObjectList saleBackBills, IHashObjectList lossBills) {
            // With no loss bills there is nothing to price.
            if (lossBills.Count == 0)
                return;
            IHashObjectList saledetails = new HashObjectList();
            IHashObjectList lossDetails = new HashObjectList();
            // Return and loss details both carry findkey ptypeid_ktypeid_prop1_prop2_prop3, set in
            // CreateBackSaleDetails and BuildStockLossBillData; that shared format is what lets
            // them be matched.
            foreach (IHashObject bill in saleBackBills) {
                IHashObjectList details = (IHashObjectList)bill["details"];
                foreach (IHashObject detail in details) {
                    IHashObject item = detail;
                    saledetails.Add(item);
                }
            }
            foreach (IHashObject bill in lossBills) {
                IHashObjectList details = (IHashObjectList)bill["details"];
                foreach (IHashObject detail in details) {
                    IHashObject item = detail;
                    lossDetails.Add(item);
                }
            }
            // For each return detail, the loss detail found with the same findkey gets its
            // inputcostprice; return details with no lost counterpart are skipped. Example: return
            // detail 1001_5_0_0_0 with costprice 8.5 sets inputcostprice 8.5 on loss detail
            // 1001_5_0_0_0.
            foreach (IHashObject detail in saledetails) {
                IHashObject item = detail;
                string findkey = item["findkey"].ToString();
                IHashObject lossDetail = lossDetails.Find("findkey", findkey);
                if (lossDetail == null)
                    continue;
                lossDetail["inputcostprice"] = item["costprice"];
            }
        }

        private void FillStockOutValue(IHashObject order, bool stockOut) {
            // Writes straight into the merged bill's details, which are clones made during
            // merging, not the caller's order details.
            foreach (IHashObject detail in (IList)order["details"]) {
                detail["stockout"] = stockOut;
            }
        }

        private void FillInfo(IHashObjectList infos, IHashObjectList result) {
            // Appends each item of infos to result in order; result is changed in place.
            foreach (IHashObject info in infos) {
                result.Add(info);
            }
        }

        //按网店重置往来单位
        private void ReSetBTypeInfo(IList bills) {
            ulong eshopId;
            IHashObject eshop, btype;
            foreach (IHashObject bill in bills) {
                // GetEShopInfo is called once per bill, even when several bills share a shop.
                eshopId = bill.GetValue<ulong>("eshopid");
                eshop = GetEShopInfo(dbHelper, eshopId);
                // Looks for a partner whose full name equals the buyer's shop account. If none
                // exists, the shop row is used, whose shopbtypeid and shopbfullname come from the
                // shop's own partner. The same two column names appear in both queries, so the
                // next two lines work either way.
                btype = GetBTypeInfo(bill["customershopaccount"].ToString(), eshop);
                // Overwrites the order's partner in the caller's bill, and BuildSaleBills and
                // BuildSaleBackBills then group by this new btypeid.
                bill["btypeid"] = btype["shopbtypeid"];
                bill["bfullname"] = btype["shopbfullname"];
            }
        }

        //取得结存日志
        private string GetSummary(IList bills) {
            string orderNumbers = string.Empty;
            int orderCount = 0;
            for (int i=0;i< bills.Count;i++) {
                IHashObject bill = (IHashObject)bills[i];
                // A number is added only if the joined text does not already contain it, which
                // counts repeated numbers once.
                if (!orderNumbers.Contains(bill["number"].ToString()))
                {
                    orderNumbers = orderNumbers + bill["number"].ToString() + ",";
                    orderCount++;
                }
                // Stops after three distinct numbers and adds "..." when the input held more bills
                // than that. Example: A1..A5 gives "A1,A2,A3..."; exactly A1,A2,A3 gives
                // "A1,A2,A3" with no dots.
                if (orderCount == 3) {
                    orderNumbers =orderNumbers.TrimEnd(',');
                    if (orderCount < bills.Count)
                        orderNumbers += "...";
                    break;
                }
            }
            // With fewer than three numbers the trailing comma is trimmed here, so A1, A2 gives
            // 本次结存【A1,A2】等订单.
            return string.Format("本次结存【{0}】等订单", orderNumbers.TrimEnd(','));
        }

        //普通订单和退货订单分开
        private IHashObject GetOrdersByGroup(IList bills) {
            IHashObject resultHash = new HashObject();
            IHashObjectList orders = new HashObjectList();
            IHashObjectList backorders = new HashObjectList();
            resultHash["orders"] = orders;
            resultHash["backorders"] = backorders;
            foreach (IHashObject bill in bills) {
                // Only backorder equal to 1 marks a refund; Convert.ToInt16 turns a null value
                // into 0, so a missing backorder counts as an ordinary order.
                if (Convert.ToInt16(bill["backorder"]) == 1)
                    backorders.Add(bill);
                else
                    orders.Add(bill);
            }
            return resultHash;
        }

        //生成销售单
        private IHashObjectList BuildSaleBills(IList orders) {
            IHashObject billHash = new HashObject();
            IHashObjectList result = new HashObjectList();
            string findkey = string.Empty;
            foreach (IHashObject order in orders) {
                // Orders with the same partner, staff member and warehouse are merged into one
                // sales bill. For example partners 3,3,4 with the same staff and warehouse give
                // two sales bills.
                findkey = string.Format("{0}_{1}_{2}", AppUtils.FetchValue<string>(order, "btypeid"),
                    AppUtils.FetchValue<string>(order, "etypeid"), AppUtils.FetchValue<string>(order, "ktypeid"));
                // The first order of a key is cloned into billHash; later ones are added onto that
                // clone.
                MergeBill(billHash, order, findkey);
            }
            foreach (IHashObject exitsBill in billHash.Values) {
                IHashObject bill = BuildSaleBillData(exitsBill);
                result.Add(bill);
            }
            return result;
        }

        //生成销售退货单
        private IHashObjectList BuildSaleBackBills(IList orders) {
            IHashObject billHash = new HashObject();
            IHashObjectList result = new HashObjectList();
            string findkey = string.Empty;
            foreach (IHashObject order in orders) {
                // Returns are grouped by backetypeid, but BuildBackBillData takes etypeid from the
                // first order of each group.
                findkey = string.Format("{0}_{1}_{2}", AppUtils.FetchValue<string>(order, "btypeid"),
                    AppUtils.FetchValue<string>(order, "backetypeid"), AppUtils.FetchValue<string>(order, "ktypeid"));
                MergeBill(billHash, order, findkey);
            }
            foreach (IHashObject exitsBill in billHash.Values) {
                IHashObject bill = BuildBackBillData(exitsBill);
                result.Add(bill);
            }
            return result;
        }

        //生成报损单
        private IHashObjectList BuildLossBills(IList orders) {
            IHashObject billHash = new HashObject();
            IHashObjectList result = new HashObjectList();
            string findkey = string.Empty;
            foreach (IHashObject order in orders) {
                // Only refunds with backreason 2 produce a loss bill (the existing comment names
                // it as lost/damaged).
                if (Convert.ToInt16(order["backreason"]) == 2) { // 退件原因为【丢失/报损】
                    // The key has no partner id, so lost refunds from different customers with the
                    // same staff and warehouse share one loss bill.
                    findkey = string.Format("{0}_{1}", AppUtils.FetchValue<string>(order, "etypeid"),
                        AppUtils.FetchValue<string>(order, "ktypeid"));
                    MergeBill(billHash, order, findkey);
                }
            }
            foreach (IHashObject exitsBill in billHash.Values) {
                IHashObject bill = BuildStockLossBillData(exitsBill);
                result.Add(bill);
            }
            return result;
        }

        private void MergeBill(IHashObject bills_exists, IHashObject bill, string findkey) {
            // Later orders of a key add onto the clone stored in bills_exists; the incoming
            // order's own details are only read, never changed.
            if (bills_exists.ContainsKey(findkey)) {
                IHashObject exitsBill = (IHashObject)bills_exists[findkey];
                IHashObject propQtys = (IHashObject)exitsBill["propqtys"];
                IHashObjectList details = (IHashObjectList)exitsBill["details"];
                IList srcDetails = (IList)bill["details"];
                //将现有订单项规格加入到规格库存数量表
                FillPropQtys(srcDetails, propQtys, bill);
                //合并明细
                MergeDetail(srcDetails, details);
                // Header total, mall fee and customer freight are summed; other header fields such
                // as vchcode and weight stay those of the first order.
                exitsBill["total"] = exitsBill.GetValue<decimal>("total") + bill.GetValue<decimal>("total");
                exitsBill["mallfee"] = exitsBill.GetValue<decimal>("mallfee") + bill.GetValue<decimal>("mallfee");
                exitsBill["customerfreightfee"] = exitsBill.GetValue<decimal>("customerfreightfee") + bill.GetValue<decimal>("customerfreightfee");
                string vchcodes = exitsBill.GetValue<string>("vchcodes", string.Empty);
                // vchcodes is a comma-ended list of source vchcode values, e.g. "101,102,". The
                // Contains check on the text skips a value already present, and ToIdList later
                // turns it into an SQL IN list.
                if (!vchcodes.Contains(bill["vchcode"].ToString())) {
                    vchcodes = vchcodes + bill["vchcode"].ToString() + ",";
                    exitsBill["vchcodes"] = vchcodes;
                }
            }
            else {
                //克隆订单及其明细，避免对原订单造成影响
                IHashObject exitsBill = GetCloneOrder(bill);
                // The clone is stored under the key before its details are rebuilt, and the same
                // object is updated below.
                bills_exists[findkey] = exitsBill;
                // Seeds the source list with this order's vchcode and a trailing comma, the format
                // the branch above appends to.
                exitsBill["vchcodes"] = exitsBill["vchcode"].ToString() + ",";
                IList srcDetails = (IList)exitsBill["details"];
                IHashObject propQtys = new HashObject();
                //将现有订单项规格加入到规格库存数量表
                FillPropQtys(srcDetails, propQtys, exitsBill);

                IHashObjectList details = new HashObjectList();
                //合并明细
                MergeDetail(srcDetails, details);
                exitsBill["details"] = details;
                // propqtys travels with the bill into BuildSaleBillData, BuildBackBillData and
                // BuildStockLossBillData; CreateSalesBill and CreateStockLossBill read it to
                // release assigned stock.
                exitsBill["propqtys"] = propQtys;
            }
        }

        /// <summary>
        /// 将现有订单项与合并订单的对应订单项合并
        /// </summary>
        private void MergeDetail(IList srcDetails, IHashObjectList destDetails) {
            foreach (IHashObject data in srcDetails) {
                // Lines match when product, unit, pstatus and all three property values are equal;
                // null values format as empty text.
                string findkey = string.Format("{0}_{1}_{2}_{3}_{4}_{5}", data["ptypeid"], data["unit"], data["pstatus"],
                    data["prop1"], data["prop2"], data["prop3"]);
                IHashObject item = destDetails.Find("findkey", findkey);
                if (item == null) {
                    // An unmatched line is cloned, so later additions change the copy and not the
                    // source order's detail.
                    item = data.Clone();
                    item["findkey"] = findkey;
                    destDetails.Add(item);
                }
                else {
                    // Quantities and amounts are summed, and prices are re-derived as total
                    // divided by quantity. Example: qty 2 total 20 plus qty 1 total 13 gives qty
                    // 3, total 33, price 11. A summed assqty or qty of zero makes the decimal
                    // division throw.
                    item["assqty"] = item.GetValue<decimal>("assqty")+ data.GetValue<decimal>("assqty"); 
                    item["qty"] = item.GetValue<decimal>("qty") + data.GetValue<decimal>("qty");
                    item["total"] = item.GetValue<decimal>("total") + data.GetValue<decimal>("total"); ;
                    item["mallfee"] = item.GetValue<decimal>("mallfee") + data.GetValue<decimal>("mallfee");
                    item["assprice"] = AppUtils.Round(item.GetValue<decimal>("total") / item.GetValue<decimal>("assqty"));
                    item["price"] = AppUtils.Round(item.GetValue<decimal>("total") / item.GetValue<decimal>("qty"));
                    item["tptotal"] = item.GetValue<decimal>("tptotal") + data.GetValue<decimal>("tptotal");
                    item["dptotal"] = item.GetValue<decimal>("dptotal") + data.GetValue<decimal>("dptotal");

                    // The dp and tp prices are all set to the average just computed.
                    item["assdpprice"] = item["assprice"];
                    item["asstpprice"] = item["assprice"];
                    item["dpprice"] = item["price"];
                    item["tpprice"] = item["price"];
                    item["price"] = item["price"];
                }
            }
        }

        /// <summary>
        /// 克隆订单及其明细
        /// </summary>
        private IHashObject GetCloneOrder(IHashObject order) {
            // Only details are cloned item by item here; the header is copied through order.Clone.
            IHashObject clone = order.Clone();
            IHashObjectList details = new HashObjectList();
            foreach (IHashObject detail in (IList)order["details"]) {
                IHashObject item = detail.Clone();
                // This two-part key is replaced by MergeDetail's six-part key on the merged
                // copies.
                string findkey = string.Format("{0}_{1}", item["ptypeid"], item["unit"]);
                item["findkey"] = findkey;
                details.Add(item);
            }
            clone["details"] = details;
            return clone;
        }

        //将现有订单项规格加入到规格库存数量表
        private void FillPropQtys(IList details, IHashObject propQtys, IHashObject order) {
            string findkey = string.Empty;
            decimal oldPropQty;
            foreach (IHashObject data in details) {
                // Keys quantities by product, the order's warehouse and the three property values,
                // e.g. "1001_5_0_0_0". UnAssignOrderQty later splits this text on '_'.
                findkey = string.Format("{0}_{1}_{2}_{3}_{4}", data["ptypeid"], order["ktypeid"],
                    data["prop1"], data["prop2"], data["prop3"]);
                if (propQtys.ContainsKey(findkey)) {
                    // Repeated keys add up; Convert.ToDecimal turns a null qty into 0.
                    oldPropQty = Convert.ToDecimal(propQtys[findkey]);
                    propQtys[findkey] = oldPropQty + Convert.ToDecimal(data["qty"]);
                }
                else
                    propQtys[findkey] = Convert.ToDecimal(data["qty"]);
            }
        }

        //仅保留数字编号
        private static string ToIdList(string vchcodes) {
            List<string> ids = new List<string>();
            // Keeps only pieces that parse as unsigned integers. Example: "101, 102,x" gives
            // "101,102". The IN list formatted into the update text therefore holds only digits
            // and commas.
            foreach (string code in vchcodes.Split(',')) {
                ulong id;
                if (ulong.TryParse(code.Trim(), out id))
                    ids.Add(id.ToString());
            }
            return string.Join(",", ids);
        }

        //更新单据结存号
        private void UpdateDlyndxPostId(ulong vchcode, ulong postid) {
            dbHelper.AddParameter("@postid", postid);
            dbHelper.AddParameter("@vchcode", vchcode);
            // Stamps the post id on the saved bill's own dlyndx row, tying it to this run's
            // eshoporder_post row.
            dbHelper.ExecuteNonQuerySQL("update dlyndx set postid=@postid where vchcode=@vchcode");
        }

        private void CreateSalesBill(IHashObject bill, ulong postid) {
            SaleBillHelper helper = new SaleBillHelper(dbHelper); ;
            // BuildSaleBillData gives the bill no vchcode, so the vchcode read below and cast to
            // ulong is what the bill holds after Save.
            helper.Save(bill, false); //生成销售单
            //更新销售单的结存号
            string vchcodes = ToIdList(bill["vchcodes"].ToString().TrimEnd(','));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@createdvchcode", bill["vchcode"]);
            dbHelper.AddParameter("@postid", postid);
            // Marks every merged shipped order with the new sales bill's vchcode and the post id.
            // That post id makes CheckOrder refuse these orders in a later run.
            dbHelper.ExecuteNonQuerySQL(string.Format(@"update dlyndx_eshoporder_send set createdvchcode=@createdvchcode,postid=@postid 
                        where profileid=@profileid and vchcode in ({0})", vchcodes));
            IHashObject propQtys = (IHashObject)bill["propqtys"];
            //反授权库存
            UnAssignOrderQty(propQtys);
            UpdateDlyndxPostId((ulong)bill["vchcode"], postid);
        }

        private IHashObject BuildSaleBillData(IHashObject sendBill) {
            IHashObject result = new HashObject();
            result["vchcodes"] = sendBill["vchcodes"];
            result["propqtys"] = sendBill["propqtys"];
            // The sales bill is dated today and saved as a draft (draft true); eshopvchcode points
            // to the first merged order only.
            result["date"] = DateTime.Today;
            result["btypeid"] = sendBill["btypeid"];
            result["bfullname"] = sendBill.GetValue<string>("bfullname");
            result["eshopid"] = sendBill["eshopid"];
            result["eshopname"] = sendBill.GetValue<string>("eshopname");
            result["total"] = sendBill["total"];
            result["mallfee"] = sendBill["mallfee"];
            result["postno"] = AppUtils.GetLoginUserId();
            // A null warehouse id is replaced by 0.
            result["ktypeid"] = sendBill["ktypeid"] == null ? 0: sendBill["ktypeid"] ;
            result["etypeid"] = sendBill["etypeid"];
            result["kfullname"] = sendBill.GetValue<string>("kfullname");
            result["efullname"] = sendBill.GetValue<string>("efullname");
            result["draft"] = true;
            result["summary"] = "";
            result["comment"] = "";
            result["createtype"] = 1;
            result["atypetotal"] = 0;
            result["atypeid"] = 0;
            result["atypetypeid"] = "";
            result["afullname"] = "";
            result["eshopvchcode"] = sendBill["vchcode"];
            result["sendetypeid"] = sendBill["sendetypeid"];
            result["weight"] = sendBill["weight"];
            result["freightfee"] = sendBill["freightfee"];
            result["customershopaccount"] = "";
            result["customerfreightfee"] = sendBill["customerfreightfee"];
            result["freightbtypeid"] = sendBill["freightbtypeid"];
            result["summary"] = "";
            result["dlytype"] = 1;
            result["deptid"] = sendBill.GetValue<ulong>("deptid");
            result["dfullname"] = sendBill.GetValue<string>("dfullname");
            IHashObjectList details = new HashObjectList();
            result["details"] = details;
            if (sendBill.ContainsKey("details")) {
                foreach (IHashObject detail in (IList)sendBill["details"]) {
                    IHashObject item = new HashObject();
                    // unitrate defaults to 1 and unit to 1, so a line without them is treated as
                    // the base unit.
                    decimal unitRate = detail.GetValue<decimal>("unitrate", 1);
                    decimal assQty = detail.GetValue<decimal>("assqty");
                    item["dlyorder"] = DbHelper.NewCuid();
                    item["ptypeid"] = detail["ptypeid"];
                    item["pfullname"] = detail["pfullname"];
                    item["unit"] = detail.GetValue<Int32>("unit", 1);
                    item["unitrate"] = unitRate;
                    item["assqty"] = detail["assqty"];
                    item["atypeid"] = 0;
                    // Base quantity is recomputed from the auxiliary quantity times the unit rate,
                    // e.g. assqty 2 at unitrate 12 gives qty 24. It is not taken from the merged
                    // qty.
                    item["qty"] = AppUtils.Round(assQty* unitRate);
                    item["assdpprice"] = detail["assdpprice"];
                    item["dpprice"] = detail.GetValue<decimal>("dpprice");
                    // Both dptotal and tptotal take the merged line total, and discount is fixed
                    // at 1.
                    item["dptotal"] = detail["total"];
                    item["discount"] = 1;
                    item["asstpprice"] = detail["assdpprice"];
                    item["tpprice"] = detail.GetValue<decimal>("tpprice");
                    item["tptotal"] = detail["total"];
                    item["tax"] = 0;
                    item["taxtotal"] = 0;
                    // A null auxiliary price or price becomes 0.
                    item["assprice"] = detail["assdpprice"]== null ? 0: detail["assdpprice"];
                    item["price"] = detail["price"] == null ? 0 : detail["price"];
                    item["total"] = detail["total"];
                    item["mallfee"] = detail["mallfee"];
                    item["d_assqty"] = detail["assqty"];
                    item["d_qty"] = detail["qty"];
                    item["ptypeunit"] = detail["ptypeunit"];
                    item["inputcostprice"] = detail.GetValue<decimal>("inputcostprice");
                    item["needinputcostprice"] = detail.GetValue<bool>("needinputcostprice");
                    item["pstatus"] = AppUtils.FetchValue<bool>(detail, "pstatus");
                    item["createtype"] = 1;
                    item["prop1name"] = detail["prop1name"];
                    item["prop2name"] = detail["prop2name"];
                    item["prop3name"] = detail["prop3name"];
                    item["prop1"] = detail["prop1"];
                    item["prop2"] = detail["prop2"];
                    item["prop3"] = detail["prop3"];
                    details.Add(item);
                }
            }
            return result;
        }

        private void UnAssignOrderQty(IHashObject propQtys) {
            // Each key of propQtys is split back into product, warehouse and three property ids.
            // Example: "1001_5_0_0_0" releases the summed qty of product 1001 in warehouse 5. Each
            // part must parse as an unsigned integer or UInt64.Parse throws.
            EShopOrderAssignedStocksHelper helper = new EShopOrderAssignedStocksHelper(dbHelper);
            string findkey;
            ulong ptypeId, warehouseId, prop1, prop2, prop3;
            decimal qty;
            foreach (string key in propQtys.Keys) {
                findkey = key;
                string[] keys = findkey.Split('_');
                ptypeId = UInt64.Parse(keys[0]);
                warehouseId = UInt64.Parse(keys[1]);
                prop1 = UInt64.Parse(keys[2]);
                prop2 = UInt64.Parse(keys[3]);
                prop3 = UInt64.Parse(keys[4]);
                qty = Convert.ToDecimal(propQtys[key]);
                helper.UnAssignStocks(warehouseId, ptypeId, prop1, prop2, prop3, qty);
            }
        }
        private void AssignOrderQty(IHashObject bill) {
            // Adds assignment for every line of the return bill, using the bill's warehouse and
            // each line's own qty.
            EShopOrderAssignedStocksHelper helper = new EShopOrderAssignedStocksHelper(dbHelper, true);
            IList details = (IList)bill["details"];
            ulong ptypeId, warehouseId, prop1, prop2, prop3;
            decimal qty;
            foreach (IHashObject data in details) {
                ptypeId = data.GetValue<ulong>("ptypeid");
                warehouseId = bill.GetValue<ulong>("ktypeid");
                prop1 = data.GetValue<ulong>("prop1");
                prop2 = data.GetValue<ulong>("prop2");
                prop3 = data.GetValue<ulong>("prop3");
                qty = data.GetValue<decimal>("qty");
                helper.AssignStocks(warehouseId, ptypeId, prop1, prop2, prop3, qty);
            }
        }
        /// <summary>
        /// Unlike AssignOrderQty, it reads the warehouse from each detail's ktypeid and calls
        /// UnAssignStocks for each line.
        /// </summary>
        private void AssignLossOrderQty(IHashObject bill) {
            EShopOrderAssignedStocksHelper helper = new EShopOrderAssignedStocksHelper(dbHelper, true);
            IList details = (IList)bill["details"];
            ulong ptypeId, warehouseId, prop1, prop2, prop3;
            decimal qty;
            foreach (IHashObject data in details) {
                ptypeId = data.GetValue<ulong>("ptypeid");
                warehouseId = data.GetValue<ulong>("ktypeid");
                prop1 = data.GetValue<ulong>("prop1");
                prop2 = data.GetValue<ulong>("prop2");
                prop3 = data.GetValue<ulong>("prop3");
                qty = data.GetValue<decimal>("qty");
                helper.UnAssignStocks(warehouseId, ptypeId, prop1, prop2, prop3, qty);
            }
        }
        private void CreateBackBill(IHashObject backSaleBill, ulong postid) {
            SaleBackBillHelper helper = new SaleBackBillHelper(dbHelper); ;
            //生成退货单
            helper.Save(backSaleBill, false);
            //更新退货单的结存号
            string vchcodes = ToIdList(backSaleBill["vchcodes"].ToString().TrimEnd(','));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@destbackvchcode", backSaleBill["vchcode"]);
            dbHelper.AddParameter("@postid", postid);
            // Marks every merged refund with the return bill's vchcode and the post id, which
            // makes CheckOrder reject them later.
            dbHelper.ExecuteNonQuerySQL(string.Format(@"update dlyndx_eshoporder_refund set destbackvchcode=@destbackvchcode,postid=@postid 
                        where profileid=@profileid and vchcode in ({0})", vchcodes));
            //授权库存
            AssignOrderQty(backSaleBill);
            UpdateDlyndxPostId((ulong)backSaleBill["vchcode"], postid);
        }

        private HashObject BuildBackBillData(IHashObject sendBill) {
            HashObject result = new HashObject();
            result["vchcodes"] = sendBill["vchcodes"];
            result["propqtys"] = sendBill["propqtys"];
            ulong userid = AppUtils.GetLoginUserId();
            // One new vchcode is used for the bill header and every one of its details.
            ulong vchcode = Cuid.NewCuid();
            result["deptid"] = sendBill["deptid"];
            result["dfullname"] = sendBill.GetValue<string>("dfullname");
            result["vchcode"] = vchcode;
            result["date"] = DateTime.Now.Date;
            // Unlike the sales bill, the return bill is saved as non-draft.
            result["draft"] = false;
            result["inputno"] = userid;
            result["inputfullname"] = AppUtils.GetLoginUserName();
            result["redword"] = false;
            result["redold"] = false;
            result["billtype"] = 0;
            // A missing warehouse id becomes 0.
            result["ktypeid"] = sendBill.GetValue<ulong>("ktypeid",0);
            result["kfullname"] = sendBill.GetValue<string>("kfullname");
            result["btypeid"] = sendBill["btypeid"];
            result["bfullname"] = sendBill.GetValue<string>("bfullname");
            result["etypeid"] = sendBill["etypeid"];
            result["efullname"] = sendBill.GetValue<string>("efullname");
            result["summary"] = "";
            result["comment"] = "";
            result["details"] = CreateBackSaleDetails(sendBill, vchcode);
            result["atypeid"] = "";
            result["afullname"] = "";
            result["atypetotal"] = 0;
            result["preference"] = 0;
            result["atypetypeid"] = "0";
            // The header total is rounded to 2 decimals; the detail totals are copied as they are.
            result["total"] = AppUtils.Round(sendBill.GetValue<decimal>("total"), 2);
            result["postno"] = userid;
            // The accounting period comes from system data, defaulting to "1".
            result["period"] = AppUtils.GetSysData<string>(dbHelper, "period", "1");
            result["dlytype"] = 1;
            result["mallfee"] = sendBill.GetValue<decimal>("mallfee");
            result["eshopid"] = sendBill.GetValue<string>("eshopid");
            result["eshopname"] = sendBill.GetValue<string>("eshopname");
            result["customershopaccount"] = sendBill.GetValue<string>("customershopaccount");
            return result;
        }

        private HashObjectList CreateBackSaleDetails(IHashObject bill, ulong vchcode) {
            IList details = (IList)bill["details"];
            HashObjectList result = new HashObjectList();
            foreach (IHashObject detail in details) {
                HashObject item = new HashObject();                
                item["vchcode"] = vchcode;
                item["ptypeid"] = detail["ptypeid"];
                item["pfullname"] = detail["pfullname"];
                item["ptypecode"] = detail["ptypecode"];
                item["ptypeunit"] = detail["ptypeunit"];
                item["unit"] = detail["unit"];
                item["unitrate"] = detail["unitrate"];
                item["ptypestandard"] = detail["ptypestandard"];
                item["ptypetype"] = detail["ptypetype"];
                item["ptypearea"] = "";
                item["prop1_enabled"] = detail["prop1_enabled"];
                item["prop2_enabled"] = detail["prop2_enabled"];
                item["prop3_enabled"] = detail["prop3_enabled"];
                item["prop1name"] = detail["prop1name"];
                item["prop2name"] = detail["prop2name"];
                item["prop3name"] = detail["prop3name"];
                item["prop1"] = detail["prop1"];
                item["prop2"] = detail["prop2"];
                item["prop3"] = detail["prop3"];
                item["assdpprice"] = detail["assdpprice"];
                item["discount"] = detail["discount"];
                item["assqty"] = detail["assqty"];
                item["d_assqty"] = detail["assqty"];
                item["tax"] = detail["tax"];
                item["price"] = detail["price"];
                item["dpprice"] = detail["dpprice"];
                item["qty"] = detail["qty"];
                item["d_qty"] = detail["qty"];
                item["dptotal"] = detail["dptotal"];
                item["tptotal"] = detail["tptotal"];
                item["asstpprice"] = detail["asstpprice"];
                item["tpprice"] = detail["tpprice"];
                item["taxtotal"] = detail["taxtotal"];
                item["total"] = detail["total"];
                item["assprice"] = detail["assprice"];
                item["mallfee"] = detail["mallfee"];
                item["pstatus"] = detail["pstatus"];
                item["comment"] = detail["comment"];
                // dlyorder is left as 0 here, whereas sales lines get a new id from
                // DbHelper.NewCuid.
                item["dlyorder"] = 0;
                item["inputcostprice"] = detail.GetValue<decimal>("inputcostprice");
                item["needinputcostprice"] = detail.GetValue<bool>("needinputcostprice");
                // The bill's warehouse goes into the key, giving the same format as the loss
                // details, so SetCostPrice can match the two.
                item["findkey"] = string.Format("{0}_{1}_{2}_{3}_{4}", item["ptypeid"], bill["ktypeid"],
                    item["prop1"], item["prop2"], item["prop3"]);
                result.Add(item);
            }
            return result;
        }

        //生成报损单
        private void CreateStockLossBill(IHashObject stockLossBill, ulong postid) {
            StockLossBillHelper helper = new StockLossBillHelper(dbHelper); 
            //生成报损单
            helper.Save(stockLossBill, false);
            //更新销售退单表的报损单vch
            string vchcodes = ToIdList(stockLossBill["vchcodes"].ToString().TrimEnd(','));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@destlossvchcode", stockLossBill["vchcode"]);
            // Only destlossvchcode is written; the post id of these refund rows is set by
            // CreateBackBill, because each lost refund was also part of a return bill.
            dbHelper.ExecuteNonQuerySQL(string.Format(@"update dlyndx_eshoporder_refund set destlossvchcode=@destlossvchcode 
                        where profileid=@profileid and vchcode in ({0})", vchcodes));
            IHashObject propQtys = (IHashObject)stockLossBill["propqtys"];
            // Releases assigned stock by the loss bill's merged quantities, taking back what
            // AssignOrderQty added for these lost returns.
            UnAssignOrderQty(propQtys);
            // BuildStockLossBillData sets no vchcode, so the id stamped here is what the bill
            // holds after Save.
            UpdateDlyndxPostId((ulong)stockLossBill["vchcode"], postid);
        }

        private HashObject BuildStockLossBillData(IHashObject bill) {
            HashObject result = new HashObject();
            result["vchcodes"] = bill["vchcodes"];
            result["propqtys"] = bill["propqtys"];
            ulong userid = AppUtils.GetLoginUserId();
            result["deptid"] = bill["deptid"];
            result["dfullname"] = bill.GetValue<string>("dfullname");
            result["date"] = DateTime.Now.Date;
            result["draft"] = false;
            result["inputno"] = userid;
            result["inputfullname"] = AppUtils.GetLoginUserName();
            result["redword"] = false;
            result["redold"] = false;
            result["billtype"] = 0;
            result["ktypeid"] = bill["ktypeid"];
            result["kfullname"] = bill.GetValue<string>("kfullname");
            result["etypeid"] = bill["etypeid"];
            result["efullname"] = bill.GetValue<string>("efullname");
            result["dlytype"] = 1;
            result["comment"] = "";
            result["details"] = new HashObjectList();
            // A loss bill has no trading partner, so btypeid is 0.
            result["btypeid"] = 0;
            // The header total is the sum of the merged refunds' totals, copied unchanged.
            result["total"] = bill["total"];
            result["postno"] = userid;
            result["period"] = AppUtils.GetSysData<string>(dbHelper, "period", "1");
            result["eshopid"] = bill.GetValue<string>("eshopid");
            result["eshopname"] = bill.GetValue<string>("eshopname");
            result["customershopaccount"] = bill.GetValue<string>("customershopaccount");
            result["summary"] = "";
            IList details = (IList)bill["details"];
            IHashObjectList item_details = new HashObjectList();
            foreach (IHashObject detail in details) {
                decimal unitRate = detail.GetValue<decimal>("unitrate", 1);
                decimal refundQty = detail.GetValue<decimal>("backqty");
                HashObject item = new HashObject();
                item["ptypeid"] = detail["ptypeid"];
                item["pfullname"] = detail["pfullname"];
                item["ptypecode"] = detail["ptypecode"];
                item["ptypeunit"] = detail["ptypeunit"];
                item["unit"] = detail["unit"];
                item["unitrate"] = detail["unitrate"];
                item["ptypestandard"] = detail["ptypestandard"];
                item["ptypetype"] = detail["ptypetype"];
                item["ptypearea"] = "";
                item["assqty"] = detail["assqty"];
                item["d_assqty"] = detail["assqty"];
                item["qty"] = detail["qty"];
                item["d_qty"] = detail["qty"];
                item["comment"] = "";
                item["dlyorder"] = 0;
                item["prop1_enabled"] = detail["prop1_enabled"];
                item["prop2_enabled"] = detail["prop2_enabled"];
                item["prop3_enabled"] = detail["prop3_enabled"];
                item["prop1name"] = detail["prop1name"];
                item["prop2name"] = detail["prop2name"];
                item["prop3name"] = detail["prop3name"];
                item["prop1"] = detail["prop1"];
                item["prop2"] = detail["prop2"];
                item["prop3"] = detail["prop3"];
                item["pstatus"] = detail["pstatus"];
                // The inputcostprice set here is replaced by SetCostPrice when a return detail
                // with the same findkey exists.
                item["inputcostprice"] = detail.GetValue<decimal>("inputcostprice");
                item["needinputcostprice"] = detail.GetValue<bool>("needinputcostprice");
                // Same key format as CreateBackSaleDetails; SetCostPrice relies on the two
                // matching.
                item["findkey"] = string.Format("{0}_{1}_{2}_{3}_{4}", item["ptypeid"], bill["ktypeid"],
                    item["prop1"], item["prop2"], item["prop3"]);
                item_details.Add(item);
            }
            result["details"] = item_details;
            return result;
        }

        private void InsertEShopOrderPost(ulong postid, string summary) {
            IHashObject postData = new HashObject();
            postData["id"] = postid;
            // The type column takes isAutoPost, so manual and automatic posting runs can be told
            // apart in the log.
            postData["type"] = isAutoPost;
            postData["date"] = DateTime.Now.Date;
            // etypeid of the log row is the logged-in user's id.
            postData["etypeid"] = AppUtils.GetLoginUserId();
            postData["summary"] = summary;
            postData["profileid"] = AppUtils.GetProfileId();
            dbHelper.Insert("eshoporder_post", postData);
        }

        private void ThrowInnerError(IHashObjectList billSaveResultList, string billName) {
            // Checks each result in order. ok and hint entries pass; the first error throws with
            // its message; any other type throws with the type as the error code.
            foreach (IHashObject item in billSaveResultList) {
                string type = item.GetValue<string>("type");
                if (type == "ok") { continue; }
                else if (type == "hint") { continue; }
                else if (type == "error") {
                    string message = item.GetValue<string>("message");
                    throw new Exception(string.Format("{0}保存过账错误！具体错误：【{1}】", billName, message));
                }
                else {
                    throw new Exception(string.Format("{0}保存过账错误！错误码：【{1}】", billName, type));
                }
            }
        }

        /// <summary>
        /// 销售单、退货单或报损单的检查
        /// </summary>
        /// <param name="bills">单据集合</param>
        private void CheckBill(IHashObjectList bills) {
            ArrayList billlist = new ArrayList(); //检查的单据集合

            //跟据每个单据的分类匹配要检查的内容
            foreach (IHashObject bill in bills) {

                // Each bill is checked on a clone whose details are converted by
                // BillDataConvertor.DetailToLevel, so the bills saved later keep their original
                // detail lists.
                IHashObject clone = ((HashObject)bill).Clone();
                clone["details"] = BillDataConvertor.DetailToLevel((IList)clone["details"]);
                billlist.Add(clone);
            }

            //检查负库存
            GoodsBillPostChecker checker = new GoodsBillPostChecker(dbHelper, this, false);
            // Negative stock is checked across all bills at once. Their stockout flags, set in
            // SaveBills, mark which lines take goods out and which bring them back.
            checker.CheckNegStock(billlist, 0);

            //检查报损成本价为空
            checker.CheckInputCostPrice(billlist, 1);
        }

        /// <summary>
        /// 获取往来单位信息
        /// </summary>
        private IHashObject GetBTypeInfo(string name, IHashObject defaultBType) {
            // Only a non-deleted leaf partner (sonnum 0) of the current profile whose full name
            // equals the given text is accepted.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@name", name);
            IHashObject result = dbHelper.SelectFirstRow(@"select id as shopbtypeid,fullname as shopbfullname from btype where profileid=@profileid and 
                  fullname=@name and deleted=0 and sonnum=0");
            // When no partner matches, the shop row is returned unchanged in place of a partner
            // row.
            if (result == null)
                return defaultBType;
            else
                return result;
        }

        /// <summary>
        /// 获取网店信息
        /// </summary>
        private IHashObject GetEShopInfo(DbHelper dbHelper, ulong eshopId) {
            // Uses the dbHelper parameter passed in rather than the field; ReSetBTypeInfo passes
            // the field itself.
            dbHelper.AddParameter("@eshopid", eshopId);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject result = dbHelper.SelectFirstRow(@"select es.*,b.fullname as shopbfullname
                  from eshop es
                  left join btype b on es.shopbtypeid=b.id
                  where es.profileid=@profileid and es.id=@eshopId");
            // When the shop id has no row in the current profile, AppUtils.CheckError is given
            // true with 找不到网店相关数据.
            AppUtils.CheckError(result == null, "找不到网店相关数据");
            return result;
        }
    }
}
