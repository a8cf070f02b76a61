/*
 * Goods bill helper for an exchange bill with separate outDetails and inDetails lists, stored
 * through dlybuy_outin. Loading negates the stored preference and, for drafts with a nonzero
 * btypeid, computes how much may still be exchanged. Saving asks for confirmation when the
 * outgoing total exceeds that allowance, then checks stock and cost input and posts stock out and
 * in. Account entries are then posted from the resulting cost totals. The allowance comes from the
 * btype's changeDay and changeRate and from recent sales and exchanges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Services;
using Carpa.Web.Script;
using System.Linq;

namespace Narnia.Bill
{
    public class StockChangeBillPageHelper : GoodsBillHelper
    {
        public StockChangeBillPageHelper(DbHelper dbHelper)
            : base(dbHelper, 143)
        {
        }
        protected override IHashObject DoLoad(ulong vchcode)
        {
            IHashObject bill = BillUtils.Load(dbHelper, vchcode, "dlybuy_outin");
            // The loaded preference is negated. allowChangeTotal stays 0 unless the bill is a
            // draft with a nonzero btypeid, so non-draft bills always load with 0.
            bill["preference"] = -AppUtils.FetchValue<decimal>(bill, "preference");
            decimal allowChangeTotal = 0;
            if (AppUtils.FetchValue<bool>(bill, "draft"))
            {
                var id = AppUtils.FetchValue<UInt64>(bill, "btypeid");
                if (id != 0)
                    allowChangeTotal = GetAllowChangeTotal(id);
            }
            bill["allowChangeTotal"] = allowChangeTotal;
            return bill;
        }

        protected override GoodsStocksPoster DoCreateStockPoster()
        {
            return new GoodsStocksPoster(dbHelper, "dlybuy_outin", GoodsStocksBillType.StockOutIn, false);
        }

        /// <summary>
        /// details is pointed at outDetails only for the base call and reset to null afterwards, so
        /// the summary is built from the outgoing lines.
        /// </summary>
        protected override void DoAutoCreateSummary_PTypeBill(IHashObject bill, string template)
        {
            bill["details"] = bill["outDetails"];
            base.DoAutoCreateSummary_PTypeBill(bill, template);
            bill["details"] = null;
        }
        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "向【@bfullname】换出【@pfullname】等:@efullname";
        }

        /// <summary>
        /// Order: post right, allowance check, then the negative-stock and cost-price checks on
        /// outDetails, and the header write. Next inDetails are marked to take tpprice and tptotal
        /// as input cost. Stock posting, account posting with the returned cost totals and the
        /// gathering entry follow, with CheckPTypes on both lists last.
        /// </summary>
        protected override void DoSave(IHashObject bill)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.StockChangeBill, LimitAction.Post);
            CheckAllowChangeTotal(bill, 0);

            // 检查库存是否足够。
            GoodsBillPostChecker checker = new GoodsBillPostChecker(dbHelper, this);
            checker.CheckNegStock(bill, "outDetails", "ktypeid", 1);
            checker.CheckInputCostPrice(bill, "outDetails", "ktypeid", 2);

            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);
            foreach (IDictionary<string, object> detail in (IList)bill["inDetails"])
            {
                detail["needinputcostprice"] = true;
                detail["inputcostprice"] = detail["tpprice"];
                detail["inputcosttotal"] = detail["tptotal"];
            }
            CostTotals costTotals = DoCreateStockPoster().PostOutIn(bill);
            ModifyAccount(bill, costTotals.TotalOut, costTotals.TotalIn);
            BillUtils.WriteGatheringDly_BizBill(dbHelper, bill, (int)BizBillType.FirstAccount, true);
            CheckPTypes(Check_bill, "inDetails");
            CheckPTypes(Check_bill, "outDetails");
        }

        /// <summary>
        /// 检查换货金额是否超过允许换货金额
        /// </summary>
        /// <param name="bill"></param>
        private void CheckAllowChangeTotal(IHashObject bill, int expectedCheckIndex)
        {
            // Runs only while CheckIndex is not above expectedCheckIndex, and bumps the index
            // first, so once the index has passed 0 the check is skipped. Example: an allowance of
            // 500 and outgoing lines of -300 each sum to -600, giving totalOut 600, so a
            // confirmation is thrown.
            if (CheckIndex > expectedCheckIndex)
                return;
            AddCheckIndex();

            var id = AppUtils.FetchValue<UInt64>(bill, "btypeid");
            decimal allowChangeTotal = GetAllowChangeTotal(id);
            decimal totalOut = Math.Abs(BillUtils.GetBillDetailsSum(bill, "outDetails", "total"));
            if (totalOut > allowChangeTotal)
                throw CreateConfirm("换货金额超过允许换货金额！是否继续操作？");
        }

        /// <summary>
        /// Detail sums are taken with Math.Abs, so their stored sign does not matter. outTotal and
        /// inTotal are the cost totals returned by stock posting.
        /// </summary>
        private void ModifyAccount(IHashObject bill, decimal outTotal, decimal inTotal)
        {
            // 现金
            ulong aTypeId = DbHelper.ParseCuid(bill["atypeid"]);
            string aTypeTypeId = (string)bill["atypetypeid"];
            decimal aTypeTotal = Convert.ToDecimal(bill["atypetotal"]);
            // 进项税额
            decimal inTaxTotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "inDetails", "taxtotal"));
            // 销项税额
            decimal outTaxTotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "outDetails", "taxtotal"));
            decimal inTotal2 = Math.Abs(BillUtils.GetBillDetailsSum(bill, "inDetails", "total"));
            decimal outTotal2 = Math.Abs(BillUtils.GetBillDetailsSum(bill, "outDetails", "total"));
            // 要退补的营业成本
            decimal tpCostTotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "outDetails", "tptotal"));
            //  退补款
            decimal preference = AppUtils.FetchValue<decimal>(bill, "preference");

            AccountPoster poster = new AccountPoster(dbHelper);
            poster.PrepareDlya(bill, "0000100001", inTotal - outTotal, "ktypeid2");
            poster.PrepareDlya(bill, aTypeId, aTypeTypeId, -aTypeTotal);   // 现金

            // Example: incoming total 300, outgoing 200, cash 50 and preference 10 give 300 - 200
            // - 50 - 10 = 40 on this entry.
            poster.PrepareDlya(bill, "0000200001", inTotal2 - outTotal2 - aTypeTotal - preference);
            // With an outgoing tptotal of 180 and an outgoing cost of 150, this entry gets 30.
            poster.PrepareDlya(bill, "000030000200004", tpCostTotal - outTotal);
            poster.PrepareDlya(bill, "0000200004"/*进项税额*/, outTaxTotal - inTaxTotal);
            poster.PrepareDlya(bill, "000040000300003"/*其他收入*/, -preference);
            poster.Post();
        }

        /// <summary>
        /// A draft replaces any earlier saved draft: the status is checked and the old draft
        /// deleted first. Then the header is written, followed by bakdly rows for outgoing lines,
        /// for incoming lines as StockIn, for the cash total and for the preference.
        /// </summary>
        protected override void DoSaveDraft(IHashObject bill)
        {
            CheckDraftStatus(bill);
            DeleteSavedDraft(bill);
            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);
            WriteBakdly(bill, "outDetails");
            WriteBakdly(bill, "inDetails", (int)StockIoType.StockIn);
            WriteATypeTotal(bill, 2);
            BillUtils.WriteBakdlyPreference(dbHelper, bill, true, 3);
        }

        protected override IHashObject DoNew()
        {
            IHashObject bill = base.DoNew();
            bill["vchcode"] = "0";
            bill["vchtype"] = VCHTYPE;
            bill["canmodify"] = true;
            bill["type"] = 0;
            bill["outDetails"] = new ArrayList();
            bill["inDetails"] = new ArrayList();
            bill["allowChangeTotal"] = 0;
            bill["ktypeid2"] = bill["ktypeid"];
            bill["kfullname2"] = bill["kfullname"];
            return bill;
        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
            CheckQtyPriceTotal(bill, "inDetails");
        }

        /// <summary>
        /// Allowance = max(sales over the last changeDay days × changeRate / 100 − exchanges in
        /// that window, 0), rounded to 2 places. Example: with changeRate 10 and sales of 5000,
        /// exchanges of 200 give 500 − 200 = 300, and exchanges of 700 give 0. Sales are vchtype 34
        /// and 6, and exchanges are vchtype 143 with usedtype 0, both read from dlybuy.
        /// </summary>
        public decimal GetAllowChangeTotal(ulong btypeid)
        {
            this.dbHelper.AddParameter("@id", btypeid);
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject btype = this.dbHelper.SelectSingleRow("select changeDay, changeRate from btype where id=@id");
            int changeDay = AppUtils.FetchValue<int>(btype, "changeday");
            int changeRate = AppUtils.FetchValue<int>(btype, "changerate");

            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.AddParameter("@btypeid", btypeid);
            this.dbHelper.AddParameter("@startdate", DateTime.Today.AddDays(-changeDay));
            this.dbHelper.AddParameter("@enddate", DateTime.Today);
            decimal saleTotal = Convert.ToDecimal(
                this.dbHelper.ExecuteScalerSQL(@"select ifnull(sum(total), 0) from dlybuy 
              where btypeid=@btypeid and profileid=@profileid and 
                    vchtype in (34,6) and date between @startdate and @enddate")
                    );

            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.AddParameter("@btypeid", btypeid);
            this.dbHelper.AddParameter("@startdate", DateTime.Today.AddDays(-changeDay));
            this.dbHelper.AddParameter("@enddate", DateTime.Today);
            decimal changeTotal = Convert.ToDecimal(
                this.dbHelper.ExecuteScalerSQL(@"select ifnull(sum(-total), 0) from dlybuy 
              where btypeid=@btypeid and profileid=@profileid and usedtype=0 and 
                    vchtype=143 and date between @startdate and @enddate")
                    );

            decimal allowChangeTotal = Math.Max(saleTotal * changeRate / 100 - changeTotal, 0);
            return AppUtils.Round(allowChangeTotal, 2);
        }
    }
}
