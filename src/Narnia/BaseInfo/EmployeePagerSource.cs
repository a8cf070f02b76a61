/*
 * Pager data source that lists the non-deleted employees directly under one parent in rowindex
 * order, with the department name and a 停用 state for stopped rows.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using Carpa.Utility;

namespace Narnia.BaseInfo
{
    [Serializable]
    public class EmployeeParams
    {
         public UInt64 parid = 0;
    }

    [Serializable]
    public class EmployeePagerSource : DbPagerDataSource<EmployeeParams>
    {
        public EmployeePagerSource(string connectionString, UInt64 parId)
            : base(connectionString)
        {
            queryParams.parid = parId;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            string sql = @"select  e.*,(case e.isstop when 0 then '' else '停用' end) as state,d.fullname as deptname from (select * from employee where profileid=@profileid) e left join (select * from department where profileid=@profileid
                                )d on e.deptid=d.id where e.deleted=0  and e.parid = @parId order by e.rowindex";
            // A parid of 0 is replaced by the employee root id and written back into queryParams,
            // so later pages reuse the resolved id without looking it up again.
            if (queryParams.parid == 0)
                queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "employee");

            dbHelper.AddParameter("@parid", queryParams.parid);
            // The profile id is read on each query rather than stored in the source.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            return dbHelper.ExecuteSQL(sql);
        }
    }
}
