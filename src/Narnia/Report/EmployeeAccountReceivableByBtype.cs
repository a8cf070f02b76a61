/*
 * Lists each leaf business unit with the net receivable and payable built from one employee's
 * account entries in a date range. Initialize reads the dates and the employee id from the request
 * and stores them in EmployeeAccountReceivableByBtypePagerSource. Its DoQuery adds the sort clause
 * and passes the params to EmployeeAccountReceivableByBtypeHelper.Query, which runs the SQL.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
	[NeedLogin]
	public class EmployeeAccountReceivableByBtype : Page
	{
		public override void Initialize()
		{
			Context["fullname"] = Request["fullname"];
			Context["canPrint"] = UserLimitPower.GetLoginUserPower( LimitName.ETypeReceivableQuery, LimitAction.Print ); 
			// beginDate, endDate and id must be present and well-formed; a missing or unparsable
			// value throws here, before the data source is made.
			DateTime begin = DateTime.Parse( Request["beginDate"] );
			DateTime end = DateTime.Parse( Request["endDate"] );
			ulong id = ulong.Parse( Request["id"] );
			Context[ "datasource" ] = new EmployeeAccountReceivableByBtypePagerSource( AppUtils.ConnectionString, begin, end, id );
			base.Initialize();
		}
	}

	#region 查询参数
	[Serializable]
	public class EmployeeAccountReceivableByBtypeParams
	{
		public DateTime beginDate;
		public DateTime endDate;
		public ulong id; 
		public string orderstr;

	}
	#endregion

	#region DataSource
	[Serializable]
	public class EmployeeAccountReceivableByBtypePagerSource : DbPagerDataSource<EmployeeAccountReceivableByBtypeParams>
	{
		public EmployeeAccountReceivableByBtypePagerSource( string connectionString, DateTime begin, DateTime end, ulong id )
			: base( connectionString )
		{
			this.queryParams = new EmployeeAccountReceivableByBtypeParams();
			queryParams.beginDate = begin;
			queryParams.endDate = end;
			queryParams.id = id;
		}

		protected override DataTable DoQuery( DbHelper dbHelper )
		{
			EmployeeAccountReceivableByBtypeHelper helper = new EmployeeAccountReceivableByBtypeHelper( dbHelper );
			// The clause GetOrderClause returns for ' order by e.id' is stored in the params, and
			// Query appends it after the group by.
			queryParams.orderstr = GetOrderClause( " order by e.id" );
			return helper.Query( queryParams );
		}

		public override void AddSummaryItems( SummaryItemCollection items )
		{
			base.AddSummaryItems( items );
			items.Add( "artotal" );
			items.Add( "aptotal" );
		}
	}
	#endregion

	#region Helper
	public class EmployeeAccountReceivableByBtypeHelper
	{
		private DbHelper dbHelper;

		public EmployeeAccountReceivableByBtypeHelper( DbHelper dbHelper )
		{
			this.dbHelper = dbHelper;
		}

		public DataTable Query( EmployeeAccountReceivableByBtypeParams queryParams )
		{
			// The inner query nets each unit's entries: rows on account 0000100005 add their total
			// and rows on 0000200001 subtract it. The outer query puts a positive net into artotal
			// and the negated non-positive net into aptotal. Example: 300 and 100 net to 200,
			// giving artotal 200 and aptotal 0; 50 and 80 net to -30, giving aptotal 30. Units
			// with no entries still appear through the left join, with both totals 0.
			string sql = @"select e.id,e.phone,e.usercode,e.fullname,
                sum(case when t.total> 0 then  t.total else 0 end) artotal,
                sum(case when t.total<=0 then -t.total else 0 end) aptotal from btype e left join
                (select d.btypeid, sum(case a.typeid when '0000100005' then d.total else -d.total end) as total
                from dlya d,atype a where d.atypeid = a.id and  a.typeid in ('0000100005','0000200001')
                and Date  between @begin  and  @end and d.etypeid = @id and d.profileid=@profileid and a.profileid=@profileid
                group by d.btypeid
                ) t on e.id = t.btypeid
                where deleted = 0 and sonnum = 0 and e.profileid = @profileid and e.typeid<>'00000'";
			sql += " group by e.id,e.usercode,e.fullname";
			// Dates are sent as short date strings in the server culture's format, so any time
			// part is dropped.
			dbHelper.AddParameter( "@begin", queryParams.beginDate.ToShortDateString() );
			dbHelper.AddParameter( "@end", queryParams.endDate.ToShortDateString() );
			dbHelper.AddParameter( "@profileid", AppUtils.GetProfileId() );
			dbHelper.AddParameter( "@id", queryParams.id );
			return dbHelper.ExecuteSQL( sql + queryParams.orderstr );
		}
	} 
	#endregion
}
