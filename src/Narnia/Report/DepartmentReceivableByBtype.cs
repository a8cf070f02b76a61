/*
 * Builds a per-business-unit receivable and payable report for one department over a date range.
 * Initialize parses the dates and department id from the request and stores a pager source. On
 * each page request DoQuery sets the sort clause and passes the parameters to
 * DepartmentReceivableByBtypeHelper.Query, which binds them and runs one grouped SQL statement on
 * the DbHelper it was given.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Data.Schema;
using Carpa.Web;
using Carpa.Web.Ajax;
using Narnia.UtilClass;
using Carpa.Application;
using Carpa.Soa.Client;

namespace Narnia.Report
{
    [NeedLogin]
    public class DepartmentReceivableByBtype : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DepartmentReceivableQuery, LimitAction.Print);
            // DateTime.Parse throws if beginDate or endDate is missing or not a readable date.
            DateTime begin = DateTime.Parse(this.Request["beginDate"]);
            DateTime end = DateTime.Parse(this.Request["endDate"]);
            this.Context["daterange"] = "查询时间: " + Request["beginDate"].ToString() + " 至 " + Request["endDate"].ToString();
            this.Context["departinfo"] = "部门信息: " + Request["fullname"];
            // A deptid of the literal text "null" becomes 0. Any other text goes to ulong.Parse,
            // which throws for non-numeric or negative input.
            string deptidText = (Request["deptid"]) == "null" ? "0" : Request["deptid"].ToString();
            ulong deptid = ulong.Parse(deptidText);
            this.Context["datasource"] = new DepartmentReceivableByBtypePagerSource(AppUtils.ConnectionString, begin, end,deptid);
        }
    }

    [Serializable]
    public class DepartmentReceivableByBtypeParams
    {
        public DateTime beginDate;
        public DateTime endDate;
        public ulong id;
        public string orderstr;
    }

    [Serializable]
    public class DepartmentReceivableByBtypePagerSource : DbPagerDataSource<DepartmentReceivableByBtypeParams>
    {

        public DepartmentReceivableByBtypePagerSource(string connectionString, DateTime begin, DateTime end,ulong id)
            : base(connectionString)
        {
            queryParams = new DepartmentReceivableByBtypeParams();
            queryParams.beginDate = begin;
            queryParams.endDate = end;
            queryParams.id = id;
     
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            DepartmentReceivableByBtypeHelper helper = new DepartmentReceivableByBtypeHelper(dbHelper);
            // Whatever GetOrderClause returns for the argument " order by e.id" is stored and
            // appended unchanged after the group by in Query.
            queryParams.orderstr = GetOrderClause(" order by e.id");
            return helper.Query(queryParams);
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            base.AddSummaryItems(items);
            items.Add("artotal");
            items.Add("aptotal");
        }
    }

    public class DepartmentReceivableByBtypeHelper
    {
        private DbHelper dbHelper;

        public DepartmentReceivableByBtypeHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(DepartmentReceivableByBtypeParams queryParams)
        {
            // The subquery nets each unit's dlya totals for the department and dates: rows on
            // account 0000100005 add and rows on 0000200001 subtract. A positive net goes to
            // artotal, and a zero or negative net is negated into aptotal. So a net of 150 gives
            // 150 and 0, and a net of -40 gives 0 and 40. A unit with no rows gets a NULL net,
            // which matches neither case and yields 0 in both.
            string strSQL = @"select e.id,e.phone,e.usercode,e.fullname,
                sum(case when t.total> 0 then  t.total else 0 end) artotal,
                sum(case when t.total<=0 then -t.total else 0 end) aptotal from btype e left join
                (select d.btypeid, sum(case a.typeid when '0000100005' then d.total else -d.total end) as total
                from dlya d,atype a where d.atypeid = a.id and  a.typeid in ('0000100005','0000200001')
                and Date  between @begin  and  @end and d.deptid = @id and d.profileid=@profileid and a.profileid=@profileid
                group by d.btypeid
                ) t on e.id = t.btypeid
                where deleted = 0 and sonnum = 0 and e.profileid = @profileid and e.typeid<>'00000'";
      


            strSQL += " group by e.id,e.usercode,e.fullname";
            // Dates are bound as ToShortDateString text in the current culture's format, and
            // between includes both ends.
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@id", queryParams.id);
            return dbHelper.ExecuteSQL(strSQL + queryParams.orderstr);
        }

    }
}
