/*
 * Holds the sale order filter in a serializable parameter object and passes it to
 * SaleOrderQueryHelper for paged results, with total and dptotal as summary columns.
 */
using System;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [Serializable]
    public class SaleOrderQueryParams
    {
        public int vchType;
        public string xTypeid;
        /// <summary>
        /// Dates are kept as object so null can mean no date filter.
        /// </summary>
        public object beginDate;
        public object endDate;
        public int isComplete;
        /// <summary>
        /// Order clause text, filled by DoQuery from the pager before each query.
        /// </summary>
        public string orderCaluse;
    }

    [Serializable]
    public class SaleOrderQueryPagerSource : DbPagerDataSource<SaleOrderQueryParams>
    {
        public SaleOrderQueryPagerSource(string connectionString, int vchType, string xTypeid, object beginDate, object endDate, int isComplete)
            : base(connectionString)
        {
            this.queryParams = new SaleOrderQueryParams();
            this.queryParams.vchType = vchType;
            this.queryParams.xTypeid = xTypeid;
            this.queryParams.beginDate = beginDate;
            this.queryParams.endDate = endDate;
            this.queryParams.isComplete = isComplete;
        }

        /// <summary>
        /// Summary rows add up the total and dptotal columns that Query returns.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("total");
            items.Add("dptotal");
        }


        protected override DataTable DoQuery(DbHelper dbHelper) 
        {
            SaleOrderQueryHelper saleOrderQuery = new SaleOrderQueryHelper(dbHelper);
            //递交请求到SaleOrderQueryHelper但传入排序的查询条件
            this.queryParams.orderCaluse = base.GetOrderClause();
            // Query appends orderCaluse to the end of its SQL, so the clause must be set first.
            return saleOrderQuery.Query(this.queryParams);
        }
    }
}
