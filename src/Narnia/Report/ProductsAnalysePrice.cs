/*
 * Sets up a price analysis page that shows either purchase prices or sale prices for one product
 * type over a date range, with rows supplied by a serializable pager data source. Initialize
 * copies the request's product type, dates and query type into a params hash for the page. It
 * picks the title and column caption from the query type and then builds the pager source. The
 * source keeps the filters in a params object and, on every query, passes them to
 * ProductsAnalysePriceHelper.
 */
using System;
using Carpa.Web.Script;
using Carpa;
using System.Data;
using Carpa.Maths;
namespace Narnia.Report
{
    /// <summary>
    /// 商品进价售价分析
    /// </summary>
    [NeedLoginAttribute]
    public class ProductsAnalysePrice : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            IHashObject p = new HashObject();
            // A missing querytype converts to 0, so the page falls back to the purchase-price
            // view; any other value selects the sale-price view.
            int querytype = Convert.ToInt16(pageParams["querytype"]);    //进货售类型0进价1售价
            p.Add("pricesort", 0);                                       //进价售价的补充：价格多少的价格排序0降序排列1升序排列
            p.Add("querytype", querytype);                               //进货售类型0进价1售价
            p.Add("pTypeid", pageParams["pTypeid"]);               //商品类型
            p.Add("StartDate", pageParams["StartDate"]);           //开始日 
            p.Add("EndDate", pageParams["EndDate"]);               //截至日                  
            Context["params"] = p;
            if (querytype == 0)                                          //进价，售价，对应不同的信息设置
            {
                Context["title"] = "进价分析";
                Context["colcaption"] = "进价";
            }
            else
            {
                Context["title"] = "售价分析";
                Context["colcaption"] = "售价";
            }
            // The sort order passed here comes from the request's pricesort, not from the 0 placed
            // in the params hash. A missing StartDate or EndDate converts to DateTime.MinValue.
            Context["datasource"] = new ProductsAnalysePricePagerSource(
                AppUtils.ConnectionString,
                pageParams["pTypeid"],
                Convert.ToInt16(pageParams["pricesort"]),
                querytype,                                                 //售价 还是进价分析
                Convert.ToDateTime(pageParams["StartDate"]),
                Convert.ToDateTime(pageParams["EndDate"]));
        }
    }
    [Serializable]
    public class ProductsAnalysePriceParams
    {
        public object pTypeId;
        public Int32 priceSort;
        public Int32 queryType;
        public DateTime startDate;
        public DateTime endDate;
    }
    [Serializable]
    public class ProductsAnalysePricePagerSource : DbPagerDataSource<ProductsAnalysePriceParams>
    {
        public ProductsAnalysePricePagerSource(string connectionString, object pTypeId, Int32 priceSort, Int32 queryType, DateTime startDate, DateTime endDate)
            : base(connectionString)
        {
            queryParams = new ProductsAnalysePriceParams();
            queryParams.pTypeId = pTypeId;
            queryParams.priceSort = priceSort;
            queryParams.startDate = startDate;
            queryParams.endDate = endDate;
            queryParams.queryType = queryType;
        }
        /// <summary>
        /// Runs on each page fetch with the dbHelper the caller supplies and delegates all SQL to
        /// the helper, so the filters fixed at construction are reused for every page.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsAnalysePriceHelper helper = new ProductsAnalysePriceHelper(dbHelper);
            return helper.Query(queryParams);
        }
    }
}
