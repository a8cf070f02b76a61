/*
 * Carries the filters for a product purchase report to ProductsInMonthHelper through the pager.
 * The constructor copies the filters into a serializable parameter object, and AddSummaryItems
 * names the columns to be totalled. DoQuery writes the pager's current sort into the parameters
 * just before each query, so the helper sees the sort that is in force at that moment.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.Caching;
using Carpa.Web.Script;
using Carpa.Web.Ajax;


namespace Narnia.Report
{
    [Serializable]
    public class ProductsInMonthQueryParams
    {
        /// <summary>
        /// The type filters are kept untyped as object, so any of them can be null.
        /// </summary>
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public object pTypeId;
        public bool inPaper;
        public bool inAndOutPaper;
        public string sortClause;
    }

    [Serializable]
    public class ProductsInMonthQueryPagerSource : DbPagerDataSource<ProductsInMonthQueryParams>
    {
        public ProductsInMonthQueryPagerSource(string connectionString, object bTypeId, object eTypeId, object kTypeId, object pTypeId, bool inpaper, bool inAndOutPaper)
            : base(connectionString)
        {
            this.queryParams = new ProductsInMonthQueryParams();
            this.queryParams.bTypeId = bTypeId;
            this.queryParams.eTypeId = eTypeId;
            this.queryParams.kTypeId = kTypeId;
            this.queryParams.pTypeId = pTypeId;
            this.queryParams.inPaper = inpaper;
            this.queryParams.inAndOutPaper = inAndOutPaper;
        }

        /// <summary>
        /// Registers twenty-six summed columns: the overall quantity and total, then quantity and
        /// total pairs numbered 1 to 12.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("sumqty");
            items.Add("sumtotal");
            items.Add("pqty1");
            items.Add("ptotal1");
            items.Add("pqty2");
            items.Add("ptotal2");
            items.Add("pqty3");
            items.Add("ptotal3");
            items.Add("pqty4");
            items.Add("ptotal4");
            items.Add("pqty5");
            items.Add("ptotal5");
            items.Add("pqty6");
            items.Add("ptotal6");
            items.Add("pqty7");
            items.Add("ptotal7");
            items.Add("pqty8");
            items.Add("ptotal8");
            items.Add("pqty9");
            items.Add("ptotal9");
            items.Add("pqty10");
            items.Add("ptotal10");
            items.Add("pqty11");
            items.Add("ptotal11");
            items.Add("pqty12");
            items.Add("ptotal12");

 
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsInMonthHelper helper = new ProductsInMonthHelper(dbHelper);
            // Written into the shared parameters on every query, replacing any earlier sort.
            queryParams.sortClause = base.GetDataViewSort();
            return helper.Query(queryParams);
        }
    }
}
