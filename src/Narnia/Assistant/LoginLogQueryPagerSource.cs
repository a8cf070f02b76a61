/*
 * Serves an admin-only page that lists login and logout records from the log table between two
 * dates. The page parses the requested dates, echoes them into the context and builds a paged data
 * source. When the pager prepares its query, the source passes its parameters to
 * LoginLogQueryHelper. The helper builds the select clause and registers every SQL parameter on
 * the same DbHelper that the pager then runs.
 */
namespace Narnia.Assistant
{
    using AppExt;

    using BaseInfo;

    using Attachment;

    using Carpa.Web;
    using Carpa.Web.Ajax;
    using Carpa.Web.Extensions;
    using Carpa.Web.Script;
    using System;
    using Report;

    [NeedLogin]
    public class LoginLogQuery : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();

               // Non-admins are rejected before the dates are parsed, so they never reach the data
               // source.
               if (!AppUtils.LoginUserIsAdmin())
                throw new Exception("您没有管理员权限！");

            // DateTime.Parse throws when either request value is missing or unparseable, so both
            // dates are required.
            DateTime beginDate = DateTime.Parse(Request["beginDate"]);
            DateTime endDate = DateTime.Parse(Request["endDate"]);
            base.Context["beginDate"] = beginDate.ToShortDateString();
            base.Context["endDate"] = endDate.ToShortDateString();
            base.Context["datasource"] = new LoginLogQueryPagerSource(AppUtils.ConnectionString,
                beginDate, endDate);
        }
    }

    [Serializable]
    public class LoginLogQueryParams
    {
        /// <summary>
        /// Defaults to empty so the optional name and code filters are skipped; the constructor
        /// shown here never sets these two fields.
        /// </summary>
        public string fullname = "";
        public string usercode = "";
        public DateTime beginDate;
        public DateTime endDate;
    }

    [Serializable]
    public class LoginLogQueryPagerSource : SqlPagerDataSource<LoginLogQueryParams>
    {
        public LoginLogQueryPagerSource(string connectionString, DateTime begin, DateTime end)
            : base(connectionString)
        {
            this.queryParams = new LoginLogQueryParams();
            this.queryParams.beginDate = begin;
            this.queryParams.endDate = end;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            base.AddSummaryItems(items);
        }
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            var helper = new LoginLogQueryHelper(dbHelper);
            // The helper registers its parameters on the dbHelper passed in, so the SQL and its
            // parameters come from one DbHelper instance.
            pagerParams.SelectClause = helper.PrepareQueryLoginLogsSQL(queryParams);
        }

    };
    public class LoginLogQueryHelper
    {
        DbHelper dbHelper;

        public LoginLogQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public string PrepareQueryLoginLogsSQL(LoginLogQueryParams queryParams)
        {
            string sql = @"select l.type,l.etypeid,e.fullname, e.usercode,l.datetime,l.ip,
                (case l.type when 0 then '登陆' when 1 then '退出' end) as typename
                from log l
                join employee e on l.etypeid=e.id 
                where e.profileid=@profileid and l.profileid=@profileid ";

            sql += " and l.datetime between @beginDate and @endDate ";
            dbHelper.AddParameter("@beginDate", queryParams.beginDate);
            // The end date is moved forward one day so the inclusive between also covers every
            // record made during the end day itself.
            dbHelper.AddParameter("@endDate", queryParams.endDate.AddDays(1));

            if (!String.IsNullOrEmpty(queryParams.fullname))
            {
                sql += " and e.fullname like @fullname ";
                dbHelper.AddParameter("@fullname", AppUtils.GetLikeStr(queryParams.fullname));
            }

            if (!String.IsNullOrEmpty(queryParams.usercode))
            {
                sql += " and e.usercode like @usercode ";
                dbHelper.AddParameter("@usercode", AppUtils.GetLikeStr(queryParams.usercode));
            }

            // The order clause goes last so it comes after any optional filters appended above.
            sql += "order by l.datetime ";

           // Registered after the SQL is built, but both the log and the employee conditions use
           // it to keep rows inside the current profile.
           dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            return sql;
        }
    }
}
