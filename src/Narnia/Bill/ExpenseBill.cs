/*
 * Posts expense bills. ExpenseBill adds the department option flag to the page context and hands
 * the base AccountBill an Expense_AccountBillHelper, which passes 36 to its base constructor. The
 * helper's WriteBakdly writes draft rows and WriteDlya prepares posted rows through accountPoster,
 * both by the same balancing: each detail line is posted with its total, the payment account with
 * minus paytotal, and any remainder to the fixed account "0000200001", so the rows sum to zero.
 * Redword voids the bill and then detaches it from the freight-fee settlement fields in
 * dlyndx_eshoporder_send.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public class ExpenseBill : AccountBill
    {

        public override void Initialize()
        {
            base.Initialize();
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        /// <summary>
        /// 获取相关的业务对象。
        /// </summary>
        /// <param name="dbHelper">相应的数据访问连接对象</param>
        /// <returns>相关的业务对象。</returns>
        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new Expense_AccountBillHelper(dbHelper);
        }
    }

    public class Expense_AccountBillHelper : AccountBillHelper
    {
        public Expense_AccountBillHelper(DbHelper dbHelper)
            : base(dbHelper, 36)
        {
        }

        public override LimitName BillLimitName
        {
            get { return LimitName.ExpenseBill; }
        }


        protected override string AutoSummaryFormat()
        {
            return "【{0}】等费用共{1}元:{2}";
        }

        protected override void WriteBakdly(HashObject bill)
        {
            Decimal alldebit = new Decimal(0);//统计全部借方
            Decimal baldebit = new Decimal(0);

            // Example: details of 100 and 50 with paytotal 120 write +100, +50 and -120, and the
            // remainder 30 goes to "0000200001"; with paytotal 150 the remainder is 0 and no extra
            // row is written.
            foreach (IDictionary<string, object> row in (IList)bill["details"])
            {
                baldebit = new Decimal(0);
                baldebit = Decimal.Parse(row["total"].ToString());
                InsertBakDly(bill, UInt64.Parse(row["atypeid"].ToString()),
                    baldebit, row["comment"].ToString(), 1);
                alldebit = alldebit + Decimal.Parse(row["total"].ToString());
            }
            // A zero with two decimal places; both branches below overwrite it.
            Decimal uncredit = new Decimal(0, 0, 0, false, 2);
            // Without paytotal no payment row is written and the whole debit becomes the
            // remainder.
            if (bill["paytotal"] != null)
            {
                InsertBakDly(bill, UInt64.Parse(bill["atypeid"].ToString()),
                    -Decimal.Parse(bill["paytotal"].ToString()));
                uncredit = alldebit - Decimal.Parse(bill["paytotal"].ToString());
            }
            else
            {
                uncredit = alldebit;
            }

            // A zero remainder writes no row.
            if (uncredit != 0)
                InsertBakDly(bill,"0000200001",uncredit );
        }

        protected override void WriteDlya(HashObject bill)
        {
            Decimal alldebit = new Decimal(0);//统计全部借方
            Decimal baldebit = new Decimal(0);

            // Same balancing as WriteBakdly, but each row also carries its account type id and
            // goes through accountPoster.PrepareDlya.
            foreach (IDictionary<string, object> row in (IList)bill["details"])
            {
                baldebit = new Decimal(0);
                baldebit = Decimal.Parse(row["total"].ToString());

                accountPoster.PrepareDlya(bill,
                        UInt64.Parse(row["atypeid"].ToString()),row["atypetypeid"].ToString(),
                        baldebit, row["comment"].ToString(), 1);
                alldebit = alldebit + Decimal.Parse(row["total"].ToString());
            }

            Decimal uncredit = new Decimal(0, 0, 0, false, 2);
            if (bill["paytotal"] != null)
            {
                accountPoster.PrepareDlya(bill,
          UInt64.Parse(bill["atypeid"].ToString()), bill["atypetypeid"].ToString(),
          -Decimal.Parse(bill["paytotal"].ToString()));
                uncredit = alldebit - Decimal.Parse(bill["paytotal"].ToString());
            }
            else
            {
                uncredit = alldebit;
            }

            if (uncredit != 0)
                accountPoster.PrepareDlya(bill,
                 "0000200001", uncredit);
            // Gathering records are written after all rows are prepared, with
            // BizBillType.FirstAccount, true and the "paytotal" field.
            BillUtils.WriteGatheringDly_BizBill(this.dbHelper, bill, (int)BizBillType.FirstAccount, true, "paytotal");
        }

        /// <summary>
        /// 红冲单据，并清除发货单上对应的运费结算记录
        /// </summary>
        /// <param name="vchcode">红冲的单据代码</param>
        public override void Redword(UInt64 vchcode)
        {
            // The base void runs first; the update then clears freightfeeVchcode,
            // freightfeeSettled and freightfeeSettleDate on rows of the current profile that point
            // at this bill, so they no longer reference it.
            base.Redword(vchcode);
            this.dbHelper.AddParameter("@vchcode", vchcode);
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.ExecuteNonQuerySQL
                ("update dlyndx_eshoporder_send set freightfeeVchcode=0,freightfeeSettled=0,freightfeeSettleDate=null " +
                  "where profileid=@profileid and freightfeeVchcode=@vchcode");
        }
    }
}
