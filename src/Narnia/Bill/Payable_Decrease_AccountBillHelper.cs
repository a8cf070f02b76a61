/*
 * Account-bill helper for the payable decrease adjustment: it fixes the bill's type code and
 * permission name, and both posting methods write one entry per detail line to that line's account
 * plus one entry of the negated sum to a fixed account, so each bill's entries sum to zero.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using Carpa.Web.Script;

namespace Narnia.Bill {
    /// <summary>
    /// 往来账减少调整
    /// </summary>
	public class Payable_Decrease_AccountBillHelper : AccountBillHelper
    {
        public Payable_Decrease_AccountBillHelper(DbHelper dbHelper) : base(dbHelper, 129)
        {
        }

        public override LimitName BillLimitName
        {
            get { return LimitName.AccountPayable_Decrease_Bill;}
        }

        protected override string AutoSummaryFormat()
        {
            return "调账::【{5}】的往来账上盈利{1}元:{2}";
        }

        protected override void WriteBakdly(HashObject bill)
        {
            decimal total = 0;
            // Example: detail totals 30 and 20 post +30 and +20 to their accounts and -50 to the
            // fixed account. Fields are read through ToString and parsed, so a null total, atypeid
            // or comment throws.
            foreach (IDictionary<string, object> detail in (System.Collections.IList)bill["details"])
            {
                decimal detailTotal = 0;
                detailTotal = decimal.Parse(detail["total"].ToString());
                InsertBakDly(bill, ulong.Parse(detail["atypeid"].ToString()), detailTotal, detail["comment"].ToString(), 1);
                total += decimal.Parse(detail["total"].ToString());
            }
            InsertBakDly(bill, "0000200001", -total);
        }

        protected override void WriteDlya(HashObject bill)
        {
            var total = 0M;
            foreach (IDictionary<string, object> detail in (System.Collections.IList)bill["details"])
            {
                decimal detailTotal = 0;
                detailTotal = decimal.Parse(detail["total"].ToString());
                accountPoster.PrepareDlya(bill, ulong.Parse(detail["atypeid"].ToString()),
                    detail["atypetypeid"].ToString(), detailTotal, detail["comment"].ToString(), 1); 
                total += decimal.Parse(detail["total"].ToString());
            }
            accountPoster.PrepareDlya(bill, "0000200001", -total);
        }
    }
}
