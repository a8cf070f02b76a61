/*
 * Shows, for one department and date range, what each employee's dlya postings on two account
 * types net to, split into a receivable column and a payable column. Initialize parses the range
 * and the department id from the request and registers a pager source. DoQuery adds the grid's
 * ordering clause, and the helper runs one grouped query. Postings on the first listed account
 * type count as positive and those on the second as negative; a positive net goes to artotal, and
 * a zero or negative net goes to aptotal with its sign flipped.
 */
using System;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    [NeedLogin]
    public class DepartmentReceivableByEtype:Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DepartmentReceivableQuery, LimitAction.Print);
            // DateTime.Parse throws when either date is missing or not a valid date.
            DateTime beginDate = DateTime.Parse(Request["beginDate"]);
            DateTime endDate = DateTime.Parse(Request["endDate"]);
            Context["daterange"] = "查询时间: " + Request["beginDate"].ToString() + " 至 " + Request["endDate"].ToString();
            Context["departinfo"] = "部门信息: " + Request["fullname"];
            // The literal text "null" from the client maps to department 0.
            string deptid = Request["deptid"] == "null" ? "0" : Request["deptid"].ToString();
            ulong id = ulong.Parse(deptid);
            Context["datasource"] = new DepartmentReceivableByEtypePagerSource(AppUtils.ConnectionString, beginDate, endDate, id);
        }
    }
    [Serializable]
    public class DepartmentReceivableByEtypeParams
    {
        public DateTime beginDate;
        public DateTime endDate;
        public ulong id;
        public string orderstr;
    }
    [Serializable]
    public class DepartmentReceivableByEtypePagerSource : DbPagerDataSource<DepartmentReceivableByEtypeParams>
    {
        public DepartmentReceivableByEtypePagerSource(string connectionString, DateTime begin, DateTime end, ulong id)
            : base(connectionString)
        {
            queryParams = new DepartmentReceivableByEtypeParams();
            queryParams.beginDate = begin;
            queryParams.endDate = end;
            queryParams.id = id;
        }
        
        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            DepartmentReceivableByEtypeHelper helper = new DepartmentReceivableByEtypeHelper(dbHelper);
            // The grid's sort is used when one is chosen; otherwise results are ordered by
            // employee id. The clause is kept in queryParams and appended after the GROUP BY.
            this.queryParams.orderstr = this.GetOrderClause(" order by e.id");
            return helper.Query(this.queryParams);
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            base.AddSummaryItems(items);
            // The grid footer totals both amount columns.
            items.Add("artotal");
            items.Add("aptotal");
        }
    }
    public class DepartmentReceivableByEtypeHelper
    {
        DbHelper dbHelper;
        public DepartmentReceivableByEtypeHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(DepartmentReceivableByEtypeParams queryParams)
        {
            // The right join keeps every employee group from the postings. etypeid 0 matches the
            // added '其它' row, and an etypeid found in no listed employee comes out with null id
            // and names. Since each employee is one group in the inner query, the outer sums only
            // move each net into one of the two columns.
            string sqlText = @"select e.id,e.usercode,e.fullname,
                sum(case when t.total> 0 then  t.total else 0 end) artotal,
                sum(case when t.total<=0 then -t.total else 0 end) aptotal from (select id,usercode,fullname from employee where profileid=@profileid and deleted = 0 and sonnum = 0  and typeid<>'00000' 
                    union select 0 id,'' usercode,'其它' fullname ) e right join
                (select d.etypeid, sum(case a.typeid when '0000100005' then d.total else -d.total end) as total
                from dlya d,atype a where d.atypeid = a.id and  a.typeid in ('0000100005','0000200001')
                and Date  between @begin  and  @end and d.deptid = @id and d.profileid=@profileid and a.profileid=@profileid
                group by d.etypeid
                ) t on e.id = t.etypeid
                 ";
            // The GROUP BY is appended outside the literal, and the ordering clause is added when
            // the query runs.
            sqlText += " group by e.id,e.usercode,e.fullname";
            // Both dates are sent as short date strings, and BETWEEN includes both ends of the
            // range.
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            dbHelper.AddParameter("@profileid",  AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", queryParams.id);
            return dbHelper.ExecuteSQL(sqlText + queryParams.orderstr);
        }
    }
}
