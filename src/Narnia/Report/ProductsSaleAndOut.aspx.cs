/*
 * Sales and returns report per leaf product over a date range. The pager source stores the filters
 * and an ORDER BY clause and passes them to ProductsSaleAndOutHelper.Query. Query builds the
 * dlysale filter clauses and parameters, sums quantities and totals per product, and right-joins
 * the sums onto the product table. The order clause is appended to the SQL text.
 */
using System;
using System.Data;

using Carpa.Web.Script;

namespace Narnia.Report
{
    [Serializable]
    public class ProductsSaleAndOutQueryParams
    {
        
        //业务员，业务类别，库房，商品类别，起止日期
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public object pTypeId;
        public DateTime startDate;
        public DateTime endDate;
        public string orderstr;

    }

    [Serializable]
    public class ProductsSaleAndOutQueryPagerSource : DbPagerDataSource<ProductsSaleAndOutQueryParams>
    {
        /// <summary>
        /// pTypeId comes before kTypeId in this parameter list, though the fields are in the other
        /// order; callers must follow the parameter order.
        /// </summary>
        public ProductsSaleAndOutQueryPagerSource(string connectionString, object bTypeId,
                                                                   object eTypeId,
                                                                   object pTypeId, object kTypeId,DateTime startDate,
                                                                   DateTime endDate)
            : base(connectionString)
        {
            queryParams = new ProductsSaleAndOutQueryParams();
            queryParams.bTypeId = bTypeId;
            queryParams.eTypeId = eTypeId;
            queryParams.kTypeId = kTypeId;
            queryParams.pTypeId = pTypeId;
            queryParams.startDate = startDate;
            queryParams.endDate = endDate;
  

        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("saleqty");
            items.Add("saletotal");
            items.Add("backqty");
            items.Add("backtotal");
            items.Add("factqty");
            items.Add("facttotal");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsSaleAndOutHelper helper = new ProductsSaleAndOutHelper(dbHelper);
            // GetOrderClause returns text that is appended directly after the SQL, unlike the
            // monthly report, which sorts the DataView.
            queryParams.orderstr = base.GetOrderClause();
            return helper.Query(queryParams);

        }
    }

    public class ProductsSaleAndOutHelper
    {
        private DbHelper dbHelper;

        public ProductsSaleAndOutHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(ProductsSaleAndOutQueryParams queryParams)
        {

            string inParams =string.Empty;
            string btype1 = string.Empty;

            // Each non-null filter adds a parameter and a subquery clause against dlysale; a null
            // filter adds nothing.
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                inParams += " and  btypeid in (select id from btype where typeid like @btypeid and profileid=@profileid) ";
            }

            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                inParams += "and etypeid in (select id from employee where typeid like @etypeid and profileid=@profileid) ";
            }

            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                inParams += "and ktypeid in (select id from stock where typeid like @ktypeid and profileid=@profileid) ";
            }

            // The product filter goes into the outer WHERE on ptype, so products outside the
            // category are dropped even if they have sales.
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                btype1 = " and  p.typeid like @pTypeid";
            }

            // Restricts the dlysale rows to the current profile; the outer ptype condition uses
            // the same parameter.
            inParams += " and profileid=@profileid ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The dates are passed as short date strings in the current culture's format, and
            // BETWEEN includes both ends.
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());

            // saleQty is the negated sum over every voucher type in the range, factqty the negated
            // sum for type 11, and backqty the plain sum for type 45. per is backqty over factqty
            // times 100, so factqty 50 and backqty 5 give 10; a NULL result, as for products with
            // no rows, becomes 0.
            string sql = string.Format(@" SELECT
                                                              p.id ,p.typeid as ptypeid,
                                                              p.fullname,
                                                              IFNULL(Standard,'') AS standard,
                                                              IFNULL(TYPE,'') AS TYPE,
                                                              IFNULL(saleqty,0) AS saleqty,
                                                              IFNULL(saletotal,0) AS saletotal,
                                                              IFNULL(factqty,0) AS factqty,
                                                              IFNULL(facttotal,0) AS facttotal,
                                                              IFNULL(backqty,0) AS backqty,
                                                              IFNULL(backtotal,0) AS backtotal,
                                                              IFNULL((backqty/factqty)*100,0) AS per
                                                     FROM (
	                                                            SELECT 
	                                                                    a.ptypeid,
	                                                                   -SUM(a.Qty) AS saleQty,
                                                                       -SUM(total) AS saleTotal,
                                                                        -SUM(CASE a.vchtype WHEN 11 THEN a.qty ELSE 0 END) AS factqty,
                                                                        -SUM(CASE a.vchtype WHEN 11 THEN a.total ELSE 0 END) AS facttotal,
                                                                        SUM(CASE a.vchtype WHEN 45 THEN a.qty ELSE 0 END) AS backqty,
                                                                        SUM(CASE a.vchtype WHEN 45 THEN a.total ELSE 0 END) AS backtotal
	                                                              FROM dlysale a WHERE  a.date BETWEEN @startdate 
                                                                   AND @enddate  {0} GROUP BY a.ptypeid 
                                                                    ) a
                                                       RIGHT JOIN ptype p
                                                                      ON a.ptypeid = p.id
                                                       WHERE p.profileid = @profileid
                                                                      AND p.sonnum = 0
                                                                      AND p.deleted = 0
                                                                      AND p.typeid <> '00000' {1}",inParams,btype1);
                                        

            // orderstr is appended after the last WHERE condition, so it must be a complete clause
            // or empty.
            return dbHelper.ExecuteSQL(sql+queryParams.orderstr);
        }
    }
}
