/*
 * Lists shop send orders (dlyndx_eshoporder_send) and refund orders (dlyndx_eshoporder_refund) for
 * posting, and pauses or resumes their posting. Orders are found by product ids, by voucher codes
 * or by a filter object. Every row carries backorder 0 for send orders or 1 for refunds, plus a
 * poststate text derived from postid: 0 is not posted, 1 is paused and higher values are posted.
 * After the header query, each order gets a "details" list from one extra query per order.
 * Combined lists have send orders first and refunds appended. All queries share one DbHelper, and
 * their parameters are added right before each query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Narnia.Contract;
using Carpa.Web.Script;
namespace Narnia.EShop2
{
    /// <summary>
    /// Query and update helper for the posting page. It works on whatever DbHelper the caller
    /// passes in.
    /// </summary>
    public class EShopOrderPostPageHelper
    {


        /// <summary>
        /// Shared by every method; parameters are added to it just before each query or update.
        /// </summary>
        private DbHelper dbHelper;
        public EShopOrderPostPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        #region 订单查询
        /// <summary>
        /// 根据物流公司获取网店订单
        /// </summary>
        /// <param name="ptypeids"></param>
        /// <returns></returns>
        public IHashObjectList GetOrdersByPtypeId(string ptypeids)
        {
            // Only numeric ids survive ToIdList; the result is formatted into both IN clauses
            // below.
            ptypeids = ToIdList(ptypeids);
            // The DISTINCT subquery yields each order once, even when several of its product lines
            // match. Only orders that are not discarded, not merge sources, not yet posted (postid
            // 0 or 1) and have sendstatus 100 are kept.
            string sql = @" SELECT a.*,e.fullname AS eshopname,CASE a.postid WHEN 0 THEN '未结存' WHEN 1 THEN '暂停结存' ELSE '已结存' END AS poststate,
                                 k.fullname AS kfullname,IFNULL(em.fullname,'') AS efullname,0 AS backorder,em.deptid AS deptid,IFNULL(d.fullname,'') AS dfullname
                                 FROM 
		                         (
                                   SELECT DISTINCT vchcode,profileid FROM   bakdly_eshoporder_send bak WHERE bak.profileid=@profileid AND  bak.ptypeid IN ({0})
                                 ) bak
                                 LEFT JOIN   dlyndx_eshoporder_send a   ON bak.profileid=a.profileid AND bak.vchcode = a.vchcode
                                 LEFT JOIN eshop e ON a.profileid=e.profileid AND a.eshopid=e.id
                                 LEFT JOIN stock k ON  a.profileid=k.profileid AND a.ktypeid=k.id 
                                 LEFT JOIN employee em ON a.profileid=em.profileid AND a.etypeid=em.id
                                 LEFT JOIN department d ON em.profileid=d.profileid AND em.deptid=d.id
                                 WHERE a.profileid=@profileid AND a.discarded=0 AND a.ismergesrc=0 AND a.postid<=1 AND a.sendstatus=100 ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList compoundOrder = dbHelper.Select(string.Format(sql, ptypeids));

            GetOrderDetail(compoundOrder);

            // For refunds the trade id, buyer account and receiver fields come from the source
            // send order joined by srcsendvchcode. The refund date serves as both createtime and
            // senddate, and freight is fixed at 0.00.
            sql = @" SELECT a.*,send.tradeid as tradeid,a.date as createtime,e.fullname as eshopname,CASE a.postid WHEN 0 THEN '未结存' WHEN 1 THEN '暂停结存' ELSE '已结存' END AS poststate,
                                 k.fullname as kfullname,ifnull(em.fullname,'') as efullname,1 as backorder,em.deptid as deptid,ifnull(d.fullname,'') as dfullname,send.customershopaccount,
                                 send.receiver,send.receiverphone,send.receivermobile,0.00 as customerfreightfee,a.date as senddate
                                 FROM
                                 (
                                    SELECT DISTINCT vchcode,profileid FROM   bakdly_eshoporder_refund br WHERE br.profileid=@profileid AND  br.ptypeid IN ({0})
                                 ) br
                                 left join dlyndx_eshoporder_refund a ON br.profileid=a.profileid AND br.vchcode = a.vchcode
                                 left join eshop e on a.profileid=e.profileid and a.eshopid=e.id
                                 left join stock k on  a.profileid=k.profileid and a.ktypeid=k.id 
                                 left join employee em on a.profileid=em.profileid and a.etypeid=em.id
                                 left join department d on em.profileid=d.profileid and em.deptid=d.id
                                 left join dlyndx_eshoporder_send send on a.profileid=send.profileid and a.srcsendvchcode=send.vchcode
                                 WHERE a.profileid=@profileid and a.postid<=1 ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList backOrder = dbHelper.Select(string.Format(sql, ptypeids));
            GetBackorderDetail(backOrder);

            // Refunds are appended after send orders, so callers tell them apart by the backorder
            // column.
            foreach (var item in backOrder)
            {
                compoundOrder.Add(item);
            }
            return compoundOrder;

        }

        /// <summary>
        /// 暂停结存
        /// </summary>
        /// <param name="vchcode"></param>
        /// <param name="backOrder"></param>
        public void Stop(ulong vchcode, int backOrder)
        {
            // backOrder 0 pauses a send order; any other value pauses a refund. Setting postid 1
            // is what shows as paused.
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            if (backOrder == 0)
                dbHelper.ExecuteNonQuerySQL("update dlyndx_eshoporder_send set postid=1 where profileid=@profileid and vchcode=@vchcode");
            else
                dbHelper.ExecuteNonQuerySQL("update dlyndx_eshoporder_refund set postid=1 where profileid=@profileid and vchcode=@vchcode");
        }
        /// <summary>
        /// 继续结存
        /// </summary>
        /// <param name="vchcode"></param>
        /// <param name="backOrder"></param>
        public void Restore(ulong vchcode, int backOrder)
        {
            // Sets postid back to 0 (not posted) in the table chosen by backOrder, the same way
            // Stop chooses it.
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            if (backOrder == 0)
                dbHelper.ExecuteNonQuerySQL("update dlyndx_eshoporder_send set postid=0 where profileid=@profileid and vchcode=@vchcode");
            else
                dbHelper.ExecuteNonQuerySQL("update dlyndx_eshoporder_refund set postid=0 where profileid=@profileid and vchcode=@vchcode");

        }

        /// <summary>
        /// 根据条件查单
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public IHashObjectList GetOrderList(EShopOrderPostParam param)
        {
            // Send orders are queried first because GetBckOrders moves param.end forward one day
            // in place; GetOrders works on a local copy.
            IHashObjectList orders = GetOrders(param);
            IHashObjectList backOrders = GetBckOrders(param);

            foreach (var item in backOrders)
            {
                orders.Add(item);
            }
            return orders;
        }



        /// <summary>
        /// 查询结存订单
        /// </summary>
        /// <param name="vchcodes"></param>
        /// <returns></returns>
        public IHashObjectList GetOrders(string vchcodes)
        {
            // Unlike the product search, this returns the listed send orders in any state, with no
            // discarded, merge or posting filter.
            vchcodes = ToIdList(vchcodes);
            string sql = @" SELECT a.*,e.fullname as eshopname,CASE a.postid WHEN 0 THEN '未结存' WHEN 1 THEN '暂停结存' ELSE '已结存' END AS poststate,
                                 k.fullname as kfullname,em.fullname as efullname,0 as backorder,em.deptid as deptid,ifnull(d.fullname,'') as dfullname
                                 FROM dlyndx_eshoporder_send a 
                                 left join eshop e on a.profileid=e.profileid and a.eshopid=e.id
                                 left join stock k on  a.profileid=k.profileid and a.ktypeid=k.id 
                                 left join employee em on a.profileid=em.profileid and a.etypeid=em.id
                                 left join department d on em.profileid=d.profileid and em.deptid=d.id
                                WHERE a.profileid=@profileid and a.vchcode in ({0})";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList orders = dbHelper.Select(string.Format(sql, vchcodes));
            GetOrderDetail(orders);
            return orders;
        }

        /// <summary>
        /// 查询退货入库单
        /// </summary>
        /// <param name="vchcodes"></param>
        /// <returns></returns>
        public IHashObjectList GetBackOrders(string vchcodes)
        {
            vchcodes = ToIdList(vchcodes);
            // Here tradeid is returned as empty text, while the other refund queries take it from
            // the source send order.
            string sql = @" SELECT a.*,'' as tradeid,a.date as createtime,e.fullname as eshopname,CASE a.postid WHEN 0 THEN '未结存' WHEN 1 THEN '暂停结存' ELSE '已结存' END AS poststate,
                                 k.fullname as kfullname,em.fullname as efullname,1 as backorder,em.deptid as deptid,ifnull(d.fullname,'') as dfullname,send.customershopaccount,
                                 send.receiver,send.receiverphone,send.receivermobile,0 as customerfreightfee
                                 FROM dlyndx_eshoporder_refund a 
                                 left join eshop e on a.profileid=e.profileid and a.eshopid=e.id
                                 left join stock k on  a.profileid=k.profileid and a.ktypeid=k.id 
                                 left join employee em on a.profileid=em.profileid and a.etypeid=em.id
                                 left join department d on em.profileid=d.profileid and em.deptid=d.id
                                 left join dlyndx_eshoporder_send send on a.profileid=send.profileid and a.srcsendvchcode=send.vchcode
                                 WHERE a.profileid=@profileid and a.vchcode in ({0})";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList orders = dbHelper.Select(string.Format(sql, vchcodes));
            GetBackorderDetail(orders);
            return orders;
        }

        /// <summary>
        /// Builds the send-order header query from the filter. Placeholder {0} is the posting
        /// state, {1} the optional product-name subquery and {2} the optional shop filter.
        /// </summary>
        private IHashObjectList GetOrders(EShopOrderPostParam param)
        {
            string orderSql = string.Empty;
            string orderDetailSql = string.Empty;
            string eshopSql = string.Empty;
            // The end date gets one day added because the query uses createTime < @END; an end day
            // at midnight includes that whole day.
            DateTime end = param.end.AddDays(1);
            DateTime sendend = param.sendend.AddDays(1);

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // A shop id of 0 means all shops, so no shop condition is added.
            if (param.eshopid != 0)
            {
                dbHelper.AddParameter("@eshopid", param.eshopid);
                eshopSql = " and a.eshopId=@eshopid  ";
            }
            dbHelper.AddParameter("@begin", param.begin);
            dbHelper.AddParameter("@end", end);
            dbHelper.AddParameter("@sendbegin", param.sendbegin);
            dbHelper.AddParameter("@sendend", sendend);
            dbHelper.AddParameter("@buyer", AppUtils.GetLikeStr(param.buyer));


            // A product name limits results to orders with a detail line whose product full name
            // matches the LIKE pattern built by GetLikeStr.
            if (!string.IsNullOrEmpty(param.ptypename))
            {
                orderDetailSql = @" and a.vchcode in (select distinct bak.vchcode  from  bakdly_eshoporder_send as bak 
                                left join ptype as p on bak.ptypeid=p.id and p.profileid=bak.profileid 
                                where p.fullname like @pfullname and  bak.profileid=@profileid and p.profileid=@profileid) ";
                dbHelper.AddParameter("@pfullname", AppUtils.GetLikeStr(param.ptypename));
            }


            // Only send orders that are not discarded, not merge sources and have sendstatus 100
            // are listed; the buyer is matched on the order's own customerShopAccount.
            orderSql = @"  SELECT a.*,e.fullname as eshopname,CASE a.postid WHEN 0 THEN '未结存' WHEN 1 THEN '暂停结存' ELSE '已结存' END AS poststate,
                                 k.fullname as kfullname,ifnull(em.fullname,'') as efullname,0 as backorder,em.deptid as deptid,ifnull(d.fullname,'') as dfullname
                                 FROM dlyndx_eshoporder_send a 
                                 left join eshop e on a.profileid=e.profileid and a.eshopid=e.id
                                 left join stock k on  a.profileid=k.profileid and a.ktypeid=k.id 
                                 left join employee em on a.profileid=em.profileid and a.etypeid=em.id
                                left join department d on em.profileid=d.profileid and em.deptid=d.id
                                 WHERE a.profileid=@profileid {2} AND a.createTime >= @BEGIN AND a.createTime<@END and a.discarded=0 and a.ismergesrc=0 and sendstatus=100
                                  AND a.customerShopAccount LIKE @buyer  {0} {1}";

            // Poststate codes other than 1 to 4 add no posting condition.
            string poststateSql = GetPostState(param.poststate);

            orderSql = string.Format(orderSql, poststateSql, orderDetailSql, eshopSql);
            IHashObjectList orders = dbHelper.Select(orderSql);
            GetOrderDetail(orders);

            return orders;
        }
        /// <summary>
        /// Adds a "details" list to every order row in place. It runs one query per order and does
        /// nothing for an empty list.
        /// </summary>
        private void GetOrderDetail(IHashObjectList orders)
        {
            // The unitprice join also matches on unit code, so a product with several unit rows
            // gives one unit name per detail line.
            string detailSql = @"select a.*,b.prop1,b.prop2,b.prop3,ifnull(v1.name,'') as prop1name,ifnull(v2.name,'') as prop2name,ifnull(v3.name,'') as prop3name
                                ,p.fullname as pfullname,
                                (CASE WHEN a.unit=1 THEN  p.unit1 ELSE u.uname END) AS ptypeunit,send.tradeid 
                                from bakdly_eshoporder_send a 
                                left join dlyndx_eshoporder_send send on a.profileid=send.profileid and a.vchcode = send.vchcode
                                left join bakdly_eshoporder_send_detail b on a.profileid=b.profileid and a.dlyorder=b.dlyorder 
                                left join ptype_propvalue v1 on b.profileid=v1.profileid and  b.prop1=v1.id 
                                left join ptype_propvalue v2 on b.profileid=v2.profileid and  b.prop2=v2.id 
                                left join ptype_propvalue v3 on b.profileid=v3.profileid and  b.prop3=v3.id 
                                left join ptype p on a.profileid=p.profileid and a.ptypeid = p.id
                                LEFT JOIN unitprice u ON u.profileid=a.profileid AND u.ptypeid=a.PtypeId AND a.unit=u.ucode
                                where a.profileid=@profileid and  a.vchcode=@vchcode";
            foreach (IHashObject order in orders)
            {
                // Both parameters are added again on every loop pass, so each Select gets its own
                // voucher code.
                dbHelper.AddParameter("@vchcode", order["vchcode"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObjectList details =
                    dbHelper.Select(detailSql);
                order["details"] = details;
            }
        }
        /// <summary>
        /// Refund counterpart of GetOrders, using the same placeholders. Here the date range
        /// applies to the refund's own date.
        /// </summary>
        private IHashObjectList GetBckOrders(EShopOrderPostParam param)
        {
            string orderSql = string.Empty;
            string orderDetailSql = string.Empty;
            string eshopSql = string.Empty;
            // This moves the caller's param.end forward one day in place. The query's a.date <
            // @END then includes the whole end day.
            param.end = param.end.AddDays(1);

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            if (param.eshopid != 0)
            {
                dbHelper.AddParameter("@eshopid", param.eshopid);
                eshopSql = " and a.eshopId=@eshopid  ";
            }

            // The buyer is matched against the source send order's account. A refund with no
            // matching send row has NULL there, which LIKE never matches.
            orderSql = @"  SELECT a.*,send.tradeid as tradeid,a.date as createtime,a.etypeid,e.fullname as eshopname,CASE a.postid WHEN 0 THEN '未结存' WHEN 1 THEN '暂停结存' ELSE '已结存' END AS poststate,
                                 k.fullname as kfullname,ifnull(em.fullname,'') as efullname,1 as backorder,em.deptid as deptid,ifnull(d.fullname,'') as dfullname,send.customershopaccount,
                                 send.receiver,send.receiverphone,send.receivermobile,0.00 as customerfreightfee,a.date as senddate
                                 FROM dlyndx_eshoporder_refund a 
                                 left join eshop e on a.profileid=e.profileid and a.eshopid=e.id
                                 left join stock k on  a.profileid=k.profileid and a.ktypeid=k.id 
                                 left join employee em on a.profileid=em.profileid and a.etypeid=em.id
                                 left join department d on em.profileid=d.profileid and em.deptid=d.id
                                 left join dlyndx_eshoporder_send send on a.profileid=send.profileid and a.srcsendvchcode=send.vchcode
                                 WHERE a.profileid=@profileid {2} AND a.date >= @BEGIN AND a.date < @END
                                  AND send.customerShopAccount LIKE @buyer  {0} {1}";

            dbHelper.AddParameter("@begin", param.begin);
            dbHelper.AddParameter("@end", param.end);
            dbHelper.AddParameter("@sendbegin", param.sendbegin);
            dbHelper.AddParameter("@sendend", param.sendend);
            dbHelper.AddParameter("@buyer", AppUtils.GetLikeStr(param.buyer));

            // The product-name subquery looks in the refund detail table rather than the send one.
            if (!string.IsNullOrEmpty(param.ptypename))
            {
                orderDetailSql = @" and a.vchcode in (select distinct bak.vchcode  from  bakdly_eshoporder_refund as bak 
                                left join ptype as p on bak.ptypeid=p.id and p.profileid=bak.profileid 
                                where p.fullname like @pfullname and  bak.profileid=@profileid and p.profileid=@profileid) ";
                dbHelper.AddParameter("@pfullname", AppUtils.GetLikeStr(param.ptypename));
            }

            // Shares GetPostState with send orders, so state codes mean the same postid ranges for
            // both.
            string state = GetPostState(param.poststate);
            orderSql = string.Format(orderSql, state, orderDetailSql, eshopSql);
            IHashObjectList orders = dbHelper.Select(orderSql);

            GetBackorderDetail(orders);

            return orders;
        }

        /// <summary>
        /// Like GetOrderDetail, this runs one query per refund and stores the rows under "details".
        /// </summary>
        private void GetBackorderDetail(IHashObjectList backOrders)
        {
            // Adds product code, standard, type and the three prop-enabled flags from ptype, plus
            // property value names that fall back to empty text. The unit name is ptype.unit1 for
            // unit 1 and otherwise comes from unitprice by unit code.
            string detailSql = @"SELECT bak.*,
                    p.UserCode, 
                    p.FullName AS pfullname,
                    p.usercode AS ptypecode,p.standard AS ptypestandard,
                    p.type AS ptypetype,p.prop1_enabled,p.prop2_enabled,p.prop3_enabled,
                    bak.eshoppfullname, 
                    det.prop1, det.prop2, det.prop3,
                    IFNULL(pv1.name,'') AS prop1name,
                    IFNULL(pv2.name,'')  AS prop2name,
                    IFNULL(pv3.name,'')  AS prop3name ,
                    (CASE WHEN bak.unit=1 THEN  p.unit1 ELSE u.uname END) AS ptypeunit,
                    '' as tradeid
                    FROM bakdly_eshoporder_refund bak
                    LEFT JOIN ptype p ON p.id=bak.PtypeId AND p.profileid=bak.profileid
                    LEFT JOIN bakdly_eshoporder_refund_detail det ON det.profileid=bak.profileid AND det.dlyorder=bak.DlyOrder
                    LEFT JOIN ptype_propvalue pv1 ON pv1.id=det.prop1 AND pv1.profileid=bak.profileid
                    LEFT JOIN ptype_propvalue pv2 ON pv2.id=det.prop2 AND pv2.profileid=bak.profileid
                    LEFT JOIN ptype_propvalue pv3 ON pv3.id=det.prop3 AND pv3.profileid=bak.profileid
                    LEFT JOIN unitprice u ON u.ptypeid=bak.PtypeId AND u.profileid=bak.profileid AND bak.unit=u.ucode
                    WHERE bak.Vchcode=@vchcode AND bak.profileid=@profileid";
            foreach (IHashObject backOrder in backOrders)
            {
                dbHelper.AddParameter("@vchcode", backOrder["vchcode"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObjectList details =
                    dbHelper.Select(detailSql);
                backOrder["details"] = details;
            }
        }

        /// <summary>
        /// Maps the page's state code to a postid condition: 1 is not posted (0), 2 is posted
        /// (above 1), 3 is paused (1) and 4 is either unposted or paused (0 or 1). Any other code
        /// returns an empty string, which means no filter.
        /// </summary>
        private string GetPostState(short postState)
        {
            string stateSql = string.Empty;
            switch (postState)
            {
                case 1:
                    stateSql = " and a.postid=0 ";
                    break;
                case 2:
                    stateSql = " and a.postid>1 ";
                    break;
                case 3:
                    stateSql = " and a.postid=1 ";
                    break;
                case 4:
                    stateSql = " and a.postid<=1 ";
                    break;
            }
            return stateSql;
        }

        /// <summary>
        /// Turns a comma list into digits-and-commas text for an IN clause. For example, "12, '34'
        /// ,x" gives "12,34".
        /// </summary>
        private static string ToIdList(string ids)
        {
            // Null or empty input gives an empty string.
            if (string.IsNullOrEmpty(ids))
                return string.Empty;
            List<string> idList = new List<string>();
            foreach (string item in ids.Split(','))
            {
                ulong id;
                // Spaces and single quotes around each item are removed before parsing. Items that
                // don't parse as unsigned 64-bit integers are dropped without an error.
                if (ulong.TryParse(item.Trim().Trim('\''), out id))
                    idList.Add(id.ToString());
            }
            // If nothing parses, the result is an empty string, the same as for empty input.
            return string.Join(",", idList);
        }
        #endregion
    }
}
