/*
 * Finds leaf, non-deleted employees of one profile whose fields match a LIKE pattern. Each row is
 * joined to its department's full name and gets a 停用 state label when stopped.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.BaseInfo
{
    public class ETypeQueryHelper 
    {
        private DbHelper dbHelper;

        public ETypeQueryHelper(DbHelper helper)
        {
            dbHelper = helper;
        }

        /// <summary>
        /// A null or empty filtermode returns a column-less DataTable without a database call. For
        /// example, "quickquery" with filterstr "li" tests fullname, usercode and namepy against
        /// the pattern GetLikeStr builds from "li". A mode such as "usercode" goes through
        /// CheckCommonFilterMode and compares only that column.
        /// </summary>
        public DataTable QueryETypes(ETypeQueryConParams queryParams,UInt64 profileId)
        {
            if (string.IsNullOrEmpty(queryParams.filtermode))
                return new DataTable();
            AppUtils.CheckCommonFilterMode(queryParams.filtermode);
            string sql = string.Empty;
            if (queryParams.filtermode == "quickquery")
            {
                // The left join keeps employees with no matching department, and their deptname is
                // null.
                sql = @" select  e.*,(case e.isstop when 0 then '' else '停用' end) as state,d.fullname as deptname 
                                                     from (select * from employee where leveal<>0 and  deleted=0 and sonnum=0 and (fullname like @filterstr or
                                                         usercode like @filterstr or
                                                         namepy like @filterstr)  and profileid=@profileid) e 
                                                         left join (select * from department where profileid=@profileid
                                                    )d on e.deptid=d.id    ";
            }
            else
            {
                sql = string.Format(@" select  e.*,(case e.isstop when 0 then '' else '停用' end) as state,d.fullname as deptname 
                                                     from (select * from employee where leveal<>0 and  deleted=0 and sonnum=0 and {0} like @filterstr and profileid=@profileid) e 
                                                         left join (select * from department where profileid=@profileid
                                                    )d on e.deptid=d.id    ", queryParams.filtermode);
            }


            // The parameters are added to the caller's DbHelper; this helper never disposes it.
            dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
            dbHelper.AddParameter("@profileid", profileId);

            return dbHelper.ExecuteSQL(sql);
        }

    }
}
