/*
 * Builds the asset/debt balance-sheet report page. The page checks view permission, records
 * whether printing is allowed, and puts a pager source into the context. The source passes its
 * query to BalanceSheetPageHelper and adds the column sums of zctotals and fztotals from
 * QueryCache as summary items. BtypeFilter_Condition is a login-only page that adds nothing to
 * base initialization.
 */
using System;
using System.Data;
using System.Web;

using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Report
{
    #region ==========  Page  ==========
    [NeedLogin]
    public class BtypeFilter_Condition : Page
    {
        public override void Initialize()
        { 
            base.Initialize();
        }
    }

    #endregion
    #region ==========  Page  ==========

    [NeedLogin]
    public class BalanceSheet : Page
    {
        public override void Initialize()
        {
            // The view check runs before anything goes into Context; the print right is only read
            // here and is passed to the page as canPrint.
            UserLimitPower.CheckLoginUserPower(LimitName.AssertsDebtReport, LimitAction.View);
            //判断是否具有打印权限
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.AssertsDebtReport, LimitAction.Print);
            Context["datasource"] = new BalanceSheetPagerSource(AppUtils.ConnectionString);
            base.Initialize();
        }
    }

    #endregion

    #region ==========  PagerSource  ==========

    [Serializable]
    public class BalanceSheetPagerSource : DbPagerDataSource<Int32>
    {
        public BalanceSheetPagerSource(string connectionString)
            : base(connectionString)
        {
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            BalanceSheetPageHelper helper = new BalanceSheetPageHelper(dbHelper);
            return helper.BalanceSheetQuery();
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            // The sums are taken over every row in QueryCache, not only the rows on the current
            // page.
            DataTable cache = QueryCache;
            decimal total = 0;
            decimal total2 = 0;
            // Empty cells are skipped rather than parsed, so zctotals values "10.5", "" and "4"
            // give zctotal 14.5. The fztotals test is a separate if statement and runs on every
            // row, whatever the zctotals cell holds.
            for (int i = 0; i <= cache.Rows.Count - 1; i++)
            { 
                if (cache.Rows[i]["zctotals"].ToString() != "")
                    total += decimal.Parse(cache.Rows[i]["zctotals"].ToString());
                    if (cache.Rows[i]["fztotals"].ToString() != "")
                    total2 += decimal.Parse(cache.Rows[i]["fztotals"].ToString());
            }

            items.Add("zctotal", total);
            items.Add("fztotal", total2);

            base.AddSummaryItems(items);
        }
    }
}
#endregion
