/*
 * Builds a page that shows, for one employee and date range, per-unit totals of dlya amounts split
 * into two columns by account type code. Only one column is kept, chosen by listtype "0" or "1".
 * Initialize reads its filters from the request and uses a short-lived DbHelper with the helper
 * class to compute the header total. It then hands the same filters to a pager source, whose
 * DoQuery runs the helper's Query for the grid rows.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
	[NeedLogin]
	public class EmployeeAccountDetailsByBtype : Page
	{
		public override void Initialize()
		{
			base.Initialize();

			// A missing request value makes these ToString, Parse and DateTime.Parse calls throw
			// before any query runs. Malformed id or date text throws a FormatException.
			Context["etypefullname"] = "职员: " + Request["efullname"].ToString();
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ETypeReceivableQuery, LimitAction.Print);
			ulong etypeId = ulong.Parse(Request["etypeid"]);
			string listtype = Request["listtype"].ToString();
			DateTime beginDate = DateTime.Parse(Request["beginDate"]);
			DateTime endDate = DateTime.Parse(Request["endDate"]);

			// Any listtype other than "0" gets the second title, but the helper trims or totals
			// columns only for "0" and "1".
			Context["title"] = (listtype == "0") ? "职员应收明细" : "职员应付明细";

			// This DbHelper is disposed once the header total is read. The pager source below gets
			// only plain values and reaches the database through the connection string.
			using (DbHelper dbHelper = AppUtils.CreateDbHelper())
			{
				EmployeeAccountDetailsByBtypeParams queryParams = new EmployeeAccountDetailsByBtypeParams();
				queryParams.listtype = listtype;
				queryParams.id = etypeId;
				queryParams.beginDate = beginDate;
				queryParams.endDate = endDate;

				EmployeeAccountDetailsByBtypeHelper helper = new EmployeeAccountDetailsByBtypeHelper(dbHelper);
				// The total is read from the "totalmoney" key of the returned hash as a decimal
				// and formatted after the label.
				Context["totalmoney"] = "欠款总额: " + AppUtils.DecimalToStr(AppUtils.FetchValue<decimal>(helper.QueryTotalMoney(queryParams), "totalmoney"));
			}

			Context["datasource"] = new EmployeeAccountDetailsByBtypePagerSource(listtype, beginDate, endDate, etypeId);
		}
	}

	[Serializable]
	public class EmployeeAccountDetailsByBtypeParams
	{
		public ulong id;
		public string listtype;
		public DateTime beginDate;
		public DateTime endDate;
	}

	/// <summary>
	/// Keeps the filters in the inherited queryParams. DoQuery wraps whichever DbHelper the base
	/// class passes in, so the same filters are queried again on each call.
	/// </summary>
	[Serializable]
	public class EmployeeAccountDetailsByBtypePagerSource : DbPagerDataSource<EmployeeAccountDetailsByBtypeParams>
	{
		public EmployeeAccountDetailsByBtypePagerSource(string listtype, DateTime begin, DateTime end, ulong id)
			: base(AppUtils.ConnectionString)
		{
			queryParams.id = id;
			queryParams.listtype = listtype;
			queryParams.beginDate = begin;
			queryParams.endDate = end;
		}

		protected override DataTable DoQuery(DbHelper dbHelper)
		{
			EmployeeAccountDetailsByBtypeHelper helper = new EmployeeAccountDetailsByBtypeHelper(dbHelper);
			return helper.Query(queryParams);
		}

		public override void AddSummaryItems(SummaryItemCollection items)
		{
			base.AddSummaryItems(items);
			// Both columns are summed, but Query zeroes one of them per list type, so one of these
			// sums covers only zeros.
			items.Add("artotal");
			items.Add("aptotal");
		}
	}

	public class EmployeeAccountDetailsByBtypeHelper
	{
		DbHelper dbHelper;

		public EmployeeAccountDetailsByBtypeHelper(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
		}

		public DataTable Query(EmployeeAccountDetailsByBtypeParams queryParams)
		{
			// The inner query totals d.total per btypeid into two columns by account typeid, for
			// this employee and profile, over an inclusive date range. The left join keeps every
			// non-deleted leaf unit (sonnum 0) of the profile, so units with no entries get NULL
			// totals.
			string sql = @"select e.id,e.phone,e.usercode,e.fullname,
                 t.artotal,
                 t.aptotal from btype e left join
                (select d.btypeid, sum(case a.typeid when '0000100005' then d.total end) as artotal,
              sum(case a.typeid when '0000200001' then d.total end) as aptotal
                from dlya d,atype a where d.atypeid = a.id and  a.typeid in ('0000100005','0000200001')
                and Date  between @begin  and  @end and d.etypeid = @id and d.profileid=@profileid and a.profileid=@profileid
                group by d.btypeid
                ) t on e.id = t.btypeid
                where deleted = 0 and sonnum = 0 and e.profileid = @profileid and e.typeid<>'00000'";
                      
			sql += " group by e.id,e.usercode,e.fullname";
            // Dates are bound as culture-dependent short date text rather than DateTime values.
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@id", queryParams.id);
			DataTable dataTable = dbHelper.ExecuteSQL(sql);
			// Zeroes the column that does not belong to the list. With listtype "0", a row with
			// artotal 80 and aptotal 30 keeps 80 and gets aptotal 0. Any other listtype leaves
			// both columns as queried.
			foreach (DataRow row in dataTable.Rows)
			{
				if (queryParams.listtype == "0")
					row["aptotal"] = 0;
				else if (queryParams.listtype == "1")
					row["artotal"] = 0;
			}
			return dataTable;
		}

		public IHashObject QueryTotalMoney(EmployeeAccountDetailsByBtypeParams queryParams)
		{
			// Uses the same join as Query, but ifnull turns missing totals into 0, so
			// Convert.ToDecimal below never receives a DBNull.
			string sql = @"select e.id,e.TelAndAddress,e.usercode,e.fullname,
                ifnull(t.artotal,0) artotal,
                ifnull(t.aptotal,0) aptotal from btype e left join
                (select d.btypeid, sum(case a.typeid when '0000100005' then d.total end) as artotal,
              sum(case a.typeid when '0000200001' then d.total end) as aptotal
                from dlya d,atype a where d.atypeid = a.id and  a.typeid in ('0000100005','0000200001')
                and Date  between @begin  and  @end and d.etypeid = @id and d.profileid=@profileid and a.profileid=@profileid
                group by d.btypeid
                ) t on e.id = t.btypeid
                where deleted = 0 and sonnum = 0 and e.profileid = @profileid and e.typeid<>'00000'";
                      
			sql += " group by e.id,e.usercode,e.fullname";
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@id", queryParams.id);
			DataTable dataTable = dbHelper.ExecuteSQL(sql);

			IHashObject totalResult = new HashObject();
			totalResult["totalmoney"] = 0;
			foreach (DataRow row in dataTable.Rows)
			{
				// Adds up one column over all rows. For example, listtype "1" with aptotal values
				// 20, 0 and 15.5 gives 35.5. Any other listtype leaves the total at its starting
				// 0, which is also the result when no rows come back.
				if (queryParams.listtype == "0")
					totalResult["totalmoney"] = Convert.ToDecimal(totalResult["totalmoney"]) + Convert.ToDecimal(row["artotal"]);
				else if (queryParams.listtype == "1")
					totalResult["totalmoney"] = Convert.ToDecimal(totalResult["totalmoney"]) + Convert.ToDecimal(row["aptotal"]);
			}

			return totalResult;
		}
	}
}
