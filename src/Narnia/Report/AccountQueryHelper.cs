/*
 * Builds a month-by-month comparison of leaf accounts under the fee or other-income branch.
 * GetModeTypeId maps the mode to an account-code prefix and a caption, and throws on any other
 * mode; CheckAndGetModeCaption reuses it for validation. QueryPerMonth generates twelve pivot
 * columns, filters accounts by the mode prefix and by an optional narrower typeid, and runs the
 * query through the shared DbHelper.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
	[Serializable]
	public class AccountQueryParams
	{
		public string mode;
		public string typeid;
	}

	/// <summary>
	/// 费用支出、其它收入科目的每月比较：每个明细科目一行，按期间汇总 1 到 12 月的发生额
	/// </summary>
	public class AccountQueryHelper
	{
		private DbHelper dbHelper;

		public AccountQueryHelper(DbHelper dbHelper)
		{
			this.dbHelper = dbHelper;
		}

		/// <summary>
		/// 查询类型对应的科目前缀，未知类型报错
		/// </summary>
		private static string GetModeTypeId(string mode, out string caption)
		{
			if (mode == "Fee")
			{
				caption = "费用支出";
				return "0000400003";
			}
			else if (mode == "OtherIncome")
			{
				caption = "其它收入";
				return "0000300003";
			}
			throw new Exception("未知的查询类型！");
		}

		public string CheckAndGetModeCaption(string mode)
		{
			string caption;
			GetModeTypeId(mode, out caption);
			return caption;
		}

		/// <summary>
		/// 所选类型（或其下 typeid 指定的科目）的明细科目，month01total 到 month12total 为期间 1 到 12 的合计
		/// </summary>
		public DataTable QueryPerMonth(AccountQueryParams q)
		{
			string caption;
			string modeTypeId = GetModeTypeId(q.mode, out caption);

			string months = string.Empty;
			for (int i = 1; i <= 12; i++)
			{
				// Each month becomes one conditional sum. For i=3 the column is month03total and
				// sums only rows with period 3; ifnull makes an account without rows show 0.
				months += string.Format(",ifnull(sum(case a.period when {0} then a.total else 0 end),0) month{0:00}total", i);
			}
			string sql = string.Format(@"select b.typeid,b.fullname{0}
                            from atype b left join dlya a on a.atypeid=b.id and a.profileid=@profileid
                            where b.profileid=@profileid and b.deleted=0 and b.sonnum=0 and b.typeid like @modetypeid and b.typeid like @typeid
                            group by b.id,b.typeid,b.fullname order by b.typeid", months);

			dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
			dbHelper.AddParameter("@modetypeid", modeTypeId + "%");
			// With no typeid, both LIKE filters use the same prefix. A typeid outside the mode's
			// prefix matches no rows, because both filters must hold.
			dbHelper.AddParameter("@typeid", (string.IsNullOrEmpty(q.typeid) ? modeTypeId : q.typeid) + "%");
			return dbHelper.ExecuteSQL(sql);
		}
	}
}
