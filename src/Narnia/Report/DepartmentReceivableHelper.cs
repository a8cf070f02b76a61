/*
 * Builds a per-department balance table for a date range. Query sums dlya totals by department
 * into artotal and aptotal according to two account type ids. It then lists the profile's leaf
 * departments, optionally adds a catch-all "其它" row, and copies the matching sums onto each
 * department. Finally it nets the two columns so that at most one of them is non-zero.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    public class DepartmentReceivableHelper
    {
        private DbHelper dbHelper;

        public DepartmentReceivableHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(DepartmentReceivableParams queryParams)
        {
            string sqlStr = @"select sum(case a.typeid when '0000100005' then d.total else 0 end) as artotal,d.deptid,
	                                        sum(case a.typeid when '0000200001' then d.total else 0 end) as aptotal
                                        from (select period,deptid,total,date,atypeid ,vchtype,profileid from dlya where profileid=@profileid)  d
                                        left join atype a on d.atypeid=a.id   where  d.Date BETWEEN @begin AND @end
                                        group by deptid order by usercode desc";
            // The range bounds are sent as short date strings in the current culture's format.
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable deptTotals = dbHelper.ExecuteSQL(sqlStr);

            // Only departments that are not deleted, have no children (sonnum = 0) and whose
            // typeid is not '00000' are listed, with both totals starting at zero.
            sqlStr = "select e.id,e.usercode,e.fullname,0.0000 artotal,0.0000 aptotal from department e where deleted = 0 and sonnum = 0 and e.profileid =@profileid and e.typeid<>'00000'";
            if (queryParams.fullname != "")
            {
                sqlStr += " and e.fullname like @fullname ";
                dbHelper.AddParameter("@fullname",AppUtils.GetLikeStr(queryParams.fullname));
            }
            if (queryParams.usercode != "")
            {
                sqlStr += " and e.usercode like @usercode ";
                dbHelper.AddParameter("@usercode", AppUtils.GetLikeStr(queryParams.usercode));

            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            DataTable dt = dbHelper.ExecuteSQL(sqlStr + "order by usercode");
            // The "其它" row has id 0, so it picks up sums booked under deptid 0. It is added only
            // when no usercode filter is set and the name filter is empty or exactly "其它".
            if ((queryParams.fullname == "" || queryParams.fullname == "其它") && queryParams.usercode == "")
            {
                DataRow dRow = dt.NewRow();
                dRow["id"] = 0;
                dRow["usercode"] = "";
                dRow["fullname"] = "其它";
                dRow["artotal"] = 0.0;
                dRow["aptotal"] = 0.0;
                dt.Rows.Add(dRow);
            }
            DataRow[] rows;
            foreach (DataRow d in dt.Rows)
            {
                rows = deptTotals.Select(string.Format("deptid='{0}'", d["id"].ToString()));
                // Only a single match is copied; a department with no entries keeps its zero
                // totals.
                if (rows.Length == 1)
                {
                    d["artotal"] = rows[0]["artotal"];
                    d["aptotal"] = rows[0]["aptotal"];
                }
            }

            foreach (DataRow d in dt.Rows)
            {
                // Netting example: artotal 100 and aptotal 30 become 70 and 0, while 20 and 50
                // become 0 and 30. Equal values leave both at 0.
                if (Convert.ToDecimal(d["artotal"]) < Convert.ToDecimal(d["aptotal"]))
                {
                    d["aptotal"] = Convert.ToDecimal(d["aptotal"]) - Convert.ToDecimal(d["artotal"]);
                    d["artotal"] = new decimal(0.0);
                }
                else
                {
                    d["artotal"] = Convert.ToDecimal(d["artotal"]) - Convert.ToDecimal(d["aptotal"]);
                    d["aptotal"] = new decimal(0.0);
                }
            }
            // Sorting is applied to DefaultView only, so orderstr must be a valid DataView sort
            // expression and the table's own row order is unchanged.
            dt.DefaultView.Sort = queryParams.orderstr;
            return dt;
        }


    }
}
