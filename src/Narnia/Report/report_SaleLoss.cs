/*
 * Defines the serializable filter set and pager source for a sale day report. The pager source
 * stores unit, employee, stock and shop ids and the date when constructed, and registers six total
 * columns for the summary. On each DoQuery it sets the sort from GetDataViewSort, then passes the
 * params to SaleDayReporHelper.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [Serializable()]
    public class SaleDayReportQueryParams
    {
        /// <summary>
        /// The ids are typed object, so whatever the caller passes is stored unchanged.
        /// </summary>
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public object eshopid;
        public DateTime date;
        public string orderClause;
    }
    [Serializable()]
    public class SaleDayReportQueryPagerSource : DbPagerDataSource<SaleDayReportQueryParams>
    {        
        public SaleDayReportQueryPagerSource(string connectionString, object bTypeId, object eTypeId,
            object kTypeId, DateTime date, object  eShopID)
            : base(connectionString)
        {
            queryParams = new SaleDayReportQueryParams();
            queryParams.bTypeId = bTypeId;
            queryParams.eTypeId = eTypeId;
            queryParams.kTypeId = kTypeId;
            queryParams.eshopid = eShopID;
            // eShopID is the last constructor argument but is stored as eshopid.
            queryParams.date = date;
        }

        public override void AddSummaryItems(Carpa.Web.Script.SummaryItemCollection items)
        {
            items.Add("HKTotal");
            items.Add("XSTotal");
            items.Add("CBTotal");
            items.Add("FYTotal");
            items.Add("FKTotal");
            items.Add("GainTotal");
        }

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            SaleDayReporHelper helper = new SaleDayReporHelper(dbHelper);
            // The sort is refreshed on every query so the current view order is used.
            queryParams.orderClause = base.GetDataViewSort();
            return helper.Query(queryParams);
        }
    }
}
