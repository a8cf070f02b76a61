/*
 * Loads a buyer's orders from the last three months for the current profile, filtered to a fixed
 * set of send, creation, discard and merge states. It joins product, order header and employee
 * names, and returns the table with the requested view sort applied.
 */
using System;
using System.Data;
using Carpa.Web.Script;

using Narnia.Account.UserProperty;

namespace Narnia.EShop2
{
    public class OrderHistoryQueryHelper
    {
        private DbHelper dbHelper;

        public OrderHistoryQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(OrderHistoryQueryParams queryParams)
        {
            // Both dates go out as short date strings, which drops the time. The window therefore
            // runs from midnight three months back to midnight tomorrow, keeping all of today
            // inside the between.
            DateTime dStart = DateTime.Now.AddMonths(-3);
            DateTime dEnd = DateTime.Now;
            string sql = @"select a.date,d.number,a.vchcode,a.ptypeid,p.fullname pfullname,e.email,
                    a.qty qty,a.total total,e.id as etypeid,e.fullname efullname,a.sellermemo 
                    from bakdly_eshoporder_send a
                    left join ptype p on a.ptypeid = p.id and p.profileid = @profileid
                    left join dlyndx_eshoporder_send d on a.vchcode = d.vchcode and d.profileid = @profileid
                    left join employee e on d.etypeid = e.id and e.profileid = @profileid
                    where a.profileid = @profileid and d.sendstatus = 100 and d.createType <> 2 
                    and d.customershopaccount = @account AND d.discarded<>1 AND pstatus=0
                    and d.createtime between @beginDate and @endDate  and d.isMergeSrc=0";
            // With bGet false, the always-false condition returns an empty table that still has
            // the full column set, instead of skipping the query.
            if (!queryParams.bGet) sql += " and 1 <> 1";
            
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@account", queryParams.customershopaccount);
            dbHelper.AddParameter("@beginDate", dStart.ToShortDateString());
            dbHelper.AddParameter("@endDate", dEnd.AddDays(1).ToShortDateString());

            DataTable dt = dbHelper.ExecuteSQL(sql);
            // The sort is set on DefaultView, so the row order in the table itself stays as the
            // database returned it.
            dt.DefaultView.Sort = queryParams.sortClause;
            return dt;
        }
    }
}
