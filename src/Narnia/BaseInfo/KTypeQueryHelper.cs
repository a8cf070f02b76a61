/*
 * Builds and runs the Stock lookup for the stock query page's pager data source, on a DbHelper
 * supplied by the caller.
 */
using System.Data;
using Carpa.Web.Script;
namespace Narnia.BaseInfo
{
    public class KTypeQueryHelper
    {
        DbHelper dbHelper;
        public KTypeQueryHelper(DbHelper helper)
        {
            this.dbHelper = helper;
        }

        public DataTable QueryKTypes(KTypeQueryParams queryParams, ulong profileId)
        {
            // An empty filter mode returns an empty table with no columns, so nothing runs until a
            // filter mode is chosen.
            if (string.IsNullOrEmpty(queryParams.filtermode))
                return new DataTable();

            AppUtils.CheckCommonFilterMode(queryParams.filtermode);
            string sql = string.Empty;
            // quickquery matches one pattern against fullname, usercode and namepy together. Any
            // other mode, once CheckCommonFilterMode has accepted it, becomes the single column to
            // match.
            if (queryParams.filtermode == "quickquery")
            {
                sql = @"select * from Stock where leveal<>0 and deleted=0 and sonnum=0 and typeid<>'0000' and (fullname like @filterstr or
                                   usercode like @filterstr or
                                   namepy like @filterstr) and profileid=@profileid";
            }
            else
            {
                sql = string.Format(@" select * from Stock where leveal<>0 and deleted=0 and sonnum=0 and typeid<>'0000'  and {0} like @filterstr and profileid=@profileid", queryParams.filtermode);
            }
            // The filter text goes through GetLikeStr before binding. Both parameters sit on the
            // shared helper when ExecuteSQL runs.
            dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
            dbHelper.AddParameter("@profileid", profileId);
            return dbHelper.ExecuteSQL(sql);
        }
    }
}
