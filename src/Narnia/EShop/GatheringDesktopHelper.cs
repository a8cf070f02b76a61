/*
 * Turns selected online-shop send orders into gathering (receipt) bills and stamps each settled
 * order with the bill that settled it. CreateGatheringBill checks the handler and the shop,
 * rejects discarded orders and drops already-gathered ones. It then attaches any linked refund
 * bill and refund-resend order, groups the orders by btypeid and passes each group to DoGather.
 * DoGather runs one transaction per group: it locks and rechecks the orders, sums their amounts
 * into gathering lines, saves one bill and writes its vchcode back onto the orders. Most methods
 * use the dbHelper given to the constructor, and RedWordGatheringBill clears that stamp again.
 */
using System;
using System.Web;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

using Carpa.Web.Script;
using Narnia.Common;
using Narnia.Bill;
using Narnia.EShop2;

namespace Narnia.EShop {
    public class GatheringDesktopHelper {

        /// <summary>
        /// Shared by the queries here; each query adds its parameters to it just before it runs.
        /// </summary>
        private DbHelper dbHelper;
        
        public GatheringDesktopHelper(DbHelper dbHelper) {
            this.dbHelper = dbHelper;
        }

        public GatheringDesktopHelper() {

        }

        /// <summary>
        /// Returns false as soon as any order's state equals the literal not-completed state; an
        /// empty list returns true.
        /// </summary>
        public bool Check(IHashObjectList list) {
            foreach (IHashObject order in list) {
                //未完成确认收货的订单不能创建收款单
                if (order["state"].ToString() == "交易未完成")
                    return false;
            }

            return true;
        }

        public IHashObjectList GetEShops() {
            string sql = "select id,fullname from eshop where profileid=@profileid and deleted=0";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            return dbHelper.Select(sql);
        }

        /// <summary>
        /// Returns one entry per saved bill, each holding only its vchcode. The steps run in a
        /// fixed order: validate, reject discarded orders, filter gathered ones, attach refund
        /// bills and refund-resend orders, group by btypeid, then gather. orderList is changed in
        /// place along the way.
        /// </summary>
        public IHashObjectList CreateGatheringBill(HashObjectList orderList, ulong etypeid, ulong deptid, ulong eshopid, string efullname) {

            IHashObject eshopIno = CheckEType(etypeid, eshopid);

            CheckOrder(orderList);

            FilterGatheredOrder(orderList);

            // Only orders with gatheringstatus 1 are removed, so an empty list here means every
            // selected order was already settled.
            if (orderList.Count == 0) {
                throw new Exception("已结算的订单已被过滤,当前没有可结算的单据!");
            }

            AddBackBill(orderList);//添加退单

            AddTuiBuOrder(orderList);

            IHashObjectList skBillList = new HashObjectList();
            string balanceMode = AppUtils.GetSysData("balanceMode", "0");//0:结单 1:发货 2:确认收货

            IHashObjectList ordersByBtype = FormatOrdersByBtype(orderList);//结算的时候收款类型汇总

            DoGather(ordersByBtype, skBillList, etypeid, deptid, eshopIno, efullname, balanceMode);

            return skBillList;
        }

        /// <summary>
        /// Keeps each order whose send row exists, is not discarded and not a merge source, and
        /// still has gatheringvchcode 0 or null. The FOR UPDATE read locks those rows inside the
        /// transaction DoGather has just opened.
        /// </summary>
        private IHashObjectList CheckOrderStatus(DbHelper dbHelper, IHashObjectList orderList) {
            IHashObjectList result = new HashObjectList();
            //加 update ，当前操作不会出现换行，此为未结存的记录。
            string sql = @"select vchcode,gatheringvchcode from dlyndx_eshoporder_send 
                                where profileid=@profileid and vchcode=@vchcode and discarded=0 and isMergeSrc=0 for update";
            ulong profileid = AppUtils.GetProfileId();
            IHashObject order;
            foreach (IHashObject item in orderList) {
                dbHelper.AddParameter("@vchcode", item["vchcode"].ToString());
                dbHelper.AddParameter("@profileid", profileid);
                order = dbHelper.SelectFirstRow(sql);

                if (order != null) {
                    if (order.GetValue<ulong>("gatheringvchcode", 0) == 0) {
                        result.Add(item);
                    }
                }
            }

            return result;
        }

