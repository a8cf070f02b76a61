/*
 * Helper for bill type 116, with its own permission and summary text. Both write hooks emit one
 * usedtype-1 row per detail, each with its own total and comment. They then add one row for
 * account typeid "0000100005" carrying the sum of all detail totals. Drafts write these rows to
 * bakdly directly, while posting queues them on the AccountPoster.
 */
using System.Collections.Generic;
using Carpa.Web.Script;
using System.Collections;

namespace Narnia.Bill
{
    public class AccountReceivable_Addition_AccountBillHelper : AccountBillHelper
    {
        public AccountReceivable_Addition_AccountBillHelper(DbHelper dbHelper)
            : base(dbHelper, 116)
        {
        }

        public override LimitName BillLimitName
        {
            get { return LimitName.AccountReceivable_Addition_Bill; }
        }

        protected override string AutoSummaryFormat()
        {
            // Uses {5} business-unit name, {1} bill total and {2} handler name from the base
            // placeholder set.
            return "调账::【{5}】的往来账上盈利{1}元:{2}";
        }

        protected override void WriteBakdly(HashObject bill)
        {
            decimal total = 0;
            foreach (IDictionary<string, object> current in ((IList)bill["details"]))
            {
                decimal curTotal = 0;
                curTotal = decimal.Parse(current["total"].ToString());  //不区分借贷发生额
                // Every detail row needs a non-null comment and atypeid, since both are converted
                // with ToString.
                InsertBakDly(bill, ulong.Parse(current["atypeid"].ToString()), curTotal, current["comment"].ToString(), 1);
                total = total + decimal.Parse(current["total"].ToString());
            }
            // Example: detail totals 30 and 70 give a final row of 100.
            InsertBakDly(bill, "0000100005", total);
        }
        protected override void WriteDlya(HashObject bill)
        {
            decimal total = 0;
            foreach (IDictionary<string, object> current in ((IList)bill["details"]))
            {
                decimal curTotal = 0;
                curTotal = decimal.Parse(current["total"].ToString());  //不区分借贷发生额
                accountPoster.PrepareDlya(bill, ulong.Parse(current["atypeid"].ToString()), current["atypetypeid"].ToString(), curTotal, current["comment"].ToString(), 1);
                total = total + decimal.Parse(current["total"].ToString());
            }
            // Same balancing row as the draft path, queued for Post instead of inserted.
            accountPoster.PrepareDlya(bill, "0000100005", total);
            
        }

    }
}
