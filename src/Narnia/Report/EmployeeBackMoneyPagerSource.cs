/*
 * Pageable source for the employee back-money report. It seeds the begin and end dates, and on
 * each query it copies the grid's current sort into queryParams before delegating to
 * EmployeeBackMoneyHelper. It also registers the report's amount columns for summary rows.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [Serializable]
    public class EmployeeBackMoneyPagerSource : DbPagerDataSource<EmployeeSaleParams>
    {
        public EmployeeBackMoneyPagerSource(string connectionString, DateTime begin, DateTime end)
            : base(connectionString)
        {
            queryParams = new EmployeeSaleParams();
            queryParams.beginDate = begin;
            queryParams.endDate = end;
        }

        #region Overrides of DbPagerDataSource<EmployeeSaleParams>

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            EmployeeBackMoneyHelper helper = new EmployeeBackMoneyHelper(dbHelper);
            // Refreshing orderstr on every query lets the helper append the grid's current sort as
            // its ORDER BY.
            queryParams.orderstr = GetDataViewSort();
            return helper.Query(queryParams);
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            base.AddSummaryItems(items);
            items.Add("saletotal");
            items.Add("cashtotal");
            items.Add("accounttotal");
            items.Add("ar_total");
            items.Add("saletotal");
            items.Add("ap_total");
            items.Add("ARBalance");
            items.Add("APBalance");
            items.Add("totalmoney");
            items.Add("preferential");
        }
        #endregion
    }
}