        private void DoGather(IHashObjectList orderList, IHashObjectList skBillList, ulong etypeid, ulong deptid, IHashObject eshopIno,string efullname, string balanceMode) {
            StringBuilder strMessage = new StringBuilder();
            // Each btype group gets its own transaction, so groups committed before a later group
            // fails stay committed. Zero-total groups are rolled back and only noted in
            // strMessage, which goes to CheckError after the loop.
            foreach (IHashObject order in orderList) {
                try {
                    dbHelper.BeginTransaction();
                    decimal total = new decimal(0);
                    IHashObjectList gatheringdlys = new HashObjectList();
                    IHashObjectList orders = (IHashObjectList)order["orders"];
                    IHashObjectList cOrders = CheckOrderStatus(dbHelper, orders);

                    #region 将网店订单相应的费用 加入收款单 以及往来询证函 
                    if (cOrders.Count > 0) {
                        foreach (IHashObject item in cOrders) {
                            if (item.GetValue<int>("gatheringstatus") == 0) {
                                // The amount owed is the goods total plus customer freight minus
                                // the mall fee, for example 100 + 10 - 5 = 105. Only orders with
                                // gatheringstatus 0 add this amount and their refund bill.
                                decimal cur = Convert.ToDecimal(item["total"]) + Convert.ToDecimal(item["customerfreightfee"]) - Convert.ToDecimal(item["mallfee"]);
                                // Gathering lines are created only when balanceMode is 0, but
                                // total grows in every mode. In other modes the bill therefore
                                // carries a total with no gathering lines.
                                if (balanceMode.Equals("0")) {
                                    CreateGatheringDly(item, gatheringdlys, AppUtils.Round(cur, 2), 11);
                                }
                                total += cur;

                                #region 当前订单有关联的退单，添加退货的往来明细所关联的往来单号、需收款类型及金额
                                if (item.ContainsKey("backbill")) {
                                    IHashObject backbill = (IHashObject)item["backbill"];
                                    // AddBackBill built this total as a negative number, so adding
                                    // it lowers the bill total.
                                    decimal pre = Convert.ToDecimal(backbill["total"]);
                                    if (balanceMode.Equals("0")) {
                                        CreateGatheringDly(backbill, gatheringdlys, AppUtils.Round(pre, 2), 45);
                                    }
                                    total += pre;
                                }
                                #endregion
                            }

                            #region 退补网店退单的往来明细
                            // A refund-resend order is counted whatever its parent's
                            // gatheringstatus is, but only when its sendstatus is 100.
                            if (item.ContainsKey("tuibuorder")) {
                                IHashObject tuibuorder = (IHashObject)item["tuibuorder"];
                                //发货状态  100 代表 仅退款
                                if (tuibuorder.GetValue<int>("sendstatus") == 100)
                                {
                                    decimal pre = Convert.ToDecimal(tuibuorder["total"]) + Convert.ToDecimal(tuibuorder["customerfreightfee"]) - Convert.ToDecimal(tuibuorder["mallfee"]);
                                    if (balanceMode.Equals("0"))
                                    {
                                        CreateGatheringDly(tuibuorder, gatheringdlys, AppUtils.Round(pre, 2), 11);
                                    }
                                    total += pre;
                                }
                            }
                            #endregion
                        }

                        // A total that nets to zero produces no bill, for example an order of 105
                        // fully offset by a refund of -105.
                        if (total != new decimal(0))
                        {
                            // Re-reads gatheringvchcode after the locked read, so an order
                            // settled, or a send row missing, since then blocks the bill.
                            if (!CheckIsGather(cOrders))
                            {
                                // The new vchcode is recorded for the page before the bill is
                                // saved. The bill total is rounded to 2 places after summing,
                                // while each gathering line was rounded on its own. RefundNewOrder
                                // then stamps the same vchcode on the orders before the commit.
                                ulong vchcode = DbHelper.NewCuid();
                                string number = BillUtils.GetAutoVchNumber(4);

                                WriteBillInfo(vchcode, skBillList);//将信息存储起来 返回给页面

                                CreateBill(vchcode, etypeid, deptid, order, number, eshopIno, efullname, AppUtils.Round(total, 2), gatheringdlys);
                                RefundNewOrder(cOrders, vchcode);

                                dbHelper.CommitTransaction();//提交结算
                            }
                            else
                            {
                                AppUtils.CheckError(true, "结算的订单中存在已经结算的订单，请重新查询后再进行收款结算操作！");
                            }
                            
                        }
                        else
                        {

                            dbHelper.RollbackTransaction();
                            strMessage.Append("存在往来单位收款单金额为零的订单，不能进行结算此订单");
                        }

                    }
                    else {
                        dbHelper.RollbackTransaction();
                        // Every order in the group was filtered out. The message is added only
                        // when some orders were dropped, so an empty group adds nothing.
                        if (cOrders.Count < orders.Count)
                            strMessage.Append("结算的订单中存在已经结算的订单，请重新查询后再进行收款结算操作！");
                        continue;
                    }
                    #endregion
                } catch {
                    // Any failure rolls back the current group's transaction and is rethrown,
                    // which ends the loop.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }//循环订单执行

            if (strMessage.ToString().Length > 0)
                AppUtils.CheckError(true, strMessage.ToString());
        }

        /// <summary>
        /// 判断是否已经被其他用户进行结算
        /// </summary>
        /// <returns></returns>
        private bool CheckIsGather(IHashObjectList cOrders) {
            bool result = false;
            string sqlFindGatherss = @"select ifnull(gatheringvchcode,0) as gatheringvchcode  from dlyndx_eshoporder_send 
                            where profileid=@profileid and vchcode=@vchcode ";
            foreach (IHashObject item in cOrders) {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@vchcode", item["vchcode"]);

                IHashObject gatherings = dbHelper.SelectFirstRow(sqlFindGatherss);

                if (gatherings != null) {
                    if (gatherings.GetValue<ulong>("gatheringvchcode") != 0) {
                        result = true;
                        break;
                    }
                }
                else {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Orders with no refund-resend order get gatheringvchcode set directly. When the
        /// refund-resend order has sendstatus 100, both the order's row and that order's row are
        /// set. An attached refund-resend order with any other sendstatus leaves both rows
        /// unchanged.
        /// </summary>
        private void RefundNewOrder(IHashObjectList orders, ulong gatheringvchcode) {
            foreach (IHashObject item in orders) {
                if (item.ContainsKey("tuibuorder")) {
                    IHashObject tuibuorder = (IHashObject)item["tuibuorder"];
                    if (tuibuorder.GetValue<int>("sendstatus") == 100)
                    {
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        dbHelper.AddParameter("@vchcode", item["vchcode"]);
                        dbHelper.AddParameter("@gatheringvchcode", gatheringvchcode);
                        dbHelper.ExecuteNonQuerySQL(@"update dlyndx_eshoporder_send set gatheringvchcode=@gatheringvchcode  
                                                       where profileid=@profileid and vchcode=@vchcode");

                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        dbHelper.AddParameter("@vchcode", tuibuorder["vchcode"]);
                        dbHelper.AddParameter("@gatheringvchcode", gatheringvchcode);
                        dbHelper.ExecuteNonQuerySQL(@"update dlyndx_eshoporder_send set gatheringvchcode=@gatheringvchcode 
                                                        where profileid=@profileid and vchcode=@vchcode");
                    }
                }
                else {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@vchcode", item["vchcode"]);
                    dbHelper.AddParameter("@gatheringvchcode", gatheringvchcode);
                    dbHelper.ExecuteNonQuerySQL(@"update dlyndx_eshoporder_send set gatheringvchcode=@gatheringvchcode  
                                                where profileid=@profileid and vchcode=@vchcode");
                }
            }
        }

        /// <summary>
        /// account is a btype group from FormatOrdersByBtype and supplies btypeid and bfullname.
        /// The single detail line books the full total against the shop's account taken from
        /// eshopIno. The bill is saved as a draft dated today through
        /// GatheringBill_AccountBillHelper, built on the same dbHelper.
        /// </summary>
        private void CreateBill(ulong vchcode, ulong etypeid, ulong deptid, IHashObject account, string number, IHashObject eshopIno, string efullname,decimal total, IHashObjectList gatheringdlys) {

            IHashObjectList details = new HashObjectList();
            IHashObject detail = new HashObject();
            detail["usercode"] = eshopIno["usercode"];
            detail["afullname"] = eshopIno["afullname"];
            detail["fullname"] = eshopIno["afullname"];
            detail["atypeid"] = eshopIno["id"];
            detail["atypetypeid"] = eshopIno["typeid"];
            detail["comment"] = "";
            detail["total"] = total;
            details.Add(detail);

            HashObject bill = new HashObject();
            bill["vchcode"] = vchcode;
            bill["date"] = DateTime.Now.Date;
            bill["number"] = number;
            bill["draft"] = true;
            bill["inputno"] = AppUtils.GetLoginUserId();
            bill["vchtype"] = 4;
            bill["dlytype"] = 1;
            bill["createtype"] = 1;//自动创建标识

            bill["btypeid"] = account["btypeid"];
            bill["bfullname"] = account["bfullname"];
            bill["etypeid"] = etypeid;
            bill["efullname"] = efullname;
            bill["deptid"] = deptid;
            bill["dfullname"] = "";
            bill["summary"] = "";
            bill["comment"] = "";
            bill["preference"] = 0;
            //保持界面显示与原来兼容
            bill["paytotal"] = "";
            bill["atypeid"] = "";
            bill["atypetypeid"] = "";
            bill["total"] = total;

            bill["details"] = details;//这只为了 AfterSaveBill
            bill["gatheringdlys"] = gatheringdlys;
            bill["eshopordergatheringdlys"] = null;//EShopOrderGatheringDly
            AccountBillHelper accountBillHelper = new GatheringBill_AccountBillHelper(dbHelper);
            accountBillHelper.Save(bill);

        }

        private void WriteBillInfo(ulong vchcode, IHashObjectList skBillList) {
            IHashObject vch = new HashObject();
            vch["vchcode"] = vchcode;
            skBillList.Add(vch);
        }

        /// <summary>
        /// 记录网店结算的单据所涉及到的往来单位往来
        /// </summary>
        /// <param name="order"></param>
        /// <param name="gatheringdlys"></param>
        /// <param name="total"></param>
        /// <param name="vchtype"></param>
        private void CreateGatheringDly(IHashObject order, IHashObjectList gatheringdlys, decimal total, int vchtype) {

            string billvchcode = order.GetValue<string>("billvchcode");

            //同网店同付款方式的多条往来合并
            IHashObject gatheringdly = gatheringdlys.Count == 0 ? null : gatheringdlys.Find("billvchcode", billvchcode);
            if (gatheringdly != null) {
                gatheringdly["billtotal"] = Convert.ToDecimal(gatheringdly["billtotal"]) + total;
                gatheringdly["total"] = gatheringdly["billtotal"];
            }
            else {
                gatheringdly = new HashObject();
                gatheringdly["billvchcode"] = billvchcode;
                gatheringdly["date"] = DateTime.Now;
                gatheringdly["billtotal"] = total;
                gatheringdly["vchtype"] = vchtype;
                gatheringdly["remain"] = 0;
                gatheringdly["total"] = total;

                gatheringdlys.Add(gatheringdly);
            }
        }

        /// <summary>
        /// 添加关联的退单
        /// </summary>
        /// <param name="orderList"></param>
        private void AddBackBill(HashObjectList orderList) {
            string sql = @"select b.vchcode,(-a.total) as total,a.mallfee,a.postid from dlyndx_eshoporder_refund as a 
                                left join dlyndx as b on a.destbackvchcode=b.vchcode and a.profileid=b.profileid
                                where b.redold=0 and a.profileid=@profileid and a.srcsendvchcode=@vchcode";
            foreach (IHashObject order in orderList) {
                IHashObject backbill = new HashObject();
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@vchcode", order["vchcode"]);
                backbill = dbHelper.SelectFirstRow(sql);
                if (backbill != null) {
                    // A refund whose postid is 0 is passed to CheckError before the backbill is
                    // attached.
                    AppUtils.CheckError(backbill.GetValue<ulong>("postid", 0) == 0, "当前的查询结果中,有单据已经进行退补操作但是没有进行结存操作,请重新执行查询操作!");

                    HashObject hashObject = new HashObject();
                    hashObject["billvchcode"] = backbill["vchcode"];
                    //退款金额=商品退款 + 快递费退款   商品退款金额因为是负数所以此处不用减
                    hashObject["total"] = backbill.GetValue<decimal>("total", 0) + backbill.GetValue<decimal>("mallfee", 0);
                    order["backbill"] = hashObject;
                }
            }
        }

        /// <summary>
        /// 添加关联的退补新单
        /// </summary>
        /// <param name="orderList"></param>
        private void AddTuiBuOrder(HashObjectList orderList) {

            string sql = @"select  * from dlyndx_eshoporder_send where  profileid=@profileid and ismerged=0 
                            and discarded=0 and createType =2 and (gatheringvchcode = 0 or gatheringVchcode is null)
                            and Vchcode in (select destSendVchcode from dlyndx_eshoporder_refund where 
                            srcsendvchcode=@vchcode and profileid=@profileid)";
            foreach (IHashObject order in orderList) {
                IHashObject tuibuorder = new HashObject();
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@vchcode", order["vchcode"]);
                tuibuorder = dbHelper.SelectFirstRow(sql);

                if (tuibuorder != null) {
                    // The sendstatus must be 100 and the postid nonzero; otherwise CheckError gets
                    // the matching message.
                    AppUtils.CheckError(tuibuorder.GetValue<int>("sendstatus", 0) != 100, "当前的查询结果中,有单据已经进行退补操作未发货,请重新执行查询操作!");
                    AppUtils.CheckError(tuibuorder.GetValue<ulong>("postid", 0) == 0, "当前的查询结果中,有单据已经进行退补操作已经发货但是没有进行结存操作,请重新执行查询操作!");
                    tuibuorder["billvchcode"] = tuibuorder["createdvchcode"];
                    order["tuibuorder"] = tuibuorder;
                }
            }
        }

        /// <summary>
        /// 判断选择的店铺是否正确，以及是否符合单据业务逻辑
        /// </summary>
        /// <param name="etypeid"></param>
        /// <param name="eshopid"></param>
        private IHashObject CheckEType(ulong etypeid, ulong eshopid) {

            if (AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType)) {

                if (etypeid == 0)
                    throw new Exception("请录入经手人！");
            }

            IHashObject info = GetEShopInfo(eshopid);

            //检查档案更新日期和修改日期
            if (etypeid != 0) {
                BaseInfoChecker bic = new BaseInfoChecker(dbHelper);
                bic.CheckETypeCanUsed(etypeid, "");
            }
            return info;
        }

        /// <summary>
        /// 检测当前结算的订单中是否有已取消重发的订单
        /// </summary>
        /// <param name="orderList"></param>
        private void CheckOrder(HashObjectList orderList) {
            IHashObjectList list = orderList;
            IHashObject iHahObject = new HashObject();
            foreach (IHashObject order in list) {
                dbHelper.AddParameter("@vchcode", order["vchcode"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                iHahObject = dbHelper.SelectFirstRow("select 1 from dlyndx_eshoporder_send where profileid=@profileid and vchcode=@vchcode and discarded=1");
                AppUtils.CheckError(iHahObject != null, "当前的查询结果中,有单据已经取消重发,请重新执行查询操作!");
            }
        }

        /// <summary>
        /// 过滤已经被使用 当前是否被结算的订单
        /// </summary>
        /// <param name="orderList"></param>
        private void FilterGatheredOrder(IHashObjectList orderList) {
            // Walks backwards so that RemoveAt does not shift unvisited items under the index.
            for (int i = orderList.Count - 1; i >= 0; i--) {
                IHashObject order = orderList[i];
                if (order.GetValue<int>("gatheringstatus") == 1)
                    orderList.RemoveAt(i);
            }
        }

        /// <summary>
        /// 根据eshopid 获取店铺信息
        /// </summary>
        /// <param name="eshopid"></param>
        /// <returns></returns>
        public IHashObject GetEShopInfo(ulong eshopid) {
            string sql = @"select e.fullname efullname,e.shopatypeid,e.shoptype,e.shopaccount,e.taobao_sessionkey,e.shopbtypeid btypeid,a.usercode,a.fullname afullname,a.id,a.typeid,b.fullname bfullname from eshop e left join atype a 
                                on e.shopatypeid = a.id
                                 left join btype b on e.shopbtypeid = b.id
                                where e.profileid=@profileid and a.profileid=@profileid and e.id=@id and b.profileid=@profileid";
            dbHelper.AddParameter("@id",eshopid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject info = dbHelper.SelectFirstRow(sql);
            if (info == null)
                throw new Exception("请设置网店的默认支付宝收款帐户!");
            return info;
        }

        /// <summary>
        /// 根据收款类型分类,用于作为收款单的默认收款类型
        /// </summary>
        /// <param name="orderList"></param>
        private IHashObjectList FormatOrdersByBtype(HashObjectList orderList) {

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList btypes = dbHelper.Select("select id,fullname from btype where profileid=@profileid and deleted=0 ");

            IHashObjectList orderListByBtype = new HashObjectList();

            foreach (IHashObject order in orderList) {
                IHashObject orderBh = null;
                if (orderListByBtype.Count > 0) {
                    orderBh = orderListByBtype.Find("btypeid", order.GetValue<ulong>("btypeid"));
                }

                if (orderBh != null) {
                    IHashObjectList orders = (IHashObjectList)orderBh["orders"];
                    orders.Add(order);
                }
                else {
                    orderBh = new HashObject();
                    ulong btypeid = order.GetValue<ulong>("btypeid");
                    orderBh["btypeid"] = btypeid;
                    IHashObject btypeInfo = btypes.Find("id", btypeid);
                    if (btypeInfo != null)
                        orderBh["bfullname"] = btypeInfo.GetValue<string>("fullname");
                    else
                        orderBh["bfullname"] = string.Empty;//兼容原来的设计，否则有可能出错

                    IHashObjectList orders = new HashObjectList();
                    orders.Add(order);
                    orderBh["orders"] = orders;
                    orderListByBtype.Add(orderBh);
                }
            }
            return orderListByBtype;
        }

        /// <summary>
        /// Both dates are passed as DateTime.ToString in the current culture's format, with an
        /// empty delegate as the callback. Errors whose message mentions a missing session or an
        /// invalid signature go to CheckError with a matching message, then the original exception
        /// is rethrown.
        /// </summary>
        public List<EShopOrder> DownloadOrdersDigests(ulong eshopId, DateTime beginDate, DateTime endDate, string orderStatus, IHashObject eshopInfo) {
            List<EShopOrder> orders = null;

            try {

                TaobaoGateway gateway = new TaobaoGateway();
                gateway.TaobaoAccount = eshopInfo.GetValue<string>("shopaccount");
                gateway.TaobaoSessionKey = eshopInfo.GetValue<string>("taobao_sessionkey");
                orders = gateway.DownloadOrders(beginDate.ToString(), endDate.ToString(), orderStatus, delegate { });
            }
            catch (Exception ex) {
                AppUtils.CheckError(ex.Message.ToString().Contains("Missing session"), "淘宝授权信息失效，请重新授权！");
				AppUtils.CheckError(ex.Message.ToString().Contains("Invalid signature"), "请检查此店铺淘宝AppKey，AppSecret是否正确!");
				throw;
            }

            return orders;
        }

        /// <summary>
        /// 作废单据，更新网店订单结算的收款单据为0
        /// </summary>
        /// <param name="vchcode"></param>
        internal void RedWordGatheringBill(ulong vchcode) {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@gatheringvchcode", vchcode);
            dbHelper.ExecuteNonQuerySQL(@"update dlyndx_eshoporder_send set gatheringvchcode=0 where profileid=@profileid 
                and gatheringvchcode=@gatheringvchcode");
        }

    }
}
