/*
 * Marks e-shop delivery bills as sent in the local database, then reports shipment to the shop
 * platform trade by trade. ModifyStatus checks and locks each bill before setting its send status
 * to 100. ModifyTaobaoOrderSendStatus requires every bill to be in that state already, turns each
 * trade id into a SendGoodParamer, runs them through a TaskDispatcher, and then sets the
 * modifyEShopOrderSendStatus flag for bills whose call succeeded. The errors and successList
 * fields are shared between that method and SendGoodsStatus, which fills them from the dispatched
 * tasks.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Carpa.Data.Orm;
using Carpa.Web.Script;
using Narnia.EShop;
using Narnia.Bill;
using Narnia.Bill.Account;
using Narnia.Printing;
using System.Transactions;
using Carpa.Utils;
using Carpa.Logging;
using Top.Api.Util;
using Narnia.Common;

namespace Narnia.EShop2
{
    public class SendGoodsHelper : AbstactGoodsBillHelper
    {
        private DbHelper dbHelper;

        public SendGoodsHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        private ArrayList errors = new ArrayList();

        public void ModifyStatus(IHashObject data)
        {
            ulong profileId = AppUtils.GetProfileId();
            // One timestamp is taken for the whole batch, so all bills without their own senddate
            // share the same send date.
            DateTime sendDate = DateTime.Now;
            bool loginUserIsAdmin = AppUtils.LoginUserIsAdmin();

            foreach (IHashObject obj in (IList)((IDictionary<string, object>)data)["bills"])
            {
                DateTime billSendDate = obj.GetValue<DateTime>("senddate", sendDate);
                // Bills are processed in list order; a bill that fails its check raises, and the
                // caller's transaction decides what happens to the earlier updates.
                ModifySendStatus(obj.GetValue<ulong>("vchcode"), profileId, billSendDate, obj.GetValue<ulong>("sendetypeid"));
            }
        }

        /// <summary>
        /// 单据修改进行表头的修改
        /// </summary>
        private void ModifySendStatus(ulong vchcode, ulong profileid, DateTime sendDate, ulong sendetypeid)
        {
            //检测当前单据是否已被发货
            CheckBill(vchcode, dbHelper, profileid);

            //单据表头
            const string UpDateEShopOrderSendSQL =
                "UPDATE Dlyndx_EShopOrder_Send SET sendStatus=100,sendDate=@sendDate,sendetypeid=@sendetypeid WHERE vchcode=@vchcode AND profileid=@profileid";
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@sendDate", sendDate);
            dbHelper.AddParameter("@sendetypeid",sendetypeid);
            dbHelper.ExecuteNonQuerySQL(UpDateEShopOrderSendSQL);
        }
        private void CheckBill(ulong vchcode, DbHelper dbHelper, ulong profileid)
        {
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@vchcode", vchcode);
            // Only rows with status 100, the value ModifySendStatus writes, or status 0 are
            // selected and locked; finding one refuses the bill.
            const string SelectBillSQL = "select * from dlyndx_eshoporder_send where profileid=@profileid and vchcode=@vchcode and (sendstatus=100 or sendstatus=0) for update";
            IHashObject result = dbHelper.SelectFirstRow(SelectBillSQL);
            if (result != null)
                throw new Exception("订单已被发货或已被退回到待审核");
            dbHelper.AddParameter("@profileId", AppUtils.GetProfileId());
            dbHelper.AddParameter("@srcSendVchcode", vchcode);
            // Discarded bills are refused separately, whatever their send status.
            int discardedCount = dbHelper.ExecuteIntSQL(
                "SELECT COUNT(*) FROM dlyndx_eshoporder_send WHERE profileId=@profileId AND vchcode=@srcSendVchcode AND discarded=1");
            if (discardedCount != 0)
                throw new Exception("当前单据已被废弃不能进行修改淘宝发货状态操作");
        }

        public ArrayList ModifyTaobaoOrderSendStatus(IList bills)
        {
            errors.Clear();
            CheckBillCanSend(bills);
            List<SendGoodParamer> paramers = new List<SendGoodParamer>();
            foreach (IHashObject obj in bills)
            {
                // createtype defaults to 1 when missing; types 1 and 2 make no platform call and
                // only set the local flag at once.
                if (obj.GetValue<int>("createtype", 1) == 1 || obj.GetValue<int>("createtype") == 2)//交易发货、评价发货都用这个
                {
                    ulong vchcode = obj.GetValue<ulong>("vchcode");
                    ulong eshopid = obj.GetValue<ulong>("eshopid");
                    ModifymodifyEShopOrderSendStatus(vchcode);
                }
                else
                {
                    string freightBillNo = obj.GetValue<string>("freightbillno");
                    ulong freightBTypeid = obj.GetValue<ulong>("freightbtypeid");
                    ulong eshopid = obj.GetValue<ulong>("eshopid");
                    // freighttype 1 ships without logistics data: the parameter keeps empty
                    // freight fields, and that later selects the platform call that takes only the
                    // trade id.
                    bool isGoodsOnly = obj.GetValue<int>("freighttype") == 1;
                    string tradeIdsString = obj.GetValue<string>("tradeid");
                    // One bill may cover several trades: tradeid A,B gives two parameters with the
                    // same vchcode and gateway.
                    string[] tradeIds = tradeIdsString.Split(',');
                    ulong vchcode = obj.GetValue<ulong>("vchcode");
                    bool isCod = obj.GetValue<bool>("iscod");
                    // The gateway is created once per bill and shared by all of its trade
                    // parameters.
                    TaobaoGateway gateway = EShopUtils.CreateTaobaoGateway(dbHelper, eshopid);
                    foreach (string tradeId in tradeIds)
                    {
                        try
                        {
                            if (isGoodsOnly)
                            {
                                SendGoodParamer paramer = new SendGoodParamer();
                                paramer.tid = tradeId;
                                paramer.vchcode = vchcode;
                                paramer.gateway = gateway;
                                paramer.eshopId = eshopid;
                                paramers.Add(paramer);
                            }
                            else
                            {
                                dbHelper.AddParameter("@id", freightBTypeid);
                                // The freight company's usercode is the value sent to the
                                // platform; if no btype row is found, the result is null and an
                                // error is recorded for this trade only.
                                string freightBTypeCode = (string)dbHelper.ExecuteScalerSQL("select usercode from btype where id=@id");
                                if (freightBTypeCode == null)
                                    throw new Exception("未填写物流公司");
                                SendGoodParamer paramer = new SendGoodParamer();
                                paramer.tid = tradeId;
                                paramer.freightBTypeCode = freightBTypeCode;
                                if (string.IsNullOrEmpty(freightBillNo))
                                    throw new Exception("填写了物流公司但未填写物流单号");
                                paramer.freightBillNo = freightBillNo;
                                paramer.vchcode = vchcode;
                                paramer.eshopId = eshopid;
                                paramer.gateway = gateway;
                                paramer.isCod = isCod;
                                paramers.Add(paramer);
                            }
                        }
                        catch (Exception e)
                        {
                            // Errors raised while building a parameter are collected per trade and
                            // do not stop the loop, so the other trades in the batch are still
                            // sent.
                            errors.Add("订单:" + tradeId + "-->" + e.Message);
                            Log.Error("订单:" + tradeId + "-->" + e);
                        }
                    }
                }
            }
            if (paramers.Count != 0)
            {
                // Each parameter becomes one call to ModifySendGoodsStatus.
                TaskDispatcher tasks = new TaskDispatcher(ModifySendGoodsStatus, paramers.ToArray());
                tasks.Execute();
            }
            if (successList.Count != 0)
            {
                // A bill with several successful trades appears here more than once; the update
                // just sets the same flag again.
                foreach (ulong vchcode in successList)
                {
                    ModifymodifyEShopOrderSendStatus(vchcode);
                }
            }
            return errors;
        }

        private List<ulong> successList = new List<ulong>();
        public bool ModifySendGoodsStatus(object task)
        {
            // Returns true in every case, as SendGoodsStatus does, so the dispatcher never sees a
            // failed task; failures show up only in errors.
            return SendGoodsStatus(task, true);
        }

        private bool SendGoodsStatus(object task, bool canRetry)
        {
            SendGoodParamer paramer = (SendGoodParamer)task;
            TaobaoGateway gateway = paramer.gateway;
            try
            {
                if (string.IsNullOrEmpty(paramer.freightBillNo))
                    gateway.ModifyTaobaoOrderSendStatus(paramer.tid);
                else
                {
                    // The freight code is upper-cased before sending, and the cash-on-delivery
                    // case uses the overload with the extra true argument.
                    if (paramer.isCod)
                        gateway.ModifyTaobaoOrderSendStatus(paramer.tid, paramer.freightBTypeCode.ToUpper(), paramer.freightBillNo, true);
                    else
                        gateway.ModifyTaobaoOrderSendStatus(paramer.tid, paramer.freightBTypeCode.ToUpper(), paramer.freightBillNo);
                }
                successList.Add(paramer.vchcode);
            }
            catch (Exception e)
            {
                // Retry errors are retried once, and the failed attempt is still added to errors
                // below.
                if (canRetry && EShopUtils.IsTaobaoApiRetryError(e))
                    SendGoodsStatus(task, false);
                // A duplicate-shipment message means the platform already counts the trade as
                // shipped, so the bill still goes into successList and gets the local flag; the
                // message is also recorded in errors.
                if(e.Message.Contains("不能重复发货"))
                    successList.Add(paramer.vchcode);
                errors.Add("订单:" + paramer.tid + "-->" + e.Message);
                Log.Error("订单:" + paramer.tid + "-->" + e);
            }
            return true;
        }
        public void ModifymodifyEShopOrderSendStatus(ulong vchcode)
        {
            dbHelper.AddParameter("@Vchcode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL("update dlyndx_eshoporder_send set modifyEShopOrderSendStatus=1 where Vchcode=@Vchcode and profileid=@profileid");
        }
        /// <summary>
        /// 检查是否可以进行发货状态修改
        /// </summary>
        private void CheckBillCanSend(IList Bills)
        {
            // Builds a parameter list such as (@vchcode0,@vchcode1) by adding each name with a
            // trailing comma and then cutting the last character; bills with an empty vchcode add
            // no parameter.
            string vchcodes = "(";
            int index = 0;
            foreach (IHashObject obj in Bills)
            {
                string vchcode = obj.GetValue<string>("vchcode");
                if (!string.IsNullOrEmpty(vchcode))
                {
                    string parameterName = "@vchcode" + index++;
                    dbHelper.AddParameter(parameterName, vchcode);
                    vchcodes += parameterName + ",";
                }
            }
            vchcodes = vchcodes.Substring(0, vchcodes.Length - 1) + ")";
            // If any listed bill is discarded or not at status 100, the whole request fails before
            // any platform call is made.
            IHashObjectList list = dbHelper.Select("select vchcode from dlyndx_eshoporder_send where profileid=" + AppUtils.GetProfileId() + " and (discarded=1 or sendstatus<>100) and vchcode in " + vchcodes);
            if (list.Count > 0)
            {
                throw new Exception("部分单据未发货，不能修改状态，请刷新后重试！");
            }
        }

        public class SendGoodParamer
        {
            public string tid;
            /// <summary>
            /// These default to empty strings, not null, and SendGoodsStatus tests freightBillNo
            /// with IsNullOrEmpty to pick the call that sends no logistics data.
            /// </summary>
            public string freightBTypeCode = string.Empty;
            public string freightBillNo = string.Empty;
            public ulong vchcode;
            public ulong eshopId;
            public TaobaoGateway gateway;
            public bool isCod = false;
        }
    }
}
