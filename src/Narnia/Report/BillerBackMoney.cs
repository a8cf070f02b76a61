/*
 * Checks view permission, parses begin and end dates from the request and hands them to a paged
 * data source that builds the report table. DoQuery runs the helper query and keeps both the
 * returned table and the helper's extra column list. AddSummaryItems and ExpandColumn then read
 * that stored state, so they depend on DoQuery having run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class BillerBackMoney : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.BillerBackMoney, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BillerBackMoney, LimitAction.Print);/*控制打印权限*/
            // DateTime.Parse throws when beginDate or endDate is missing or not a readable date,
            // so both are required.
            DateTime startdate = DateTime.Parse(Request["beginDate"]);
            DateTime enddate = DateTime.Parse(Request["endDate"]);
            BillerBackMoneyParam qparams = new BillerBackMoneyParam();
            qparams.beginDate = startdate;
            qparams.endDate = enddate;
            // The raw request strings, not the parsed dates, go back to the page so the form shows
            // them as entered.
            Context["beginDate"] = Request["beginDate"];
            Context["endDate"] = Request["endDate"];
            Context["datasource"] = new BillerBackMoneyDataSource(qparams);
        }
    }
    [Serializable]
    public class BillerBackMoneyParam
    {
        public string oerdrstr = string.Empty;
        public DateTime beginDate;
        public DateTime endDate;
        public HashObjectList exptionTypeid = new HashObjectList();
    }

    [Serializable]
    class BillerBackMoneyDataSource : DbPagerDataSource<BillerBackMoneyParam>, IPagerDataColumnExpand
    {
        List<ColumnInfo> expandColumns = new List<ColumnInfo>();
        System.Data.DataTable temptable = null;

        public BillerBackMoneyDataSource(BillerBackMoneyParam queryParams)
            : base(AppUtils.ConnectionString)
        {
            this.queryParams = queryParams;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("total");
            items.Add("littletotal");
            // Every column from index 5 onward gets a summary, while the first five are skipped;
            // temptable is only set by DoQuery.
            for (int i = 5; i < temptable.Columns.Count; i++)
            {
                items.Add(temptable.Columns[i].ColumnName);
            }
        }

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            // Cleared on each query so that repeated queries do not append the same expanded
            // columns twice.
            expandColumns.Clear();
            BillerBackMoneyHelper helper = new BillerBackMoneyHelper(dbHelper);
            // The grid's current sort is copied into the parameters so the helper query can order
            // the rows.
            queryParams.oerdrstr = this.GetDataViewSort();
            DataTable temps = helper.Query(queryParams);
            expandColumns.InsertRange(0, helper.ExpandColumns);
            temptable = temps;
            return temps;
        }

        #region IPagerDataColumnExpand 成员
        public void ExpandColumn(ColumnExpandInfo info)
        {
            info.Name = "layoutColumns";
            // Each expanded column adds its caption, data field and report caption at the same
            // index, keeping the three lists aligned.
            for (int i = 0; i < expandColumns.Count; i++)
            {
                info.Captions.Add(expandColumns[i].caption);
                info.DataFields.Add(expandColumns[i].fieldName);
                info.ReportFields.Add(expandColumns[i].caption);
            }
        }
        #endregion
    }
}
