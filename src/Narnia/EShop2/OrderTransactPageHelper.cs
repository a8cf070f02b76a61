/*
 * Builds, without running it, the SQL text for an order grid. It has three parts: a fixed select
 * of order, stock, freight company, shop, buyer and employee columns; a WHERE clause assembled
 * from the request filters; and a wrapper query the pager can order. ToSqlNumber and ToSqlText
 * turn request strings into literals before they are spliced in. The profile id, the user's
 * allowed stock ids, the discard and merge flags and the date range are always applied. Every
 * other filter is added only when its value is set.
 */
using System;
using System.Web;
using System.Text;
using Carpa.Web.Script;


using Top4Net;
using NetEmail;

using Narnia.Account.UserProperty;
using Narnia.BaseInfo;

namespace Narnia.EShop2
{    
    public class OrderTransactPageHelper
    {
        private DbHelper dbHelper;
        public OrderTransactPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Returns the parsed long printed back out, or the text NULL when the value is not a whole
        /// long. For example, "7" gives 7 while "7a" gives NULL, and a comparison such as
        /// a.eshopid=NULL matches no rows in SQL.
        /// </summary>
        private static string ToSqlNumber(string value)
        {
            long number;
            return long.TryParse(value, out number) ? number.ToString() : "NULL";
        }

