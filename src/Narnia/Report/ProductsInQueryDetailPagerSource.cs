/*
 * Builds a paged report of purchase voucher lines within a date range for the current profile. The
 * pager stores the filter in its constructor. DoQuery adds the base class's order clause and hands
 * the query to ProductsInQueryDetailHelper. That helper builds the voucher-type list and the
 * optional type filters as parameters, then runs one joined SQL query. Each line's quantity is
 * split into an incoming and a returned column, and the pager totals these together with the
 * amount.
 */
namespace Narnia.Report
{
    using System;
    using System.Data;
    using System.Collections.Generic;
    using Carpa.Common;
    using Carpa.Web;
    using Carpa.Web.Ajax;
    using Carpa.Web.Script;

    /// <summary>
    /// Filter values for the query: any null type id leaves that dimension unfiltered, and the two
    /// flags choose which voucher types are included.
    /// </summary>
    [Serializable]
    public class ProductsInQueryDetailParams
    {
        public object pTypeId;
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public DateTime startDate;
        public DateTime endDate;
        public bool inPaper;
        public bool inAndOutPaper;
        public string orderstr;
    }
    [Serializable]
    public class ProductsInQueryDetailPagerSource : DbPagerDataSource<ProductsInQueryDetailParams>
    {
        public ProductsInQueryDetailPagerSource(string connectionString, object pTypeId, object bTypeId, object eTypeId, object kTypeId, DateTime startDate, DateTime endDate, bool inPaper, bool inAndOutPaper)
            : base(connectionString)
        {
            // The filter is fixed at construction, and orderstr is filled only later, when DoQuery
            // runs.
            queryParams = new ProductsInQueryDetailParams();
            queryParams.pTypeId = pTypeId;
            queryParams.bTypeId = bTypeId;
            queryParams.eTypeId = eTypeId;
            queryParams.kTypeId = kTypeId;
            queryParams.startDate = startDate;
            queryParams.endDate = endDate;
            queryParams.inPaper = inPaper;
            queryParams.inAndOutPaper = inAndOutPaper;
        }


        //添加统计项
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            // These column names must match aliases in the SQL select, so the pager can total
            // them.
            items.Add("inqty");
            items.Add("backqty");
            items.Add("total");
  
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsInQueryDetailHelper producthelper = new ProductsInQueryDetailHelper(dbHelper);
            // The order clause is appended after the where clause without further changes, so it
            // must hold complete SQL text or be empty.
            queryParams.orderstr = GetOrderClause();
            return producthelper.ProductsInQueryDetail(queryParams);
        }
    }
    public class ProductsInQueryDetailHelper
    {
        private DbHelper dbHelper;
        public ProductsInQueryDetailHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public DataTable ProductsInQueryDetail(ProductsInQueryDetailParams queryParams)
        {
            string typewhere = string.Empty;
            string vchtypeWhere = string.Empty;
            // The list builds with a trailing comma, which is removed below. For example, both
            // flags give "34,6," and then "34,6".
            if (queryParams.inPaper)
                vchtypeWhere += "34,";
            if (queryParams.inAndOutPaper)
                vchtypeWhere += "6,";
            // With neither inPaper nor inAndOutPaper the list is "null", so no voucher matches.
            vchtypeWhere = vchtypeWhere.Length > 0 ? vchtypeWhere.Remove(vchtypeWhere.Length - 1) : "null";
            // Every filter value is passed as a parameter; only the voucher-type list and the type
            // conditions are spliced into the SQL text.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Dates are passed as culture-dependent short date strings, and "between" includes
            // both endpoints.
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());

            // Each non-null id adds both a parameter and a like condition on its joined table's
            // typeid. For example, only kTypeId set adds just the stock condition.
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                typewhere += " and  b.typeid like @btypeid ";
            }
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                typewhere += " and e.typeid like @etypeid ";
            }
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                typewhere += " and k.typeid like @ktypeid ";
            }
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                typewhere +=" and p.typeid like @ptypeid ";
            }
            // The where clause tests d.vchtype, so headers with no matching dlybuy row drop out
            // despite the left join. A line with qty 5 gives inqty 5 and backqty 0; qty -3 gives
            // inqty 0 and backqty 3.
            string sql = string.Format(@"select a.vchcode,a.vchtype,a.date as billdate,a.number,a.summary, 
                                                            p.fullname as pfullname,p.standard,p.type,p.area,b.fullname as bfullname,
                                                            k.FullName as kfullname,
                                                            (case when d.qty> 0 then d.qty else 0 end) as inqty,
                                                            (case when d.qty< 0 then -d.qty else 0 end) as backqty,
                                                            d.total as total,d.price from dlyndx a 
                                                     left join dlybuy d on a.vchcode = d.vchcode and a.profileid = d.profileid 
                                                     left join ptype p on d.ptypeid = p.id and d.profileid = p.profileid
                                                     left join btype b on a.btypeid = b.id and a.profileid = b.profileid  
                                                     left join employee e on a.etypeid = e.id and a.profileid = e.profileid 
                                                     left join stock k on a.ktypeid = k.id and a.profileid = k.profileid                                           
                                                     where d.vchtype in ({0}) and a.date between @startdate and @enddate 
                                                     and a.profileid = @profileid  {1}", vchtypeWhere, typewhere);
            return dbHelper.ExecuteSQL(sql + queryParams.orderstr);
        }
    }
}
