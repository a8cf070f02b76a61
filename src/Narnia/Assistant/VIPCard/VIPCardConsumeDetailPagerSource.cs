/*
 * Paged data source for the VIP card consumption detail. The constructor stores the card and date
 * range as query parameters. DoQuery runs VIPCardConsumeDetailHelper and copies its generated
 * column list, which ExpandColumn later gives to the grid. ExpandColumn and AddSummaryItems depend
 * on a query having run, since that run fills both the column list and QueryCache.
 */
using System;
using System.Data;
using System.Collections.Generic;

using Carpa.Web.Script;
using Narnia.Report;
namespace Narnia.Assistant.VIPCard
{
    [Serializable]
    // 在线实时查询的页面数据源。
    public class VIPCardConsumeDetailPagerSource : DbPagerDataSource<VIPCardConsumeDetailParams>, IPagerDataColumnExpand
    {
        private List<ColumnInfo> expandColumns = new List<ColumnInfo>();

        public VIPCardConsumeDetailPagerSource(string connectionString,object cardid, object begin, object end)
            : base(connectionString)
        {
         queryParams=new VIPCardConsumeDetailParams ();
         queryParams.cardid = cardid;
         queryParams.begin = begin;
         queryParams.end = end;
          
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            DataTable table = QueryCache;
            // Summing starts at index 5, qty, so vchcode, redold, vchtype, number and date are
            // left out. Every amount column after it, including the generated totalN columns, gets
            // a summary.
            for (int i = 5, size = table.Columns.Count; i < size; i++)
            {
                items.Add(table.Columns[i].ColumnName);
            }
            base.AddSummaryItems(items);
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // Cleared before each query so that columns from an earlier run with a different set
            // of atype rows do not remain.
            expandColumns.Clear();
            VIPCardConsumeDetailHelper helper = new VIPCardConsumeDetailHelper(dbHelper);
            DataTable result = helper.DoQuery(queryParams);
            expandColumns.InsertRange(0, helper.ExpandColumns);
            return result;
        }
        #region IPagerDataColumnExpand 成员

        public void ExpandColumn(ColumnExpandInfo info)
        {
            info.Name = "layoutColumns";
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