        /// <summary>
        /// Doubles backslashes and single quotes so the value stays inside a quoted literal; for
        /// example, a'b\c becomes a''b\\c. A null value would throw, so the keyword is checked for
        /// empty before this is called.
        /// </summary>
        private static string ToSqlText(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Returns only the SQL text; pagerParams is read only to see whether the pager already has
        /// an order clause.
        /// </summary>
        public string GetQueryString(OrderTransactParams queryParams, SqlPagerParams pagerParams)
        {
            // The inner select turns codes into display labels with CASE and keeps the raw codes
            // under separate aliases, such as tradestatusid and lockorder, so the grid can show
            // one and filter or sort on the other.
            string strSql1 = @" 
            SELECT   a.* FROM 
            (
                SELECT
                    a.vchcode,
                    CASE a.iscod WHEN 0 THEN '' ELSE '是' END AS type,
                    a.iscod,
                    a.sellerflag,
                    a.freightType,
                    a.ktypeid,
                    a.createdvchcode,
                    a.summary,
                    a.senddate,
                    a.hasmemo,
                    a.sellermemo,
			        a.buyermessage,
                    s.fullname as kfullname,
                    a.expressPrinted,
                    a.sendBillPrinted,
                    a.sendStatus,a.createTime,a.tradeId,
                    CASE a.tradestatus  WHEN 0  THEN '未知' WHEN 1 THEN '等待付款订单' WHEN 2 THEN '已付款订单' WHEN 3 THEN '已发货订单' WHEN 4 THEN '交易成功订单' WHEN 5 THEN '已关闭订单' END AS tradestatus,
                    a.tradestatus as tradestatusid,
                    a.tradestatus as tradestate,
                    b.fullname AS freightFullname,a.freightBillNo,
                    a.customerShopAccount,
                    c.phone AS customerphone,
                    a.receiverProvince,
                    a.receiverCity,a.receiverdistrict,
                    a.receiver,  
                    CONCAT(ifnull(a.receiverProvince,''),ifnull(a.receiverCity,''),ifnull(a.receiverdistrict,''),ifnull(a.receiveraddress,'')) AS alladdress,                 
                    CONCAT(ifnull(a.receiverPhone,''),' ',ifnull(a.receiverMobile,'')) AS ReceiverphoneAndMobile,
                    a.receiverMobile,
                    a.receiverPhone,
                    a.eshopId,e.fullname AS eshopfullname,
                    a.Total,a.mallfee,
                    CASE a.sendStatus WHEN 0 THEN '待审核' WHEN 1 THEN '待配货' WHEN 5 THEN '待验货' WHEN 10 THEN '待发货' WHEN 15 THEN '发货中' WHEN 100 THEN '已发货' END AS sendstatusname,
                    a.date,
                    a.profileid,
                    a.customerFreightFee, 
                    a.freightFee, 
                    CASE a.createType WHEN 0 THEN '网上下载' when 1 then  '手工创建' else '退补订单' END AS createtypename,
                    a.createType,
                    CASE a.locked WHEN 0 THEN '否' ELSE '是' END AS locked,
                    a.locked as lockorder,
                    a.lockedremark,
                    a.freightBTypeId,
                    a.receiveraddress,a.receiverzipcode,a.number,ifnull(a.weight,0) as weight ,
                    c.zipcode as _zipcode,
                    c.address as _address,
                    c.isblack as _isblack,
                    c.contactor AS _contactor,
                    CONCAT(ifnull(c.phone,''),' ',ifnull(c.mobile,'')) AS _phone,
                    c.email AS _email,
                    c.province AS _province,
                    c.city AS _city,
                    c.buytimes as _buytimes,
                    c.district AS _district,
                    c.buypower AS _buypower,
                    c.pricesense AS _priceSense,
                    c.communicatelevel AS _communicatelevel,
                    c.credit AS _credit,
                    c.birthday AS _birthday,
                    CASE c.sex WHEN 0 THEN '女' ELSE '男' END AS _sex,
                    c.reputablycount AS _reputablycount,
                    c.reputablypercent AS _reputablypercent,
                    c.wangwang AS _wangwang,
                    c.qq AS _qq,
                    c.comment AS _comment,
                    a.isMergeSrc,
                    a.ismerged,
                    ep.fullName AS efullname,
                    ep1.fullName as sender,ep2.fullName as assigner,ep3.fullName AS checkgoodsperson,
                    case a.ismerged when 1 then '已合并' else '' end as ismergedname,
                    a.customerShippingType,
                    a.lastAuditErrorMsg
                    FROM dlyndx_eshoporder_send a 
                    LEFT JOIN stock s on a.ktypeid=s.id
                    LEFT JOIN btype b ON a.freightBTypeId=b.id  AND b.isfreight=1 AND a.profileid=b.profileid
                    LEFT JOIN eshop e ON a.eshopId = e.id  AND a.profileid=e.profileid
                    LEFT JOIN buyer c ON a.customerShopAccount= c.account  AND a.profileid=c.profileid
                    LEFT JOIN employee ep ON a.etypeid = ep.id AND ep.profileid = a.profileid    
                    LEFT JOIN employee ep1 ON a.sendetypeid = ep1.id AND ep1.profileid = a.profileid
                    LEFT JOIN employee ep2 ON a.assignerId = ep2.id AND ep2.profileid = a.profileid
                    LEFT JOIN employee ep3 ON a.checkGoodsPersonId = ep3.id AND ep3.profileid = a.profileid    
             ";

            StringBuilder strSql2 = new StringBuilder();
            // The start date is cut to its day and the end date is extended to 23:59:59 of its
            // day, so both ends are inclusive. A begin or end text that DateTime.Parse cannot read
            // throws FormatException.
            strSql2.Append(" where a.discarded<>1  and  a.profileid=" + AppUtils.GetProfileId() + " and a.isMergeSrc=0 and a.createTime>='" + DateTime.Parse(queryParams.begin).ToString("yyyy-MM-dd") + "' and a.createTime<='" + DateTime.Parse(queryParams.end).ToString("yyyy-MM-dd") + "  23:59:59'");
            
            //权限控制
            BaseInfoLimitPower limitPower = new BaseInfoLimitPower();
            
            //根据用户对仓库的权限进行过滤
            string s = limitPower.GetAllowIds(BaseInfoType.Stock);
            // The id list from GetAllowIds is inserted unchanged into the IN list, limiting rows
            // to stocks the user is allowed to see.
            strSql2.Append(string.Format(" and a.ktypeid in ({0}) ", s));

            // Each optional string filter is skipped when its value is -1 or empty. A value that
            // is not a number becomes NULL through ToSqlNumber and then matches nothing.
            if (queryParams.eshopid != "-1" && !string.IsNullOrEmpty(queryParams.eshopid))
            {
                strSql2.Append(" and a.eshopid=" + ToSqlNumber(queryParams.eshopid));
            }
            if (queryParams.tradestatus != "-1" && !string.IsNullOrEmpty(queryParams.tradestatus))
            {
                strSql2.Append(" and a.tradeStatus=" + ToSqlNumber(queryParams.tradestatus));
            }

            if (queryParams.sellerflag != "-1" && !string.IsNullOrEmpty(queryParams.sellerflag) )
            {
                strSql2.Append(" and a.sellerflag=" + ToSqlNumber(queryParams.sellerflag));
            }
            if (queryParams.createtype != "-1" && !string.IsNullOrEmpty(queryParams.createtype))
            {   
                strSql2.Append(" and a.createtype=" + ToSqlNumber(queryParams.createtype));
            }
            // hasmemo is an int, so it is appended as-is and only -1 turns the filter off; 0 still
            // filters.
            if (queryParams.hasmemo != -1)
            {
                strSql2.Append(" and a.hasmemo=" + queryParams.hasmemo);
            }
            if (queryParams.iscod != "-1" && !string.IsNullOrEmpty(queryParams.iscod))
            {
                strSql2.Append(" and a.iscod=" + ToSqlNumber(queryParams.iscod));
            }
            if (!string.IsNullOrEmpty(queryParams.keyword))
            {
                // The escaped keyword is matched as a substring against ten columns. IFNULL makes
                // a NULL column compare as an empty string rather than drop the row, and
                // customerShopAccount is cast to CHAR before LIKE.
                strSql2.Append(string.Format(@" and ((IFNULL(a.freightBillNo,'')) like '%{0}%' or IFNULL(a.tradeId,'') like '%{0}%' or 

                IFNULL(a.Number,'') like '%{0}%' or IFNULL(a.receiver,'') like '%{0}%' or CAST(IFNULL(a.customerShopAccount,'') AS CHAR) like '%{0}%' or
                IFNULL(a.receiverMobile,'') like '%{0}%' or IFNULL(a.receiverphone,'') like '%{0}%' or IFNULL(a.receiverProvince,'') like '%{0}%' or 
                IFNULL(a.sellermemo,'') like '%{0}%' or IFNULL(a.buyermessage,'') like '%{0}%' )", ToSqlText(queryParams.keyword)));
            }
            // Audit mode shows only status 0. Otherwise only statuses 1, 5, 10 and 100 qualify,
            // and the print and send-status filters apply only in that branch, so a sendstatus
            // outside that set returns nothing.
            if (queryParams.ifaudit == "1")//待审核订单
            {
                strSql2.Append(" and a.sendstatus=0 ");
            }
            else
            {
                strSql2.Append(" and a.sendstatus in (1,5,10,100) ");
                if (queryParams.sendprintflag != "-1" && !string.IsNullOrEmpty(queryParams.sendprintflag))
                {
                    strSql2.Append(" and a.sendBillPrinted=" + ToSqlNumber(queryParams.sendprintflag));
                }
                if (queryParams.sendstatus != "-1" && !string.IsNullOrEmpty(queryParams.sendstatus))
                {
                    strSql2.Append(" and a.sendstatus=" + ToSqlNumber(queryParams.sendstatus));
                }                
                if (queryParams.tranficprintflag != "-1" && !string.IsNullOrEmpty(queryParams.tranficprintflag))
                {
                    strSql2.Append(" and a.expressPrinted=" + ToSqlNumber(queryParams.tranficprintflag));
                }
            }

            // Closing the parenthesis makes the filtered select a derived table named a, so the
            // outer clauses below can refer to its aliased columns.
            strSql1 += strSql2.ToString() + ")  a";
            // With needQuery false the text is still valid SQL, but where 1=0 makes it return no
            // rows, so the grid gets its columns without data.
            if (!queryParams.needQuery)
            {
                strSql1 += " where 1=0";
            }
            // Newest-first by createtime is added only when the pager's order clause is empty;
            // otherwise no ORDER BY is added here.
            if (pagerParams.OrderClause.Length == 0)
            {
                strSql1 += " ORDER BY a.createtime DESC";
            }
           
            return strSql1;
        }
    }
}
