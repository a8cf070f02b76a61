/*
 * Defines a cash expense bill page and the account-bill helper it uses. The helper posts each
 * expense line to its own account and offsets the sum against the cash account. The page adds only
 * a department-display flag to the base setup and supplies the helper. The helper sets the bill
 * code passed to its base, the permission name, the summary text, and how backup-book and
 * main-ledger entries are written.
 */
using System.Collections.Generic;
using System.Collections;
using Carpa;
using Carpa.Utility;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public class ExpenseCashBill : AccountBill
    {
        public override void Initialize()
        {
            base.Initialize();

            //部门
            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new ExpenseCash_AccountBillHelper(dbHelper);
        }
    }

    public class ExpenseCash_AccountBillHelper : AccountBillHelper
    {
        public ExpenseCash_AccountBillHelper(DbHelper dbHelper) : base(dbHelper, 35) { }

        #region 权限
        /// <summary>
        /// 权限limitname
        /// </summary>
        public override LimitName BillLimitName { get { return LimitName.ExpenseCashBill; } }
        #endregion
        protected override string AutoSummaryFormat()
        {
            // Three placeholders: the text reads as cash paid for {0} and other expenses, {1} yuan
            // in total, then {2}.
            return @"现金付【{0}】等费用共{1}元:{2}";
        }

        protected override void WriteBakdly(HashObject bill)
        {
            //4  插入备查簿
            decimal total = 0;
            decimal totalTemp;
            foreach (IDictionary<string, object> row in (IList)bill["details"])
            {
                totalTemp = 0;
                // A missing total throws on ToString, and a non-numeric one throws in
                // decimal.Parse, after any earlier lines have already been inserted.
                totalTemp = decimal.Parse(row["total"].ToString());
                InsertBakDly(bill, ulong.Parse(row["atypeid"].ToString()), totalTemp
                        , row["comment"].ToString(), 1);
                total +=
                decimal.Parse(row["total"].ToString());
            }
            // The single negative cash entry equals the sum of the line entries, so the book
            // entries for the bill add up to zero.
            InsertBakDly(bill, "0000100003", -total);   //现金
        }

        protected override void WriteDlya(HashObject bill)
        {
            //2  写主营账簿
            decimal total = 0;
            decimal totalTemp;
            foreach (IDictionary<string, object> row in (IList)bill["details"])
            {
                totalTemp = 0;
                totalTemp = decimal.Parse(row["total"].ToString());
                // Same per-line posting as WriteBakdly, but it goes through the account poster and
                // also passes the line's account type id.
                accountPoster.PrepareDlya(bill, ulong.Parse(row["atypeid"].ToString()), row["atypetypeid"].ToString(), totalTemp
                                , row["comment"].ToString(), 1);
                total +=
                decimal.Parse(row["total"].ToString());
            }

            // Offsetting cash entry, the ledger counterpart of the negative cash entry in
            // WriteBakdly.
            accountPoster.PrepareDlya(bill, "0000100003" /*现金*/ , -total);//现金
        }

    }
}
