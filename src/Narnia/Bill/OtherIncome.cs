/*
 * Defines the other-income bill page and the helper that writes the bill's ledger rows.
 * WriteBakdly and WriteDlya both post each detail's total to that detail's account, with a last
 * argument of 1. When paytotal is present, the paid amount goes to the bill's own account.
 * Whatever part of the detail sum is left unpaid goes to the fixed account 0000100005. WriteDlya
 * goes through accountPoster and also updates the gathering ledger from paytotal.
 */
using System.Collections;
using System.Collections.Generic;
using Top4Net.ExpressPrint;
using Carpa.Web.Script;

namespace Narnia.Bill
{

    /// <summary>
    /// 其他收入单
    /// </summary>
    public class OtherIncome : AccountBill
    {

        public override void Initialize()
        {
            base.Initialize();
            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new OtherIncome_AccountBillHelper(dbHelper);
        }



    }

    /// <summary>
    /// 其他收入单辅助对象
    /// </summary>
    public class OtherIncome_AccountBillHelper : AccountBillHelper
    {

        public OtherIncome_AccountBillHelper(DbHelper dbHelper) : base(dbHelper, 93) { }

        public override LimitName BillLimitName
        {
            get { return LimitName.OtherIncomeBill; }
        }

        /// <summary>
        /// The returned format carries three positional placeholders, {0}, {1} and {2}.
        /// </summary>
        protected override string AutoSummaryFormat()
        {
            return "【{0}】等收入共{1}元:{2}";
        }

        protected override void WriteBakdly(HashObject bill)
        {
            decimal totalIncome = new decimal(0);
            // Each detail must have total, atypeid and comment values, because every one is read
            // with ToString and parsed.
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                decimal incomeDetail = new decimal(0);
                incomeDetail = decimal.Parse(detail["total"].ToString());
                //贷方
                InsertBakDly(bill, ulong.Parse(detail["atypeid"].ToString()), incomeDetail, detail["comment"].ToString(), 1);

                totalIncome += decimal.Parse(detail["total"].ToString());
            }
            //借方，付款科目
            decimal otherMoney = new decimal(0, 0, 0, false, 2);
            // paytotal is only checked for null; when it is missing, the whole detail sum is sent
            // to the fixed account.
            if (bill["paytotal"] != null)
            {
                InsertBakDly(bill, ulong.Parse(bill["atypeid"].ToString()), decimal.Parse(bill["paytotal"].ToString()));
                // Example: details of 300 and 200 with a paytotal of 450 give otherMoney 50, which
                // is posted to the fixed account; with a paytotal of 500 the remainder is 0 and no
                // row is written.
                otherMoney = totalIncome - decimal.Parse(bill["paytotal"].ToString());
            }
            else
            {
                otherMoney = totalIncome;
            }
            if (otherMoney != new decimal(0))
            InsertBakDly(bill, "0000100005", otherMoney);
        }

        protected override void WriteDlya(HashObject bill)
        {
            decimal totalIncome = new decimal(0);
            // Mirrors WriteBakdly, but each call also carries the account type id of the detail or
            // of the bill.
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                decimal incomeDetail = new decimal(0);
                incomeDetail = decimal.Parse(detail["total"].ToString());
                //贷方
                accountPoster.PrepareDlya(bill, ulong.Parse(detail["atypeid"].ToString()), detail["atypetypeid"].ToString(), incomeDetail, detail["comment"].ToString(), 1);

                totalIncome += decimal.Parse(detail["total"].ToString());
            }
            //借方，付款科目
            decimal otherMoney = new decimal(0, 0, 0, false, 2);
            if (bill["paytotal"] != null)
            {
                accountPoster.PrepareDlya(bill, ulong.Parse(bill["atypeid"].ToString()), bill["atypetypeid"].ToString(), decimal.Parse(bill["paytotal"].ToString()));
                otherMoney = totalIncome - decimal.Parse(bill["paytotal"].ToString());
            }
            else
            {
                otherMoney = totalIncome;
            }
            if (otherMoney != new decimal(0))
            accountPoster.PrepareDlya(bill, "0000100005", otherMoney);

            //写往来总账
            BillUtils.WriteGatheringDly_BizBill(dbHelper, bill, 1, false, "paytotal");
        }

    }

}
