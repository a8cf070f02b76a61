/*
 * Runs the single SQL query behind the employee detail report. EmployeeBackMoneyDetailPagerSource
 * creates one helper around the DbHelper it is given and calls Query with its stored parameters.
 * Query returns one row per matching voucher account line, ordered by date and then voucher code.
 */
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    public class EmployeeBackMoneyDetailHelper
    {
        private DbHelper dbHelper;

        public EmployeeBackMoneyDetailHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Joins the filtered account lines with voucher index rows (number, summary, redold) and
        /// with the unit, account and voucher type names. Every table is restricted to the current
        /// profile, so rows from another profile never join in. The date is cast to text for
        /// display.
        /// </summary>
        public DataTable Query(EmployeeBackMoneyDetailParams queryParams)
        {
            // The accounts are limited to typeid '0000100003' and the '0000100004' subtree, and
            // only the voucher types 11, 45, 4 and 142 count: the sale bills' own rows (usedtype 0)
            // and the gathering's account lines (usedtype 1). DlyNdx takes the same date and type
            // filters so its join on vchcode stays narrow.
            string sql = "Select da.vchcode, da.vchtype, da.atypeid, " +
                         "cast(da.date as char) date,da.total,dn.number,dn.summary, b.fullname bfullname, a.fullname as Afullname, " +
                         "v.fullname as vchtypename,dn.redold " + 
                         "From " +
                         "    (Select d.vchcode,d.vchtype,d.date,d.atypeid,d.btypeid,d.total From DlyA d,atype z " +

                         " Where d.atypeid = z.id and d.date between @begin and @end and (d.usedtype = 0 or d.vchtype = 4) and (z.typeid = '0000100003' or z.typeid like '0000100004%') "+

                         " and vchtype in (11,45,4,142) and etypeid = @etypeid and btypeId = @btypeid " +
                         " and z.profileid=@profileid and d.profileid=@profileid) da, " +
                         "(Select number,summary,vchcode,redold From DlyNdx Where date between @begin and @end and vchtype in (11,45,4,142) " +
                         " and profileid=@profileid ) dn, " +
                         "btype b, atype a, vchtype v " +
                         "Where da.btypeId=b.id and da.atypeid=a.id and da.vchcode=dn.vchcode " +
                         "and da.vchtype=v.vchtype and b.profileid = @profileid and a.profileid=@profileid " +
                         "and v.profileid = @profileid  "+
                         "order by da.date,da.vchcode";

            // The query uses @profileid in several places; it is bound once here, and every
            // occurrence takes that value.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            dbHelper.AddParameter("@btypeid", queryParams.bid);
            dbHelper.AddParameter("@etypeid", queryParams.eid);            
            dbHelper.AddParameter("@begin", queryParams.beginDate);
            dbHelper.AddParameter("@end", queryParams.endDate);
           

            // Returns the whole result as a DataTable with one column per select alias, such as
            // bfullname, Afullname and vchtypename.
            return dbHelper.ExecuteSQL(sql);
        }
    }
}
