/*
 * Page for the payable decrease adjustment bill: besides base setup it exposes whether department
 * options are supported, and supplies a Payable_Decrease_AccountBillHelper bound to the caller's
 * DbHelper.
 */
using System.Web;
using System.Web.Services;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Bill {
    /// <summary>
    /// 往来账减少调整
    /// </summary>
    public class AccountPayable_Decrease_Bill : AccountBill
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        protected override AccountBillHelper GetHelper(DbHelper dbHelper)
        {
            return new Payable_Decrease_AccountBillHelper(dbHelper);
        }
    }
}
