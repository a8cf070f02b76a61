/*
 * Page and paging data source for a report of goods quantities and amounts across stock locations.
 * Initialize checks view rights and publishes the print and detail flags, a data source, the
 * cost-price flag and the comma-joined names of the allowed locations. The data source hands each
 * query to a new GoodsStocksDistHelper and afterwards copies the helper's per-location captions
 * into expandColumns. ExpandColumn then uses those captions to describe the dynamic columns, and
 * AddSummaryItems derives the summary fields from the queried table's column count.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
   [NeedLogin]
    public class GoodsStocksDist:Page
    {
        public override void Initialize()
        {
            // The view check runs first, before base.Initialize and before the data source is
            // created.
            UserLimitPower.CheckLoginUserPower(LimitName.GoodsStocksDistReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.GoodsStocksDistReport, LimitAction.Print);
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            base.Initialize();
            // The source starts with parid 0, which the helper replaces with the root product id.
            // filter 0 keeps all rows, and pricemode 0 uses the stored totals.
            Context["datasource"] = new GoodsStocksDistPagerSource(AppUtils.ConnectionString, 0, 0, 0);
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            Context["ckNames"] = GetKtypeNames();

        }
        [WebMethod]
        public void CheckUserPower()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }
        private string GetKtypeNames()
        {
            // Builds text such as "A,B,C" from the location names in typeid order, trimming the
            // trailing comma; the result is empty when there are no locations.
            string reStr = string.Empty;
            string allowIds = new Narnia.BaseInfo.BaseInfoLimitPower().GetAllowIds(Narnia.BaseInfo.BaseInfoType.Stock);
            DbHelper dbHelper = new DbHelper(AppUtils.ConnectionString);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string sql = "select fullname from stock where profileid=@profileid and parid!=0 and deleted=0  and id in(" + allowIds + ") order by typeid";
            DataTable table = dbHelper.ExecuteSQL(sql);
            foreach (DataRow row in table.Rows)
            {
                reStr += row["fullname"].ToString() + ",";
            }
            if (reStr.Length > 0)
                reStr = reStr.Substring(0, reStr.Length - 1);
            return reStr;
        }
    }
    [Serializable]
    public class GoodsStocksDistParam
    {
        public ulong parid;
        public short filter;
        public short pricemode;
        public string orderstr;
    }
    [Serializable]
    public class GoodsStocksDistPagerSource : DbPagerDataSource<GoodsStocksDistParam>, IPagerDataColumnExpand
    {
        public List<ColumnInfo> expandColumns = new List<ColumnInfo>();
        public GoodsStocksDistPagerSource(string connectionString, ulong parid, short filter, short pricemode)
            : base(connectionString)
        {
            queryParams = new GoodsStocksDistParam();
            queryParams.parid = parid;
            queryParams.filter = filter;
            queryParams.pricemode = pricemode;

        }
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            DataTable table = QueryData;
            // The table has 9 fixed columns, then a pair per location, then qty and total. For
            // example, 13 columns give rightColumnsNum 4 and (4-2)/2 = 1 location, which adds
            // 0_total and 0_qty.
            int rightColumnsNum = table.Columns.Count - 9;
            for (int i = 0; i < (rightColumnsNum - 2) / 2; i++)
            {
                items.Add(i + "_total");
                items.Add(i + "_qty");
            }
            items.Add("total");
            items.Add("qty");
            base.AddSummaryItems(items);
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // Cleared on each query so that captions from the previous run do not pile up.
            expandColumns.Clear();
            GoodsStocksDistHelper helper = new GoodsStocksDistHelper(dbHelper);
            // The sort text is taken from the view and applied by the helper to the result's
            // DefaultView.
            queryParams.orderstr = GetDataViewSort();
            DataTable resultTable = helper.DoQuery(queryParams);
            expandColumns.InsertRange(0, helper.ExpandColumns);
            return resultTable;
        }

        public void ExpandColumn(ColumnExpandInfo info)
        {
            info.Name = "layoutColumns";
            // expandColumns holds two entries with the same caption per location, so only the even
            // entries are read. Each location yields one caption, a report field with a fixed
            // prefix, and its qty and total data fields.
            for (int i = 0; i < expandColumns.Count / 2; i++)
            {
                info.Captions.Add(expandColumns[i * 2].caption);
                info.ReportFields.Add("仓库" + expandColumns[i * 2].caption);
                info.DataFields.Add(i + "_qty");
                info.DataFields.Add(i + "_total");
            }
        }
    }
}
