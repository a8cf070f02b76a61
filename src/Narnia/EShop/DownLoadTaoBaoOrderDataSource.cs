/*
 * Pages through trade records fetched from the online shop's API, for a download-orders screen.
 * SetQueryParams stores the filter and clears the cached list. The first later call to
 * GetItemCount or GetItemList fetches the trades through getListData and caches them, and later
 * pages are sliced from that same list. getListData marks every trade unchecked and rewrites the
 * freight type into display text. When asked, it also drops trades whose first detail line's oid
 * is already recorded for this profile.
 */
namespace Narnia.EShop
{
    using System;
    using System.Data;
    using System.Collections;
    using System.Collections.Generic;
    using System.Web;
    using Carpa.Common;
    using Carpa.Web;
    using Carpa.Web.Ajax;
    using Carpa.Web.Script;
    using Narnia.TaoBaoApis;

    [Serializable]
    public class DownLoadTaoBaoOrderDataSource : PagerDataSource<OrderParams> 
    {
        /// <summary>
        /// Holds the one cached result list that every read goes through, whatever the name says;
        /// null means the next read fetches again.
        /// </summary>
        private IHashObjectList queryCacheForTestOnly = null;

        public DownLoadTaoBaoOrderDataSource() 
        {
        }

        public IHashObjectList GetDataSourece()
        {
            return queryCacheForTestOnly;    
        }

        public override void SetQueryParams(IHashObject queryParams) 
        {
            // Clearing the cache here makes the next QueryData read call the API again with the
            // new filter, instead of serving rows from the previous query.
            queryCacheForTestOnly = null;
            this.queryParams = ConvertToType<OrderParams>(queryParams);
        }

        private IHashObjectList GetQueryData()
        {
            // Lazy fill: only a null cache triggers a fetch. An empty list from the API is cached
            // as well, so it is not fetched again until SetQueryParams runs.
            IHashObjectList tmpValue = QueryCache;
            if (tmpValue == null)
            {
                tmpValue = getListData();
                queryCacheForTestOnly = tmpValue;
            }
            return tmpValue;
        }

        public IHashObjectList QueryCache
        {
            get { return queryCacheForTestOnly; }
        }

        public IHashObjectList QueryData 
        {
            get 
            {
                return GetQueryData();
            }
        }

        public override int GetItemCount() 
        {
            return QueryData.Count;
        }

        private IHashObjectList GetResultList(IHashObjectList table, int first, int count) 
        {
            IHashObjectList tmpList = new HashObjectList();
            // Clamps the slice to the list end. For example, first=20, count=10 and 25 rows copy
            // indexes 20 to 24; a first at or past the end returns an empty list.
            int last = Math.Min(first + count, table.Count);
            for (int i = first; i < last; ++i) 
            {
                tmpList.Add(table[i]);
            }
            return tmpList;
        }

        public override object GetItemList(int first, int count) 
        {
            return GetResultList(QueryData, first, count);
        }

        /// <summary>
        /// 获取淘宝订单List HashObject
        /// </summary>
        public IHashObjectList getListData()
        {
            IEshopApi api = AppUtils.CurrentEShopApi;
            // Dates go to the API as culture-dependent short date strings, so their format follows
            // the server's current culture.
            IHashObjectList list = api.GetTradeList(queryParams.begin.ToShortDateString(), queryParams.end.ToShortDateString(),queryParams.buyer,queryParams.ptypename,queryParams.state);

            foreach (HashObject obj in list)
            {
                //选择下载
                obj["checked"] = false;
                //订单运费类型
                switch (((string)obj["freighttype"]).ToLower())         
                {
                    case "free":
                        obj["freighttype"] = "卖家承担运费";
                        break;
                    case "post":
                        obj["freighttype"] = "平邮";
                        break;
                    case "express":
                        obj["freighttype"] = "快递";
                        break;
                    case "ems":
                        obj["freighttype"] = "EMS";
                        break;
                    case "virtual":
                        obj["freighttype"] = "虚拟物品";
                        break;
                   
                }
            }
            //剔除已下载的订单
            if (queryParams.notexist)
            {
                using (DbHelper db = AppUtils.CreateDbHelper())
                {
                    db.AddParameter("@profileid", AppUtils.GetProfileId());
                    // The voucher source depends on the state filter. Any other state selects a
                    // single row "0", so a trade is dropped only if its first detail's oid is "0".
                    string sql = "";
                    if(queryParams.state=="WAIT_SELLER_SEND_GOODS")
                        sql = "select eshopOrderNo from  bakdlyorder  where  profileid=@profileid";
                    else if(queryParams.state=="TRADE_FINISHED")
                        sql = "select eshopOrderNo from  dlya   where  profileid=@profileid  and vchtype=4";
                    else
                        sql = "select '0' as eshopOrderNo ";

                    DataTable existorder = db.ExecuteSQL(sql);
                    HashObject exist = new HashObject();
                    foreach (DataRow dr in existorder.Rows)
                    {
                        // Null order numbers are skipped, and each distinct number is added only
                        // once, so repeated rows cannot trip the Add.
                        if (dr["eshopOrderNo"].GetType() == typeof(DBNull)) continue;
                        if (!exist.ContainsKey((string)dr["eshopOrderNo"]))
                            exist.Add((string)dr["eshopOrderNo"], "");
                    }
                    // Walking backwards keeps RemoveAt from shifting indexes that have not been
                    // visited yet.
                    for (int i = list.Count - 1; i >= 0; i--)
                    {
                        // Matching uses the oid of the first entry in the trade's details list,
                        // not a trade-level number, so every trade must have at least one detail.
                        if (exist.ContainsKey(((HashObject)((IList)list[i]["details"])[0])["oid"].ToString()))
                        {
                            list.RemoveAt(i);
                        }
                    }
                }
            }
            


           return list; 
        }
    }
}
