/*
 * Posts a bankroll-decrease adjustment bill. The page class sets up the department flag and hands
 * off to a dedicated helper, and the helper writes the same detail set twice: once as draft rows
 * through InsertBakDly and once as account entries through accountPoster.PrepareDlya. In both
 * passes each detail line is posted with its own total, and the bill-level account, when present,
 * gets one entry carrying the negated sum so the lines balance.
 */
using System.Collections;
using System.Collections.Generic;

using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public class Bankroll_Decrease_Bill : AccountBill
    {
        public override void Initialize()
        {
            base.Initialize();

            // Tells the page whether department information is supported, so the client can show
            // or hide department fields.
            Context["Op_IsShowDept"] = ProductController.SupportOp( ProductOp.DepartmentInfo);
        }

        /// <summary>
        /// The base class calls this to get the helper that does the bill's saving and posting.
        /// </summary>
        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new Bankroll_Decrease_AccountBillHelper(dbHelper);
        }


    }

    public class Bankroll_Decrease_AccountBillHelper : AccountBillHelper
    {
        public Bankroll_Decrease_AccountBillHelper(DbHelper dbHelper)
            : base(dbHelper, 130)
        {
        }


        public override LimitName BillLimitName
        {
            get
            {
                return LimitName.Bankroll_Decrease_Bill;
            }
        }

        /// <summary>
        /// The {2} placeholder is filled by the base class's summary formatting.
        /// </summary>
        protected override string AutoSummaryFormat()
        {
            return "调账::调账亏损盘点:{2}";
        }

        /// <summary>
        /// Each detail is written with its total and a flag of 1, and the totals are summed. For
        /// example, details of 30 and 20 give rows of 30 and 20, followed by -50 on the bill's
        /// account.
        /// </summary>
        protected override void WriteBakdly(HashObject bill)
        {
            decimal total = 0;
            decimal amount;
            foreach (IDictionary<string, object> detials in (IList)bill["details"])
            {
                amount = 0;
                amount = decimal.Parse(detials["total"].ToString());
                InsertBakDly(bill, ulong.Parse(detials["atypeid"].ToString()), amount, detials["comment"].ToString(), 1); 
                total = total + decimal.Parse(detials["total"].ToString());
            }
            // With no bill-level account set, only the detail rows are written and no balancing
            // entry is added.
            if (bill["atypeid"] != null)
            {
                InsertBakDly(bill, ulong.Parse(bill["atypeid"].ToString()), -total);
            }
        }

        /// <summary>
        /// Mirrors WriteBakdly but prepares account entries, passing each line's atypetypeid along
        /// with its account and amount.
        /// </summary>
        protected override void WriteDlya(HashObject bill)
        {
            decimal total = 0;
            decimal amount;
            foreach (IDictionary<string, object> detials in (IList)bill["details"])
            {
                amount = 0;
                amount = decimal.Parse(detials["total"].ToString());
                accountPoster.PrepareDlya(bill, ulong.Parse(detials["atypeid"].ToString()), detials["atypetypeid"].ToString(), amount, detials["comment"].ToString(), 1);
                total = total + decimal.Parse(detials["total"].ToString());
            }
            if (bill["atypeid"] != null)
            {
                accountPoster.PrepareDlya(bill, ulong.Parse(bill["atypeid"].ToString()), bill["atypetypeid"].ToString(), - total);
            }
        }

    }

}
