/*
 * Pages through the buyers of the current profile, optionally searched by account, contact or
 * phone, and adds each buyer's sales figures. DoPrepare builds the paged SELECT with zero-valued
 * placeholder columns for the figures. After the pager reads a page, AfterSelect runs one
 * aggregate query per buyer on it and overwrites the placeholders. The month figures always cover
 * the current calendar month up to now, whatever start and end dates the constructor copies.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Xml.Serialization;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Common;
using Carpa.Data;
using Carpa.VisualTree;
using Carpa;
using Narnia;

namespace Narnia.Report
{
    #region 查询参数
    [Serializable]
    public class BuyerInfoReportPagerSource : SqlPagerDataSource<BuyerInfoReportQueryParams>, ISqlPagerDataAfterSelect
    {
        public BuyerInfoReportPagerSource(string connectionString, BuyerInfoReportQueryParams param)
            : base(connectionString)
        {
            this.queryParams = new BuyerInfoReportQueryParams();
            this.queryParams.condition = param.condition;
            this.queryParams.enddate = param.enddate;
            this.queryParams.startdate = param.startdate;
        }
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string cond = "where profileid=@profileid ";
            // A non-empty condition goes through GetLikeStr and is matched against account,
            // contactor, phone and mobile; an empty one lists every buyer of the profile.
            if (queryParams.condition != string.Empty)
            {
                dbHelper.AddParameter("@condition", AppUtils.GetLikeStr(queryParams.condition));
                cond += " and (account like @condition or contactor like @condition or phone like @condition or mobile like @condition)";
            }

            // The sales columns start at zero for AfterSelect to replace, and profittotal stays
            // 0.00. NULL address and phone parts read as empty, so a buyer with only a mobile gets
            // a receiverPhone that starts with a space.
            string selectClause = @"select ifnull(account,0) AS customershopaccount,
                              CONCAT(IFNULL(province,''),IFNULL(city,''),IFNULL(district,'')) AS shaddress,
                              CONCAT(IFNULL(phone,''), ' ',IFNULL(mobile,'')) AS receiverPhone,
                              0.00 as monthsaletotal,0 as monthsalecount,0.00 as alltotal,
                              0 as totalsalecount,0.00 as profittotal,
                              comment,email,account,contactor,phone,Mobile,address
                              from buyer {0}";
            selectClause = string.Format(selectClause, cond);
            pagerParams.OrderClause = base.GetOrderClause();
            pagerParams.SelectClause = selectClause;
            // account is the pager's primary field, and AfterSelect looks each row up by the same
            // value.
            pagerParams.PrimaryField = "account";
        }

        public void AfterSelect(DbHelper dbHelper, SqlPagerParams pagerParams, IHashObjectList list)
        {
            if (list == null) { return; }
            foreach (IHashObject item in list)
            {
                //时间参数区间
                string account = item.GetValue<string>("account");
                // The month window runs from the first day of the current month at midnight up to
                // now, both formatted yyyy-MM-dd HH:mm:ss.
                var startdate = Convert.ToDateTime(String.Format("{0}-{1}-01", DateTime.Now.Year, DateTime.Now.Month)).ToString("yyyy-MM-dd HH:mm:ss");
                var enddate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // Sums four parts, all limited to shipped (sendStatus 100), non-discarded orders
                // with freightType 0. Unmerged non-reissue orders and merged orders add their
                // count and total. Fully refunded orders (refund total equal to order total, no
                // replacement send) subtract one each from the counts. Refunds without a
                // replacement subtract their amount from the totals, and month columns keep only
                // senddate in the window; e.g. 5 orders worth 500 with one refunded for 120 give
                // count 4 and total 380.
                string sql = @"SELECT ifnull(SUM(a.monthcount),0) AS monthcount,ifnull(SUM(a.monthtotal),0) AS monthtotal,ifnull(SUM(a.count),0) AS COUNT,ifnull(SUM(a.total),0) AS total
                    FROM (
	                    -- 没有合并，并且不包含退补订单
                        SELECT SUM(CASE WHEN senddate between @startdate AND @enddate THEN 1 ELSE 0 END) AS monthcount, 
                            SUM(CASE WHEN senddate between @startdate AND @enddate THEN ifnull(total,0) ELSE 0 END) AS monthtotal,
                            COUNT(1) AS COUNT, SUM(total) AS total 
                            FROM dlyndx_eshoporder_send WHERE profileid=@profileid and freightType=0 and 
                            createType<>2 and sendStatus=100 AND ismerged=0 AND isMergesrc=0 AND customerShopAccount=@account 
                            and discarded=0  GROUP BY customerShopAccount

	                    UNION ALL

	                    -- 合并后的订单
                            SELECT SUM(CASE WHEN senddate between @startdate AND @enddate THEN 1 ELSE 0 END) AS monthcount,
                            SUM(CASE WHEN senddate between @startdate AND @enddate THEN ifnull(total,0) ELSE 0 END) AS monthtotal,
                            COUNT(1) AS COUNT, SUM(total) AS total
                            FROM dlyndx_eshoporder_send 
                            WHERE profileid=@profileid and sendStatus=100 and ismerged=1 and discarded=0 
                            AND customerShopAccount=@account and freightType=0    
                            GROUP BY customerShopAccount

	                    UNION ALL
	                   
                        -- 完全退货订单数
                            SELECT SUM(CASE WHEN senddate between @startdate AND @enddate THEN -1 ELSE 0 END) AS monthcount, 
                            0.00 AS monthtotal,
                            (-COUNT(1)) AS COUNT, 
                            0.00 AS total 
                            FROM 
                            (
	                            select send.customerShopAccount,send.vchcode,send.senddate from
                                dlyndx_eshoporder_send as send
                                left join Dlyndx_EShopOrder_Refund as dly on send.vchcode = dly.srcSendVchcode
                                and send.profileid = dly.profileid 
                                where send.profileid=@profileid and dly.profileid=@profileid and send.sendStatus=100 and send.freightType=0  
                                and send.discarded=0  and send.customerShopAccount=@account and send.total = dly.total 
                                and (dly.destSendVchcode='' or dly.destSendVchcode='0' or dly.destSendVchcode is null) 
                            ) as tab1
                            GROUP BY customerShopAccount
                         
                        UNION ALL

                       -- 单纯退货订单金额
                            SELECT 0 AS monthcount, 
                            SUM(CASE WHEN des.senddate between @startdate AND @enddate  THEN ifnull(-ebl.total,0) ELSE 0 END) AS monthtotal,
                            0 AS COUNT, 
                            SUM(ifnull(-ebl.total,0)) AS total 
                            FROM Dlyndx_EShopOrder_Refund AS ebl
                            LEFT JOIN dlyndx_eshoporder_send as des 
                            ON ebl.srcSendVchcode=des.vchcode and ebl.profileid = des.profileid 
                            WHERE  des.customerShopAccount=@account and ebl.profileid = @profileid and ebl.profileid = @profileid  
                            and (ebl.destSendVchcode='0' or ebl.destSendVchcode='' or ebl.destSendVchcode is null)
                            and des.sendStatus=100 and des.discarded=0 and des.freightType=0 
                            GROUP BY des.customerShopAccount
                    ) AS a";
                dbHelper.AddParameter("@account", account);
                dbHelper.AddParameter("@startdate", startdate);
                dbHelper.AddParameter("@enddate", enddate);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // With no matching orders the outer SUMs still return one row, turned into zeros
                // by ifnull.
                var totals = dbHelper.SelectFirstRow(sql);
                if (totals != null)
                {
                    // FetchValue falls back to 0, and the counts are stored as decimals like the
                    // totals.
                    item["monthsaletotal"] = AppUtils.FetchValue<decimal>(totals, "monthtotal", 0);
                    item["monthsalecount"] = AppUtils.FetchValue<decimal>(totals, "monthcount", 0);
                    item["alltotal"] = AppUtils.FetchValue<decimal>(totals, "total", 0);
                    item["totalsalecount"] = AppUtils.FetchValue<decimal>(totals, "count", 0);
                }
            }
        }
    }
    
    #endregion
}
