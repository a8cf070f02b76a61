/*
 * Fills the login-only navigator page's context after base setup. It adds the user's bill-input,
 * report-view and other view-or-execute powers, the product name and sub-name from
 * ProductController, and whether the login user is an admin.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Carpa.Web.Script;
using RalrarixWeb.UI.Controls;
using System.Web.Script.Serialization;
using Carpa.Web.Ajax;
using RalrarixWeb.UI.Controls.ReportGrid;

namespace Narnia
{
    [NeedLogin]
    public class Navigator : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            
            this.Context["power_BillInput"] = UserLimitPower.GetLoginUserPower(LimitType.Bill, LimitAction.Input);
            this.Context["power_ReportView"] = UserLimitPower.GetLoginUserPower(LimitType.Report, LimitAction.View);
            this.Context["power_OtherViewExec"] = UserLimitPower.GetLoginUserPower(LimitType.Other, LimitAction.ViewOrExecute);
            this.Context["ProductName"] = ProductController.GetProductName();
            this.Context["ProductSubName"] = ProductController.GetProductSubName();
            this.Context["isAdmin"] = AppUtils.LoginUserIsAdmin();
        }
        
    }//class   
}//namespace
