/*
 * Query parameters and SQL for the customer purchase analysis. BuyerShoppinQueryParams defaults to
 * the liking view for an empty account over the last three months. BuyerShoppingQueryHelper.Query
 * picks one of two statements by showType, binds the current profile id and the account, and
 * returns the raw DataTable that BuyerShoppingAnalyse then ranks or buckets.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using Carpa.Controls;
using Carpa.Web;

namespace Narnia.Report
{
    /// <summary>
    /// 商品采购分析 查询参数
    /// </summary>
    [Serializable]
    public class BuyerShoppinQueryParams
    {
        public BuyerShoppinQueryParams()
        {
            account = string.Empty;
            showType = "liking";
            enddate = DateTime.Now;
            DateTime now = DateTime.Now;
            now = now.AddMonths(-3);
            // The short-date round trip drops the time of day, so startdate is midnight three
            // months ago while enddate keeps the current time; e.g. a call at 15:20 spans from
            // 00:00 three months back to 15:20 today.
            startdate = DateTime.Parse(now.ToShortDateString());
        }

        /// <summary>
        /// account is matched against customerShopAccount in both queries; the default empty string
        /// matches only orders stored with an empty account.
        /// </summary>
        public string account;
        public string showType;
        public DateTime enddate;
        public DateTime startdate;
    }

    /// <summary>
    /// 商品采购分析查询
    /// </summary>
    public class BuyerShoppingQueryHelper
    {
        private DbHelper dbHelper;

        public BuyerShoppingQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// The period statement returns buytotal per senddate. It adds the amounts of sent unmerged
        /// orders other than createType 2 and of sent merged orders, and subtracts refunds whose
        /// destSendVchcode is empty, '0' or null, dated by the send date of the original order. Any
        /// showType other than liking or period throws.
        /// </summary>
        public DataTable Query(BuyerShoppinQueryParams queryParams)
        {
            string sqlstr = string.Empty;
            // Net quantity per product for the account. It counts detail quantities (pstatus=0)
            // from the source orders of sent merged orders, from sent unmerged orders that are not
            // createType 2, and from unmerged createType 2 orders whatever their send status.
            // Refunded quantities from refunds of sent orders are then subtracted. Results are
            // grouped by product and ordered by buycount descending, which the page relies on for
            // its top five.
            if (queryParams.showType == "liking")
            {
                //商品偏好分析
                sqlstr = @"select * from 
                                    (
                                        select a.ptypeid,a.fullname AS fullname, SUM(a.buycount) AS buycount from
                                            (
                                            SELECT a.ptypeid,a.fullname, SUM(a.qty) AS buycount
                                            FROM (
	                                            SELECT a.ptypeid,p.fullname,a.qty
	                                            FROM bakdly_eshoporder_send as a
	                                            LEFT JOIN ptype as p ON a.ptypeid = p.id and a.profileid=p.profileid 
	                                            WHERE pstatus=0 and a.vchcode in
                                                    (
                                                         -- 合并之前的原始订单信息
		                                            SELECT src.Vchcode                   
		                                            FROM dlyndx_eshoporder_send as src 
		                                            LEFT JOIN dlyndx_eshoporder_send as des 
		                                            ON src.mergedVchcode = des.vchcode AND des.discarded=0 
                                                            and src.profileid=des.profileid 
		                                            WHERE des.sendStatus=100 AND src.isMergeSrc=1 and des.isMerged=1 
		                                            AND des.customerShopAccount=@account AND src.discarded=0 
                                                            and src.profileid=@profileid and des.profileid=@profileid  

		                                            UNION ALL
		                                            -- 没有合并的订单
		                                            SELECT Vchcode FROM dlyndx_eshoporder_send 
		                                            WHERE sendStatus=100 AND isMerged=0 AND isMergeSrc=0 AND discarded=0
		                                            AND customerShopAccount=@account and createType<>2 
                                                            and profileid=@profileid
            				
		                                            union all
		                                            -- 重发订单
		                                            SELECT Vchcode FROM dlyndx_eshoporder_send 
		                                            WHERE isMerged=0 AND isMergeSrc=0 AND discarded=0 and createType=2
		                                            AND customerShopAccount=@account and profileid=@profileid 
                                                    )
                                                ) AS a GROUP BY a.ptypeid,a.fullname

                                            union all

                                            SELECT a.ptypeid,a.fullname AS fullname, SUM(-a.qty) AS buycount
                                            FROM (
	                                            SELECT a.ptypeid,p.fullname,a.qty
	                                            FROM Bakdly_EShopOrder_Refund as a
	                                            LEFT JOIN ptype as p ON a.ptypeid = p.id and a.profileid=p.profileid 
	                                            WHERE pstatus=0 and a.vchcode in
                                                                    (
                                                                         -- 单纯退货订单
		                                                                SELECT src.Vchcode                   
		                                                                FROM Dlyndx_EShopOrder_Refund as src 
		                                                                LEFT JOIN dlyndx_eshoporder_send as des 
                                                                        ON src.srcSendVchcode = des.vchcode 
                                                                        and src.profileid=des.profileid 
		                                                                WHERE des.sendStatus=100 AND des.discarded=0 
		                                                                AND des.customerShopAccount=@account 
                                                                        and src.profileid=@profileid and des.profileid=@profileid
                                                                    )
                                             ) AS a  GROUP BY a.ptypeid,a.fullname
                                        ) AS a GROUP BY a.ptypeid,a.fullname
                                     ) as a order by  buycount desc ";
            }
            else if (queryParams.showType == "period")
            {
                //时段采购分析
                sqlstr = @"SELECT ifnull(SUM(a.total),0) AS buytotal,senddate as date
                        FROM (
                                -- 没有合并订单
                                SELECT total,senddate FROM dlyndx_eshoporder_send 
                                WHERE createType<>2 and  sendStatus=100 AND ismerged=0 AND isMergesrc=0 AND 
                                customerShopAccount=@account and discarded=0 and profileid=@profileid
                                

                                UNION ALL
                                -- 合并订单
                                SELECT Total,senddate FROM dlyndx_eshoporder_send  
                                WHERE sendStatus=100 and discarded=0 AND isMerged=1 AND customerShopAccount=@account 
                                and profileid=@profileid 
                                 
                                UNION ALL
                                -- 单纯退货订单金额
                                SELECT IFNULL(-ebl.total,0) AS total ,des.senddate
                                FROM Dlyndx_EShopOrder_Refund as ebl
                                LEFT JOIN dlyndx_eshoporder_send as des ON des.vchcode= ebl.srcSendVchcode 
                                and ebl.profileid=des.profileid 
                                WHERE  des.customerShopAccount=@account and ebl.profileid=@profileid and des.profileid=@profileid 
                                and (ebl.destSendVchcode='' or ebl.destSendVchcode='0' or ebl.destSendVchcode is null) 
                        ) AS a group by senddate";
            }
            else throw new Exception("未知数据查询方式");

            // Both statements use @profileid and @account, so the same two bindings serve either
            // branch.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@account", queryParams.account);
            return dbHelper.ExecuteSQL(sqlstr);
        }
    }
}
