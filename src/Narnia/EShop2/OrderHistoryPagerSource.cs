/*
 * Wraps order-history lookups in a serializable pager source. The constructor copies the filter
 * flag and buyer account into its own parameter object, and each DoQuery call adds the current
 * view sort before handing the parameters to OrderHistoryQueryHelper.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.EShop2
{
    [Serializable]
    public class OrderHistoryQueryParams
    {
        public bool bGet = false;
        public string customershopaccount = "";
        public string sortClause;
    }

    [Serializable]
    public class OrderHistoryPagerSource : DbPagerDataSource<OrderHistoryQueryParams>
    {
        public OrderHistoryPagerSource(string connectionString, OrderHistoryQueryParams param)
            : base(connectionString)
        {
            queryParams = new OrderHistoryQueryParams();
            queryParams.bGet = param.bGet;
            queryParams.customershopaccount = param.customershopaccount;
        }

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            OrderHistoryQueryHelper helper = new OrderHistoryQueryHelper(dbHelper);

            // The sort is read on every query, so a changed view sort applies on the next load.
            queryParams.sortClause = GetDataViewSort();
            return helper.Query(queryParams);
        }
    }
}
