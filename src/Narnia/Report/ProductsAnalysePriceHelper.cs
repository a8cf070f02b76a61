/*
 * Lists distinct transaction prices of products over a date range, from purchase rows when
 * queryType is 0 and from sale rows for any other value. Both queries join the detail rows to the
 * voucher index, partner and product on matching profileid. They keep rows with redold 0 and
 * pstatus 0, optionally narrow the products by a typeid pattern, and group by price, sorted by
 * tpprice. BuyQuery and SaleQuery differ only in their source table.
 */
using System.Linq;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    public class ProductsAnalysePriceHelper
    {
        private DbHelper dbHelper;

        public ProductsAnalysePriceHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(ProductsAnalysePriceParams queryParams)
        {
            // Only 0 selects the purchase query; every other value selects the sale query.
            if (queryParams.queryType == 0)
                return BuyQuery(queryParams);
            else
                return SaleQuery(queryParams);
        }

        private DataTable BuyQuery(ProductsAnalysePriceParams queryParams)
        {

            string addWhere = string.Empty;
            dbHelper.AddParameter("@startdate", queryParams.startDate);
            dbHelper.AddParameter("@enddate", queryParams.endDate);

            // A null pTypeId means every product; otherwise p.typeid must match the pattern that
            // AppUtils.GetLeftLikeStr builds.
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                addWhere += " and p.typeid like @ptypeid  ";
            }

            // priceSort 0 sorts ascending and any other value descending. The group by text is
            // appended after the typeid filter, so the filter must be added before it.
            if (queryParams.priceSort == 0)
                addWhere += " group by price order by tpprice asc";
            else
                addWhere += " group by price order by tpprice desc";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // between includes both dates. Grouping by price leaves one row per price, and its
            // date and partner name come from one row of that group.
            string sql = string.Format(@"select distinct a.date as adate,b.FullName as bfullname,tpprice as aprice from dlybuy a
                                                  inner join dlyndx n on a.vchcode = n.vchcode and a.profileid = n.profileid 
                                                  inner join btype b on a.btypeid = b.id and a.profileid = b.profileid  
                                                  inner join ptype p on a.ptypeid = p.id and a.profileid = p.profileid
                                                  where a.profileid = @profileid and n.redold = 0 and a.pstatus = 0  
                                                  and a.date between @startdate and @enddate  " + addWhere);

            return dbHelper.ExecuteSQL(sql);

        }

        private DataTable SaleQuery(ProductsAnalysePriceParams queryParams)
        {

            string addWhere = string.Empty;
            dbHelper.AddParameter("@startdate", queryParams.startDate);
            dbHelper.AddParameter("@enddate", queryParams.endDate);
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                addWhere += " and p.typeid like @ptypeid  ";
            }

            if (queryParams.priceSort == 0)
                addWhere += " group by price order by tpprice asc";
            else
                addWhere += "group by price order by tpprice desc";

            // The profile id comes from AppUtils.GetProfileId, as in BuyQuery.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Same shape as the purchase query, but the source table is dlysale.
            string sql = string.Format(@"select distinct a.date as adate,b.FullName as bfullname,tpprice as aprice from dlysale a
                                                  inner join dlyndx n on a.vchcode = n.vchcode and a.profileid = n.profileid 
                                                  inner join btype b on a.btypeid = b.id and a.profileid = b.profileid  
                                                  inner join ptype p on a.ptypeid = p.id and a.profileid = p.profileid
                                                  where a.profileid = @profileid and n.redold = 0  and a.pstatus = 0  
                                                  and a.date between @startdate and @enddate " + addWhere);

            return dbHelper.ExecuteSQL(sql);

        }
    }
}
