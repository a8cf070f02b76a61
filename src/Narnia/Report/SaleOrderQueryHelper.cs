/*
 * Runs sale order queries for the current profile through a shared DbHelper. Query lists order
 * headers with employee and unit names, a completion text, the count of detail lines with ToQty
 * above zero, and summed totals. It filters by voucher type and by optional code and date range.
 * DelSaleOrder and UpdateUserOver change one order by vchcode.
 */
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Report
{
    public class SaleOrderQueryHelper
    {
        private DbHelper dbHelper;

        public SaleOrderQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        
        public DataTable Query(SaleOrderQueryParams queryParams) 
        {
            string whereClause = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.xTypeid))
            {
                // xTypeid is compared for equality with either InputNo or ETypeID.
                whereClause += " and (O.InputNo = @xtypeid or O.ETypeID = @xtypeid) ";
                dbHelper.AddParameter("@xtypeid", queryParams.xTypeid);
            }

            // The date filter applies only when both ends are given, and it compares ToDate
            // inclusively.
            if (queryParams.beginDate != null && queryParams.endDate != null)
            {
                whereClause += " and ToDate between @begindate and @enddate";
                dbHelper.AddParameter("@begindate", queryParams.beginDate);
                dbHelper.AddParameter("enddate", queryParams.endDate);
            }

            // isComplete 1 keeps open orders and 2 keeps completed ones; an order counts as
            // complete once UserOver or OrderOver is nonzero. Any other value applies no filter.
            if (queryParams.isComplete == 1)
                whereClause += " having OrderOver1 = '否' ";
            if (queryParams.isComplete == 2)
                whereClause += " having OrderOver1 = '是' ";

            dbHelper.AddParameter("@vchtype", queryParams.vchType);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            
            // BName comes through an inner join, so orders whose btypeid matches no unit row are
            // left out, while a missing employee only gives an empty EName.
            string viewClause = string.Format(  @"  SELECT O.vchcode, O.vchtype, O.Date, O.Number, O.ToDate, O.Comment, ifnull(E.FullName, '') AS EName, 
                                                    ifnull(B.FullName, '') AS BName,summary,btypeid,etypeid,ktypeid,
                                                    (case when UserOver = 0 and OrderOver = 0 then '否' else '是' end) as OrderOver1,
                                                    (SELECT Count(0) FROM BakDlyOrder WHERE BakDlyOrder.VchCode = O.VchCode AND ToQty > 0 and profileid = @profileid) as reccnt,
                                                    (select sum(total) from BakDlyOrder where o.vchcode = BakDlyOrder.vchcode  and profileid = @profileid) total,
                                                    (select sum(dptotal) from BakDlyOrder where o.vchcode = BakDlyOrder.vchcode  and profileid = @profileid) dptotal                
                                                    FROM DlyndxOrder O left join employee E on O.etypeid = e.id  and O.profileid = E.profileid 
                                                    inner join btype B  on  O.btypeid = B.id  and  O.profileid = B.profileid      
                                                    WHERE  vchtype = @vchtype and O.profileid = @profileid {0} " ,whereClause);  

            // orderCaluse is appended as raw SQL after the query.
            return dbHelper.ExecuteSQL(viewClause + queryParams.orderCaluse);
        }

        public int DelSaleOrder(ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // Deletes the order header and its detail rows in one command text and returns the
            // count from ExecuteNonQuerySQL.
            return dbHelper.ExecuteNonQuerySQL(@"delete from dlyndxorder where vchcode = @vchcode and profileid = @profileid;
                                                          delete from bakdlyorder where vchcode = @vchcode and profileid = @profileid;");   

        }

        public int UpdateUserOver(ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // Force-completes an order by setting userover to 1, which Query then reports as
            // complete, and overwrites its comment.
            return dbHelper.ExecuteNonQuerySQL(@"update dlyndxorder  set userover = 1 ,comment='强制完成'
                                                                   where vchcode = @vchcode and profileid = @profileid;");
    
        }
    }
}
