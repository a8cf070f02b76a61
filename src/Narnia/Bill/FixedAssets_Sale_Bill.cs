/*
 * Posts fixed-asset sale bills with the same structure as the expense bill but reversed signs.
 * FixedAssets_Sale_Bill adds the department option flag and returns a
 * FixedAssets_Sale_AccountBillHelper, which passes 85 to its base constructor. Both WriteBakdly
 * and WriteDlya post each detail line with minus its total, the payment account with plus
 * paytotal, and the remainder, the detail totals minus paytotal, to the fixed account
 * "0000100005", so the rows sum to zero. WriteDlya then writes gathering records through
 * BillUtils.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public class FixedAssets_Sale_Bill : AccountBill
    {

        public override void Initialize()
        {
            base.Initialize();
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new FixedAssets_Sale_AccountBillHelper(dbHelper);
        }
    }

    public class FixedAssets_Sale_AccountBillHelper : AccountBillHelper
    {
        public FixedAssets_Sale_AccountBillHelper(DbHelper dbHelper)
            : base(dbHelper, 85)
        {
        }

        public override LimitName BillLimitName
        {
            get { return LimitName.FixedAssets_Sale_Bill; }
        }


        protected override string AutoSummaryFormat()
        {
            // The format uses placeholders {0} and {2}; {1}, used by the expense format, is left
            // out.
            return "变卖【{0}】等固定资产:{2}";
        }

        protected override void WriteBakdly(HashObject bill)
        {
            Decimal alldebit = new Decimal(0);//统计全部借方
            Decimal baldebit = new Decimal(0);
            foreach (IDictionary<string, object> row in (IList)bill["details"])
            {
                baldebit = new Decimal(0);
                // Example: details of 100 and 50 with paytotal 120 write -100, -50 and +120, and
                // the remainder 30 goes to "0000100005" as +30, giving a net of zero.
                baldebit = -Decimal.Parse(row["total"].ToString());
                InsertBakDly(bill, UInt64.Parse(row["atypeid"].ToString()),
                    baldebit, row["comment"].ToString(), 1);
                alldebit = alldebit + Decimal.Parse(row["total"].ToString());
            }
            Decimal uncredit = new Decimal(0, 0, 0, false, 2);
            // Without paytotal no payment row is written and the remainder equals the sum of the
            // detail totals.
            if (bill["paytotal"] != null)
            {
                InsertBakDly(bill, UInt64.Parse(bill["atypeid"].ToString()),
                    Decimal.Parse(bill["paytotal"].ToString()));
                uncredit = alldebit - Decimal.Parse(bill["paytotal"].ToString());
            }
            else
            {
                uncredit = alldebit;
            }

            // A zero remainder writes no row.
            if (uncredit != 0)
                InsertBakDly(bill,"0000100005", uncredit);
        }
        protected override void WriteDlya(HashObject bill)
        {
            Decimal alldebit = new Decimal(0);//统计全部借方
            Decimal baldebit = new Decimal(0);

            // Same rows as WriteBakdly, each also carrying its account type id, prepared through
            // accountPoster.PrepareDlya.
            foreach (IDictionary<string, object> row in (IList)bill["details"])
            {
                baldebit = new Decimal(0);
                baldebit = -Decimal.Parse(row["total"].ToString());

                accountPoster.PrepareDlya(bill,
                        UInt64.Parse(row["atypeid"].ToString()), row["atypetypeid"].ToString(),
                        baldebit, row["comment"].ToString(), 1);
                alldebit = alldebit + Decimal.Parse(row["total"].ToString());
            }

            Decimal uncredit = new Decimal(0, 0, 0, false, 2);
            if (bill["paytotal"] != null)
            {
                accountPoster.PrepareDlya(bill,
          UInt64.Parse(bill["atypeid"].ToString()), bill["atypetypeid"].ToString(),
          Decimal.Parse(bill["paytotal"].ToString()));
                uncredit = alldebit - Decimal.Parse(bill["paytotal"].ToString());
            }
            else
            {
                uncredit = alldebit;
            }

            if (uncredit != 0)
                accountPoster.PrepareDlya(bill,
                    "0000100005", uncredit);
            // Gathering records are written after all rows with 1 and false, unlike the expense
            // helper's FirstAccount and true.
            BillUtils.WriteGatheringDly_BizBill(this.dbHelper, bill, 1, false, "paytotal");
        }
    }
}
