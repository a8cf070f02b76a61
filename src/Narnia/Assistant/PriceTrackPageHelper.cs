/*
 * Builds and runs the price-tracking query, joining each price row to its btype and ptype names
 * within the current profile. The query can be narrowed to one btype and/or one ptype, and the
 * caller's order text is appended to the end unchanged.
 */
using System.Data;

using Carpa.Web.Script;

namespace Narnia.Assistant
{
    public class PriceTrackPageHelper
    {
        DbHelper dbHelper;
        public PriceTrackPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public DataTable QueryPriceTrackInfos(PriceTrackQueryParams queryParams)
        {
            string sql = " SELECT r.ptypeid,r.btypeid,p.fullname pFullName,b.fullname  bFullName,costprice,saleprice,buydiscount,salediscount,buydate,saledate FROM price r,btype b,ptype p";
            sql += " where r.ptypeid = p.id and r.btypeid = b.id and r.profileid = ";
            sql += "@profileid";
            sql += " and p.profileid=@profileid";
            sql += " and b.profileid=@profileid";
            // An id of 0 means no filter; each parameter is added only when its clause is
            // appended, so the SQL and the parameter set stay matched.
            if (queryParams.btypeid != 0)
            {
                sql += " and r.btypeid = @btypeid";
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            }
            if (queryParams.ptypeid != 0)
            {
                sql += " and r.ptypeid = @ptypeid";
                dbHelper.AddParameter("@ptypeid", queryParams.ptypeid);
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
            // orderstr is concatenated directly after the last condition, so it must be empty or
            // begin with a separator such as a leading space.
            return dbHelper.ExecuteSQL(sql + queryParams.orderstr);
        }
    }    
}
