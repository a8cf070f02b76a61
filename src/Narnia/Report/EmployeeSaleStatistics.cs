/*
 * Builds the per-employee sales report page. Initialize checks rights and reads the balanceMode
 * system setting: unpaid columns are hidden only when it is "1", and the default "0" keeps them
 * shown. It then parses the date range from the request and creates a pager source. The pager
 * source's DoQuery passes the stored dates and the grid's sort to
 * EmployeeSaleStatisticsHelper.Query, and the summary items list the columns totalled in the
 * footer.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    /// <summary>
    /// 职员个人销售表页面
    /// </summary>
    [NeedLogin]
    public class EmployeeSaleStatistics : DbPage 
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.EmployeeSale, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.EmployeeSale, LimitAction.Print);
            //配置信息
            Context["showNoPay"] = AppUtils.GetSysData(DbHelper, "balanceMode", "0") == "1" ? false : true;

            // DateTime.Parse throws if either request value is missing or is not a date, so the
            // data source is never created in that case.
            DateTime beginDate = DateTime.Parse(Request["beginDate"]);
            DateTime endDate = DateTime.Parse(Request["endDate"]);
            
            Context["beginDate"] = beginDate.ToShortDateString();
            Context["endDate"] = endDate.ToShortDateString();
            Context["datasource"] = new EmployeeSaleStatisticsPagerSource(AppUtils.ConnectionString,beginDate,endDate);
            // Here base.Initialize runs after the Context values and the data source are set,
            // whereas the other pages call it before reading their parameters.
            base.Initialize();
        }
   }

    /// <summary>
    /// 职员个人销售参数
    /// </summary>
    [Serializable]
    public class EmployeeSaleParams
    {
        public DateTime beginDate;
        public DateTime endDate;
        /// <summary>
        /// The constructor and DoQuery set only the dates and orderstr, so Query receives these
        /// defaults: empty name and code, and "0" for parid and level.
        /// </summary>
        public string fullname = "";
        public string usercode = "";
        public string orderstr = "";
        public string parid = "0"; 
        public string level = "0"; 
    }
    [Serializable]
    public class EmployeeSaleStatisticsPagerSource : DbPagerDataSource<EmployeeSaleParams>
    {
        public EmployeeSaleStatisticsPagerSource(string connectionString,DateTime begin,DateTime end)
            :base(connectionString)
        {
            queryParams = new EmployeeSaleParams();
            queryParams.beginDate = begin;
            queryParams.endDate = end;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            EmployeeSaleStatisticsHelper md = new EmployeeSaleStatisticsHelper(dbHelper);
            // The sort comes from GetDataViewSort rather than GetOrderClause and is stored in
            // orderstr for Query.
            queryParams.orderstr = GetDataViewSort();
            return md.Query(queryParams);
        }

        /// <summary>
        /// The base items come first, followed by the ten report columns to be summed.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            base.AddSummaryItems(items);
            items.Add("buytotal");
            items.Add("buynopaytotal");
            items.Add("income");
            items.Add("cost");
            items.Add("profit");
            items.Add("otherincome");
            items.Add("fee");
            items.Add("backtotal");
            items.Add("currentprofit");
            items.Add("salenopaytotal");
        }
    }
}
