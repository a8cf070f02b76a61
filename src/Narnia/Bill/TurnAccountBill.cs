/*
 * Posts a fund transfer bill. Each detail row is a receiving account credited with its own total.
 * When the bill names a source account, the payment total is booked negatively against it.
 * WriteBakdly writes these entries through InsertBakDly, and WriteDlya stages the same ones on
 * accountPoster together with the account type ids.
 */
namespace Narnia.Bill
{
    using System.Collections;
    using System.Collections.Generic;
    using Carpa.Web.Script;
    using Carpa.Web.Ajax;

    public class TurnAccountBill : AccountBill
    {
        public override void Initialize()
        {
            base.Initialize();
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new TurnAccount_AccountBillHelper(dbHelper);
        }
    }

    public class TurnAccount_AccountBillHelper : AccountBillHelper
    {

        public TurnAccount_AccountBillHelper(DbHelper dbHelper)
            : base(dbHelper, 77)
        {
        }

        public override LimitName BillLimitName
        {
            get { return LimitName.TurnAccountBill; }
        }

        protected override string AutoSummaryFormat()
        {
            return "【{3}】转款到【{0}】共{1}元:{2}";
        }
        /// <summary>
        /// Example: details of 300 and 200 with paytotal 500 give +300, +200, then -500 on the
        /// source account. The source entry uses paytotal, not the sum of the details.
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
            //aType_fullname 转出的资金账户
            if(bill["atypeid"]!=null)
            InsertBakDly(bill, ulong.Parse(bill["atypeid"].ToString()), -decimal.Parse(bill["paytotal"].ToString()));
        }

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
            // Without a source atypeid only the receiving entries are staged. When atypeid is set,
            // paytotal and atypetypeid must also be present.
            if (bill["atypeid"] != null)
                this.accountPoster.PrepareDlya(bill, ulong.Parse(bill["atypeid"].ToString()), bill["atypetypeid"].ToString(), -decimal.Parse(bill["paytotal"].ToString()));
        }
    }
}
