/*
 * Holds the filters for a products in-and-out report and the pager source that runs it. The
 * constructor copies the filters into a new parameter object. Each DoQuery fills orderClause from
 * the pager's current sort and hands the object to ProductsInAndOutHelper.Query.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report {
    [Serializable]
    public class ProductsInAndOutQueryParams {
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public object pTypeId;
        public DateTime startDate;
        public DateTime endDate;
        public string orderClause;
    }

    [Serializable]
    public class ProductsInAndOutQueryPagerSource : DbPagerDataSource<ProductsInAndOutQueryParams> {
        public ProductsInAndOutQueryPagerSource(string connectionString, object bTypeId, object eTypeId, object kTypeId, object pTypeId, DateTime startDate, DateTime endDate)
            : base(connectionString) {
            this.queryParams = new ProductsInAndOutQueryParams();
            this.queryParams.bTypeId = bTypeId;
            this.queryParams.eTypeId = eTypeId;
            this.queryParams.kTypeId = kTypeId;
            this.queryParams.pTypeId = pTypeId;
            this.queryParams.startDate = startDate;
            this.queryParams.endDate = endDate;
        }

        /// <summary>
        /// Registers the four result columns that the pager totals.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items) {
            items.Add("total");
            items.Add("qty");
            items.Add("backtotal");
            items.Add("backqty");
        }

        protected override DataTable DoQuery(DbHelper dbHelper) {
            ProductsInAndOutHelper Helper = new ProductsInAndOutHelper(dbHelper);
            // orderClause is recomputed on every query, so the sort in effect at that moment
            // reaches the helper.
            this.queryParams.orderClause = GetOrderClause();
            return Helper.Query(this.queryParams);
        }
    }
}
