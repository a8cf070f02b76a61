/*
 * Starts a shop-order download for one shop and lets the page poll its progress. Initialize fills
 * the page context with the shops, a default date range, hour and minute lists and the receiver
 * flags. CheckDate turns the chosen day, hour and minute into the begin/end pair that Download
 * accepts as strings. Download checks the user's stock rights and stores its arguments in fields
 * because the worker method receives only the agent. It then registers a TaskAgent in the session
 * cache under "orderloadagent", where ShowMessage reads messages and the result, and Stop ends and
 * removes it.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Logging;
using Narnia.Common;
using System.Text;

namespace Narnia.EShop2
{
    /// <summary>
    /// 下载淘宝订单
    /// </summary>
    public class DownloadTaobaoOrders : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            IHashObjectList eshops = EShopUtils.GetTaobaoEShops(base.DbHelper);
            base.Context["eshops"] = eshops;
            // Preselects the first shop when there is one; -1 means nothing is selected.
            base.Context["selectedIndex"] = (eshops.Count > 0 ? 0 : -1);

            // With the default span "0" the begin date is yesterday; a span of 2 starts three days
            // before today.
            int daySpan = Convert.ToInt32(AppUtils.GetSysData("downloadOrderDaySpan", "0"));
            base.Context["begindate"] = System.DateTime.Today.AddDays((daySpan + 1) * (-1));
            base.Context["enddate"] = System.DateTime.Today;

            IHashObjectList hours = DownloadTaobaoOrdersHelper.GetHours();
            IHashObjectList minutes = DownloadTaobaoOrdersHelper.GetMinutes();
            base.Context["hours"] = hours;
            base.Context["minutes"] = minutes;

            // Each receiver-related system setting is treated as on only when stored as "1".
            base.Context["receiver"] = AppUtils.GetSysData("receiver", "0") == "1";
            base.Context["receivermobile"] = AppUtils.GetSysData("receivermobile", "0") == "1";
            base.Context["receivereshopaccount"] = AppUtils.GetSysData("customershopaccount", "0") == "1";
            base.Context["receiveraddress"] = AppUtils.GetSysData("receiveraddress", "0") == "1";
        }



        [WebMethod]
        public IHashObject CheckDate(DateTime beginDate, int beginHour, int beginMinute,
                                         DateTime endDate, int endHour, int endMinute)
        {

            // Hours and minutes are added to the picked day; for example, beginHour 8 and
            // beginMinute 30 give 08:30 on beginDate.
            DateTime begin = beginDate.AddHours(beginHour).AddMinutes(beginMinute);
            // The extra 59 seconds makes the end minute inclusive; 17:45 becomes 17:45:59.
            DateTime end = endDate.AddHours(endHour).AddMinutes(endMinute).AddSeconds(59);

            // The earliest allowed begin is the start of the day three months ago plus one day,
            // with the time of day dropped.
            DateTime dateTime = DateTime.Now.AddMonths(-3).AddDays(1).Date;
            if (begin > end)
                throw new Exception("开始日期不能大于结束日期!");
            if (dateTime > begin)
                throw new Exception("只能下载3个月以内的订单数据!");


            // Runs after both checks. An end picked as 00:00 (now 00:00:59) is moved to the next
            // day, so the whole end date is covered.
            if (end.Hour == 0 && end.Minute == 0)
                end = end.AddDays(1);

            IHashObject parameter = new HashObject();
            parameter["begin"] = begin;
            parameter["end"] = end;
            return parameter;
        }

        /// <summary>
        /// Copies every argument into a field because DoDownload, run through the agent, receives
        /// only the TaskAgent. If the stock-rights check throws, no agent is registered.
        /// </summary>
        [WebMethod]
        public void Download(ulong eshopId, string begin, string end,int orderStatus,
            string reseiver, string reseivermobile, string reseivereshopaccount, string reseiveraddress, bool cekAutoAudit)
        {
            this.eshopId = eshopId;
            this.begin = Convert.ToDateTime(begin);
            this.end = Convert.ToDateTime(end);
            this.orderStatus = orderStatus;
            this.reseiver = reseiver;
            this.reseivermobile = reseivermobile;
            this.reseivereshopaccount = reseivereshopaccount;
            this.reseiveraddress = reseiveraddress;
            this.cekAutoAudit = cekAutoAudit;

            // This helper is used first by CheckLoginUserKTypePower and is later disposed by
            // DoDownload's using block.
            dbHelper = AppUtils.CreateDbHelper();
            profileid = AppUtils.GetProfileId();
            loginUserId = AppUtils.GetLoginUserId();

            CheckLoginUserKTypePower(eshopId);

            TaskAgent orderloadagent = new TaskAgent();
            // The agent is cached before Execute so that ShowMessage and Stop can find it by the
            // same key.
            SessionCacheManager.Add("orderloadagent", orderloadagent);
            ExecuteHandler e = new ExecuteHandler(DoDownload);
            orderloadagent.Execute(e);
        }
        private ulong eshopId;
        private System.DateTime begin;
        private System.DateTime end;
        private int orderStatus;
        private string reseiver;
        private string reseivermobile;
        private string reseivereshopaccount;
        private string reseiveraddress;
        private bool cekAutoAudit;

        private DbHelper dbHelper;
        private ulong profileid;
        private ulong loginUserId;

        /// <summary>
        /// Picks the Download overload by orderStatus: 0 passes no status, any other value passes
        /// it through. Any exception becomes two progress messages instead of escaping.
        /// </summary>
        public void DoDownload(TaskAgent orderloadagent)
        {
            try
            {
                // Disposes the helper created in Download once the download ends, whether it
                // returns or throws.
                using (DbHelper dbHelper = this.dbHelper)
                {
                    DownloadTaobaoOrdersHelper helper = new DownloadTaobaoOrdersHelper(orderloadagent, dbHelper, profileid, cekAutoAudit, loginUserId);
                    IHashObject orderPtypes;
                    if (orderStatus == 0)
                    {
                        orderPtypes = helper.Download(eshopId, begin, end, 
                            reseiver, reseivermobile, reseivereshopaccount, reseiveraddress);
                    }
                    else
                    {
                        orderPtypes = helper.Download(eshopId, begin, end, orderStatus,
                            reseiver, reseivermobile, reseivereshopaccount, reseiveraddress);
                    }

                    // With no result, ReturnObj is left unset, so ShowMessage returns whatever the
                    // agent holds.
                    if (orderPtypes == null || orderPtypes.Count <= 0)
                        return;


                    IHashObjectList notDonwLoadPtypes = (IHashObjectList)orderPtypes["notDownLoadPtype"];

                    // Must run before the Remove below, because WriteSession copies "loadedTrades"
                    // into TempObject; the result sent back to the page then carries no loaded
                    // trades.
                    WriteSession(orderloadagent, orderPtypes, eshopId, reseiver, reseivermobile, reseivereshopaccount, reseiveraddress, cekAutoAudit);
                    orderPtypes.Remove("loadedTrades");
                    if (notDonwLoadPtypes.Count == 0)
                        orderloadagent.ReturnObj = orderPtypes;
                    else
                        orderloadagent.ReturnObj = orderPtypes;
                    return;
                }
            }
            catch (Exception exception)
            {
                orderloadagent.AppendProgressMsg(exception.Message);
                orderloadagent.AppendProgressMsg("订单下载失败!");
            }
        }

        /// <summary>
        /// Keeps the loaded trades, the trade list, the shop id and the receiver and audit choices
        /// on the agent's TempObject for later use outside this result.
        /// </summary>
        private void WriteSession(TaskAgent orderloadagent, IHashObject orderPtypes, ulong eshopId,
            string reseiver, string reseivermobile, string reseivereshopaccount, string reseiveraddress, bool cekAutoAudit)
        {
            IHashObject ses = new HashObject();
            ses["loadedTrades"] = orderPtypes["loadedTrades"];
            ses["tradesList"] = orderPtypes["tradesList"];
            ses["eshopId"] = eshopId;
            ses["reseiver"] = reseiver;
            ses["reseivermobile"] = reseivermobile;
            ses["reseivereshopaccount"] = reseivereshopaccount;
            ses["reseiveraddress"] = reseiveraddress;
            ses["cekautoaudit"] = cekAutoAudit;
            orderloadagent.TempObject = ses;
        }




        [ WebMethod]
        public IHashObject ShowMessage()
        {
            IHashObject returnObj = new HashObject();
            try
            {
                // The agent is the one stored by Download for this session.
                TaskAgent orderloadagent = (TaskAgent)SessionCacheManager.Get("orderloadagent");
                string[] messages = orderloadagent.ProgressMsgs;
                if (messages == null)
                    returnObj["message"] = string.Empty;
                else
                {

                    StringBuilder returnMessages = new StringBuilder();
                    // Each progress message goes on its own line of the single returned text.
                    foreach (string item in messages)
                    {
                        returnMessages.AppendLine(item);
                    }
                    returnObj["message"] = returnMessages.ToString();
                }

                // The result is only handed out after the agent reports Finished; until then an
                // empty object is returned.
                if (orderloadagent.Finished)
                {
                    returnObj["finish"] = true;
                    returnObj["returnobj"] = orderloadagent.ReturnObj;
                }
                else
                {
                    returnObj["finish"] = false;
                    returnObj["returnobj"] = new HashObject();
                }
                return returnObj;
            }
            catch 
            {
                // Any failure, such as no agent in the cache, is reported as finished with no
                // message and an empty result, so the polling page can stop.
                returnObj["finish"] = true;
                returnObj["message"] = string.Empty;
                returnObj["returnobj"] =new  HashObject();
                Log.Error("orderloadagent为null");
                return returnObj;
            }
        }

        [WebMethod]
        public void Stop()
        {
            // Does nothing if no download agent is cached; otherwise stops it and drops it from
            // the session cache.
            if (SessionCacheManager.Get("orderloadagent") == null)
                return;
            TaskAgent orderloadagent = (TaskAgent)SessionCacheManager.Get("orderloadagent");
            orderloadagent.Stop();
            SessionCacheManager.Remove("orderloadagent");
        }
        /// <summary>
        /// Throws if the shop has no default stock, or if baseinfo_forbid has a row linking that
        /// stock to the logged-in user. Each query gets its parameters added just before it runs.
        /// </summary>
        private void CheckLoginUserKTypePower(ulong eshopId)
        {
            string selectEshopDefaultKtypeId = "select shopktypeid from EShop where profileid=@profileid and   id=@eshopid";
            dbHelper.AddParameter("@eshopid", eshopId);
            dbHelper.AddParameter("@profileid", profileid);
            object ktypeObj = dbHelper.ExecuteScalerSQL(selectEshopDefaultKtypeId);

            // A missing shop row and an empty shopktypeid column are both treated as no default
            // stock.
            if(ktypeObj==null || ktypeObj == DBNull.Value)
            {
                throw new Exception("当前网店没有设置默认仓库，请设置后再下载");
            }
            string ktypeid = ktypeObj.ToString();

            string selectForbid = @"select 1 from baseinfo_forbid where profileid=@profileid and  xtypeid=@ktypeid and etypeid=@etypeid ";
            dbHelper.AddParameter("@ktypeid", ktypeid);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@etypeid", loginUserId);
            object etypeForbid = dbHelper.ExecuteScalerSQL(selectForbid);
            // The query selects the constant 1, so any matching row gives a non-null value and
            // blocks the download.
            if (etypeForbid != null)
            {
                throw new Exception("当前操作员没有操作当前网店的默认仓库的权限，不能下载订单");
            }

        }

    }
}
