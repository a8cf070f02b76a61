/*
 * Downloads trade rates from the Taobao TOP API and posts seller rates back, splitting each job
 * into tasks run by Narnia.Common.TaskDispatcher. GetOrderRates first requests only tids to learn
 * the total, then builds one request per 100-row page. Each worker stores its page in the shared
 * tempTaobaoRate table, which is read back after Execute returns. UpdataTaotaoAppraise validates
 * each row, queues one add request per valid row, and reports validation and API failures through
 * the inherited errors list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Taobao.Top.Api;
using Carpa.Web.Script;
using Taobao.Top.Api.Domain;
using Taobao.Top.Api.Request;
using Taobao.Top.Api.Response;
using Taobao.Top.Api.Util;
using Carpa.Logging;

namespace Narnia.EShop2
{
    #region 淘宝评价导出
    /// <summary>
    ///  淘宝评价导出
    /// </summary>
    public class TaobaoAppraiseAccessor : TaobaoAccessor
    {

        /// <summary>
        /// Synchronized because several dispatcher tasks add to it at once; it is cleared at the
        /// start of each download, so two downloads on one instance share and clear the same table.
        /// </summary>
        protected Hashtable tempTaobaoRate = Hashtable.Synchronized(new Hashtable());

        public TaobaoAppraiseAccessor(string taobaoGetway, string taobaoAppKey, string taobaoAppSecret,
            string eshopAccount, string sessionKey)
            : base(taobaoGetway, taobaoAppKey, taobaoAppSecret, eshopAccount, sessionKey)
        {

        }

        public List<TradeRate> GetOrderRates(string rateType, string role, string result, DateTime startTime, DateTime endTime)
        {
            int taskcount = GetOrderRatesTaskCount(rateType, role, result, startTime, endTime);

            return DownloadRate(rateType, role, result, startTime, endTime, taskcount);
        }
        private int GetOrderRatesTaskCount(string rateType, string role, string result, DateTime startTime, DateTime endTime)
        {
            TraderatesGetRequest request = new TraderatesGetRequest();
            request.Fields = "tid";
            request.Role = role; //buyer 我是卖家提供 seller 我是买家得到
            // Role buyer pairs with rate type get, and any other role with give. Both dates are
            // cut to midnight, so the range ends at 00:00 of the end date.
            if (role.Equals("buyer")) request.RateType = "get"; else request.RateType = "give";
            request.StartTime = DateTime.Parse(startTime.ToShortDateString() + "  00:00:00");
            request.EndTime = DateTime.Parse(endTime.ToShortDateString() + "  00:00:00");
            // result must be a RateResult member name; otherwise Enum.Parse throws here and
            // nothing is downloaded.
            if (!string.IsNullOrEmpty(result)) request.Result = Enum.Parse(typeof(RateResult), result).ToString();

            PageList<TradeRate> pagelist = topClient.TraderatesGet(request,SessionKey);

            int count = 0;
            // Ceiling of TotalResults / 100, matching the page size used below. For example, 250
            // results give 2 + 1 = 3 pages, and 200 give 2.
            count = (pagelist.TotalResults % 100 > 0) ? Convert.ToInt32(pagelist.TotalResults) / 100 + 1 : Convert.ToInt32(pagelist.TotalResults) / 100;
            return count;
        }

        private List<TradeRate> DownloadRate(string rateType, string role, string result, DateTime startTime, DateTime endTime, int count)
        {

            tempTaobaoRate.Clear();

            ArrayList tasks = new ArrayList();
            // Pages are numbered from 1. A count of 0 leaves tasks empty, so no dispatcher runs
            // and an empty list is returned.
            for (int i = 1; i <= count; i++)
            {
                TaskParam param = new TaskParam();
                TraderatesGetRequest request = new TraderatesGetRequest();
                request.Fields = "tid,oid,result,content";
                request.Role = role; //buyer 我是卖家 seller 我是买家
                if (role.Equals("buyer")) request.RateType = "get"; else request.RateType = "give";
                request.StartTime = DateTime.Parse(startTime.ToShortDateString() + "  00:00:00");
                request.EndTime = DateTime.Parse(endTime.ToShortDateString() + "  00:00:00");
                if (!string.IsNullOrEmpty(result)) request.Result = Enum.Parse(typeof(RateResult), result).ToString();

                request.PageNo = i;
                request.PageSize = 100;
                param.requestParam = request;
                tasks.Add(param);
            }
            if (tasks.Count != 0)
            {
                Narnia.Common.TaskDispatcher taskDispatcher = new Narnia.Common.TaskDispatcher(
                    new Narnia.Common.TaskHandler(ThreadDownRates), tasks.ToArray());
                taskDispatcher.Execute();
            }
            List<TradeRate> rates = new List<TradeRate>();
            foreach (TradeRate rate in tempTaobaoRate.Values)
            {
                rates.Add(rate);
            }
            return rates;
        }
        private bool ThreadDownRates(object task)
        {
            try
            {
                TaskParam param = (TaskParam)task;
                TraderatesGetRequest request = (TraderatesGetRequest)param.requestParam;

                PageList<TradeRate> pagelist = topClient.TraderatesGet(request,SessionKey);
                if (pagelist.Content == null) return true;
                foreach (TradeRate rate in pagelist.Content)
                {
                    // The key is Tid + Oid. Hashtable.Add throws on a key already present, which
                    // sends the rest of that page to the catch below.
                    tempTaobaoRate.Add(rate.Tid + rate.Oid, rate);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and collected in errors, and the task reports false.
                Log.Info(ex);
                errors.Add(ex);
                return false;
            }
        }

        public ArrayList UpdataTaotaoAppraise(HashObjectList data)
        {
            ArrayList tasks = new ArrayList();
            for (int i = 0; i < data.Count; i++)
            {
                TaskParam param = new TaskParam();
                TraderateAddRequest request = new TraderateAddRequest();
                // Both ids are converted before any check, so a missing or non-numeric tradeid or
                // orderid throws out of the whole method instead of being listed in errors.
                request.Tid = Convert.ToInt64(data[i]["tradeid"]);
                request.Oid = Convert.ToInt64(data[i]["orderid"]);
                if (!data[i].ContainsKey("saleappraise"))
                {
                    errors.Add("单据【" + request.Tid + "】未输入评价结果，不能进行评价！");
                    continue;
                }
                if (data[i]["sellertype"].Equals("B"))
                {
                    errors.Add("单据【" + request.Tid + "】为商城订单，该系统不能对商城订单进行评价！");
                    continue;
                }
                try
                {
                    // saleappraise holds a RateResult value. GetName returns null for an undefined
                    // value, so ToString throws and the row is reported as having an invalid
                    // result; a value of the wrong type is reported the same way.
                    request.Result = Enum.GetName(typeof(RateResult), data[i]["saleappraise"]).ToString();
                }
                catch
                {
                    errors.Add("单据【" + request.Tid + "】评价结果有错，只有填写【好评】【中评】【差评】！");
                    continue;
                }
                request.Role = "seller";
                if (!data[i].ContainsKey("saleappraisecontent")) request.Content = "";
                else request.Content = data[i]["saleappraisecontent"].ToString();
                param.requestParam = request;
                tasks.Add(param);
            }
            if (tasks.Count != 0)
            {
                Narnia.Common.TaskDispatcher taskDispatcher = new Narnia.Common.TaskDispatcher(
                      new Narnia.Common.TaskHandler(ThreadUpdataTaotaoAppraise), tasks.ToArray());
                taskDispatcher.Execute();
            }
            // The returned list is the inherited errors list. It holds the messages from the loop
            // above and any messages added by the workers.
            return errors;
        }
        private bool ThreadUpdataTaotaoAppraise(object task)
        {
            TaskParam param = (TaskParam)task;
            TraderateAddRequest request = (TraderateAddRequest)param.requestParam;
            try
            {
                // When the order id equals the trade id, Oid is cleared, so the request carries
                // the trade id alone.
                if (object.Equals(request.Tid, request.Oid)) request.Oid = null;
                topClient.TraderateAdd(request,SessionKey);
                return true;
            }
            catch (Exception e)
            {
                // Double quotes in the API message are replaced by spaces before it is stored. The
                // task still returns true, so an API failure shows up only in errors.
                errors.Add("订单【" + request.Tid + "】" + e.Message.Replace('"', ' ') + "！");
                return true;
            }
        }
    } 
    #endregion



}
