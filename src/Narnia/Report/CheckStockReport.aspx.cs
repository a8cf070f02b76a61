/*
 * Shows stock per item for one warehouse or summed over all allowed warehouses. The page reads the
 * item category, warehouse and caption name from the query string, stores the print and detail
 * rights, and hands a query-parameter object to CheckStockReportPagerSource. DoQuery on the pager
 * source picks one of two SQL statements depending on whether a warehouse id was given, and both
 * paths are limited to the warehouses the user may see. Cost-related columns are masked in DoQuery
 * and again in AfterLoad.
 */
using System;
using System.Data;

using Carpa.Web.Script;
using Carpa.Web.Ajax;
using RalrarixUtils;

using Narnia.BaseInfo;
using Narnia.Common;

namespace Narnia.Report
{
    #region CheckStockQueryParams

    /// <summary>
    /// 编辑器设置的实体
    /// </summary>
    [Serializable]
    public class CheckStockQueryParams
    {
        /// <summary>
        /// Used as a prefix of ptype.typeid, so it matches the chosen category and every category
        /// below it.
        /// </summary>
        public string ptypeid;
        /// <summary>
        /// A null or empty value selects the summed, all-warehouse query in DoQuery.
        /// </summary>
        public string ktypeid;
        public string fullname;
        public string usercode;
    }
    #endregion

    [NeedLogin]
    public class CheckStockReport : Page
    {
        public override void Initialize()
        {
            

            base.Initialize();
            //控制打印按钮是否显示
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockStateReport, LimitAction.Print);
            //控制查看详细的明细表的按钮是否显示
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);

            // The stock name is only used for the caption and is passed back to the page as given.
            string stockname = Request.QueryString["stockname"];
            // A missing stockname formats as an empty string, giving the caption "库存状况列表【】".
            Context["pagecaption"] = string.Format("库存状况列表【{0}】", stockname);

            CheckStockQueryParams queryParams = new CheckStockQueryParams();
            queryParams.ptypeid = Request.QueryString["ptypeid"];
            queryParams.ktypeid = Request.QueryString["ktypeid"];

