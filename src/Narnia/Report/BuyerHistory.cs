/*
 * Lists what one buyer's shop account was sent in roughly the last three months: shipped order
 * lines and refund lines, as one table for a pager. BuyerHistoryPagerSource copies the account
 * into its own params. On each query it records the grid's sort and hands both to
 * BuyerHistoryQueryHelper. The helper runs two SQL queries on the pager's DbHelper, merges the
 * second result into the first and sets the view sort.
 */
using System;
using System.Data;
using System.Web;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Common;
using Carpa.Data;
using Carpa.VisualTree;
using System.Xml.Serialization;
using Carpa;

namespace Narnia.Report
{
    #region 查询参数

    /// <summary>
    /// Only customershopaccount comes from the caller; sortClause is filled by DoQuery.
    /// </summary>
    [Serializable]
    public class BuyerHistoryQueryParams
    {
        public string customershopaccount = "";
        public string sortClause;
    }

    [Serializable]
    public class BuyerHistoryPagerSource : DbPagerDataSource<BuyerHistoryQueryParams>
    {
        public BuyerHistoryPagerSource(string connectionString, BuyerHistoryQueryParams param)
            : base(connectionString)
        {
            // A new params object is created and only the account is read from the caller's one.
            this.queryParams = new BuyerHistoryQueryParams();
            this.queryParams.customershopaccount = param.customershopaccount;
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            BuyerHistoryQueryHelper queryHelper = new BuyerHistoryQueryHelper(dbHelper);
            // An empty sort falls back to date descending in Query.
            base.queryParams.sortClause = base.GetDataViewSort();
            return queryHelper.Query(base.queryParams);
        }
        #endregion
    }

    #region 查询DAO



    /// <summary>
    /// Wraps the pager's DbHelper for one DoQuery; Query adds its parameters to that helper.
    /// </summary>
    public class BuyerHistoryQueryHelper
    {
        private DbHelper dbHelper;

        public BuyerHistoryQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// The window is fixed relative to now, not taken from the params: from three months ago to
        /// one second before tonight's midnight.
        /// </summary>
        public DataTable Query(BuyerHistoryQueryParams queryParams)
        {
            DateTime BeginTime = DateTime.Now.AddMonths(-3);
            DateTime EndTime = DateTime.Now.AddDays(1).AddSeconds(-1);
            // Send detail lines (pstatus 0) are joined to headers of this account that are not
            // discarded and fall in the window. A header is either an original or manual order
            // with sendStatus 100 or a reissue (createType 2) of any status. A line whose header
            // lies outside the window gets a NULL d.discarded, and NULL <> 1 is not true, so the
            // line is dropped.
            string sql = string.Format(@"SELECT d.senddate as date,d.number,a.vchcode,a.ptypeid,p.fullname as pfullname,e.id AS eid,
                            e.fullname AS efullname,a.sellermemo,a.qty as qty,a.total as total,
                            (case d.createType when 0 then '原单' when 1 then '手工' else '补发' end) as ordertype,
                            (case d.sendStatus when 100 then '已发货' else '未发货' end) as send
                            FROM bakdly_eshoporder_send as a
                            LEFT JOIN ptype as p ON a.ptypeid = p.id and a.profileid = p.profileid 
                            LEFT JOIN 
                            (
                                -- send原单
                                SELECT Vchcode,Number,createType,discarded,etypeid as auditorId,sendStatus,senddate,profileid 
                                FROM dlyndx_eshoporder_send  
                                WHERE profileid =@profileid and customerShopAccount=@account and discarded=0 
                                and createType <> 2 and sendStatus=100 and senddate between @startdate AND @enddate 

                                union all

                                -- send 退补重发订单
                                SELECT Vchcode,Number,createType,discarded,etypeid as auditorId,sendStatus, 
                                (case when sendDate ='' or sendDate is null then createTime else sendDate end) as date,profileid 
                                FROM dlyndx_eshoporder_send  
                                WHERE profileid = @profileid and senddate between @startdate AND @enddate 
                                    and customerShopAccount=@account and discarded=0 and createType = 2
                            ) as d ON a.vchcode = d.vchcode 
                            LEFT JOIN employee e ON e.id=d.auditorId and e.profileid = d.profileid
                            WHERE d.discarded<>1 AND pstatus=0 
                            and a.profileid =@profileid and p.profileid = @profileid ");
            dbHelper.AddParameter("@account", queryParams.customershopaccount);
            // ToShortDateString sends only the date part, in the current culture's format, so the
            // times of BeginTime and EndTime are dropped.
            dbHelper.AddParameter("@startdate", BeginTime.ToShortDateString());
            dbHelper.AddParameter("@endDate", EndTime.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable orderTable = dbHelper.ExecuteSQL(sql);

            //退补订单
            string sqlRefund = string.Format(@"SELECT d.date as date,d.number,a.vchcode,a.ptypeid,p.fullname as pfullname,e.id AS eid,
                            e.fullname AS efullname,'退货' as sellermemo,a.qty as qty,a.total as total,'退货' as ordertype,'' as send
                            FROM Bakdly_EShopOrder_Refund as a
                            LEFT JOIN ptype as p ON a.ptypeid = p.id and a.profileid = p.profileid 
                            LEFT JOIN 
                            (
                                -- 退货单
                                SELECT dly.Vchcode,dly.Number,dly.etypeid as auditorId,dly.date,dly.profileid 
                                FROM Dlyndx_EShopOrder_Refund as dly
                                left join Dlyndx_EShopOrder_Send as send on dly.srcSendVchcode = send.vchcode 
                                and dly.profileid = send.profileid
                                WHERE send.profileid=@profileid and dly.profileid=@profileid 
                                and send.senddate between @startdate AND @enddate and 
                                send.customerShopAccount=@account and send.discarded=0  and send.sendStatus=100
                            ) 
                            as d ON a.vchcode = d.vchcode 
                            LEFT JOIN employee as e ON e.id=d.auditorId and e.profileid=d.profileid 
                            WHERE pstatus=0 and a.vchcode in 
                            (
                                SELECT dly.Vchcode  FROM Dlyndx_EShopOrder_Refund as dly
                                left join Dlyndx_EShopOrder_Send as send on send.vchcode=dly.srcSendVchcode 
                                and dly.profileid = send.profileid 
                                WHERE dly.profileid=@profileid and send.profileid=@profileid 
                                and send.senddate between @startdate AND @enddate and 
                                send.customerShopAccount=@account and send.discarded=0  
                                and send.sendStatus=100
                            )");
            // Refund detail lines (pstatus 0) are kept only when their refund points to a shipped,
            // non-discarded send order of this account sent in the window; they are labelled 退货
            // with an empty send status.
            dbHelper.AddParameter("@account", queryParams.customershopaccount);
            dbHelper.AddParameter("@startdate", BeginTime.ToShortDateString());
            dbHelper.AddParameter("@endDate", EndTime.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable table = dbHelper.ExecuteSQL(sqlRefund);

            // Merge appends the refund rows to the order rows; both queries select the same column
            // names.
            orderTable.Merge(table);
            if (string.IsNullOrEmpty(queryParams.sortClause))
            {
                // The sort is set on DefaultView; the table's own row order stays orders first,
                // then refunds.
                orderTable.DefaultView.Sort = "date desc";
            }
            else
            {
                orderTable.DefaultView.Sort = queryParams.sortClause;
            }

            return orderTable;
        }
    }
    #endregion
}
