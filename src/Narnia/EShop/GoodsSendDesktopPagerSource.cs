/*
 * Feeds a paged goods-send list. The query parameters are copied into the pager source, and
 * GoodsSendDesktopPageHelper turns them into the SQL select text used for both the data pages and
 * the row count.
 */
using System;

using Carpa.Web.Script;
using NarniaUtils;
using Narnia.Bill;
using Narnia.EShop.Bm;

namespace Narnia.EShop {
	[Serializable]
	public class GoodsSendDesktopQueryParams {
		public string sendStatus = "notsend";
		public object beginDate = null, endDate = null;
		public string bfullname = string.Empty;
		public string pfullname = string.Empty;
		public ulong eshopId = 0;
	}

	[Serializable]
	public class GoodsSendDesktopPagerSource : SqlPagerDataSource<GoodsSendDesktopQueryParams>
	{
		public GoodsSendDesktopPagerSource(string connectionString) : base(connectionString) {}
		public GoodsSendDesktopPagerSource(string connectionString, GoodsSendDesktopQueryParams param)
			: base(connectionString) {
				// A fresh instance is filled field by field, so later reassignments on the
				// caller's param object do not change this source's query.
				queryParams = new GoodsSendDesktopQueryParams();
				queryParams.beginDate = param.beginDate;
				queryParams.endDate = param.endDate;
				queryParams.bfullname = param.bfullname;
				queryParams.pfullname = param.pfullname;
				queryParams.sendStatus = param.sendStatus;
				queryParams.eshopId = param.eshopId;
		}
		
		protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams) {
			GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(dbHelper);
			pagerParams.SelectClause = helper.QueryBillInfos(queryParams);
		}

		protected override void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams) {
			GoodsSendDesktopPageHelper helper = new GoodsSendDesktopPageHelper(dbHelper);
			// The count is built from the same queryParams as the page query, so both apply
			// identical filters.
			pagerParams.SelectClause = helper.QueryBillCount(queryParams);
		}
	}
}
