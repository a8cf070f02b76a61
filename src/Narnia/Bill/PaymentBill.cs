/*
 * Wires the payment-bill page to PaymentBill_AccountBillHelper, which the base classes drive
 * through its overrides. The helper passes 66 to the base constructor. For a draft or a posted
 * bill alike, it writes one negative row per detail account and one negative row for the summed
 * payable. In bill balance mode it also records settlement rows, which DeleteDraft and Redword
 * remove after the base work.
 */
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.Bill
{
    /// <summary>
    /// 付款单: money paid to a supplier; the mirror of the receipt (GatheringBill).
    /// </summary>
    [NeedLogin]
    public class PaymentBill : AccountBill
    {
        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new PaymentBill_AccountBillHelper(dbHelper);
        }
    }

    public class PaymentBill_AccountBillHelper : AccountBillHelper
    {
        public PaymentBill_AccountBillHelper(DbHelper dbHelper) : base(dbHelper, 66) { }

        public override LimitName BillLimitName
        {
            get { return LimitName.PaymentBill; }
        }

        /// <summary>
        /// The indexes refer to arguments the base class supplies; only 0, 1, 2 and 5 are used
        /// here.
        /// </summary>
        protected override string AutoSummaryFormat()
        {
            return "【{0}】付给【{5}】款{1}元:{2}";
        }

        /// <summary>
        /// Each paying account gives out its amount, and the payable falls by the sum.
        /// </summary>
        protected override void WriteBakdly(HashObject bill)
        {
            // Example: details with totals 100 and 50 give rows of −100 and −50 on their accounts,
            // then −150 on 0000200001.
            decimal dlyaTotal = 0.0M;
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                // Parses the stored text, so a non-numeric total makes decimal.Parse throw and
                // stops the write.
                decimal total = decimal.Parse(detail["total"].ToString());
                InsertBakDly(bill, ulong.Parse(detail["atypeid"].ToString()), -total, detail["comment"].ToString(), 1);
                dlyaTotal += total;
            }
            InsertBakDly(bill, "0000200001", -dlyaTotal); //应付帐款
            if (SysData.BalanceMode == BalanceMode.Bill)
                BillUtils.WriteGatheringDly_MonyeBill(this.dbHelper, bill, "bakgathering", false);
        }

        protected override void WriteDlya(HashObject bill)
        {
            // Same sums as WriteBakdly, but sent through accountPoster, which also receives each
            // account's atypetypeid.
            decimal dlyaTotal = 0.0M;
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                decimal total = decimal.Parse(detail["total"].ToString());
                accountPoster.PrepareDlya(bill, ulong.Parse(detail["atypeid"].ToString()), detail["atypetypeid"].ToString(), -total, detail["comment"].ToString(), 1);
                dlyaTotal += total;
            }
            accountPoster.PrepareDlya(bill, "0000200001", -dlyaTotal); //应付帐款
            if (SysData.BalanceMode == BalanceMode.Bill)
                BillUtils.WriteGatheringDly_MonyeBill(this.dbHelper, bill, "gatheringdly", false);
        }

        protected override void DeleteDraft(ulong vchcode)
        {
            // Base deletion first, then the draft's settlement rows keyed by gatheringvchcode.
            base.DeleteDraft(vchcode);
            dbHelper.Delete("bakgathering", "gatheringvchcode", vchcode);
        }

        public override void Redword(ulong vchcode)
        {
            base.Redword(vchcode);
            dbHelper.Delete("gatheringdly", "gatheringvchcode", vchcode);
        }
    }
}
