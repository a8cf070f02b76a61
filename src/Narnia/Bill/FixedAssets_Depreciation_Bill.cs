/*
 * Account bill page and helper that post each detail's total negated to its own account and the
 * summed positive total to one fixed account code. This happens both for bakdly rows and for
 * account postings. The page also shows department fields when DepartmentInfo is supported.
 */
using System.Collections;
using Carpa.Web.Script;
using System.Collections.Generic;

namespace Narnia.Bill
{
    public class FixedAssets_Depreciation_Bill : AccountBill
    {
        public override void Initialize()
        {
            base.Initialize();
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new FixedAssets_Depreciation_AccountBillHelper(dbHelper);
        }
    }

    public class FixedAssets_Depreciation_AccountBillHelper : AccountBillHelper
    {
        /// <summary>
        /// Passes 78 to the base and checks rights against FixedAssets_Depreciation_Bill.
        /// </summary>
        public FixedAssets_Depreciation_AccountBillHelper(DbHelper dbHelper) : base(dbHelper, 78) { }

        public override LimitName BillLimitName
        {
            get { return LimitName.FixedAssets_Depreciation_Bill; }
        }

        protected override string AutoSummaryFormat()
        {
            return "折旧【{0}】等固定资产:{2}";
        }

        /// <summary>
        /// Details of 100 and 40 give rows of -100 and -40, plus a row of +140 on the fixed code.
        /// </summary>
        protected override void WriteBakdly(HashObject bill)
        {
            decimal total = 0;

            decimal subtotal;
            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                subtotal = 0;
                subtotal = -decimal.Parse(detail["total"].ToString());
                InsertBakDly(bill, ulong.Parse(detail["atypeid"].ToString()), subtotal, detail["comment"].ToString(), 1);
                total += decimal.Parse(detail["total"].ToString());
            }
            InsertBakDly(bill, "000040000300002", total);
        }
        /// <summary>
        /// Same amounts and signs as WriteBakdly, with each detail's atypetypeid passed along to
        /// PrepareDlya.
        /// </summary>
        protected override void WriteDlya(HashObject bill)
        {
            decimal total = 0;

            decimal subtotal;

            foreach (IDictionary<string, object> detail in (IList)bill["details"])
            {
                subtotal = 0;
                subtotal = -decimal.Parse(detail["total"].ToString());
                accountPoster.PrepareDlya(bill, ulong.Parse(detail["atypeid"].ToString()), detail["atypetypeid"].ToString(), subtotal, detail["comment"].ToString(), 1);
                total += decimal.Parse(detail["total"].ToString());
            }
            accountPoster.PrepareDlya(bill, "000040000300002", total);
        }

    }
}
