/*
 * Builds and runs a purchase summary per leaf product for the current profile. Optional unit,
 * employee and warehouse filters become subqueries on typeid, and an optional product filter
 * narrows the product list. Filtered dlybuy rows with vchtype 34 or 6 in the date range are folded
 * into bought and returned amounts, which are left joined onto every matching product.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    public class ProductsInAndOutHelper
    {
        private DbHelper dbHelper;

        public ProductsInAndOutHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(ProductsInAndOutQueryParams queryParams)
        {
            string clause = string.Empty;
            string pTypeIdClause = string.Empty;

            if (queryParams.bTypeId != null)
            {
                // Each filter matches typeid against a pattern from AppUtils.GetLeftLikeStr and is
                // limited to the profile through @profileid, which is bound below.
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                clause += " and  btypeid in (select id from btype where typeid like @btypeid and profileid=@profileid) ";
            }

            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                clause += "and etypeid in (select id from employee where typeid like @etypeid and profileid=@profileid) ";
            }

            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                clause += "and ktypeid in (select id from stock where typeid like @ktypeid and profileid=@profileid) ";
            }
           

            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                pTypeIdClause = " and  typeid like @pTypeid";
            }
            
            // profileid is appended last and bound once for the product list, the dlybuy rows and
            // every subquery.
            clause += " and profileid=@profileid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // Dates are bound as short date strings in the current culture.
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());

            // Within each voucher, lines are summed per product: a positive net goes to qty and
            // total, and a negative net goes to backqty and backtotal as a positive number. These
            // parts are then summed per product. E.g. a voucher with +5 and -2 gives qty 3, and
            // another with -4 gives backqty 4. Price is total divided by qty, and products without
            // purchases show zeros.
            const  string SqlQueryTemplate =
                    @"select id,a.typeid as ptypeid,fullname,standard,type,round(ifnull(b.qty,0),4) as qty,round(ifnull(b.total/b.qty,0),4) as price,round(ifnull(b.total,0),4) as total,
                           round(ifnull(b.backqty,0),4) as backqty, round(ifnull(b.backtotal,0),4) as backtotal
                           from
                             (select * from ptype where sonnum=0 and profileid=@profileid and deleted=0 and typeid<>'00000' "
                                + @" {0} " // pTypeIdClause
                                 + @" ) a 
			                left  join 
				            (
                              select ptypeid,sum(qty) as qty,sum(total) as total,sum(backqty) as backqty,sum(backtotal) as backtotal from 
					        (
				                select ptypeid,(case when sum(qty)>0 then sum(qty) else 0 end) as qty,(case when sum(total)>0 then sum(total) else 0 end)as total,(case when sum(qty)<0 then sum(-qty) else 0 end) as backqty,
					        (case when sum(total)<0 then sum(-total) else 0 end)as backtotal from dlybuy where vchtype in (34,6) 
		                               and date between @startdate and @enddate "
                                + @" {1} " // clause
                                + @" group by vchcode,ptypeid
                                ) c
                               group by ptypeid
				            ) b 
			                    on a.id=b.ptypeid
		                   ";

            // {0} takes the product filter and {1} the other filters; the caller's orderClause is
            // appended raw after the query.
            string sql = String.Format(SqlQueryTemplate, pTypeIdClause, clause);
            return dbHelper.ExecuteSQL(sql + queryParams.orderClause);
        }
    }
}
