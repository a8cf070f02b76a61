/*
 * Serves a paged list of shipped e-shop orders. A SQL query over the shipped-order table loads the
 * rows. The query is shaped by the gathering state and by optional buyer, product and employee
 * filters. CheckIsCanGather then marks each row as gatherable or not from its refund records.
 * FormatOrderStatus then sets a trade state, either from order digests downloaded for TB shops or
 * as unknown for other shop types. The full result is cached in queryCache until SetQueryParams
 * clears it, and every read through QueryData sorts and filters that cache by tradestate before
 * paging slices it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Narnia.EShop2;
using System.Data;
using Narnia.Common;
using Top4Net;
namespace Narnia.EShop
{
    [Serializable]
    public class GatheringDesktopDataSource : PagerDataSource<GatheringDesktopQueryParams>
    {
        /// <summary>
        /// Holds the unfiltered rows from the last database load; null means the next read reloads
        /// from the database.
        /// </summary>
        private IHashObjectList queryCache = null;

        /// <summary>
        /// Only stores the parameters; no query runs until data is first read.
        /// </summary>
        public GatheringDesktopDataSource(GatheringDesktopQueryParams param)
        {
            queryParams = param;
        }

        /// <summary>
        /// Returns the sorted, tradestate-filtered list, not the raw cache.
        /// </summary>
        public IHashObjectList GetDataSourece()
        {
            return QueryData;
        }

        public override void SetQueryParams(IHashObject queryParams)
        {
            // Cleared before the new parameters are stored so the next GetQueryData call reloads
            // with them instead of reusing rows loaded for the old criteria.
            queryCache = null;
            this.queryParams = ConvertToType<GatheringDesktopQueryParams>(queryParams);
        }

        private IHashObjectList GetQueryData()
        {
            var orderData = Orders;
            // The database is hit only on the first read after construction or SetQueryParams;
            // later reads reuse the cached rows.
            if (queryCache == null)
            {
                queryCache = getListData();
            }
            HashObjectListSorter sorter;
            // When Orders is set, the sorter is built over the cached list itself on every read,
            // using the field and direction of Order, before any filtering.
            if (Orders != null)
            {
                sorter = new HashObjectListSorter((HashObjectList)queryCache);
                sorter.Sort(Order.DataField, Order.Ascending);
            }
            IHashObjectList list = new HashObjectList();
            // With no parameters the result stays an empty list.
            if (queryParams != null)
            {
                // A tradestate of 3 means no filter, and the cached list itself is returned.
                if (queryParams.tradestate == 3)
                {
                    list = queryCache;
                }
                else
                {
                    foreach (var hashObject in queryCache)
                    {
                        // Rows get tradestate 0, 1 or 2 from FormatOrderStatus or
                        // ModifyOrderStatus. A row lacking the key reads as 3 and so never
                        // matches, since this branch runs only when the requested state is not 3.
                        if (hashObject.GetValue<short>("tradestate", 3).Equals(queryParams.tradestate))
                        {
                            list.Add(hashObject);
                        }
                    }
                }
            }


            return list;
        }

        /// <summary>
        /// Despite its name, this returns the same sorted and filtered list as QueryData, not the
        /// raw queryCache field.
        /// </summary>
        public IHashObjectList QueryCache
        {
            get { return GetQueryData(); }
        }

        public IHashObjectList QueryData
        {
            get
            {
                return GetQueryData();
            }
        }

        /// <summary>
        /// Counts the filtered list, so the pager total matches what GetItemList slices.
        /// </summary>
        public override int GetItemCount()
        {
            return QueryData.Count;
        }

        /// <summary>
        /// Copies rows from index first up to, but not including, first + count, clipped to the
        /// table size. Example: first 20, count 10 and 25 rows gives rows 20 to 24. A first at or
        /// past the end gives an empty list.
        /// </summary>
        private IHashObjectList GetResultList(IHashObjectList table, int first, int count)
        {
            var list = new HashObjectList();
            var last = Math.Min(first + count, table.Count);
            for (var i = first; i < last; ++i)
                list.Add(table[i]);
            return list;
        }

        /// <summary>
        /// Re-runs the sort and filter on the cached rows, then takes the requested page.
        /// </summary>
        public override object GetItemList(int first, int count)
        {
            return GetResultList(QueryData, first, count);
        }

        /// <summary>
        /// Loads from the database and applies both status passes; returns an empty list when no
        /// parameters are set.
        /// </summary>
        public IHashObjectList getListData()
        {

            if (queryParams == null)
                return new HashObjectList();
            IHashObjectList sendedList = new HashObjectList();
            using (var data = AppUtils.CreateDbHelper())
            {
                sendedList = GetNativeSendOrderList(data);
                // With no shipped rows, the shop lookup and order download in FormatOrderStatus
                // are skipped.
                if (sendedList.Count == 0)
                    return sendedList;
                return FormatOrderStatus(sendedList);
            }
        }

        /// <summary>
        /// Sets state and tradestate on every row, opening its own database helper separate from
        /// the one used to load the rows.
        /// </summary>
        private IHashObjectList FormatOrderStatus(IHashObjectList nativeSendedList)
        {
            IHashObject hashObj = new HashObject();
            using (var data = AppUtils.CreateDbHelper())
            {
                var helper = new GatheringDesktopHelper(data);
                hashObj = helper.GetEShopInfo(queryParams.eshopid);
                // shoptype must be present in the shop info and parse as a short, otherwise this
                // throws.
                short shoptype = short.Parse(hashObj["shoptype"].ToString());
                // Only TB shops get a download-based status; every other shop has each row marked
                // unknown with tradestate 2.
                if (shoptype != (int)EShopType.TB)
                {
                    foreach (var order in nativeSendedList)
                    {
                        order["state"] = "状态未知";
                        order["tradestate"] = 2;
                    }
                    return nativeSendedList;
                }
                // queryParams.end here already carries the extra day added in
                // GetNativeSendOrderList.
                List<EShopOrder> orderList = helper.DownloadOrdersDigests(queryParams.eshopid, queryParams.begin, queryParams.end, queryParams.state, hashObj);
                return ModifyOrderStatus(orderList, nativeSendedList);
            }
        }
        /// <summary>
        /// 获取仓库已发货订单
        /// </summary>
        private IHashObjectList GetNativeSendOrderList(DbHelper dbHelper)
        {
            var profileid = AppUtils.GetProfileId();
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", this.queryParams.begin);
            // The end date is moved forward one day and written back into queryParams. With the
            // exclusive createtime < @end test this includes the whole end day: an end at midnight
            // of day D becomes midnight of D+1, so rows created during D match.
            this.queryParams.end = this.queryParams.end.AddDays(1);
            dbHelper.AddParameter("@end", this.queryParams.end);
            dbHelper.AddParameter("@eshopid", this.queryParams.eshopid);
            string buyer = string.Empty;
            // Each optional filter adds its parameter only when its SQL fragment is used, so
            // parameters match fragments; unused fragments stay empty strings.
            if (!string.IsNullOrEmpty(this.queryParams.buyer))
            {
                buyer = " AND a.customershopaccount LIKE @buyer   ";
                dbHelper.AddParameter("@buyer", AppUtils.GetLikeStr(this.queryParams.buyer));
            }
            string ptypefullname = string.Empty;
            string ptypename = string.Empty;
            // Keeps orders that have any detail line whose product full name is like the input.
            if (!string.IsNullOrEmpty(this.queryParams.ptypename))
            {
                ptypename = @" and a.vchcode in (select distinct bak.vchcode  from  bakdly_eshoporder_send as bak 
                                LEFT JOIN ptype as p ON bak.ptypeid=p.id and p.profileid=bak.profileid 
                                where p.fullname LIKE @pfullname and  bak.profileid=@profileid and p.profileid=@profileid) ";

                dbHelper.AddParameter("@pfullname", AppUtils.GetLikeStr(this.queryParams.ptypename));
            }
            string etype = string.Empty;
            if (this.queryParams.etypeid != 0)
            {
                etype = " AND a.etypeid=@etypeid   ";
                dbHelper.AddParameter("@etypeid", this.queryParams.etypeid);
            }
            string sql = string.Empty;
            // The three queries share the same filters and left-join the refund table. The shared
            // filters are: not discarded, createType not 2, sendStatus 100, not a merge source,
            // postid above 1, created in the date range, and this shop. They differ only in
            // gathering: 0 keeps rows with no gathering voucher, 1 keeps rows with one, and 2
            // keeps both. iscangathger starts at 0 and refundvchcode is 0 when no refund row
            // exists.
            if (queryParams.gatheringstate == 0)
            {
                sql = @"select a.*,b.btypeid from 
                        (select a.vchcode,a.profileid,a.tradeid,a.freighttype, a.customershopaccount,a.receiver,a.receiverphone,
                            a.receivermobile,a.customerfreightfee,a.createtime,a.total,a.createdvchcode as billvchcode,
                            a.createtype,a.ismerged,0 as iscangathger,a.mallfee,a.gatheringvchcode,
                            (case when ifnull(a.gatheringvchcode,0) > 0 then 1 else 0 end) as gatheringstatus,
                            ifnull(refund.vchcode,0) as refundvchcode,
                            refund.postid as refundpostid 
                            from dlyndx_eshoporder_send as a 
			                left join dlyndx_eshoporder_refund as refund 
			                on a.Vchcode = refund.srcSendVchcode and a.profileid = refund.profileid and refund.profileid=@profileid  
                            where a.profileid=@profileid and a.discarded=0 and a.createType <> 2 and a.sendStatus =100  and isMergeSrc=0
                            and (a.gatheringvchcode = 0 or a.gatheringvchcode is null) 
                            and a.postid >1 
                            and a.createtime >= @begin and a.createtime < @end and a.eshopid=@eshopid {0} {1} {2} 
                        ) as a 
                        left join dlyndx b on a.billvchcode=b.vchcode and a.profileid=b.profileid
                      and b.vchtype=11";
            }
            else if (queryParams.gatheringstate == 1)
            {
                // Also joins the gathering voucher to return its number as gatheringnumber.
                sql = @"select a.*,b.btypeid,dly.number as gatheringnumber from 
                        (select a.vchcode,a.profileid,a.tradeid,a.freighttype, a.customershopaccount,a.receiver,a.receiverphone,
                            a.receivermobile,a.customerfreightfee,a.createtime,a.total,a.createdvchcode as billvchcode,
                            a.createtype,a.ismerged,0 as iscangathger,a.mallfee,a.gatheringvchcode,
                            (case when ifnull(a.gatheringvchcode,0) > 0 then 1 else 0 end) as gatheringstatus,
                            ifnull(refund.vchcode,0) as refundvchcode,
                            refund.postid as refundpostid 
                            from dlyndx_eshoporder_send as a 
			                left join dlyndx_eshoporder_refund as refund 
			                on a.Vchcode = refund.srcSendVchcode and a.profileid = refund.profileid and refund.profileid=@profileid 
                            where a.profileid=@profileid and a.discarded=0 and a.createType <> 2 and a.sendStatus =100  and isMergeSrc=0
                            and ifnull(a.gatheringvchcode,0) > 0 and a.postid >1 
                            and a.createtime >= @begin and a.createtime < @end and a.eshopid=@eshopid {0} {1} {2} 
                        ) as a 
                        left join dlyndx as b on a.billvchcode=b.vchcode and a.profileid=b.profileid and b.vchtype=11
                        left join dlyndx as dly on a.gatheringvchcode=dly.vchcode and a.profileid=dly.profileid";

            }
            else if (queryParams.gatheringstate == 2)
            {
                // No gathering filter here, so each row carries gatheringstatus 0 or 1 from its
                // voucher.
                sql = @"select a.*,b.btypeid,dly.number as gatheringnumber from 
                        (select a.vchcode,a.profileid,a.tradeid,a.freighttype, a.customershopaccount,a.receiver,a.receiverphone,
                            a.receivermobile,a.customerfreightfee,a.createtime,a.total,a.createdvchcode as billvchcode,
                            a.createtype,a.ismerged,0 as iscangathger,a.mallfee,a.gatheringvchcode,
                            (case when ifnull(a.gatheringvchcode,0) > 0 then 1 else 0 end) as gatheringstatus,
                            ifnull(refund.vchcode,0) as refundvchcode,
                             refund.postid refundpostid 
                            from dlyndx_eshoporder_send as a 
			                left join dlyndx_eshoporder_refund as refund 
			                on a.Vchcode = refund.srcSendVchcode and a.profileid = refund.profileid and refund.profileid=@profileid 
                            where a.profileid=@profileid and a.discarded=0 and a.createType <> 2 and a.sendStatus =100  and isMergeSrc=0
                            and a.postid >1 
                            and a.createtime >= @begin and a.createtime < @end and a.eshopid=@eshopid {0} {1} {2} 
                        ) as a 
                        left join dlyndx as b on a.billvchcode=b.vchcode and a.profileid=b.profileid and b.vchtype=11
                        left join dlyndx as dly on a.gatheringvchcode=dly.vchcode and a.profileid=dly.profileid";
            }
            // The placeholders are filled in the order product name, buyer, employee; each is an
            // AND fragment or an empty string.
            sql = string.Format(sql, ptypename, buyer, etype);
            IHashObjectList nativeSendedList = new HashObjectList();
            nativeSendedList = dbHelper.Select(sql);
            // Gatherability is decided on the same helper before the trade status is set.
            nativeSendedList = CheckIsCanGather(nativeSendedList, dbHelper);
            return nativeSendedList;
        }
        /// <summary>
        /// 得到本店铺订单完成情况
        /// </summary>
        private static IHashObjectList ModifyOrderStatus(List<EShopOrder> list, IHashObjectList sendedList)
        {
            IHashObjectList finishlist = new HashObjectList();
            IHashObjectList tradeidlist = new HashObjectList();
            IHashObject pHashobj;
            // Only trade ids are kept, so each row can be looked up by tradeid.
            foreach (var order in list)
            {
                pHashobj = new HashObject();
                pHashobj["tradeid"] = order.TradeId;
                tradeidlist.Add(pHashobj);
            }
            IHashObject hashTemp;
            short createType;
            foreach (var order in sendedList)
            {
                // Rows already gathered get an empty gatherability text, overwriting the one set
                // by CheckIsCanGather.
                if (order.GetValue<int>("gatheringstatus", 0) == 1)
                {
                    order["iscangathgertext"] = "";
                }
                // Linear search per row, so cost grows with downloaded orders times shipped rows.
                hashTemp = tradeidlist.Find("tradeid", order["tradeid"]);
                if (hashTemp != null)
                {
                    order["state"] = "交易完成";
                    order["tradestate"] = 1;
                }
                else
                {
                    // createtype must be present and parse as a short.
                    createType = short.Parse(order["createtype"].ToString());
                    if (createType.Equals((short)ERETAILORDERTYPE.CUSTOMER))
                    {
                        if (order.GetValue<int>("ismerged").Equals(1))
                        {
                            order["state"] = "状态未知";
                            order["tradestate"] = 2;
                        }
                        else
                        {
                            order["state"] = "交易未完成";
                            order["tradestate"] = 0;
                        }
                    }

                    else
                    {
                        order["state"] = "状态未知";
                        order["tradestate"] = 2;
                    }
                }
                // Every input row is kept; only its fields change.
                finishlist.Add(order);
            }
            return finishlist;
        }


        /// <summary>
        /// 检测订单是否存在退补
        /// </summary>
        public IHashObjectList CheckIsCanGather(IHashObjectList sendedList, DbHelper dbHelper)
        {
            const string refundSql = @"select a.sendstatus,a.postid from dlyndx_eshoporder_send a inner join dlyndx_eshoporder_refund log on a.profileid=log.profileid and a.vchcode = log.destSendVchcode
                                where  a.discarded=0 and a.createType =2 and  log.srcsendvchcode = @vchcode and a.profileid=@profileid";
            IHashObjectList list = new HashObjectList();
            foreach (var order in sendedList)
            {
                // No refund row linked to this shipment means it can be gathered.
                if (order.GetValue<ulong>("refundvchcode", 0) == 0)
                {
                    order["iscangathger"] = 1;
                    order["iscangathgertext"] = "可结算";
                }
                else
                {
                    // A refund whose postid is 1 or less blocks gathering; only a postid above 1
                    // leads to checking the replacement shipment.
                    if (order.GetValue<ulong>("refundpostid", 0) > 1)
                    {
                        // Parameters are added again for each row on the shared helper before each
                        // query.
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        dbHelper.AddParameter("@vchcode", order["vchcode"]);
                        // Finds the replacement shipment (createType 2) whose refund link points
                        // back to this order.
                        IHashObject iHash = dbHelper.SelectFirstRow(refundSql);
                        if (iHash != null)
                        {
                            // A replacement that has been sent is gatherable only when its own
                            // postid is above 1; one not yet sent blocks gathering.
                            if (iHash.GetValue<int>("sendstatus").Equals((short)ELIFESTYLE.SENDED))
                            {
                                if (iHash.GetValue<ulong>("postid", 0) > 1)
                                {
                                    order["iscangathger"] = 1;
                                    order["iscangathgertext"] = "可结算";
                                }
                                else
                                {
                                    order["iscangathger"] = 0;
                                    order["iscangathgertext"] = "不可结算，存在退补未结存";
                                }
                            }
                            else
                            {
                                order["iscangathger"] = 0;
                                order["iscangathgertext"] = "不可结算，存在退补未发货";
                            }
                        }
                        else
                        {
                            // No replacement shipment was found, so the row stays gatherable.
                            order["iscangathger"] = 1;
                            order["iscangathgertext"] = "可结算";
                        }
                    }
                    else
                    {
                        order["iscangathger"] = 0;
                        order["iscangathgertext"] = "不可结算，存在退货未结存";
                    }
                }

                // Every row is returned, in input order.
                list.Add(order);
            }
            return list;
        }
    }
}
