/*
 * Holds the report filters in a serializable parameter object. Whenever the pager base class asks
 * for data, it feeds them to EmployeeBackMoneyDetailHelper. It also declares total as a summary
 * column.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [Serializable]
    public class EmployeeBackMoneyDetailParams
    {
        public ulong bid;
        public ulong eid;
        public DateTime beginDate;
        public DateTime endDate;
    }

    [Serializable]
    public class EmployeeBackMoneyDetailPagerSource : DbPagerDataSource<EmployeeBackMoneyDetailParams>
    {
        public EmployeeBackMoneyDetailPagerSource(string connectionString, ulong bid, ulong eid, DateTime beginDate, DateTime endDate)
            : base(connectionString)
        {
            queryParams = new EmployeeBackMoneyDetailParams();
            queryParams.bid = bid;
            queryParams.eid = eid;
            queryParams.beginDate = beginDate;
            queryParams.endDate = endDate;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            // Only the total column is summed in the summary.
            items.Add("total");
        }

        protected override DataTable DoQuery(Carpa.Web.Script.DbHelper dbHelper)
        {
            EmployeeBackMoneyDetailHelper helper = new EmployeeBackMoneyDetailHelper(dbHelper);
            // A new helper is created for each query, so it always works with the DbHelper the
            // base class passes in.
            return helper.Query(queryParams);
        }       
    }
}
