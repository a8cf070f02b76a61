/*
 * Posts an accounts-receivable decrease bill. The page class only adds the department-display flag
 * and hands bill work to the helper. The helper turns each detail row into an entry for its own
 * account, then writes one entry for the negated sum against a fixed account. It does this twice:
 * WriteBakdly through InsertBakDly, and WriteDlya staged on accountPoster.
 */
namespace Narnia.Bill
{
    using System.Collections;
    using System.Collections.Generic;
    using Carpa.Web.Ajax;
    using Carpa.Web.Script;

    public class AccountReceivable_Decrease_Bill : AccountBill
    {
        public override void Initialize()
        {
            base.Initialize();
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        /// <summary>
        /// The base AccountBill calls this to obtain the helper that does the bill-specific
        /// writing.
        /// </summary>
        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new AccountReceivable_Decrease_AccountBillHelper(dbHelper);
        }
    }

    public class AccountReceivable_Decrease_AccountBillHelper : AccountBillHelper
    {

        public AccountReceivable_Decrease_AccountBillHelper(DbHelper dbHelper)
            : base(dbHelper, 115)
        {
        }

        public override LimitName BillLimitName
        {
            get { return LimitName.AccountReceivable_Decrease_Bill; }
        }

        /// <summary>
        /// A composite-format template with indexed placeholders, here {5}, {1} and {2}; the values
        /// that fill them are not chosen in this class.
        /// </summary>
        protected override string AutoSummaryFormat()
        {
            return "调账::【{5}】的往来账上亏损{1}元:{2}";
        }

        /// <summary>
        /// Each detail must carry non-null total, atypeid and comment entries, because each is read
        /// through ToString and then parsed. Example: details of 30 and 20 give entries +30 and
        /// +20, then -50 on the fixed account.
        /// </summary>
        protected override void WriteBakdly(HashObject bill)
        {
            decimal total = 0;
            foreach (IDictionary<string, object> det in (IList)bill["details"])
            {
                decimal dtotal = 0;
                dtotal = decimal.Parse(det["total"].ToString());
                InsertBakDly(bill, ulong.Parse(det["atypeid"].ToString()), dtotal, det["comment"].ToString(), 1);
                total += decimal.Parse(det["total"].ToString());
            }
            // One offsetting entry for the sum of all details, written after the loop so it
            // carries the full total.
            InsertBakDly(bill, "0000100005", -total);
        }

        /// <summary>
        /// Mirrors WriteBakdly entry for entry, but stages the entries on accountPoster and also
        /// passes each detail's atypetypeid.
        /// </summary>
        protected override void WriteDlya(HashObject bill)
        {
            decimal total = 0;
            foreach (IDictionary<string, object> det in (IList)bill["details"])
            {
                decimal dtotal = 0;
                dtotal = decimal.Parse(det["total"].ToString());
                this.accountPoster.PrepareDlya(bill, ulong.Parse(det["atypeid"].ToString()), det["atypetypeid"].ToString(), dtotal, det["comment"].ToString(), 1);
                total += decimal.Parse(det["total"].ToString());
            }
            this.accountPoster.PrepareDlya(bill, "0000100005", -total);
        }
    }
}
