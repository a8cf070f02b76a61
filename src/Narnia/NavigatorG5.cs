/*
 * Login-gated navigator page that puts the user's bill-input, report-view and other
 * view-or-execute permissions, the product name and subname, and the admin flag into the page
 * context.
 */
using System.Web;
using Carpa.Web.Script;
using Narnia;

namespace Narnia
{
	[NeedLogin]
	public class NavigatorG5 : Page
	{
		public override void Initialize()
		{
			base.Initialize();

			Context["power_BillInput"] = UserLimitPower.GetLoginUserPower(LimitType.Bill, LimitAction.Input);
			Context["power_ReportView"] = UserLimitPower.GetLoginUserPower(LimitType.Report, LimitAction.View);
			Context["power_OtherViewExec"] = UserLimitPower.GetLoginUserPower(LimitType.Other, LimitAction.ViewOrExecute);
			Context["ProductName"] = ProductController.GetProductName();
			Context["ProductSubName"] = ProductController.GetProductSubName();
			Context["isAdmin"] = AppUtils.LoginUserIsAdmin();
		}
	}
}