            Context["ktypeid"] = queryParams.ktypeid;
            Context["stockname"] = stockname;
            // The pager source is serializable and keeps this parameter object for the following
            // queries of the grid.
            Context["datasource"] = new CheckStockReportPagerSource(queryParams);
        }

    }

    #region BtorderPagerSource

    [Serializable]
    public class CheckStockReportPagerSource : DbPagerDataSource<CheckStockQueryParams>, ISqlPagerDataAfterLoad
    {
        //分页实体类构造函数
        public CheckStockReportPagerSource(CheckStockQueryParams checkStockQueryParams)
            : base(AppUtils.ConnectionString)
        {
            queryParams = checkStockQueryParams;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // @profileid is added before the branch because both SQL statements filter ptype and
            // goodsstocks by it.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            string s = string.Empty;
            // With a warehouse chosen, rows come straight from that warehouse; otherwise stock in
            // all allowed warehouses is added up per item.
            if (!string.IsNullOrEmpty(queryParams.ktypeid))
            {
                BaseInfoLimitPower limitPower = new BaseInfoLimitPower();
                // The returned string is placed straight inside "in (...)", so it has to be a
                // comma-separated list of ids.
                string allDepotStr = limitPower.GetAllowIds(BaseInfoType.Stock);
                string typeidstr = string.Empty;
                if (!string.IsNullOrEmpty(queryParams.ptypeid))
                {
                    dbHelper.AddParameter("@ptypeid", queryParams.ptypeid);
                    typeidstr = " and b.typeid like concat(@ptypeid,'%')";
                }

                // {0} is the category filter and {1} the allowed warehouses. Stock must match
                // @ktypeid and also be in the allowed list, so a warehouse outside that list still
                // lists every item, with qty 0, through the left join. As an example, price 6
                // against preprice 10 gives revenuerate (1-6/10)*100 = 40. An item without stock
                // gets a NULL revenuerate.
                s = string.Format(@"select b.usercode,b.fullName,b.typeid as pid,b.id as ptypeid,b.sonnum,round(ifnull(a.price,0),4) as price,
                                        ifnull(a.qty,0) as qty, round(ifnull(a.total,0),2) as total,round(ifnull( b.preprice,0),4) as preprice,
                                        round(ifnull( b.preprice * a.qty,0),2) as  saletotal, round((1-a.price/b.preprice)*100,2) as revenuerate
                                        from ptype b left join (select * from goodsstocks where profileid=@profileid 
                                        and ktypeid=@ktypeid and ktypeid in ({1})) a on b.id = a.ptypeid 
                                        where b.profileid=@profileid and b.leveal>0 and b.sonnum=0 
                                        and not (b.id is null) and b.deleted=0 {0} ",typeidstr, allDepotStr);

                dbHelper.AddParameter("@ktypeid", queryParams.ktypeid);
            }
            else
            {
                BaseInfoLimitPower limitPower = new BaseInfoLimitPower();
                string allDepotStr = limitPower.GetAllowIds(BaseInfoType.Stock);

                string typeidstr = string.Empty;

                // Produces one row per item and allowed warehouse. Items with no stock rows are
                // kept by the left join with qty 0, and the outer query then groups these rows per
                // item.
                string sql = @"
                                       select b.usercode,b.fullName,b.typeid as pid,b.id as ptypeid,b.sonnum,ifnull(a.price,0) as price,
                                        ifnull(a.qty,0) as qty,ifnull( a.total,0) as total,ifnull( b.preprice,0) as preprice
                                       from  ptype b
                                       left join (select * from goodsstocks where profileid=@profileid and ktypeid in ("
                                             + allDepotStr +
                                            @")
                                                                   )a 
                                                                   on b.id = a.ptypeid  
                                       where b.profileid=@profileid and not (b.id is null) and b.leveal>0
                                        and b.sonnum=0 and b.deleted=0 ";

                if (!string.IsNullOrEmpty(queryParams.ptypeid))
                {
                    dbHelper.AddParameter("@ptypeid", queryParams.ptypeid);
                    // The filter is added to the inner statement before string.Format wraps it, so
                    // it limits the rows that are summed.
                    sql += " and b.typeid like concat(@ptypeid,'%')";
                }

                // qty=0 gives price 0 instead of dividing by zero; preprice 0 still makes
                // revenuerate NULL. E.g. 300/60 = 5.0000, preprice 8 gives (1-5/8)*100 = 37.5.
                s = string.Format(@"
                                    select usercode, fullname,pid, ptypeid, round(preprice,4) as preprice, sonnum,sum(qty) as qty, round(sum(total),2) as total,
                                       (case when sum(qty) = 0 then 0 else round(sum(total)/sum(qty), 4) end) as price,
                                      round( (1-(case when sum(qty) = 0 then 0 else round(sum(total)/sum(qty), 4) end)/preprice)*100,2) as revenuerate, 
                                      round( preprice * sum(qty),2) as saletotal  
                                    from ({0}) x 
                                    group by usercode, fullname, preprice, ptypeid ", sql);
            }
            // Masking runs here and again in AfterLoad; both act on the same three columns.
            return AppUtils.FormatCostPrice(dbHelper.ExecuteSQL(s), "price", "total", "revenuerate");
        }

        /// <summary>
        /// 重新定义摘要行，便于服务器端MIS控件使用摘要模式
        /// </summary>
        /// <param name="items"></param>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            // base.AddSummaryItems is not called, so only qty and total get footer totals.
            items.Add("qty");
            items.Add("total");
        }

        /// <summary>
        /// Runs on the table after it is loaded through ISqlPagerDataAfterLoad. It masks the same
        /// three columns as DoQuery, so the result is the same whichever path fills the grid.
        /// </summary>
        public void AfterLoad(DbHelper dbHelper, SqlPagerParams pagerParams, DataTable table)
        {
            AppUtils.FormatCostPrice(table, "price", "total", "revenuerate");
        }
    }


    #endregion
}
