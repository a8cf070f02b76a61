/*
 * Posts a fixed-asset purchase bill. Each detail row is booked to its own account, any amount paid
 * now is booked negatively against the bill's payment account, and whatever stays unpaid goes to a
 * fixed debt account. WriteBakdly writes these entries through InsertBakDly. WriteDlya stages the
 * same entries on accountPoster and also records the payment amount.
 */
namespace Narnia.Bill
{
    using System.Collections;
    using System.Collections.Generic;
    using Carpa.Web.Ajax;
    using Carpa.Web.Script;

    public class FixedAssets_Buy_Bill : AccountBill
    {
        public override void Initialize()
        {
            base.Initialize();
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new FixedAssets_Buy_AccountBillHelper(dbHelper);
        }
    }

    public class FixedAssets_Buy_AccountBillHelper : AccountBillHelper
    {

        public FixedAssets_Buy_AccountBillHelper(DbHelper dbHelper)
            : base(dbHelper, 84)
        {
        }

        public override LimitName BillLimitName
        {
            get { return LimitName.FixedAssets_Buy_Bill; }
        }

        protected override string AutoSummaryFormat()
        {
            return "购置【{0}】等固定资产:{2}";
        }

        /// <summary>
        /// Example: details of 600 and 400 with paytotal 600 give +600, +400, then -600 on the
        /// paying account and +400 to the debt account. A paytotal of 1000 writes no debt entry,
        /// and a paytotal of 1200 writes a debt entry of -200.
        /// </summary>
        protected override void WriteBakdly(HashObject bill)
        {
            decimal lowTotal = 0;//购置总计
            foreach (IDictionary<string, object> det in (IList)bill["details"])
            {
                decimal dtotal = 0;
                dtotal = decimal.Parse(det["total"].ToString());
                InsertBakDly(bill, ulong.Parse(det["atypeid"].ToString()), dtotal, det["comment"].ToString(), 1);
                lowTotal += decimal.Parse(det["total"].ToString());
            }
            decimal debtAmount = 0.00m;
            // With no paytotal, the whole purchase becomes debt and no payment-account entry is
            // written.
            if (bill["paytotal"] != null)
            {
                InsertBakDly(bill, ulong.Parse(bill["atypeid"].ToString()), -decimal.Parse(bill["paytotal"].ToString()));
                debtAmount = lowTotal - decimal.Parse(bill["paytotal"].ToString());
            }
            else
            {
                debtAmount = lowTotal;
            }
            // A zero balance writes no entry at all instead of a 0 entry.
            if (debtAmount != 0)
                InsertBakDly(bill, "0000200001", debtAmount);
        }

        /// <summary>
        /// Same calculation as WriteBakdly, but staged on accountPoster, with the atypetypeid
        /// values passed along.
        /// </summary>
        protected override void WriteDlya(HashObject bill)
        {
            decimal lowTotal = 0;//购置总计
            foreach (IDictionary<string, object> det in (IList)bill["details"])
            {
                decimal dtotal = 0;
                dtotal = decimal.Parse(det["total"].ToString());
                this.accountPoster.PrepareDlya(bill, ulong.Parse(det["atypeid"].ToString()), det["atypetypeid"].ToString(), dtotal, det["comment"].ToString(), 1);
                lowTotal += decimal.Parse(det["total"].ToString());
            }

            decimal debtAmount = 0.00m;
            if (bill["paytotal"] != null)
            {
                this.accountPoster.PrepareDlya(bill, ulong.Parse(bill["atypeid"].ToString()), bill["atypetypeid"].ToString(), -decimal.Parse(bill["paytotal"].ToString()));
                debtAmount = lowTotal - decimal.Parse(bill["paytotal"].ToString());
            }
            else
            {
                debtAmount = lowTotal;
            }
            if (debtAmount != 0)
                this.accountPoster.PrepareDlya(bill, "0000200001", debtAmount);
            // After the account entries, the paytotal amount is recorded as a gathering entry for
            // this business bill.
            BillUtils.WriteGatheringDly_BizBill(dbHelper, bill, (int)BizBillType.FirstAccount, true, "paytotal");
        }
    }
}
