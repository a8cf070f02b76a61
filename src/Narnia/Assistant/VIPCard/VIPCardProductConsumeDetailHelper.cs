/*
 * Runs the detail query for one membership card's consumption per goods line. It joins voucher
 * headers, sale lines, the employee who entered the voucher and the goods, all limited to the
 * current profile.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Assistant.VIPCard
{
    public class VIPCardProductConsumeDetailHelper
    {
        private Carpa.Web.Script.DbHelper dbHelper;

        public VIPCardProductConsumeDetailHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable DoQuery(VIPCardProductConsumeDetailParams queryparams)
        {
            // The default order is written back into the caller's params object, so the pager
            // source's queryParams changes as well.
            if (String.IsNullOrEmpty(queryparams.orderStr))
                queryparams.orderStr = "order by p.fullname";

            // Both the voucher header and the sale line must carry the card id, and BETWEEN
            // includes both end dates. Quantity and amounts are negated, prices are rounded to 4
            // places and totals to 2.
            string strSql = @"select d.vchcode,d.vchtype,d.redold,d.number,d.date,p.usercode,p.fullname,p.standard,p.type,p.area,p.unit1,(-sale.qty) as qty,round(sale.dpprice,4) as dpprice,round((-sale.dptotal),2) as dptotal,sale.discount,round(sale.tpprice,4) as price,round((-sale.tptotal),2) as total,e.fullname as inputno
                                from dlyndx d inner join dlysale sale on d.vchcode= sale.vchcode 
                                     inner join employee e on d.inputno=e.id
                                     inner join ptype p on sale.PtypeId=p.id
                                where d.profileid=@profileid and sale.profileid=@profileid and e.profileid=@profileid and p.profileid=@profileid and d.date BETWEEN  @begindate  And  @enddate and 
                                d.vipcardid=@cardid and sale.vipcardid=@cardid
                                ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", queryparams.cardid);
            dbHelper.AddParameter("@begindate", queryparams.begin);
            dbHelper.AddParameter("@enddate", queryparams.end);

            return dbHelper.ExecuteSQL(strSql + queryparams.orderStr);
        }
    }
}
