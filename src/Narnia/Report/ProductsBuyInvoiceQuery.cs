/*
 * Parameters and pager source for the purchase invoice report. The source stores the filters at
 * construction. Each DoQuery stores the pager's ORDER BY clause in orderstr and hands the
 * parameters to ProductsBuyInvoiceQueryHelper, which holds the SQL. The summary row totals four
 * result columns.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using Carpa.Common;
using Carpa.Utility;

namespace Narnia.Report
{
    [Serializable]
    public class ProductsBuyInvoiceQueryParam
    {
        /// <summary>
        /// 0 means any business unit; the helper adds the btypeid filter only for other values.
        /// </summary>
        public UInt64 btypeid = 0;
        public DateTime begin;
        public DateTime end;
        /// <summary>
        /// 0 means any; 1 keeps lines where the absolute invoiced total is below the absolute
        /// total, and 2 keeps the rest.
        /// </summary>
        public Int16 invoiceflag = 0;
        /// <summary>
        /// -1 disables this filter in the helper; any other value must equal ndx.redold.
        /// </summary>
        public Int16 redold = 0;  //红字
        /// <summary>
        /// 0 means any voucher type.
        /// </summary>
        public Int32 vchtype = 0; //单据类型
        public string orderstr;
    }

    [Serializable]
    public class ProductsBuyInvoiceQueryPagerSource : DbPagerDataSource<ProductsBuyInvoiceQueryParam>
    {
        public ProductsBuyInvoiceQueryPagerSource(string connectionString,UInt64 btypeid, DateTime begin, 
            DateTime end,Int16 invoiceflag, Int16 redold, Int32 vchtype)
            : base(connectionString)
        {
            // A fresh params object is created so every field comes from the constructor
            // arguments.
            this.queryParams = new ProductsBuyInvoiceQueryParam();
            queryParams.btypeid = btypeid;
            queryParams.begin = begin;
            queryParams.end = end;
            queryParams.invoiceflag = invoiceflag;
            queryParams.redold = redold;
            queryParams.vchtype = vchtype;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            // These names must match the result column aliases total, qty, InvoiceTotal and
            // UnInvoiceTotal.
            items.Add("total");
            items.Add("qty");
            items.Add("InvoiceTotal");
            items.Add("UnInvoiceTotal");
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsBuyInvoiceQueryHelper queryHelper = new ProductsBuyInvoiceQueryHelper(dbHelper);
            queryParams.orderstr = GetOrderClause();
            return queryHelper.DoQuery(queryParams);
        }
    }
}
