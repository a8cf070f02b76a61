/*
 * Holds the query settings for the current-account grid and the pager data source that runs them.
 * The constructor copies the page's request values into a new CurrentAccountParams; the other
 * fields keep their defaults. DoQuery stores the grid's current sort in orderstr and passes the
 * parameters to CurrentAccountQueryHelper.Query on the DbHelper it is given. AddSummaryItems
 * registers addcol and deccol as the summary columns.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    /// <summary>
    /// 往来账查询参数
    /// </summary>
    [Serializable]
    public class CurrentAccountParams
    {
        public ulong id;
        public string eTypeId=string.Empty;
        public string vchTypeId=string.Empty;
        /// <summary>
        /// "0" applies no checked or RedOld filter in Query; "1", "2" and "3" each select one
        /// filter.
        /// </summary>
        public string zeroshowtype="0";
        public bool selectedclass=false;
        public DateTime beginDate;
        public DateTime endDate;
        public decimal preTotal;
        public string orderstr;
        /// <summary>
        /// An empty group leaves out the WldzGroup condition.
        /// </summary>
        public string group=string.Empty;
    }

    /// <summary>
    /// 往来账分页数据源
    /// </summary>
    [Serializable]
    public class CurrentAccountQueryPagerSource : DbPagerDataSource<CurrentAccountParams>
    {
        public CurrentAccountQueryPagerSource(string connectionString, ulong id, DateTime beginDate, DateTime endDate,
            decimal preTotal, string etypeid, string vchtype, bool selectedclass) :
            base(connectionString)
        {
            queryParams = new CurrentAccountParams();
            queryParams.id = id;
            queryParams.beginDate = beginDate;
            queryParams.endDate = endDate;
            queryParams.preTotal = preTotal;
            queryParams.eTypeId = etypeid;
            queryParams.vchTypeId = vchtype;
            queryParams.selectedclass = selectedclass;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("addcol");
            items.Add("deccol");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // A new helper is built on every query, so the recID/payID lookup runs again each
            // time.
            CurrentAccountQueryHelper helper = new CurrentAccountQueryHelper(dbHelper);
            queryParams.orderstr = GetDataViewSort();
            return helper.Query(queryParams);
        }
    }
}
