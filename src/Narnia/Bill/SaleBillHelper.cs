/*
 * Handles sale bills: loading with customer data and an optional sender name, validation, posting,
 * reversal, and the shipping steps of picking, sending and un-sending. Posting depends on dlytype.
 * For 0, an ordinary bill, it checks stock and cost price, then writes stock, price tracks and all
 * accounts in one pass. For 1, an auto-created bill, it checks that totals match and posts sale
 * confirmation and cost carry-over separately. Bills in the shipping flow go through Sale, which
 * writes bill rows and revenue only, then FetchGoods to set the status, then Send, which posts
 * stock and cost. SendRedword reverses a sent bill and re-creates it unsent. Hand-written SQL
 * filters by the current profile id, with parameters added to the shared dbHelper just before each
 * statement.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa;
using Carpa.Utility;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public class SaleBillHelper : GoodsBillHelper
    {
        public SaleBillHelper(DbHelper dbHelper) : base(dbHelper, MTVchType.SaleBill) { }

        protected override IHashObject DoLoad(ulong vchcode)
        {
            var bill = BillUtils.LoadSaleBill(dbHelper, vchcode);
            // Adds customer data onto the loaded bill object in place.
            BillUtils.FillBTypeInfo(dbHelper, bill);
            return bill;
        }

        /// <summary>
        /// 是否读取配送方
        /// </summary>
        public IHashObject DoLoad(ulong vchcode, bool includeSendInfo)
        {
            // Calls the override above, so with includeSendInfo false the result is exactly what
            // DoLoad(vchcode) returns.
            var bill = DoLoad(vchcode);
            if (includeSendInfo)
            {
                var sendid = AppUtils.FetchValue<ulong>(bill, "sendetypeid");
                // A sender id of 0 means no sender, so the name is set to empty without a database
                // lookup.
                if (sendid == 0)
                {
                    bill["sendefullname"] = "";
                } else
                {
                    dbHelper.AddParameter("@id", bill["sendetypeid"]);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // The employee name is looked up only within the current profile.
                    bill["sendefullname"] = dbHelper.ExecuteScalerSQL(@"select fullname from  employee 
                      where id=@id  and profileid=@profileid");
                }
            }

            return bill;
        }

        /// <summary>
        /// After the base draft save, preference and freight backup-book entries are written, typed
        /// as first-account and freight-account respectively.
        /// </summary>
        protected override void DoSaveDraft(IHashObject bill)
        {
            base.DoSaveDraft(bill);
            BillUtils.WriteBakdlyPreference(dbHelper, bill, false, (int)BizBillType.FirstAccount);
            BillUtils.WriteBakdlyFreight(dbHelper, bill, (int)BizBillType.FreightAccount);
        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(dbHelper, "dlysale", GoodsStocksBillType.StockOut, false);
        }

        protected override void DoValidate(IHashObject bill)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            AppUtils.CheckExpireDate(dbHelper);
            BillUtils.CheckInioverOnBillSave(dbHelper);
            CheckInioverDate(bill);
            // The input-employee check runs only for ordinary bills (dlytype 0); auto-created
            // bills skip it.
            if (bill.GetValue<int>("dlytype") == 0)
                CheckInputEType(bill);

            CheckBaseInfos(bill);
            // The received amount must be zero or more; 0 is accepted.
            var recvtotal = Convert.ToDecimal(bill["atypetotal"]); //实际收款
            if (recvtotal < 0)
                throw new Exception("收款金额不能小于0！");

            CheckQtyPriceTotal(bill, "details");
        }

        protected override void DoSave(IHashObject bill)
        {
            // Only 0, an ordinary bill that needs the post right, and 1, an auto-created bill with
            // no right check here, lead to posting.
            var dlytype = bill.GetValue<ulong>("dlytype");
            if (dlytype == 0)
            {
                // The post right is checked only on the ordinary path, before anything is written.
                UserLimitPower.CheckLoginUserPower(LimitName.SaleBill, LimitAction.Post);
                DoSave_CommonBill(bill);
            } else if (dlytype == 1)
            {
                DoSave_AutoCreateBill(bill);
            }

            // 过账时检查产品状态
            CheckPTypes(Check_bill, "details");
        }

        private void DoSave_CommonBill(IHashObject bill)
        {
            GoodsBillPostChecker checker = new GoodsBillPostChecker(dbHelper, this);

            //0 强制检查零售单负负库存
            checker.CheckNegStock(bill, 0);
            checker.CheckInputCostPrice(bill, 1);

            var total = Convert.ToDecimal(bill["total"]);           //应收总金额
            var recvtotal = Convert.ToDecimal(bill["atypetotal"]);  //实际收款
            var btypeid = DbHelper.ParseCuid(bill["btypeid"]);

            // Order matters: the index is prepared before the stock post, and WriteDlyndx runs
            // only after the accounts have been booked.
            BillUtils.PrepareDlyndx(dbHelper, bill, VCHTYPE);

            // Marked as sent (100, the last value in GetSendStatusList) because this path posts
            // stock at once instead of through Send.
            bill["sendstatus"] = 100;
            // Returns the cost of the goods moved, which ModifyAccount uses for the cost and stock
            // entries.
            var costTotal_all = DoCreateStockPoster().Post(bill);

            WritePriceAndDiscountTrack(bill);

            BillUtils.IncreaseOrderToQty(dbHelper, bill, "dlysale");
            // One poster books cost, revenue, receipt, receivable, tax and preference, and freight
            // as well outside G3.
            ModifyAccount(bill, total, recvtotal, costTotal_all);
            BillUtils.WriteDlyndx(dbHelper, bill);
            //写入会员卡消费信息
            BillUtils.ModifyVIPCardInfo(dbHelper, bill, false);
            //写入销售结算单
            BillUtils.WriteGatheringDly_BizBill(dbHelper, bill, 1, false);

            BillUtils.WriteFreightGatheringDly_BizBill(dbHelper, bill);

            // 过账时检查产品状态
            CheckPTypes(Check_bill, "details");

        }

        /// <summary>
        /// 供网店使用
        /// </summary>
        /// <param name="bill"></param>
        private void DoSave_AutoCreateBill(IHashObject bill)
        {
            // The header total must equal the sum of the line totals before anything is written.
            CheckTotal(bill);

            var total = Convert.ToDecimal(bill["total"]);           //应收总金额
            var recvtotal = Convert.ToDecimal(bill["atypetotal"]);  //实际收款
            var btypeid = DbHelper.ParseCuid(bill["btypeid"]);

            BillUtils.PrepareDlyndx(dbHelper, bill, VCHTYPE);

            bill["sendstatus"] = 100;
            var costTotal_all = DoCreateStockPoster().Post(bill);

            WritePriceAndDiscountTrack(bill);

            BillUtils.IncreaseOrderToQty(dbHelper, bill, "dlysale");
            // Revenue and cost go through two separate posters, the same pair used by Sale and by
            // Send in the shipping flow.
            ModifyAccount_ConfirmSale(bill, total, recvtotal);
            ModifyAccount_CarryGoodsCost(bill, costTotal_all);
            BillUtils.WriteDlyndx(dbHelper, bill);
            //写入会员卡消费信息
            BillUtils.ModifyVIPCardInfo(dbHelper, bill, false);
            //写入销售结算单
            BillUtils.WriteGatheringDly_BizBill(dbHelper, bill, 1, false);
        }

        /// <summary>
        /// 检查单据金额，防止js 计算出现问题
        /// </summary>
        /// <param name="bill"></param>
        private void CheckTotal(IHashObject bill)
        {
            var billTotal = bill.GetValue<decimal>("total");
            decimal sum = 0m;
            // Example: lines of 40 and 60 pass only if the header total is exactly 100; no
            // rounding tolerance is applied.
            foreach (IHashObject row in (IList)bill["details"])
            {
                sum += row.GetValue<decimal>("total");
            }

            if (billTotal != sum)
            {
                throw new Exception("数据异常，单据金额与明细金额不符，请重新查询再操作或者联系任我行软件公司！");
            }
        }

        protected override ulong DoRedword(ulong vchcode)
        {
            // Loaded before the reversal so that dlytype and the details are still available for
            // the VIP and order updates that follow.
            var oldbill = Load(vchcode, true);
            int dlytype = oldbill.GetValue<int>("dlytype");
            //红冲单据
            var redwordid = base.DoRedword(vchcode);
            //写入会员信息
            BillUtils.ModifyVIPCardInfo(dbHelper, oldbill, true);

            //批发单可以无限红冲
            BillUtils.DecreaseOrderToQty(dbHelper, oldbill);

            //零售单需要修改dlyndx_eshoporder_send
            if (dlytype == 1)
            {
                // The shop order is matched by createdVchcode equal to this sale bill's vchcode.
                var eShopOrder = LoadDlyndxEShopOrder(vchcode);
                // A bill the sale desktop made straight from a trade has no shop order to discard.
                if (eShopOrder == null) return redwordid;
                // A nonzero gatheringvchcode means the shop order is already settled, and that
                // stops the reversal with an exception.
                if (eShopOrder.GetValue<ulong>("gatheringvchcode") != 0)
                    throw new Exception(string.Format("对应的网店订单【{0}】已经结算，不允许红冲！", eShopOrder["number"]));
                if (eShopOrder.GetValue<bool>("freightfeesettled"))
                    throw new Exception(string.Format("对应的网店订单【{0}】已经结算运费，不允许红冲！", eShopOrder["number"]));

                // The direct cast needs vchcode to be stored as a boxed ulong; any other stored
                // type throws InvalidCastException.
                ulong eshoporder_oldvchcode = (ulong)eShopOrder["vchcode"];
                DiscardEShopOrder(eshoporder_oldvchcode);
            }
            return redwordid;
        }

        /// <summary>
        /// 弃用网店订单
        /// </summary>
        /// <param name="eshoporder_oldvchcode"></param>
        private void DiscardEShopOrder(ulong eshoporder_oldvchcode)
        {
            // First the order itself is flagged as discarded by its vchcode; then every order
            // merged into it (mergedVchcode) gets the same flag and remark.
            IHashObject sendOrder = new HashObject();
            sendOrder["vchcode"] = eshoporder_oldvchcode;
            sendOrder["discarded"] = true;
            sendOrder["discardRemark"] = "销售单红冲";
            dbHelper.Update("dlyndx_eshoporder_send", "vchcode", sendOrder);

            string sql = @"UPDATE dlyndx_eshoporder_send SET discarded=1,discardRemark='销售单红冲' 
                           WHERE mergedVchcode=@mergedVchcode and profileid=@profileid";
            dbHelper.AddParameter("@mergedVchcode", eshoporder_oldvchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(sql);
        }

        /// <summary>
        /// 读取对应网店订单
        /// </summary>
        private IHashObject LoadDlyndxEShopOrder(ulong saleBillVchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", saleBillVchcode);
            return dbHelper.SelectSingleRow("select * from dlyndx_eshoporder_send where profileid=@profileid and createdVchcode=@vchcode");
        }

        /// <summary>
        /// 发货
        /// </summary>
        public void Sale(IHashObject bill)
        {
            //判断单据是否已经发货。只有状态为0的单据才可以发货
            int sendstatus = AppUtils.FetchValue<int>(bill, "sendstatus");
            // CheckError fails when its condition is true, so any status above 0 is rejected.
            AppUtils.CheckError(sendstatus > 0, "发货状态必须为0！");

            DoSale(bill);
        }

        private void DoSale(IHashObject bill)
        {
            // The summary and shop product names are filled in before the bill rows are written,
            // so they are stored with the bill.
            AutoCreateSummary(bill);
            PrepareEShopPfullnames(bill);
            var total = Convert.ToDecimal(bill["total"]);           //应收总金额
            var recvtotal = Convert.ToDecimal(bill["atypetotal"]);  //实际收款
            var btypeid = DbHelper.ParseCuid(bill["btypeid"]);

            BillUtils.PrepareDlyndx(dbHelper, bill, VCHTYPE);

            // WriteDlyOnly leaves stock untouched and its return value is ignored; stock and cost
            // are booked later in DoSend.
            DoCreateStockPoster().Post(bill, GoodsStocksPostType.WriteDlyOnly);
            WritePriceAndDiscountTrack(bill);
            ModifyAccount_ConfirmSale(bill, total, recvtotal);
            BillUtils.WriteDlyndx(dbHelper, bill);
        }

        /// <summary>
        /// 点击【开始拣货】或【配货完成】按钮
        /// 更改发货单状态：0:等待分拣 /100:配货完成
        /// </summary>
        public void FetchGoods(IHashObject bill, int sendstatus)
        {
            var vchcode = AppUtils.FetchValue<ulong>(bill, "vchcode");

            // Only vchcode, sendstatus and senddate are written, and senddate becomes today on
            // every call.
            bill["sendstatus"] = sendstatus;
            bill["senddate"] = DateTime.Today;
            dbHelper.Update("dlyndx", new string[] { "vchcode", "sendstatus", "senddate" }, bill);
        }

        /// <summary>
        /// 恢复等待分拣
        /// 如果不用清理物流信息，有bug
        /// </summary>
        public void FetchGoodsRedword(IHashObject bill)
        {
            var vchcode = AppUtils.FetchValue<ulong>(bill, "vchcode");

            // Status, ship date and every freight and label field go back to defaults, so a later
            // Send starts from empty logistics data.
            bill["sendstatus"] = 0;
            bill["senddate"] = null;
            bill["freightbtypeid"] = 0;
            bill["freightbillno"] = "";
            bill["freightfee"] = 0;
            bill["expressprinted"] = 0;
            bill["weight"] = 0;
            dbHelper.Update("dlyndx", new string[] { "vchcode", "sendstatus", "senddate", "freightbtypeid", "freightbillno", "freightfee", "expressprinted", "weight" }, bill);
        }

        /// <summary>
        /// 更改发货单状态：等待发货->已发货
        /// </summary>
        public void Send(IHashObject bill)
        {
            //判断当前发货单只有状态为：配货完成，才能发货
            ulong vchcode = AppUtils.FetchValue<ulong>(bill, "vchcode");
            // The status is read from the database, not from the passed bill. Only values other
            // than 0 and 100, for example 1, 5 or 10 from GetSendStatusList, may go on to DoSend.
            int sendstatus = GetSendStatus(vchcode);
            AppUtils.CheckError(sendstatus == 0, "该单据发货状态目前为【等待发货】，尚未开始拣货，不能发货！");
            AppUtils.CheckError(sendstatus == 100, "该单据已经发货完成，不能重复发货！");
            DoSend(bill);
        }

        private void DoSend(IHashObject bill)
        {
            ulong vchcode = AppUtils.FetchValue<ulong>(bill, "vchcode");

            bill["sendstatus"] = 100;
            // The sender always becomes the logged-in user, replacing any value passed in the
            // bill.
            bill["sendetypeid"] = AppUtils.GetLoginUserId();
            // Shipping fields from the bill are saved first; then StockAndUpdateDly posts stock,
            // and its cost total is booked by ModifyAccount_CarryGoodsCost.
            dbHelper.Update("dlyndx", new string[] { "vchcode", "deliverytype", "freightbtypeid", "freightbillno", "sendstatus", "freightfee", "senddate", "sendetypeid", "sendremark", "postno" }, bill);

            var costTotal_all = DoCreateStockPoster().Post(bill, GoodsStocksPostType.StockAndUpdateDly);
            ModifyAccount_CarryGoodsCost(bill, costTotal_all);
        }

        /// <summary>
        /// 已发货的销售单转成未发货的
        /// </summary>
        public ulong SendRedword(ulong vchcode)
        {
            //备份，用于复制
            var bill = Load(vchcode, true);
            //红冲单据
            Redword(vchcode);

            //产生新单据
            //新单据明细的成本价需要置为0
            ulong newvchcode = DbHelper.NewCuid();
            // The copy gets a new id and status 0 so that Sale accepts it, and the cost on every
            // detail line is cleared.
            bill["vchcode"] = newvchcode;
            bill["sendstatus"] = 0;
            foreach (IDictionary<string, object> item in (IList)bill["details"])
            {
                item["costprice"] = 0;
                item["costtotal"] = 0;
            }

            // Sale writes bill rows and revenue only, so the new bill's stock and cost wait for a
            // later Send.
            Sale(bill);

            return newvchcode;
        }

        private void PrepareEShopPfullnames(IHashObject bill)
        {
            // Compared as text, so a stored numeric 0 also matches; bills with another createtype
            // keep their existing shop names.
            if (bill["createtype"].ToString() == "0")
            {
                foreach (IDictionary<string, object> item in (IList)bill["details"])
                {
                    item["eshoppfullname"] = item["pfullname"];
                }
            }
        }

        /// <summary>
        /// 写入价格跟踪/优惠跟踪账
        /// </summary>
        private void WritePriceAndDiscountTrack(IHashObject bill)
        {
            // The three user settings are read once per bill, not once per line; each enabled
            // setting then writes using assdpprice or discount.
            var btypeid = DbHelper.ParseCuid(bill["btypeid"]);
            var autoModifyPrePricceWhenSale = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AutoModifyPrePricceWhenSale);
            var pricetrackEnable = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerPriceTrack);
            var discounttrackEnable = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerDiscountTrack);
            foreach (IHashObject row in (IList)bill["details"])
            {
                var ptypeid = DbHelper.ParseCuid(row["ptypeid"]);
                var assdpprice = Convert.ToDecimal(row["assdpprice"]);
                var dpprice = Convert.ToDecimal(row["dpprice"]);
                var discount = Convert.ToDecimal(row["discount"]);
                var pstatus = row.GetValue<bool>("pstatus");
                int unit = AppUtils.FetchValue<int>(row, "unit");
                var hasPromotion = AppUtils.FetchValue<ulong>(row, "promovchcode") != 0;
                // Lines with pstatus set are skipped entirely, as are lines linked to a promotion
                // voucher.
                if (pstatus)
                    continue;
                // 1  促销产品不处理
                if (hasPromotion)
                    continue;

                // 2  写入价格追踪账
                if (pricetrackEnable)
                    BillUtils.WriteSalePriceTrack(dbHelper, ptypeid, btypeid, assdpprice, unit);
                // 3  根据销售价格修改建议零售价格
                if (autoModifyPrePricceWhenSale)
                    BillUtils.ModifyPrePrice(dbHelper, ptypeid, assdpprice, unit);
                // 4  写入优惠跟踪账
                if (discounttrackEnable)
                    BillUtils.WriteSaleDiscountTrack(dbHelper, ptypeid, btypeid, discount, unit);
            }
        }

        public int GetSendStatus(ulong vchcode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            // Send and DoSend rely on this value to decide whether shipping is allowed.
            return dbHelper.ExecuteIntSQL(@"select sendstatus from dlyndx where profileid=@profileid and vchcode=@vchcode");
        }

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "销售【@pfullname】等给【@bfullname】:@efullname";
        }

        /// <summary>
        /// 确认销售成功
        /// </summary>
        private void ModifyAccount_ConfirmSale(IHashObject bill, decimal total, decimal recvtotal)
        {
            ulong atypeid = AppUtils.FetchValue<ulong>(bill, "atypeid");
            string atypetypeid = AppUtils.FetchValue<string>(bill, "atypetypeid");
            var freightatypetotal = AppUtils.FetchValue<decimal>(bill, "freightatypetotal");
            var mallfee = AppUtils.FetchValue<decimal>(bill, "mallfee");
            // Receivable equals the goods total plus freight charged, less the mall fee and the
            // amount received; for example, 100 + 10 - 3 - 0 gives 107.
            var remaintotal = total + freightatypetotal - mallfee - recvtotal;

            // With remaintotal as defined above, the receipt, the receivable and the mall fee
            // together equal the goods total plus the freight charged.
            AccountPoster poster = new AccountPoster(dbHelper);
            //应收销售款
            poster.PrepareDlya(bill, "0000300001", total);
            //实收销售款
            poster.PrepareDlya(bill, atypeid, atypetypeid, recvtotal);
            //应收账款
            poster.PrepareDlya(bill, "0000100005", remaintotal);
            //应收运费款
            poster.PrepareDlya(bill, "000030000300004", freightatypetotal);
            //应收代收费
            poster.PrepareDlya(bill, "000040000300005", mallfee);
            poster.Post();
        }

        /// <summary>
        /// 结转商品成本
        /// </summary>
        private void ModifyAccount_CarryGoodsCost(IHashObject bill, decimal costTotal_all)
        {
            // Cost carry-over books cost and an equal negative stock entry; a cost of 60 gives +60
            // and -60.
            AccountPoster poster = new AccountPoster(dbHelper);
            //营业成本
            poster.PrepareDlya(bill, "0000400001", costTotal_all);
            //商品库存
            poster.PrepareDlya(bill, "0000100001", -costTotal_all);
            poster.Post();
        }

        /// <summary>
        /// 修改财务账
        /// </summary>
        private void ModifyAccount(IHashObject bill, decimal total, decimal recvtotal, decimal costTotal_all)
        {
            ulong atypeid = DbHelper.ParseCuid(bill["atypeid"]);
            string atypetypeid = (string)bill["atypetypeid"];           //实收账户
            // Math.Abs makes tax and tptotal positive even when the line sums are negative.
            decimal taxtotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "taxtotal"));   //税费
            decimal tptotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "tptotal"));
            var preference = AppUtils.FetchValue<decimal>(bill, "preference");
            var freightatypeid = DbHelper.ParseCuid(bill["freightatypeid"]);        //代垫运费账户
            var freightatypetypeid = (string)bill["freightatypetypeid"];
            var freightfee = Convert.ToDecimal(bill["freightfee"]);         //运费
            var freightatypetotal = Convert.ToDecimal(bill["freightatypetotal"]);
            // The unpaid freight is stored back on the bill; a fee of 10 with 4 paid gives 6.
            bill["freightfee_remain"] = freightfee - freightatypetotal;

            AccountPoster poster = new AccountPoster(dbHelper);

            //6  借：营业成本
            poster.PrepareDlya(bill, "0000400001", costTotal_all);	//成本
            //7  贷：商品库存
            poster.PrepareDlya(bill, "0000100001", -costTotal_all);  //成本

            poster.PrepareDlya(bill, "0000300001", tptotal);

            //1  借：实收账户
            poster.PrepareDlya(bill, atypeid, atypetypeid, recvtotal);
            //2  借：应收账款
            poster.PrepareDlya(bill, "0000100005", total - recvtotal - preference);

            //3   借：应交税费
            poster.PrepareDlya(bill, "0000200004", taxtotal);

            // The receivable above is reduced by this same preference; for example, total 100,
            // received 70 and preference 5 leave 25 receivable.
            poster.PrepareDlya(bill, "000040000300003", preference);

            //挂客户账，给根据往来单位查销售明细使用
            //借：基本科目
            //贷：应收账款（客户）
            if (ProductController.Product != Product.G3)
            {
                //销售运费
                poster.PrepareSecondAcountDlya(bill, "0000200001", freightfee - freightatypetotal, "freightbtypeid");
                // Skipped for the G3 product. The paid freight leaves the freight account as a
                // negative amount and the full fee is booked as receivable freight, each keyed by
                // freightbtypeid.
                poster.PrepareSecondAcountDlya(bill, freightatypeid, freightatypetypeid,
                    -freightatypetotal, "",
                    "freightbtypeid");
                //应收代垫运费
                poster.PrepareSecondAcountDlya(bill, "000040000300004", freightfee, "freightbtypeid",
                    string.Format("销售单【{0}】运费", bill["number"].ToString()));
            }

            poster.Post();
        }

        /// <summary>
        /// 获得商品信息
        /// </summary>
        public IHashObject GetGoodsInfo(ulong ptypeid, string pfullname, int ucode, ulong btypeid, ulong ktypeid)
        {
            // The base product info is loaded with customer, store and unit, so any later price
            // lookups see the same context.
            IHashObject param = new HashObject();
            param["ptypeid"] = ptypeid;
            param["btypeid"] = btypeid;
            param["ktypeid"] = ktypeid;
            param["ucode"] = ucode;
            var baseinfo = GetBaseInfo("ptype", param);
            //促销 
            baseinfo["promovchcode"] = 0ul;
            baseinfo["promoprice"] = 0ul;
            //根据促销设置修改零售价
            var promo = Assistant.Promotion.PromotionBillUtils.GetPromoSaleInfo(dbHelper, ptypeid, ucode, btypeid, ktypeid);
            // The promotion fields stay 0 unless a matching promotion is found for this product,
            // unit, customer and store.
            if (promo != null)
            {
                baseinfo["promovchcode"] = promo["vchcode"];
                baseinfo["promoprice"] = promo["promoprice"];
            }

            return baseinfo;
        }

        #region override methods
        protected override IHashObject DoNew()
        {
            var bill = base.DoNew();

            // New bills start as ordinary (dlytype 0) with createtype 0 and a zero mall fee; the
            // freight amounts are null rather than 0 until they are entered.
            bill["dlytype"] = 0;
            bill["freighttype"] = 0;
            bill["deliverytype"] = 0;
            bill["customerfreightfee"] = null;
            bill["freightfee"] = null;
            bill["createtype"] = 0;
            bill["mallfee"] = 0;
            bill["freightatypetotal"] = null;
            return bill;
        }
        #endregion

        public void ModifySendStatus(ulong vchcode, int status)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@status", status);
            // Only rows with vchtype 11 change, and the new status is written without any check
            // against the current one.
            dbHelper.ExecuteNonQuerySQL(@"update dlyndx set sendstatus=@status  
                   where profileid=@profileid and vchcode=@vchcode and vchtype=11");
        }

        private List<int> GetSendStatusList()
        {
            // Fixed status order used by GetPrevSendStatus.
            return new List<int>() { 0, 1, 5, 10, 100 };
        }

        /// <summary>
        /// 当前状态的上一个状态
        /// </summary>
        private int GetPrevSendStatus(int status)
        {
            List<int> list = GetSendStatusList();
            // Example: status 10 gives 5, and status 0 sits at index 0 and returns -1.
            int index = list.IndexOf(status);
            index--;
            if (index == -1)
                return -1;
            else
                return list[index];
        }

    }


}
