/*
 * Account-bill page that uses the helper for bill type 116 and adds a department-display flag from
 * product support.
 */
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public class AccountReceivable_Addition_Bill : AccountBill
    {
        public override void Initialize()
        {
            base.Initialize();
            this.Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new AccountReceivable_Addition_AccountBillHelper(dbHelper);
        }
    }
}
