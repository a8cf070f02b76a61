/*
 * Serves a department sales report page. After the view-right check it fills Context with the
 * print right, a payment-mode flag, the begindate and enddate query-string values, and a pager
 * source built over that date range.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
	[NeedLogin]
	public class DepartmentSale : DbPage
	{
		public override void Initialize()
		{
			base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.DepartmentSale,LimitAction.View);

            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DepartmentSale, LimitAction.Print);
			// showNoPay is true unless the balanceMode setting reads "1"; "0" is passed as that
			// setting's fallback value.
			Context["showNoPay"] = (AppUtils.GetSysData(DbHelper, "balanceMode", "0") == "1") ? false : true;
			System.Object beginDate = Request.QueryString["begindate"];
			System.Object endDate =	Request.QueryString["enddate"];
			Context["beginDate"] = beginDate.ToString();
			Context["endDate"] = endDate.ToString();
			Context["datasource"] = new DepartmentSalePagerSource(beginDate.ToString(), endDate.ToString());
		}
	}

	[Serializable]
	public class DepartmentSaleParams
	{
		public string begindate = "";
		public string enddate = "";
	}
}
