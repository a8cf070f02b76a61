/*
 * Prepares the form state for a page that downloads Taobao shop orders, then serves its Ajax
 * calls. Initialize fills Context with the shop list, a default date range, receiver-field flags
 * and hour and minute choices. The client can call CheckDate to turn its date, hour and minute
 * picks into a begin and end time, then pass them as strings to Download. Download and ReDownload
 * hand the work to DownloadTaobaoOrdersHelper.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    public class DownloadTaobaoOrders : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            IHashObjectList eshops = EShopUtils.GetTaobaoEShops(this.DbHelper);
            Context["eshops"] = eshops;
            // Index 0 preselects the first shop, and -1 means there is no shop to select.
            Context["selectedIndex"] = eshops.Count > 0 ? 0 : -1;
            int daySpan = Convert.ToInt32(AppUtils.GetSysData("downloadOrderDaySpan", "0"));
            // Worked example: a daySpan of 0 starts the range yesterday, and a daySpan of 2 starts
            // it three days back.
            Context["begindate"] = DateTime.Today.AddDays((daySpan + 1) * -1);
            Context["enddate"] = DateTime.Today;
            // Each flag is true only when its setting is exactly "1".
            Context["receiver"] = AppUtils.GetSysData("receiver", "0") == "1" ? true : false;
            Context["receivermobile"] = AppUtils.GetSysData("receivermobile", "0") == "1" ? true : false;
            Context["receivereshopaccount"] = AppUtils.GetSysData("customershopaccount", "0") == "1" ? true : false;
            Context["receiveraddress"] = AppUtils.GetSysData("receiveraddress", "0") == "1" ? true : false;
            Context["combinCheck"] = AppUtils.GetUserConfig(UserConfigTypes.UseOuterId);


            IHashObjectList hours = DownloadTaobaoOrdersHelper.GetHours();
            IHashObjectList minutes = DownloadTaobaoOrdersHelper.GetMinutes();
            Context["hours"] = hours;
            Context["minutes"] = minutes;
        }

        [WebMethod]
        public IHashObject CheckDate(DateTime beginDate, int beginHour, int beginMinute, DateTime endDate, int endHour, int endMinute)
        {
            DateTime begin = beginDate.AddHours(beginHour).AddMinutes(beginMinute);
            // Adding 59 seconds makes the end minute inclusive, so 10:30 becomes 10:30:59.
            DateTime end = endDate.AddHours(endHour).AddMinutes(endMinute).AddSeconds(59);
            // The order check runs before the midnight shift below.
            if (begin > end) throw new Exception("开始日期不能大于结束日期!");
            if (end.Hour == 0 && end.Minute == 0)
            {
                // An end of 00:00 moves to 00:00:59 of the next day, so the whole chosen end day
                // is covered.
                end = end.AddDays(1);
            }
            IHashObject time = new HashObject();
            time["begin"] = begin;
            time["end"] = end;
            return time;
        }

        [WebMethod]
        public IHashObject Download(ulong eshopId, string begin, string end, int orderStatus,string reseiver, string reseivermobile, string reseivereshopaccount, string reseiveraddress)
        {
            DateTime beginDate = Convert.ToDateTime(begin);
            DateTime endDate = Convert.ToDateTime(end);
            DownloadTaobaoOrdersHelper helper = new DownloadTaobaoOrdersHelper(this.DbHelper);
            return helper.Download(eshopId, beginDate, endDate,  orderStatus,reseiver, reseivermobile, reseivereshopaccount, reseiveraddress);
        }


        [WebMethod]
        public IHashObject ReDownload(List<EShopOrder> tradesList, ulong eshopId,string receiver, string receivermobile, string receivereshopaccount, string receiveraddress)
        {
            DownloadTaobaoOrdersHelper helper = new DownloadTaobaoOrdersHelper(this.DbHelper);
            return helper.SubDownload(tradesList,eshopId, receiver, receivermobile, receivereshopaccount, receiveraddress);
        }


        private static void GetTradeList(List<EShopOrder> tradesList, HashObjectList loseCatsTids)
        {
            // The loop runs backwards so RemoveAt does not shift entries that are still to be
            // visited.
            for (int i = tradesList.Count - 1; i >= 0; i--)
            {
                EShopOrder bean = tradesList[i];
                IHashObject catsTid = loseCatsTids.Find("tid", bean.TradeId);
                // Each trade whose TradeId matches a "tid" in loseCatsTids is removed in place.
                if (catsTid != null) tradesList.RemoveAt(i);
            }
        }
    }
}
