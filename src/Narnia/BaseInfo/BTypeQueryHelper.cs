/*
 * Builds and runs the search over leaf, non-deleted business units of one profile that match a
 * LIKE pattern. Each row is joined to its area's full name and gets a 停用 state label when stopped.
 * The caller supplies the DbHelper and receives the DataTable.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.BaseInfo
{
    public class BTypeQueryHelper 
    {
        private DbHelper dbHelper;

        public BTypeQueryHelper(DbHelper helper)
        {
            dbHelper = helper;
        }

        /// <summary>
        /// A null or empty filtermode returns an empty DataTable with no columns and makes no
        /// database call. "quickquery" matches the pattern against fullname, usercode and namepy.
        /// Any other mode is first passed to AppUtils.CheckCommonFilterMode and then used as the
        /// single column compared with LIKE.
        /// </summary>
        public DataTable QueryPTypes(BTypeQueryConParams queryParams,UInt64 profileId)
        {
            if (string.IsNullOrEmpty(queryParams.filtermode))
                return new DataTable();
            AppUtils.CheckCommonFilterMode(queryParams.filtermode);
            string sql = string.Empty;
            if (queryParams.filtermode == "quickquery")
            {
                sql = @" select b.*,(case b.isstop when 0 then '' else '停用' end) as state,a.fullname as areaname 
                                                     from (select * from btype where leveal<>0 and profileid=@profileid and deleted=0 and sonnum=0 and (fullname like @filterstr or
                                                         usercode like @filterstr or
                                                         namepy like @filterstr)) b 
                                                    left join (select * from areatype where profileid=@profileid
                                )a on b.areatypeid=a.id   ";
            }
            else
            {
                sql = string.Format(@" select b.*,(case b.isstop when 0 then '' else '停用' end) as state,a.fullname as areaname 
                                                     from (select * from btype where leveal<>0 and profileid=@profileid and deleted=0 and sonnum=0 and {0} like @filterstr) b 
                                                    left join (select * from areatype where profileid=@profileid
                                )a on b.areatypeid=a.id   ", queryParams.filtermode);
            }
            // The isfreight test is appended after the left join, so it filters the joined result:
            // null infotype keeps isfreight=0 rows, and anything else keeps isfreight=1 rows.
            if (queryParams.infotype != null)
                sql += " where isfreight=1 ";
            else
                sql += " where isfreight=0 ";

            // The pattern comes from AppUtils.GetLikeStr(filterstr), and the same @profileid
            // parameter limits both the btype and the areatype subqueries.
            dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
            dbHelper.AddParameter("@profileid", profileId);

            return dbHelper.ExecuteSQL(sql);
        }

    }
}
