/*
 * Sets up a sale invoice query page for one customer over a date range, fed by a serializable
 * pager source. Initialize checks view power, reads the customer id, dates and invoice flag from
 * the request, and echoes them to the page. It builds the source with no red-word filter and no
 * voucher type filter. On each fetch, the source stores the current order clause in its params and
 * hands them to ProductsSaleInvoiceQueryHelper, which runs the SQL.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa;
using System.Web.Services;

namespace Narnia.Report
{
    [NeedLoginAttribute]
    public class ProductsSaleInvoiceQuery : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.ProductsSaleInvoiceQuery, LimitAction.View);
            
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsSaleInvoiceQuery, LimitAction.Print);
            base.Initialize();
            // -1 and 0 are the values for which the helper adds no red-word condition and no
            // voucher type condition, so all vouchers are listed.
            short redold = -1;
            short vchtype = 0;
            // The page sees 0 when no customer is chosen; a btypeid of 0 also makes the helper
            // skip its customer condition.
            Context["btypeid"] = pageParams["btypeid"] == null ? 0 : pageParams["btypeid"];
            UInt64 btypeid = AppUtils.FetchValue<ulong>(pageParams, "btypeid");

            DateTime begin = AppUtils.FetchValue<DateTime>(pageParams, "begin");
            DateTime end = AppUtils.FetchValue<DateTime>(pageParams, "end");
            short invoiceflag = AppUtils.FetchValue<short>(pageParams, "invoiceflag");
            Context["invoiceflag"] = invoiceflag;
            Context["begin"] = begin.ToShortDateString();
            Context["end"] = end.ToShortDateString();
            Context["bfullname"] = pageParams["bfullname"];
            Context["datasource"] = new ProductsSaleInvoiceQueryPagerSource(AppUtils.ConnectionString, btypeid, begin, end, invoiceflag, redold, vchtype);
            base.Initialize();
        }
    }
    [Serializable]
    public class ProductsSaleInvoiceQueryParam
    {
        public ulong btypeid;
        public DateTime begin;
        public DateTime end;
        public short invoiceflag;
        public short redold;//表示红字单据的
        public int vchtype;  //单据类型
        public string orderstr; //排序
    }
    [Serializable]
    public class ProductsSaleInvoiceQueryPagerSource : DbPagerDataSource<ProductsSaleInvoiceQueryParam>
    {
        public ProductsSaleInvoiceQueryPagerSource(string connectionString, ulong btypeid
            , DateTime begin, DateTime end, short invoiceflag, short redold,int vchtype)
            : base(connectionString)
        {
            queryParams = new ProductsSaleInvoiceQueryParam();
            queryParams.btypeid = btypeid;
            queryParams.begin = begin;
            queryParams.end = end;
            queryParams.invoiceflag = invoiceflag;
            queryParams.redold = redold;
            queryParams.vchtype = vchtype;
        }
        /// <summary>
        /// Each name matches a column alias in the helper's SQL, so these four columns get summary
        /// totals.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("total");
            items.Add("qty");
            items.Add("InvoiceTotal");
            items.Add("UnInvoiceTotal");
            
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsSaleInvoiceQueryHelper helper = new ProductsSaleInvoiceQueryHelper(dbHelper);
            // The order clause must be set before the helper runs, because the helper appends it
            // to the end of its SQL.
            queryParams.orderstr=GetOrderClause();
            return helper.DoQuery(queryParams);
        }
    }
}
