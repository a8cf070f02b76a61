/*
 * Page and helper for an account bill of type 5, controlled by the stock-bill power. Its bak
 * entries and its posted entries are built the same way. Each detail's total is entered negated
 * against its own account, and the sum of all detail totals is entered once against 0000100007.
 */
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public class NonRepartition_Bring_Bill : AccountBill
    {
        public override void Initialize()
        {
            base.Initialize();
        }

        protected override AccountBillHelper GetHelper(Carpa.Web.Script.DbHelper dbHelper)
        {
            return new NonRepartition_Bring_AccountBillHelper(dbHelper);
        }
    }

    public class NonRepartition_Bring_AccountBillHelper : AccountBillHelper
    {
        public NonRepartition_Bring_AccountBillHelper(DbHelper dbHelper) : base(dbHelper, 5) { }
        public override  LimitName BillLimitName
        {
            get
            {
 	            return LimitName.StockBill;
            }
        }
        #region 数据入库操作
        protected override string AutoSummaryFormat()
        {
            return "待摊::{2}";
        }

        protected override void WriteBakdly(HashObject bill)
        {
            decimal subTotal = 0;
            decimal total;
            // For example, details of 30 and 70 give -30 and -70 on their accounts and 100 on
            // 0000100007, so the entries sum to zero.
            foreach (IDictionary<string, object> detail in (System.Collections.IList)bill["details"])
            {
                total = 0;
                // A missing or non-numeric total throws during decimal.Parse.
                total = -decimal.Parse(detail["total"].ToString());
                InsertBakDly(bill, ulong.Parse(detail["atypeid"].ToString()), total, detail["comment"].ToString(), 1);
                subTotal += decimal.Parse(detail["total"].ToString());
            }
           
            InsertBakDly(bill, "0000100007", subTotal);
        }

        protected override void WriteDlya(HashObject bill)
        {            
                decimal subTotal = 0;
                decimal total;
                foreach (IDictionary<string, object> detail in (System.Collections.IList)bill["details"])
                {
                    total = 0;
                    total = -decimal.Parse(detail["total"].ToString());
                    // Unlike WriteBakdly, each entry here also carries the detail's atypetypeid.
                    accountPoster.PrepareDlya(bill, ulong.Parse(detail["atypeid"].ToString()), detail["atypetypeid"].ToString(), total, detail["comment"].ToString(), 1);
                    subTotal += decimal.Parse(detail["total"].ToString());
                }
                // The balancing entry is added once per bill, after all the details.
                accountPoster.PrepareDlya(bill, "0000100007", subTotal);           
        }
        #endregion
    }
}
