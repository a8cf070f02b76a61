/*
 * Produces the product purchase summary for a date range. The pager source copies the filters into
 * a serializable parameter object, then on each query sets the order clause and hands the
 * parameters to ProductsInHelper. The helper builds one SQL statement that lists every leaf
 * product of the profile. For each it gives the summed dlybuy quantity and amount, an average
 * price and the quantity with pstatus 1. The rows are filtered by voucher kind, partner, employee,
 * warehouse and date, and optionally by whether the quantity is zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.Caching;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    [Serializable]
    public class ProductsInQueryParams
    {
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public bool inPaper;
        public bool inAndOutPaper;
        public DateTime startDate;
        public DateTime endDate;
        /// <summary>
        /// A value of 1 keeps products with zero quantity, 2 keeps those with nonzero quantity, and
        /// any other value keeps all.
        /// </summary>
        public int leveal;
        public string orderClause;
    }

    [Serializable]
    public class ProductsInQueryPagerSource : DbPagerDataSource<ProductsInQueryParams>
    {
        public ProductsInQueryPagerSource(string connectionString, object bTypeId, object eTypeId, object kTypeId,  bool inPaper, bool inAndOutPaper, DateTime startDate, DateTime endDate,int leveal)
            : base(connectionString)
        {
            this.queryParams = new ProductsInQueryParams();

            this.queryParams.bTypeId = bTypeId;
            this.queryParams.eTypeId = eTypeId;
            this.queryParams.kTypeId = kTypeId;
            this.queryParams.inPaper = inPaper;
            this.queryParams.inAndOutPaper = inAndOutPaper;
            this.queryParams.startDate = startDate;
            this.queryParams.endDate = endDate;
            this.queryParams.leveal = leveal;
        }
        /// <summary>
        /// Totals for the total, qty and presentqty columns that the helper's query returns.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("total");
            items.Add("qty");
            items.Add("presentqty");

        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsInHelper helper = new ProductsInHelper(dbHelper);
            // The pager's order clause is stored in the parameters, and the helper appends it at
            // the very end of the statement.
            queryParams.orderClause = base.GetOrderClause();
            return helper.Query(queryParams);
        }

    }

    public class ProductsInHelper
    {
        private DbHelper dbHelper;

        public ProductsInHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper; 
        }

        /// <summary>
        /// Every filter value goes in as a parameter. The voucher type list and the HAVING clause
        /// are the exceptions: they are built here from booleans and a small integer and placed
        /// into the text.
        /// </summary>
        public DataTable Query (ProductsInQueryParams queryParams)
        {
            // Each ticked kind adds its voucher type: both ticked gives "34,6", and only the first
            // gives "34".
            string vchtypeStr = string.Empty;
            if (queryParams.inPaper)
                vchtypeStr += "34,";
            if (queryParams.inAndOutPaper)
                vchtypeStr += "6,";
            // With both kinds unticked the list is "null", so no voucher matches.
            vchtypeStr = vchtypeStr.Length > 0 ? vchtypeStr.Remove(vchtypeStr.Length - 1) : "null";
            string enable = string.Empty;

            // HAVING tests the rounded qty alias of the outer query. Products with no matching
            // purchase rows get qty 0 through ifnull, so level 1 lists them too.
            if (queryParams.leveal == 1)
            {
                enable = "having qty=0";
            }
            if (queryParams.leveal == 2)
            {
                enable = "having qty<>0";
            }

            // Each filter that is set limits dlybuy to ids whose typeid matches, by LIKE, the
            // pattern AppUtils.GetLeftLikeStr makes from the chosen value. A null filter leaves
            // that field unfiltered.
            string sql1 = string.Empty;
            if (queryParams.bTypeId!=null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                sql1 += " and  btypeid in (select id from btype where typeid like @btypeid and profileid=@profileid) ";
            }
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                sql1 += "and etypeid in (select id from employee where typeid like @etypeid and profileid=@profileid) ";
            }
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                sql1 += "and ktypeid in (select id from stock where typeid like @ktypeid and profileid=@profileid) ";
            }
            // The fragment always ends with the profile condition, so dlybuy rows are limited to
            // the current profile even when no filter is set.
            sql1 += " and profileid=@profileid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());
            // The left join keeps every product with sonnum 0, deleted 0 and a typeid other than
            // 00000, whether or not it was bought. Price is total over qty: 10 over 4 gives 2.5,
            // and when the quotient is null, ifnull shows 0.
            string sql = String.Format(@"select id, p.typeid as ptypeid,fullname,standard,type,round(ifnull(a.qty,0),4) as qty,round(ifnull(a.total,0),4) as total,
                                             round(ifnull(a.total/a.qty,0),4) as price,round(ifnull(a.presentqty,0),4) as presentqty
                                             from (select * from ptype where sonnum=0 and profileid=@profileid and deleted=0 and typeid<>'00000') p        	                                     
                                             left join 
                                                (
                                                    select ptypeid,sum(qty) as qty,
			                                        sum(total) as total,sum(case when pstatus =1 then qty else 0 end) AS presentqty
			                                        from dlybuy where vchtype in ({0}) and date between @startdate and @enddate " + sql1 + @"
			                                        group by ptypeid
                                                ) a
       	                                    on p.id=a.ptypeid {1} ", vchtypeStr,enable);
            return dbHelper.ExecuteSQL(sql +queryParams.orderClause);
        }
    }
}
