/*
 * Builds the department receivable report for the date range given in the request. Initialize
 * parses beginDate and endDate, shows them as short dates and passes them to
 * DepartmentReceivablePagerSource. That source's DoQuery sets the sort order and runs
 * DepartmentReceivableHelper.Query with the stored parameters.
 */
using System;
using System.Data;
using Carpa.Web;
using Carpa.Web.Script;
using Narnia.Assistant;

namespace Narnia.Report
{
	[NeedLogin]
	public class DepartmentReceivable : Page
	{
		public override void Initialize()
		{
			base.Initialize();
			
			UserLimitPower.CheckLoginUserPower(LimitName.DepartmentReceivableQuery, LimitAction.View);
			Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DepartmentReceivableQuery, LimitAction.Print);

			// DateTime.Parse throws when either date is missing or is not a valid date, so the
			// page needs both.
			DateTime begin = DateTime.Parse(Request["beginDate"]);
			DateTime end = DateTime.Parse(Request["endDate"]);
			
			Context["beginDate"] = begin.ToShortDateString();
			Context["endDate"] = end.ToShortDateString();

			Context["datasource"] = new DepartmentReceivablePagerSource(AppUtils.ConnectionString, 
                        begin, end);
		}
	}
	
	[Serializable]
	public class DepartmentReceivableParams
	{
		public DateTime beginDate;
		public DateTime endDate;
		public string fullname = "";
		public string usercode = "";
		public string orderstr = "";
	}
	
	[Serializable]
	public class DepartmentReceivablePagerSource: DbPagerDataSource<DepartmentReceivableParams>
	{
		public DepartmentReceivablePagerSource(string connectionString, DateTime begin, DateTime end): base(connectionString)
		{
			this.queryParams = new DepartmentReceivableParams();
			
			queryParams.beginDate = begin;
			queryParams.endDate = end;
		}
		
		protected override DataTable DoQuery(DbHelper dbHelper)
		{
			DepartmentReceivableHelper helper = new DepartmentReceivableHelper(dbHelper);	
			// When the grid has no sort expression, rows are ordered by id.
			queryParams.orderstr = string.IsNullOrEmpty(GetDataViewSort()) ? "id" : GetDataViewSort();
   			return helper.Query(queryParams);
		}
		
		public override void AddSummaryItems(SummaryItemCollection items)
		{
			base.AddSummaryItems(items);
			// artotal and aptotal are added to the base summary items, so the grid totals those
			// two columns.
			items.Add("artotal");
			items.Add("aptotal");
		}
	}
}
