/*
 * Feeds the auto-discount grid one page at a time: each query makes a fresh VIPAutoDiscountHelper
 * on the DbHelper the base class supplies and passes in the grid's current sort.
 */
using Carpa.Web.Script;
using System;
using System.Data;

namespace Narnia.Assistant.VIPCard
{
    [Serializable]
    public class VIPAutoDiscountPagerSource : DbPagerDataSource
    {
        public VIPAutoDiscountPagerSource(string connectionString) : base(connectionString) { }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            VIPAutoDiscountHelper helper = new VIPAutoDiscountHelper(dbHelper);
            // GetOrderClause comes from the base pager and reflects the column the user sorted by,
            // so the helper's SQL follows the grid's sort.
            string orderClause = GetOrderClause();
            return helper.DoQuery(orderClause);
        }
    }
}
