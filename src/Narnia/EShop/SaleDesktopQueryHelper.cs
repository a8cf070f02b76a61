/*
 * Downloads shop orders for a date range and set of filters, then prepares them for the sales
 * window. GetListData drives the path: it records the shop info, applies a text filter, and sorts
 * on buyer account. It then fills display fields on each order and detail line, joins buyer
 * ratings from the buyer table, and can drop orders already saved locally. The private helpers
 * change the order HashObjects in place. A null or empty download returns an empty list before any
 * other step runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections;
using Narnia.TaoBaoApis;
using Carpa.Web.Script;
using Carpa.Logging;

namespace Narnia.EShop
{
    /// <summary>
    /// 销售窗口的数据获取辅助类,目前用于下载订单
    /// </summary>
    public class SaleDesktopQueryHelper
    {
        public IHashObjectList GetListData(SaleDesktopQueryParams queryParams)
        {
            IHashObjectList resultList = DownloadTaobaoOrders(queryParams);
            if (resultList == null || resultList.Count == 0) return new HashObjectList();
            // The returned shop info supplies the id that later limits the local-order query to
            // this shop.
            IHashObject eshopInfo = EShopUtils.WriteEShopInfo(resultList);
            FilterOrders(resultList, queryParams.eshoporderinfo);
            resultList.Sort("customershopaccount", true);

            string accounts = string.Empty;
            foreach (HashObject item in resultList)
            {
                SetDetailValues(item);
                ConvertFreightType(item);
                ConvertTradeType(item);
                SetCustomerArea(item);
                //加入复选列
                item["checked"] = false;
            }
            SetBuyerInfo(resultList);
            // With notexist set, orders whose eshoporderno already appears on a local sale of this
            // shop are removed from the result.
            if (queryParams.notexist)
            {
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@eshopid", eshopInfo["id"]);
                    string sql = "";
                    //查看数据本地数据库已存在订单

                    sql = @"select a.eshoporderno from dlysale a
                        left join dlyndx b
                        on a.vchcode = b.vchcode and a.profileid = b.profileid
                        where a.profileid=@profileid and a.eshopid=@eshopid
                        and b.redold = 0 and b.redword = 0";

                    // The redold and redword tests sit in WHERE, so a sale without a matching
                    // dlyndx row is excluded as well; only sales with both flags 0 count as
                    // existing.
                    DataTable dt = dbHelper.ExecuteSQL(sql);
                    // Used as a set of order numbers: null numbers are skipped and a repeated
                    // number is added once.
                    HashObject localOrder = new HashObject();
                    foreach (DataRow row in dt.Rows)
                    {
                        if (row["eshoporderno"].GetType() == typeof(DBNull))
                        {
                            continue;
                        }
                        else if (!localOrder.ContainsKey((string)row["eshoporderno"]))
                        {
                            localOrder.Add((string)row["eshoporderno"], "");
                        }
                    }
                    // Walks backwards so RemoveAt never shifts an index not yet visited; removing
                    // index 5 of 10 leaves indexes 0–4 in place.
                    for (int i = resultList.Count - 1; i >= 0; i--)
                    {
                        if (localOrder.ContainsKey(resultList[i]["eshoporderno"].ToString()))
                        {
                            resultList.RemoveAt(i);
                        }
                    }
                }
            }
            return resultList;
        }

        /// <summary>
        /// Joins province, city and district with no separator, e.g. "A", "B", "C" gives "ABC".
        /// </summary>
        private static void SetCustomerArea(HashObject item)
        {
            item["customerarea"] = item.GetValue<string>("customerprovince") + item.GetValue<string>("customercity") + item.GetValue<string>("customerdistrict");
        }

        /// <summary>
        /// The match ignores case; only "normal" (cleared to an empty string) and "cod" are
        /// rewritten, and any other value is kept. tradetype must be a non-null string because
        /// ToLower is called on it.
        /// </summary>
        private void ConvertTradeType(HashObject item)
        {//代表交易类型。取值范围: fixed（一口价）,auction（拍卖）,cod（货到付款）,payafter（非在线支付）。
            switch (((string)item["tradetype"]).ToLower())
            {
                case "normal":
                    item["tradetype"] = "";
                    break;
                case "cod":
                    item["tradetype"] = "货到付款";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Maps the five known codes to display labels regardless of case and leaves unknown codes
        /// unchanged; freighttype must be a non-null string.
        /// </summary>
        private void ConvertFreightType(IHashObject item)
        {//free:卖家承担运费（包括卖家物流、电子交易）,post:平邮,express:快递,ems:EMS,virtual:虚拟物品
            switch (((string)item["freighttype"]).ToLower())
            {
                case "free":
                    item["freighttype"] = "卖家承担运费";
                    break;
                case "post":
                    item["freighttype"] = "平邮";
                    break;
                case "express":
                    item["freighttype"] = "快递";
                    break;
                case "ems":
                    item["freighttype"] = "EMS";
                    break;
                case "virtual":
                    item["freighttype"] = "虚拟物品";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// For each detail line, clears realqty and stockqty, sets the flag image, builds a link to
        /// the trade page of the line's eshoporderno, and sets a fixed icon.
        /// </summary>
        private static void SetDetailValues(HashObject item)
        {
            int index;

            foreach (IHashObject subItem in (IList)item["details"])
            {
                subItem["realqty"] = "";
                subItem["stockqty"] = "";
                // sellerflag must parse as an int; e.g. 3 gives "Images/flag3.gif", and 0 leaves
                // the image empty.
                index = int.Parse(subItem["sellerflag"].ToString());
                subItem["sellerflagimage"] = "";
                if (index != 0)
                    subItem["sellerflagimage"] = string.Format("Images/flag{0}.gif", index);
                subItem["url"] = string.Format("<a href='{0}' target='_blank'>点击查看</a>", AppUtils.GetTaoBaoTradeUrl(subItem["eshoporderno"].ToString()));
                subItem["icon"] = "Images/ptypepic.jpg";
            }
        }

        /// <summary>
        /// Fetches buyer attributes for all distinct accounts in one query and copies them onto
        /// every order of that buyer.
        /// </summary>
        private void SetBuyerInfo(IHashObjectList bills)
        {
            // Returning on an empty list also keeps the IN clause below from being empty.
            if (bills.Count == 0) return;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {


                HashObject buyers = new HashObject();
                string accounts = string.Empty;
                string account = string.Empty;
                int accountIndex = 0;
                foreach (IHashObject item in bills)
                {
                    account = item["customershopaccount"].ToString();
                    if (buyers.ContainsKey(account))
                        continue;
                    // Each distinct account gets its own parameter, e.g. accounts a, b, a give
                    // "@account0" and "@account1".
                    string parameterName = "@account" + accountIndex++;
                    accounts = accounts + "," + parameterName;
                    dbHelper.AddParameter(parameterName, account);
                    buyers.Add(account, null);
                }
                // The concatenation leaves a leading comma, e.g. ",@account0,@account1"; Trim
                // removes it before the list goes into IN.
                accounts = accounts.Trim(',');
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObjectList list = dbHelper.Select(string.Format("select buypower,pricesense,communicatelevel,isblack,comment,account from buyer where account in ({0}) and profileid = @profileid", accounts));
                foreach (IHashObject item in bills)
                {
                    IHashObject tempItem;
                    tempItem = item;
                    IHashObject sub = list.Find("account", tempItem["customershopaccount"]);
                    if (sub != null)
                    {
                        tempItem["buypower"] = sub["buypower"];
                        tempItem["pricesense"] = sub["pricesense"];
                        tempItem["communicatelevel"] = sub["communicatelevel"];
                        tempItem["isblack"] = sub["isblack"];
                        tempItem["buyercomment"] = sub["comment"];
                    }
                    else
                    {
                        // Orders whose buyer has no row get default ratings of 1, isblack 0 and an
                        // empty comment.
                        tempItem["buypower"] = 1;
                        tempItem["pricesense"] = 1;
                        tempItem["communicatelevel"] = 1;
                        tempItem["isblack"] = 0;
                        tempItem["buyercomment"] = "";
                    }
                }
            }
        }

        /// <summary>
        /// Calls the current shop API and logs the elapsed TickCount milliseconds. On failure it
        /// passes AppUtils.CheckError whether the message contains "Invalid session", along with
        /// the re-authorization text, then rethrows.
        /// </summary>
        private IHashObjectList DownloadTaobaoOrders(SaleDesktopQueryParams queryParams)
        {
            IEshopApi eshopApi = AppUtils.CurrentEShopApi;
            IHashObjectList resultList = new HashObjectList();
            try
            {
                int beginTime = Environment.TickCount;
                // Dates are sent as current-culture short-date strings, and paytype is cast to
                // TradeType.
                resultList = eshopApi.GetTradeList(queryParams.begin.ToShortDateString(), queryParams.end.ToShortDateString(), queryParams.buyer, queryParams.ptypename, queryParams.state, (TradeType)queryParams.paytype);
                Log.Info(string.Format("下载订单总花费{0}", Environment.TickCount - beginTime));
            }
            catch (Exception e)
            {
                AppUtils.CheckError(e.Message.Contains("Invalid session"), "淘宝授权信息失效，请重新授权！");
                throw e;
            }
            return resultList;
        }

        //过滤方法
        public void FilterOrders(IHashObjectList resultList, string filterstr)
        {
            // An empty filter keeps all orders. Otherwise an order stays only if filterstr is a
            // case-sensitive substring of its order number, receiver, mobile or buyer account, or
            // of any detail's pfullname. The loop runs backwards so removals are safe, and detail
            // elements must be Dictionary<string, object>.
            if (!string.IsNullOrEmpty(filterstr))
            {
                for (int i = resultList.Count - 1; i >= 0; i--)
                {
                    string tid = resultList[i]["eshoporderno"].ToString();
                    string receiver = resultList[i]["customerreceiver"].ToString();
                    string eshoporderno = resultList[i]["eshoporderno"].ToString();
                    string customermobile = resultList[i]["customermobile"].ToString();
                    string customershopaccount = resultList[i]["customershopaccount"].ToString();
                    //过滤符合earchstr条件的数据
                    if (!tid.Contains(filterstr) && !receiver.Contains(filterstr) && !eshoporderno.Contains(filterstr) &&
                        !customermobile.Contains(filterstr) && !customershopaccount.Contains(filterstr))
                    {
                        IList details = (IList)resultList[i]["details"];
                        int j = 0;
                        for (; j < details.Count; j++)
                        {
                            Dictionary<string, object> detail = (Dictionary<string, object>)details[j];
                            if (detail["pfullname"].ToString().Contains(filterstr))
                            {
                                break;
                            }
                        }
                        // j equals details.Count only when the loop ran to the end without a
                        // pfullname match, so the order is removed.
                        if (j == details.Count)
                            resultList.RemoveAt(i);
                    }
                }
            }
        }
    }
}
