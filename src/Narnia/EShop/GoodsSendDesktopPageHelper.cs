/*
 * Serves a desktop page for the online-shop shipping workflow, in which sale bills (rows of
 * dlyndx) move through picking, optional inspection, packing and weighing, and sending. The stage
 * lists are filtered by the login user's rights. DoSendGoodsProdurce moves one bill to a target
 * stage, and Send posts a batch as shipped inside one transaction after stock and cost checks.
 * SendToEShops then reports each shipment to the current e-shop API, collecting per-order failures
 * in sendErrors, which SetErrorMsg turns into one message. Every method shares the same dbHelper,
 * and each query is preceded by its own AddParameter calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Carpa.Web.Script;
using Narnia.Bill;
using Narnia.Common;
using Narnia.TaoBaoApis;
namespace Narnia.EShop
{
    /// <summary>
    /// Derives from AbstactGoodsBillHelper, which provides the checkIndex field and the
    /// CreateOkResult and CreateResultList helpers that Send uses; Send also passes this instance
    /// to GoodsBillPostChecker.
    /// </summary>
    public class GoodsSendDesktopPageHelper : AbstactGoodsBillHelper
    {
        /// <summary>
        /// Used by every method except UpdateFreightInfo, which takes its own DbHelper argument;
        /// keep each AddParameter call next to the query it serves.
        /// </summary>
        private DbHelper dbHelper;
        /// <summary>
        /// Maps an e-shop order number to the first error message for that order. SendToEShops
        /// recreates it, SendToEShop fills it, and SetErrorMsg reads it, so SendToEShop relies on
        /// SendToEShops having created it.
        /// </summary>
        private HashObject sendErrors;

        public GoodsSendDesktopPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Returns the stages the login user may view, in stage order, each as {produrce,
        /// produrcename}. Inspection (1) appears only when verfiysendqtyenable is true and the user
        /// also holds the view right. Example: inspection disabled and rights only for picking and
        /// sending gives [0 picking, 3 sending]; a user with no rights gets an empty list.
        /// </summary>
        public HashObjectList GetProdurceList(bool verfiysendqtyenable, bool packageweightenable)
        {
            HashObjectList list = new HashObjectList();
            // This first object is used only for the picking entry; each later entry gets a new
            // HashObject so the list entries never share one object.
            HashObject hash = new HashObject();

            //拣货权限
            if (UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_FetchGoods, LimitAction.View))
            {
                hash.Add("produrce", 0);
                hash.Add("produrcename", "拣货");
                list.Add(hash);
            }
            //验货权限
            if (verfiysendqtyenable && UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_CheckGoods, LimitAction.View))
            {
                hash = new HashObject();
                hash.Add("produrce", 1);
                hash.Add("produrcename", "验货");
                list.Add(hash);
            }
            //打包权限
            if (UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_PackWeigh, LimitAction.View))
            {
                hash = new HashObject();
                hash.Add("produrce", 2);
                hash.Add("produrcename", "打包称重");
                list.Add(hash);
            }
            //发货权限
            if (UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_SendGoods, LimitAction.View))
            {
                hash = new HashObject();
                hash.Add("produrce", 3);
                hash.Add("produrcename", "发货");
                list.Add(hash);
            }
            return list;
        }

        /// <summary>
        /// Same construction as GetProdurceList, but it checks the Post right instead of View, so
        /// it lists the stages the user may carry out rather than see.
        /// </summary>
        public HashObjectList GetPostList(bool verfiysendqtyenable)
        {
            HashObjectList list = new HashObjectList();
            HashObject hash = new HashObject();
            
            //拣货权限
            if (UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_FetchGoods, LimitAction.Post))
            {
                hash.Add("produrce", 0);
                hash.Add("produrcename", "拣货");
                list.Add(hash);
            }
            //验货权限
            if (verfiysendqtyenable && UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_CheckGoods, LimitAction.Post))
            {
                hash = new HashObject();
                hash.Add("produrce", 1);
                hash.Add("produrcename", "验货");
                list.Add(hash);
            }
            //打包权限
            if (UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_PackWeigh, LimitAction.Post))
            {
                hash = new HashObject();
                hash.Add("produrce", 2);
                hash.Add("produrcename", "打包称重");
                list.Add(hash);
            }
            //发货权限
            if (UserLimitPower.GetLoginUserPower(LimitName.EShopGoodsSend_SendGoods, LimitAction.Post))
            {
                hash = new HashObject();
                hash.Add("produrce", 3);
                hash.Add("produrcename", "发货");
                list.Add(hash);
            }
            return list;
        }

        /// <summary>
        /// Lists the full flow without any rights check: picking, then inspection only when
        /// enabled, then packing and weighing, then sending, so the result has three or four
        /// entries.
        /// </summary>
        public HashObjectList GetSendFlowList(bool verfiysendqtyenable)
        {
            HashObjectList list = new HashObjectList();
            HashObject hash = new HashObject();
            //拣货流程
            hash.Add("produrce", 0);
            hash.Add("produrcename", "拣货");
            list.Add(hash);
            //验货流程
            if (verfiysendqtyenable)
            {
                hash = new HashObject();
                hash.Add("produrce", 1);
                hash.Add("produrcename", "验货");
                list.Add(hash);
            }
            //打包称重流程
            hash = new HashObject();
            hash.Add("produrce", 2);
            hash.Add("produrcename", "打包称重");
            list.Add(hash);
            //发货流程
            hash = new HashObject();
            hash.Add("produrce", 3);
            hash.Add("produrcename", "发货");
            list.Add(hash);
            return list;
        }

        /// <summary>
        /// Collects the company's full name, phone, address and contact from system settings,
        /// passing an empty string as the fallback value for each.
        /// </summary>
        public IHashObject ReadCompanyInfo()
        {
            IHashObject data = new HashObject();
            data["corpfullname"] = AppUtils.GetSysData(dbHelper, "corpfullname", "");
            data["phone"] = AppUtils.GetSysData(dbHelper, "phone", "");
            data["corpaddress"] = AppUtils.GetSysData(dbHelper, "corpaddress", "");
            data["contactor"] = AppUtils.GetSysData(dbHelper, "contactor", "");
            return data;
        }

        /// <summary>
        /// Gives a bill the shop's default freight company when the shop has one set and the bill's
        /// freightbtypeid is "0" or empty. It works through the DbHelper passed in, not the
        /// instance field.
        /// </summary>
        public void UpdateFreightInfo(IHashObject bill, IHashObject eshopInfo, DbHelper DbHelper)
        {
            //选择配送方式
            if (eshopInfo["shopfreightid"].ToString() != "")
            {
                DbHelper.AddParameter("@id", eshopInfo["shopfreightid"].ToString());
                // The company name is looked up whenever the shop has a default, even when the
                // bill already has a freight company and nothing is changed.
                IHashObject dyndata = DbHelper.SelectSingleRow("select fullname from btype where id=@id");
                if (bill["freightbtypeid"].ToString() == "0" || bill["freightbtypeid"].ToString() == "")
                {
                    IHashObject billData = new HashObject();

                    // billData holds only vchcode and the new company id, so the update is keyed
                    // on vchcode and writes just the freight company column.
                    billData["vchcode"] = bill["vchcode"];
                    billData["freightbtypeid"] = eshopInfo["shopfreightid"];
                    DbHelper.Update("dlyndx", "vchcode", billData);

                    // The in-memory bill is also given the name and id, so the caller sees the
                    // change without reloading.
                    bill["freightbfullname"] = dyndata["fullname"];
                    bill["freightbtypeid"] = eshopInfo["shopfreightid"].ToString();
                }
            }
        }

        /// <summary>
        /// Filtered by the current profile as well as the id, so a shop id from another profile
        /// matches no row; callers should expect that case.
        /// </summary>
        public IHashObject GetEShop(ulong eshopId)
        {
            this.dbHelper.AddParameter("@eshopid", eshopId);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            string sql = "select * from eshop where id = @eshopid and profileid = @profileid";
            return this.dbHelper.SelectFirstRow(sql);
        }

        /// <summary>
        /// Posts a batch of bills as shipped in one transaction. Bills without details are loaded,
        /// every detail list is converted with DetailToLevel, stock and cost checks run across the
        /// whole batch, and then each bill is rechecked and sent. On success it returns an OK
        /// result with the sender's name; any failure rolls back every bill in the batch.
        /// </summary>
        public IHashObjectList Send(IHashObject data)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.EShopGoodsSend_SendGoods, LimitAction.Post);

            // Stored on the inherited checkIndex field before the checker is built with this
            // instance as its helper.
            checkIndex = AppUtils.FetchValue<int>(data, "__checkIndex");
            ArrayList bills = new ArrayList();
            // AddRange copies only the references, so details written below also land in the bill
            // objects inside the caller's data.
            bills.AddRange((IList)data["bills"]);
            dbHelper.BeginTransaction();
            try
            {
                foreach (IHashObject bill in bills)
                {
                    // A bill sent without details gets them from a full load of the stored bill,
                    // found by its vchcode.
                    if (!bill.ContainsKey("details"))
                    {
                        SaleBillHelper helper = new SaleBillHelper(dbHelper);
                        IHashObject returnBill = helper.DoLoad(ulong.Parse(bill["vchcode"].ToString()), true);
                        bill["details"] = returnBill["details"];
                    }
                    // Every bill's details, including those the caller supplied, are converted
                    // before any check sees them.
                    bill["details"] = BillDataConvertor.DetailToLevel((IList)bill["details"]);
                }

                GoodsBillPostChecker checker = new GoodsBillPostChecker(this.dbHelper, this);

                // These checks cover all bills before any is sent, so a failing check rejects the
                // whole batch.
                checker.CheckNegStock(bills, (int)StockCheckMode.LastCheck);
                checker.CheckInputCostPrice(bills, (int)CostPriceCheckMode.AddInCheck);
                foreach (IHashObject bill in bills)
                {
                    // Each bill is checked against its stored header and its freight company just
                    // before it is sent, because the page's copy may be stale.
                    CheckBillStatus(bill);
                    CheckFreightBType(bill);
                    SaleBillHelper billHelper = new SaleBillHelper(this.dbHelper);
                    billHelper.Send(bill);
                }

                dbHelper.CommitTransaction();
                IHashObject result = this.CreateOkResult();
                result["sendefullname"] = AppUtils.GetLoginUserName();
                return this.CreateResultList(result);
            }
            catch (Exception ex)
            {
                // The rollback runs on both paths below, so a failed batch leaves nothing written.
                dbHelper.RollbackTransaction();

                // Failures from the post checker are returned to the page as a normal result list
                // carrying the checker's result; every other exception is rethrown after the
                // rollback.
                if (ex is GoodsBillPostCheckException)
                {
                    IHashObject result = ((GoodsBillPostCheckException)ex).Result;
                    return this.CreateResultList(result);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Reverses a sent bill through SaleBillHelper.SendRedword inside its own transaction and
        /// returns that call's result. It commits only when the call succeeds and rolls back before
        /// rethrowing.
        /// </summary>
        public ulong SendRedword(ulong vchcode)
        {
            dbHelper.BeginTransaction();
            try
            {
                SaleBillHelper helper = new SaleBillHelper(dbHelper);
                ulong result = helper.SendRedword(vchcode);
                dbHelper.CommitTransaction();
                return result;
            }
            catch (Exception ex)
            {
                dbHelper.RollbackTransaction();
                throw ex;
            }
        }

        /// <summary>
        /// Reloads the stored header and fails if the bill has been deleted, red-reversed or
        /// locked. The null check comes first because the next two lines read from the loaded
        /// header; the messages use the number from the caller's copy of the bill.
        /// </summary>
        private void CheckBillStatus(IHashObject bill)
        {
            ulong id = bill.GetValue<ulong>("vchcode");
            string number = bill.GetValue<string>("number");

            IHashObject dlyndxBill = BillUtils.LoadDlyndx(dbHelper, id);
            AppUtils.CheckError(dlyndxBill == null, string.Format("单据【{0}】已经被删除，操作失败！", number));

            AppUtils.CheckError(dlyndxBill.GetValue<bool>("redold"), string.Format("单据【{0}】已经被红冲，操作失败！", number));
            AppUtils.CheckError(dlyndxBill.GetValue<bool>("locked"), string.Format("单据【{0}】已经被锁定，操作失败！", number));
        }

        /// <summary>
        /// A freightbtypeid of 0 means no freight company, and then nothing is checked. Otherwise
        /// the company must be usable, and the freight account is checked only when freightatypeid
        /// is also non-zero.
        /// </summary>
        private void CheckFreightBType(IHashObject bill)
        {
            ulong freightbtypeid = bill.GetValue<ulong>("freightbtypeid");
            if (freightbtypeid != 0)
            {
                BaseInfoChecker baseInfoChecker = new BaseInfoChecker(dbHelper);
                baseInfoChecker.CheckBTypeCanUsed(freightbtypeid, string.Format("不能进行当前操作！", bill["freightbfullname"].ToString()), true);
                
                ulong freightatypeid = bill.GetValue<ulong>("freightatypeid");
                if (freightatypeid != 0) baseInfoChecker.CheckATypeCanUsed(freightatypeid, "");
            }
        }

        /// <summary>
        /// Stage change that needs no weight or fee; zero is passed for both.
        /// </summary>
        public IHashObject DoSendGoodsProdurce(ulong vchcode, int tosendstatus, bool bOverSend)
        {
            return DoSendGoodsProdurce(vchcode, tosendstatus, 0, 0, bOverSend);
        }

        /// <summary>
        /// Moves one bill to the stage given by tosendstatus and returns the freshly loaded bill
        /// with any updated fields. Common checks reject red-reversed, locked and already-sent
        /// bills. Each branch checks the user's Post right for that stage and rejects a bill
        /// another user has already moved there or past. A target that matches no branch passes the
        /// common checks and returns the bill unchanged.
        /// </summary>
        public IHashObject DoSendGoodsProdurce(ulong vchcode, int tosendstatus, decimal weight, decimal freightfee, bool bOverSend)
        {
            SaleBillHelper helper = new SaleBillHelper(dbHelper);

            IHashObject bill = BillUtils.LoadSaleBill(dbHelper, vchcode);
            
            string number = AppUtils.FetchValue<string>(bill, "number");
            bool redold = AppUtils.FetchValue<bool>(bill, "redold");
            bool locked = AppUtils.FetchValue<bool>(bill, "locked");
            int sendstatus = AppUtils.FetchValue<int>(bill, "sendstatus");
          
            AppUtils.CheckError(redold, "单据【" + number + "】已经被红冲，不能进行操作！");
            AppUtils.CheckError(locked, "单据【" + number + "】已经被锁定，不能进行操作！");
            AppUtils.CheckError(sendstatus == (int)SendStatus.Sent, "单据【" + number + "】已经完成发货，不能进行操作！");

            string customerprovince = AppUtils.FetchValue<string>(bill, "customerprovince");
            string customercity = AppUtils.FetchValue<string>(bill, "customercity");
            string customerdistrict = AppUtils.FetchValue<string>(bill, "customerdistrict");
            // Province, city and district are joined without separators to form the area key for
            // the freight fee; for example "A", "B" and "C" give "ABC".
            string freightarea = customerprovince + customercity + customerdistrict;

            if (tosendstatus == (int)SendStatus.Prepare)
            {
                #region 拣货
                // Starting to pick: a bill already being picked is rejected with its own message,
                // and CheckSendStatus rejects one already at a later stage. The write is left to
                // SaleBillHelper.FetchGoods.
                UserLimitPower.CheckLoginUserPower(LimitName.EShopGoodsSend_FetchGoods, LimitAction.Post);
                //单据已经被其他人开始配货
                AppUtils.CheckError(sendstatus == (int)SendStatus.FetchGoods, "单据【" + number + "】已经由其他人开始拣货！");
                
                CheckSendStatus(number, sendstatus, tosendstatus);
                helper.FetchGoods(bill, tosendstatus);
                #endregion
            }
            else if (tosendstatus == (int)SendStatus.Noprepare)
            {
                #region 拣货
                // Cancelling picking needs the same picking right. The bill must currently be in
                // picking unless bOverSend is true; no stage-order check is made here.
                UserLimitPower.CheckLoginUserPower(
                    LimitName.EShopGoodsSend_FetchGoods,
                    LimitAction.Post);

                if (!bOverSend) AppUtils.CheckError(sendstatus != (int)SendStatus.FetchGoods, "单据【" + number + "】并未在拣货！");
                helper.FetchGoodsRedword(bill);
                #endregion
            }
            else if (tosendstatus == (int)SendStatus.Prepared)
            {
                #region 拣货完成
                // Finishing picking writes the new status and a freight fee computed from the
                // freight company and area with a weight of 0.
                UserLimitPower.CheckLoginUserPower(LimitName.EShopGoodsSend_FetchGoods, LimitAction.Post);
                //单据已经被其他人完成配货
                AppUtils.CheckError(sendstatus == (int)SendStatus.Prepared, "单据【" + number + "】已经由其他人完成拣货！");

                CheckSendStatus(number, sendstatus, tosendstatus);
                bill["sendstatus"] = tosendstatus;
                bill["freightfee"] = AppUtils.GetFreightFee(ulong.Parse(bill["freightbtypeid"].ToString()),0, freightarea);
                // Only the listed columns are written, with vchcode as the key, so other header
                // fields of the loaded bill stay as stored.
                dbHelper.Update("dlyndx", new string[] { "vchcode", "sendstatus", "freightfee" }, bill);
                #endregion
            }
            else if (tosendstatus == (int)SendStatus.ChechGoods)
            {
                #region 验货完成
                // Finishing inspection follows the same pattern as finishing picking, but it
                // checks the inspection right.
                UserLimitPower.CheckLoginUserPower(LimitName.EShopGoodsSend_CheckGoods, LimitAction.Post);
                //单据已经被其他人完成核对货物
                AppUtils.CheckError(sendstatus == (int)SendStatus.ChechGoods, "单据【" + number + "】已经由其他人完成验货！");

                CheckSendStatus(number, sendstatus, tosendstatus);
                bill["sendstatus"] = tosendstatus;
                bill["freightfee"] = AppUtils.GetFreightFee(ulong.Parse(bill["freightbtypeid"].ToString()), 0, freightarea);
                dbHelper.Update("dlyndx", new string[] { "vchcode", "sendstatus", "freightfee"  }, bill);
                #endregion
            }
            else if (tosendstatus == (int)SendStatus.PackageWeigh || tosendstatus == (int)SendStatus.ExpressSend)
            {
                #region 打包称重完成
                // Both targets store the status PackageWeigh; the right is checked only for
                // PackageWeigh. The target decides deliverytype: ExpressSend gives the express
                // type, and PackageWeigh gives the e-shop type. Example: target ExpressSend with
                // weight 1.5 stores status PackageWeigh, weight 1.5, the caller's fee and
                // deliverytype ExpressSend.
                if (tosendstatus == (int)SendStatus.PackageWeigh) UserLimitPower.CheckLoginUserPower(LimitName.EShopGoodsSend_PackWeigh, LimitAction.Post, "你没有完成打包称重的权限！");
                //单据已经被其他人完成打包称重
                AppUtils.CheckError(sendstatus == (int)SendStatus.PackageWeigh, "单据【" + number + "】已经由其他人完成打包称重！");
                // The order check uses PackageWeigh, not tosendstatus, because both targets land
                // on that status.
                CheckSendStatus(number, sendstatus, (int)SendStatus.PackageWeigh);
                bill["sendstatus"] = (int)SendStatus.PackageWeigh;
                bill["weight"] = weight;
                bill["freightfee"] = freightfee;
                bill["deliverytype"] = tosendstatus == (int)SendStatus.ExpressSend ? (int)PackageSendType.ExpressSend : (int)PackageSendType.EShopSend;
                dbHelper.Update("dlyndx", new string[] { "vchcode", "sendstatus", "weight", "freightfee", "deliverytype" }, bill);
                #endregion
            }
            return bill;
        }

        /// <summary>
        /// Relies on the numeric order of SendStatus following the workflow. It fails only when the
        /// stored stage is later than the target; an equal stage passes here, and callers reject
        /// that case with their own messages.
        /// </summary>
        private static void CheckSendStatus(string number, int sendstatus, int tosendstatus)
        {
            AppUtils.CheckError(sendstatus > tosendstatus, "单据【" + number + "】已经由其他人操作前进到了其他流程！");
        }

        /// <summary>
        /// Resets the error map, reports each bill to the e-shop, and runs auto-delisting on the
        /// same bills when the user's DeListing setting is on. It then returns the error summary.
        /// SendToEShop catches per-order failures, so one failing order does not stop the rest.
        /// </summary>
        public IHashObject SendToEShops(IHashObjectList bills)
        {
            sendErrors = new HashObject();
            foreach (IHashObject bill in bills)
            {
                this.SendToEShop(bill);
            }
            if (AppUtils.GetUserConfig(UserConfigTypes.DeListing))
            {
                GoodsSendAutoDelisting helper = new GoodsSendAutoDelisting(this.dbHelper);
                helper.AutoDelisting(bills);
            }
            return SetErrorMsg(bills);
        }

        /// <summary>
        /// Returns {haserror}, and when there are errors also {error} with a header and two
        /// optional sections. Both passes walk the bills' detail lines and look up each order
        /// number in sendErrors.
        /// </summary>
        private IHashObject SetErrorMsg(IHashObjectList bills)
        {
            IHashObject data = new HashObject();
            data["haserror"] = sendErrors.Count > 0;
            if (sendErrors.Count == 0) return data;

            // The header is kept even when neither section below adds text.
            string error = "网上订单“自动修改发货状态”失败\r\n";
            StringBuilder sbMsg = new StringBuilder();

            foreach (IHashObject sendBill in bills)
            {
                foreach (IDictionary<string, object> item in (IList)sendBill["details"])
                {
                    string eshoporderno = AppUtils.FetchValue<string>(item, "eshoporderno");
                    if (!string.IsNullOrEmpty(eshoporderno))
                    {
                        if (!sendErrors.ContainsKey(eshoporderno)) continue;
                        string errorMsg = (string)sendErrors[eshoporderno];
                        // First section: configuration problems about postcode (邮编), city or
                        // county (市县), mobile (手机) or seller address (卖家地址). A message is appended
                        // when it mentions one of these keywords that the collected text does not
                        // yet contain, checked in that order, so each problem type is normally
                        // reported once for the whole batch.
                        if (errorMsg.Contains("邮编") && !sbMsg.ToString().Contains("邮编")) sbMsg.AppendLine(errorMsg);
                        else if (errorMsg.Contains("市县") && !sbMsg.ToString().Contains("市县")) sbMsg.AppendLine(errorMsg);
                        else if (errorMsg.Contains("手机") && !sbMsg.ToString().Contains("手机")) sbMsg.AppendLine(errorMsg);
                        else if (errorMsg.Contains("卖家地址") && !sbMsg.ToString().Contains("卖家地址")) sbMsg.AppendLine(errorMsg);
                    }
                }
            }

            // The configuration section is added only when the first pass collected something.
            if (sbMsg.ToString() != "") error += "用户配置错误:\r\n" + sbMsg.ToString();

            // Used only as a set of order numbers already listed in the second section; the values
            // stay null.
            IHashObject bill = new HashObject();
            sbMsg = new StringBuilder();

            foreach (IHashObject sendBill in bills)
            {
                foreach (IDictionary<string, object> item in (IList)sendBill["details"])
                {
                    string eshoporderno = AppUtils.FetchValue<string>(item, "eshoporderno");
                    if (!string.IsNullOrEmpty(eshoporderno))
                    {
                        if (!sendErrors.ContainsKey(eshoporderno)) continue;
                        // An order spread over several detail lines is listed once.
                        if (bill.ContainsKey(eshoporderno)) continue;
                        bill.Add(eshoporderno, null);
                        string errorMsg = (string)sendErrors[eshoporderno];
                        // Messages with any of the four keywords went to the first section, so the
                        // second section lists only the remaining errors, prefixed with their
                        // order number.
                        if (!errorMsg.Contains("邮编") && !errorMsg.Contains("市县") && !errorMsg.Contains("手机") && !errorMsg.Contains("卖家地址"))
                        {
                            sbMsg.AppendLine("订单号【" + eshoporderno + "】:" + errorMsg);
                        }
                    }
                }
            }

            if (sbMsg.ToString() != "") error += "\r\n单据错误:\r\n" + sbMsg.ToString();

            data["error"] = error;
            return data;
        }

        /// <summary>
        /// Reports one bill's shipment to the current e-shop API, once for each distinct order
        /// number in its details. The shipper code is the usercode of the bill's freight company,
        /// and the company details come from system settings. For the e-shop delivery type the full
        /// call sends these with the freight bill number. For the express type the short call sends
        /// only the order number and an empty string. Any other delivery type makes no call and
        /// records no error.
        /// </summary>
        public void SendToEShop(IHashObject bill)
        {
            IEshopApi eshopApi = AppUtils.CurrentEShopApi;

            int deliveryType = AppUtils.FetchValue<int>(bill, "deliverytype");
            string freightbillNo = AppUtils.FetchValue<string>(bill, "freightbillno");
            
            ulong freightBTypeId = AppUtils.FetchValue<ulong>(bill, "freightbtypeid");
            
            dbHelper.AddParameter("@id", freightBTypeId);
            string shipper_code = (string)dbHelper.ExecuteScalerSQL("select usercode from btype where id=@id");

            // 获取公司信息
            string corpFullName = AppUtils.GetSysData<string>(dbHelper,"corpfullname","");
            string distinctNumber = AppUtils.GetSysData<string>(dbHelper, "distinctnumber", "");
            string corpAddress = AppUtils.GetSysData<string>(dbHelper, "corpaddress", "");
            string postalCode = AppUtils.GetSysData<string>(dbHelper, "postalcode", "");
            string phone = AppUtils.GetSysData<string>(dbHelper, "phone", "");

            // Used as a set, so an order that spans several detail lines is reported once.
            HashObject eshopOrders = new HashObject();
            foreach (IDictionary<string, object> item in (IList)bill["details"])
            {
                string eshoporderno = AppUtils.FetchValue<string>(item, "eshoporderno");
                if (!string.IsNullOrEmpty(eshoporderno)) eshopOrders[eshoporderno] = null;
            }

            foreach (string eshopOrderNo in eshopOrders.Keys)
            {
                string eshoporderno = eshopOrderNo;
                bool bResult = false;
                try
                {
                    if (deliveryType == (int)PackageSendType.EShopSend)
                    {
                        bResult = eshopApi.DeliverySend(
                           eshoporderno,
                           shipper_code,
                           freightbillNo,
                           corpFullName,
                           distinctNumber,
                           corpAddress,
                           postalCode,
                           phone,
                           string.Empty,
                           string.Empty);
                    }
                    else if (deliveryType == (int)PackageSendType.ExpressSend)
                    {
                        bResult = eshopApi.DeliverySend(eshoporderno, string.Empty);
                    }
                    // A false result is turned into an exception so that it is recorded through
                    // the same catch block as API errors.
                    if (!bResult && (deliveryType == (int)PackageSendType.EShopSend || deliveryType == (int)PackageSendType.ExpressSend)) throw new Exception("修改发货状态失败！");
                }
                catch (Exception ex)
                {

                    // An error is recorded only while the call has not returned success.
                    if (!bResult)
                    {

                        // Only the first message for an order number is kept.
                        if (!sendErrors.ContainsKey(eshoporderno)) sendErrors.Add(eshoporderno, ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Saves the shipping fields edited on the page; the picking Post right is required. The
        /// stored status is reloaded, not the page's, so a bill another user has already sent
        /// cannot be overwritten.
        /// </summary>
        public void SaveSendInfo(IHashObject bill)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.EShopGoodsSend_FetchGoods, LimitAction.Post);

            //重新读取单头信息，防止保存时候已经被其他人完成发货
            ulong vchcode = AppUtils.FetchValue<ulong>(bill, "vchcode");
            IHashObject bill1 = BillUtils.LoadSaleBill(dbHelper, vchcode);
            int sendstatus = AppUtils.FetchValue<int>(bill1, "sendstatus");
            AppUtils.CheckError(sendstatus == (int)SendStatus.Sent, "本单据已经由其他人完成发货,不能保存！");

            // A chosen freight company must be usable, and it is remembered as the
            // currentShippingCompany system setting. The freight account is checked only when it
            // is non-zero.
            ulong freightbtypeid = bill.GetValue<ulong>("freightbtypeid");
            if (freightbtypeid != 0)
            {
                BaseInfoChecker baseInfoChecker = new BaseInfoChecker(dbHelper);
                baseInfoChecker.CheckBTypeCanUsed(freightbtypeid, string.Format("不能进行当前操作！", bill["freightbfullname"].ToString()), true);

                ulong freightatypeid = bill.GetValue<ulong>("freightatypeid");
                if (freightatypeid != 0) baseInfoChecker.CheckATypeCanUsed(freightatypeid, "");
                AppUtils.SetSysData(dbHelper, "currentShippingCompany", freightbtypeid.ToString());
            }
            // Writes these eight columns keyed on vchcode; sendstatus is not among them, so saving
            // never changes the stage.
            dbHelper.Update("dlyndx", new string[] { "vchcode", "deliverytype", "freightbtypeid", "sendremark", "freightbillno", "freightfee", "senddate", "weight" }, bill);
        }

        /// <summary>
        /// Marks each listed bill as having its express slip printed, within the current profile,
        /// and then rereads the bill. Only bills whose stored weight is not "0" are returned, each
        /// with freightfee recomputed from its freight company, weight and area; bills with weight
        /// "0" are still marked but are left out of the result.
        /// </summary>
        public IHashObjectList UpdateExpressprinted(HashObjectList list)
        {
            IHashObjectList returnData = new HashObjectList();

            foreach (HashObject item in list)
            {
                dbHelper.AddParameter("@vchcode", item["vchcode"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL("update dlyndx set expressprinted = 1 where profileid=@profileid and vchcode = @vchcode");

                dbHelper.AddParameter("@vchcode", item["vchcode"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObject temp = dbHelper.SelectFirstRow("select vchcode,weight,customerprovince,customercity,customerdistrict,freightbtypeid from dlyndx where profileid=@profileid and vchcode = @vchcode");
                if (temp != null && temp["weight"].ToString() != "0")
                {
                    string freightArea = temp.GetValue<string>("customerprovince") + temp.GetValue<string>("customercity") + temp.GetValue<string>("customerdistrict");
                    if (string.IsNullOrEmpty(freightArea)) freightArea = "";
                    temp["freightfee"] = AppUtils.GetFreightFee(temp.GetValue<ulong>("freightbtypeid"), temp.GetValue<decimal>("weight"), freightArea);
                    returnData.Add(temp);
                }
            }
            return returnData;
        }

        /// <summary>
        /// Fills stockqty on each product item in place and returns the same list. Blank prop
        /// values count as 0. When all three props are 0 the product-level goodsstocks row is read;
        /// otherwise the goodsstocks_detail row matching all three props is read. A missing row
        /// gives 0. Example: prop1 "5" with the other two blank queries the detail table with 5, 0,
        /// 0.
        /// </summary>
        public IHashObjectList GetStockInfo(string stockId, HashObjectList ptypeList)
        {
            string sql = string.Empty;
            foreach (HashObject item in ptypeList)
            {
                sql = string.Empty;
                ulong prop1 = item["prop1"].ToString() == "" ? 0ul : ulong.Parse(item["prop1"].ToString());
                ulong prop2 = item["prop2"].ToString() == "" ? 0ul : ulong.Parse(item["prop2"].ToString());
                ulong prop3 = item["prop3"].ToString() == "" ? 0ul : ulong.Parse(item["prop3"].ToString());
                if (prop1 == 0 && prop2 == 0 && prop3 == 0)
                {
                    sql = @"select qty from goodsstocks
                    where profileid=@profileid and KtypeId=@stockid and ptypeid = @ptypeid";
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@stockid", stockId);
                    dbHelper.AddParameter("@ptypeid", item["ptypeid"]);
                    IHashObject data = dbHelper.SelectFirstRow(sql);
                    if (data == null) item["stockqty"] = 0;
                    else item["stockqty"] = data["qty"];
                }
                else
                {
                    sql = @"select qty from goodsstocks_detail 
                    where profileid=@profileid and KtypeId=@stockid and ptypeid = @ptypeid and prop1=@prop1 and prop2=@prop2 and prop3=@prop3";
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@stockid", stockId);
                    dbHelper.AddParameter("@ptypeid", item["ptypeid"]);
                    dbHelper.AddParameter("@prop1", prop1);
                    dbHelper.AddParameter("@prop2", prop2);
                    dbHelper.AddParameter("@prop3", prop3);
                    IHashObject data = dbHelper.SelectFirstRow(sql);
                    if (data == null) item["stockqty"] = 0;
                    else item["stockqty"] = data["qty"];
                }
            }
            return ptypeList;
        }

        /// <summary>
        /// Checks each vchcode in turn and stops at the first problem. A deleted bill always
        /// throws. A bill with sendstatus 0, which the message calls awaiting picking, throws when
        /// hint is true and otherwise makes the method return false; true means every bill passed.
        /// </summary>
        public bool CheckPrint(string[] vchcodeList, bool hint)
        {
            //验证等待拣货的单据是否可以打印快递单
            foreach (string vchcode in vchcodeList)
            {
                dbHelper.AddParameter("@vchcode", vchcode);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObject data = dbHelper.SelectSingleRow("select sendstatus from dlyndx where vchcode = @vchcode and profileid = @profileid");
                if (data != null)
                {
                    if (int.Parse(data["sendstatus"].ToString()) == 0)
                    {
                        if (hint) throw new Exception("等待拣货的单据不能打印快递单！");
                        else return false;
                    }
                }
                else throw new Exception("单据已经被删除，不能打印！");
            }
            return true;
        }

        /// <summary>
        /// Reads the standard and type columns of one product, restricted to the current profile.
        /// </summary>
        public IHashObject GetPtypeInfo(ulong typeid)
        {
            dbHelper.AddParameter("@typeid", typeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectSingleRow("select standard,type from ptype where id = @typeid and profileid = @profileid");
        }
    }
}
