/*
 * Returns a buyer's sale lines from the last three months as a DataTable with an in-memory sort.
 * Quantity and total from dlysale have their signs flipped, and product name, employee name and
 * bill number come along; only bills with redold 0 whose buyer account matches are included.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.EShop
{
    public class SaleDesktopHistoryQueryHelper
    {

        private DbHelper dbHelper = null;

        public SaleDesktopHistoryQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(HistoryQueryParams queryParams)
        {


            // The window is taken from the current clock on each call and bound as short date
            // strings, so the time of day is dropped at both ends.
            DateTime beginDate = DateTime.Now.AddMonths(-3);
            DateTime endDate = DateTime.Now;

            string select = @"select a.date,a.ptypeid,p.fullname pfullname,a.Vchcode,
                    -a.qty qty,-a.total total,a.etypeid,e.fullname efullname,d.number,a.memo
                    from dlysale a
                    left join ptype p on a.ptypeid = p.id and a.profileid = p.profileid
                    left join employee e on a.etypeid = e.id and a.profileid = e.profileid
                    left join dlyndx d on a.vchcode = d.vchcode and a.profileid = d.profileid
                    where d.redold = 0 and a.profileid = @profileid  
                    and d.customershopaccount = @account
                    and d.date between @beginDate and @endDate";

            // When bGet is false an always-false predicate is appended, so the query still runs
            // and returns the columns with no rows.
            if (!queryParams.bGet)
                select += " and 1 <> 1";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            dbHelper.AddParameter("account", queryParams.customershopaccount);

            dbHelper.AddParameter("@beginDate", beginDate.ToShortDateString());

            dbHelper.AddParameter("@endDate", endDate.ToShortDateString());

            DataTable table = dbHelper.ExecuteSQL(select);

            // sortClause only orders the DefaultView; the rows in the table itself stay in query
            // order.
            table.DefaultView.Sort = queryParams.sortClause;

            return table;
        }    
    }
}
