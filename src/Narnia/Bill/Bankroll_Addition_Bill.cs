/*
 * Defines the cash and bank adjustment bill for recorded income and plugs a specialised helper
 * into the shared AccountBill flow through GetHelper. The helper writes one posting per detail
 * line, flagged with debitFlag, and then one balancing posting of the summed totals to the header
 * account when the header has one. WriteBakdly and WriteDlya walk the details the same way, the
 * first through InsertBakDly and the second through the account poster.
 */
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Orm;
using Carpa.Utils;
using System.Collections;
using Narnia.BaseInfo;
using Narnia.Bill.Account;
using System.Transactions;

namespace Narnia.Bill
{
    /// <summary>
    /// 现金/银行调账--收入盘点
    /// </summary>
    public class Bankroll_Addition_Bill : AccountBill
    {

        public override void Initialize()
        {
            base.Initialize();
            // The page shows the department field only when the product supports department info.
            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }
        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new Bankroll_Addition_AccountBillHelper(dbHelper);
        }
    }
    public class Bankroll_Addition_AccountBillHelper : AccountBillHelper
    {
        private const int debitFlag = 1;

        public Bankroll_Addition_AccountBillHelper(DbHelper dbHelper)
            : base(dbHelper, BillVchType.Bankroll_Addition)
        {
        }

        public override LimitName BillLimitName
        {
            get { return LimitName.Bankroll_Addition_Bill; }
        }

        protected override string AutoSummaryFormat()
        {
            return "调账::调账收入盘点:{2}";
        }

        protected override void WriteBakdly(HashObject bill)
        {
            // Example: detail totals 100 and 50 give two flagged postings of 100 and 50, then one
            // header posting of 150 through the overload that takes no flag.
            decimal sum = 0;
            foreach (IDictionary<string, object> dic in (IList)bill["details"])
            {
                decimal actionBankroll = 0;
                // Totals are parsed from their string form, so a missing or non-numeric total
                // stops the whole write with an exception.
                actionBankroll = decimal.Parse(dic["total"].ToString());
                InsertBakDly(bill, ulong.Parse(dic["atypeid"].ToString()), actionBankroll, dic["comment"].ToString(), debitFlag);
                sum += decimal.Parse(dic["total"].ToString());
            }
            if (bill["atypeid"] != null)
                InsertBakDly(bill, ulong.Parse(bill["atypeid"].ToString()), sum);
        }

        protected override void WriteDlya(HashObject bill)
        {
            decimal sum = 0;
            foreach (IDictionary<string, object> dic in (IList)bill["details"])
            {
                decimal actionBankroll = 0;
                actionBankroll = decimal.Parse(dic["total"].ToString());
                accountPoster.PrepareDlya(bill, ulong.Parse(dic["atypeid"].ToString()), dic["atypetypeid"].ToString(), actionBankroll, dic["comment"].ToString(), debitFlag);
                sum += decimal.Parse(dic["total"].ToString());
            }
            if (bill["atypeid"] != null)
                accountPoster.PrepareDlya(bill, ulong.Parse(bill["atypeid"].ToString()), bill["atypetypeid"].ToString(), sum);
        }
    }
}
