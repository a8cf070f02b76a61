/*
 * Account bill page and helper that post each detail total as entered to its own account and the
 * negated sum to one fixed account code. This holds for both bakdly rows and account postings.
 * Rights are checked against LimitName.StockBill.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web.Services;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public class NonRepartition_Amortize_Bill : AccountBill
    {
        /// <summary>
        /// Adds nothing to the base initialization; unlike the other account bills here, it sets no
        /// department flag.
        /// </summary>
        override public void Initialize()
        {
            base.Initialize();
        }
        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new NonRepartition_Amortize_AccountBillHelper(dbHelper);
        }
    }


    public class NonRepartition_Amortize_AccountBillHelper : AccountBillHelper
    {
        public NonRepartition_Amortize_AccountBillHelper(DbHelper dbHelper) : base(dbHelper, 10) { }

        public override LimitName BillLimitName
        {
            get { return LimitName.StockBill; }
        }

        protected override string AutoSummaryFormat()
        {
            return "摊销::{2}";
        }

        /// <summary>
        /// Details of 25 and 75 give rows of 25 and 75 plus a row of -100 on the fixed code, the
        /// opposite sign pattern to the depreciation bill.
        /// </summary>
        protected override void WriteBakdly(HashObject bill)
        {
            decimal total = 0;

            decimal subtotal;
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                subtotal = 0;
                subtotal = decimal.Parse(detail["total"].ToString());
                InsertBakDly(bill, ulong.Parse(detail["atypeid"].ToString()), subtotal, detail["comment"].ToString(), 1);
                total += decimal.Parse(detail["total"].ToString());
            }
            InsertBakDly(bill, "0000100007", -total);
        }
        /// <summary>
        /// Same amounts as WriteBakdly, also passing each detail's atypetypeid.
        /// </summary>
        protected override void WriteDlya(HashObject bill)
        {
            decimal total = 0;

            decimal subtotal;

            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                subtotal = 0;
                subtotal = decimal.Parse(detail["total"].ToString());
                accountPoster.PrepareDlya(bill, ulong.Parse(detail["atypeid"].ToString()), detail["atypetypeid"].ToString(), subtotal, detail["comment"].ToString(), 1);
                total += decimal.Parse(detail["total"].ToString());
            }
            accountPoster.PrepareDlya(bill, "0000100007", -total);
        }
    }
}
