/*
 * Saves, validates, loads and reverses sales-return bills on top of GoodsBillHelper. A full save
 * writes the bill index and posts the returned goods into stock. It uses the cost total from that
 * stock posting to build the account entries, then updates VIP card data and the gathering record.
 * A draft save only adds a preference record after the base draft save. Reversal lets the base
 * class reverse the bill first, then reloads it to adjust the VIP card data.
 */
using System;
using System.Web;

using Carpa.Web.Script;
using Carpa.Data.Linq;
using Carpa.Data.Linq.Mapping;
using Narnia.Common;

namespace Narnia.Bill
{
    public class SaleBackBillHelper : GoodsBillHelper
    {
        public SaleBackBillHelper(DbHelper dbHelper)
            : base(dbHelper, 45)
        { }

        protected override void DoSaveDraft(IHashObject bill)
        {
            base.DoSaveDraft(bill);
            BillUtils.WriteBakdlyPreference(dbHelper, bill, true, (int)BizBillType.FirstAccount);
        }

        protected override Narnia.Bill.GoodsStocksPoster DoCreateStockPoster()
        {
            // The stock poster works on dlysale as a stock-in, so the goods on a return are added
            // back to stock.
            return new GoodsStocksPoster(dbHelper, "dlysale", GoodsStocksBillType.StockIn, false, true);
        }

        protected override void DoValidate(IHashObject bill)
        {
            base.DoValidate(bill);
            var paytotal = Convert.ToDecimal(bill["atypetotal"]);
            // Only the payment amount is range-checked here: zero passes, and a negative value
            // aborts validation before the detail quantities, prices and totals are checked.
            if (paytotal < 0) throw new Exception("付款金额不能小于0！");
            CheckQtyPriceTotal(bill, "details");
        }

        protected override void DoSave(IHashObject bill)
        {
            var dlytype = bill.GetValue<ulong>("dlytype");
            // A dlytype of 0 requires the post right and a cost-price check on the details; any
            // other dlytype skips both.
            if (dlytype == 0)
            {
                UserLimitPower.CheckLoginUserPower(LimitName.SaleBackBill, LimitAction.Post);

                var billChecker = new GoodsBillPostChecker(dbHelper, this);
                billChecker.CheckInputCostPrice(bill, 0);
            }

            // total is taken as an absolute value, so a bill whose total is stored as negative
            // still gives a positive amount to the account entries.
            var total = Math.Abs(Convert.ToDecimal(bill["total"]));
            var paytotal = Convert.ToDecimal(bill["atypetotal"]);

            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);
            // Stock must be posted before the accounts, because ModifyAccount needs the cost total
            // that the stock poster returns.
            var costTotal_all = DoCreateStockPoster().Post(bill);
            ModifyAccount(bill, total, paytotal, costTotal_all);
            BillUtils.ModifyVIPCardInfo(dbHelper, bill, false);
            BillUtils.WriteGatheringDly_BizBill(dbHelper, bill, 1, true);
            CheckPTypes(Check_bill, "details");
        }

        protected override ulong DoRedword(ulong vchcode)
        {
            var ret = base.DoRedword(vchcode);
            // The bill is reloaded after the base reversal and passed to ModifyVIPCardInfo with
            // true, where DoSave passes false.
            var bill = Load(vchcode);

            BillUtils.ModifyVIPCardInfo(dbHelper, bill, true);

            return ret;
        }

        protected override IHashObject DoLoad(ulong vchcode)
        {
            var bill = BillUtils.LoadSaleBill(dbHelper, vchcode);
            // Preference is sign-flipped on every load, so callers see the opposite sign of the
            // stored value.
            bill["preference"] = -bill.FetchValue<decimal>("preference");
            return bill;
        }

        protected override string DoGetSummaryTemplate(IHashObject bill)
        {
            return "【@bfullname】销售退货【@pfullname】等:@efullname";
        }



        /// <summary>
        /// Entries are prepared one by one and committed by the single Post call at the end. The
        /// two cost entries carry opposite signs of the same cost total. The entry on account
        /// 0000100005 is whatever remains after payment, preference and mall fee: total 100, paid
        /// 60, preference 5 and mall fee 0 give -(100-60-5-0) = -35. The mall fee reduces that
        /// remainder on every product but gets its own entry only on T5.
        /// </summary>
        private void ModifyAccount(IHashObject bill, decimal total, decimal paytotal, decimal costTotal_all)
        {
            var atypeid = DbHelper.ParseCuid(bill["atypeid"]);
            var atypetypeid = (string)bill["atypetypeid"];
            var taxtotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "taxtotal"));
            var ptstotal = Math.Abs(BillUtils.GetBillDetailsSum(bill, "tptotal"));
            var preference = bill.FetchValue<decimal>("preference");
            var mallfee = bill.FetchValue<decimal>("mallfee");

            var poster = new AccountPoster(dbHelper);
            poster.PrepareDlya(bill, "0000400001", -costTotal_all);
            poster.PrepareDlya(bill, "0000100001", costTotal_all);

            poster.PrepareDlya(bill, "0000300001", -ptstotal);

            poster.PrepareDlya(bill, atypeid, atypetypeid, -paytotal);
            poster.PrepareDlya(bill, "0000100005", -(total - paytotal - preference - mallfee));
            poster.PrepareDlya(bill, "0000200004", -taxtotal);

            poster.PrepareDlya(bill, "000040000300003", -preference);
            if (ProductController.Product == Product.T5)
                poster.PrepareDlya(bill, "000040000300005", -mallfee);
            poster.Post();
        }
    }
}
