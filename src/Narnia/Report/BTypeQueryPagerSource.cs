/*
 * Defines the query parameters for a partner detail statistics report and a paged data source that
 * fills them and runs the matching query. The constructor copies its arguments into a
 * BTypeInSaleQueryParams instance held by the DbPagerDataSource base. DoQuery later adds the
 * current sort clause to that same instance and passes it to BTypeQueryHelper. AddSummaryItems
 * registers the result columns that the base class treats as summary items.
 */
#region
using Carpa.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using Narnia;
using Carpa.Utility;
using NarniaUtils;
#endregion

namespace Narnia.Report
{
    #region 往来明细统计表报表查询参数
    /// <summary>
    /// Serializable bag of filters passed whole to BTypeQueryHelper. Its filter values are typed
    /// object so callers can pass any id form.
    /// </summary>
    [Serializable]
    public class BTypeInSaleQueryParams
    {
        public object pTypeId;
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public object[] dlyType;
        public DateTime startDate;
        public DateTime endDate;
        public int filter;
        public int leveal;
        public int queryType; // 0:商品方式;1:供应商方式
        public int reportType; //往来明细统计表类型:0:供应商;1:客户
        /// <summary>
        /// The constructor does not set this. DoQuery fills it from GetOrderClause before every
        /// query.
        /// </summary>
        public string orderstr;
    }

    /// <summary>
    /// 往来明细统计表报表分页数据源
    /// </summary>
    [Serializable]
    public class BTypeQueryPagerSource : DbPagerDataSource<BTypeInSaleQueryParams>
    {
        public BTypeQueryPagerSource(string connectionString, object pTypeId,
            object bTypeId, object eTypeId, object kTypeId, object dlyType, DateTime startDate,
            DateTime endDate, int filter, int leveal, int queryType, int reportType)
            : base(connectionString)
        {
            this.queryParams = new BTypeInSaleQueryParams();
            this.queryParams.pTypeId = pTypeId;
            this.queryParams.bTypeId = bTypeId;
            this.queryParams.eTypeId = eTypeId;
            this.queryParams.kTypeId = kTypeId;
            // A null argument stays null. A non-null argument that is not an object array makes
            // this cast throw InvalidCastException.
            this.queryParams.dlyType = (object[])dlyType;
            this.queryParams.startDate = startDate;
            this.queryParams.endDate = endDate;
            this.queryParams.filter = filter;
            this.queryParams.leveal = leveal;
            this.queryParams.queryType = queryType;
            this.queryParams.reportType = reportType;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("qty");
            items.Add("total");
            items.Add("tptotal");
            items.Add("taxtotal");
            items.Add("outqty");
            items.Add("outtotal");
            items.Add("inqty");
            items.Add("intotal");
            items.Add("backqty");
            items.Add("backtotal");
            items.Add("presentqty");
            items.Add("btimes");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            BTypeQueryHelper h = new BTypeQueryHelper(dbHelper);

            // The sort clause is refreshed on every query, so the helper always sees the pager's
            // current ordering.
            queryParams.orderstr = this.GetOrderClause();
            // reportType 0 and 4 both run BTypeQuery and 1 runs BTypeQueryList. Any other value
            // returns null instead of a table.
            switch (queryParams.reportType)
            {
                case 0:
                    return h.BTypeQuery(this.queryParams);
                case 1:
                    return h.BTypeQueryList(this.queryParams);
                case 4:
                    return h.BTypeQuery(this.queryParams);
                default :
                    return null;
            }
        }
    }

    #endregion
}
