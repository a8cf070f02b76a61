/*
 * Serves a negative-stock report page and a web method that passes the grid's current rows to
 * MinusStockQueryHelper.CreateBuyBakDly. Initialize checks view permission, stores print
 * permission and the filter values in Context, and builds a pager source that carries the ktypeid
 * and ptypeid filter into MinusStockQueryHelper.DoQuery. CreateBuyBakDly reuses the grid's cached
 * table by pageId and does all its writes inside one transaction, rolling back and rethrowing on
 * any failure.
 */
using System;
using Carpa.Utility;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data;


namespace Narnia.Report
{
    [NeedLogin]
    public class MinusStockQuery : DbPage
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.NegStockQuery, LimitAction.View);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.NegStockQuery, LimitAction.Print);
            base.Initialize();
            // An empty kfullname is shown as a fixed caption instead of a blank warehouse name.
            this.Context["kfullname"] = this.pageParams["kfullname"].ToString().Equals(string.Empty) ? "全部仓库" : this.pageParams["kfullname"];

            ulong kTypeid = AppUtils.FetchValue<ulong>(this.pageParams, "ktypeid");
            string pTypeid = AppUtils.FetchValue<string>(this.pageParams, "ptypeid");
            this.Context["ktypeid"] = kTypeid;
            this.Context["ptypeid"] = pTypeid;
            // The pager source keeps the connection string and both filters, so later paging and
            // sorting requests query again with the same filters.
            this.Context["datasource"] = new MinusStockQueryPagerSource(AppUtils.ConnectionString, kTypeid, pTypeid);
        }

        [WebMethod]
        public void CreateBuyBakDly(ulong ktypeid, string ptypeid, string pageId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    // The profile check runs inside the transaction, ahead of any write, so a
                    // refusal also goes through the rollback path.
                    AppUtils.CheckProfileCanModify(dbHelper);
                    MinusStockQueryHelper helper = new MinusStockQueryHelper(dbHelper);
                    // DefaultView.ToTable copies the rows in the view's current sort and filter
                    // order, so the helper gets the rows in the order the grid shows them.
                    DataTable dt = this.GetDbPagerDataTable(pageId).DefaultView.ToTable();
                    helper.CreateBuyBakDly(ktypeid, ptypeid, dt);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
    }
    [Serializable]
    public class MinusStockQueryParam
    {
        public ulong kTypeid = 0;
        public string pTypeid;
        public string orderstr;
        
    }

    [Serializable]
    public class MinusStockQueryPagerSource : DbPagerDataSource<MinusStockQueryParam>
    {
        public MinusStockQueryPagerSource(string connectionString, ulong kTypeid, string pTypeid)
            : base(connectionString)
        {
            queryParams = new MinusStockQueryParam();
            queryParams.kTypeid = kTypeid;
            queryParams.pTypeid = pTypeid;
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            MinusStockQueryHelper helper = new MinusStockQueryHelper(dbHelper);          
            // The order clause is read on every query, so a column sort chosen in the grid reaches
            // the helper's SQL.
            queryParams.orderstr = GetOrderClause();
            return helper.DoQuery(queryParams);
        }
    }

}
