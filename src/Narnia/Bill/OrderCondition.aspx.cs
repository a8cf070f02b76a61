/*
 * Builds the default filter for an order query page from the page parameters. Partner and store
 * ids are fixed in the filter only when their pickers are not enabled. The names, shop account,
 * pay account and enable flags are passed through. The date range defaults to the last seven days.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Top4Net.Nop;

namespace Narnia.Bill
{
    [NeedLogin]
    public class OrderCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            IHashObject ht = new HashObject();
            bool isBtypeEnable = AppUtils.FetchValue<bool>(pageParams, "isBtypeEnable");
            bool isKtypeEnable = AppUtils.FetchValue<bool>(pageParams, "isKtypeEnable");
            // A disabled picker means the caller's btypeid or ktypeid becomes a fixed part of the
            // filter.
            if (!isBtypeEnable) ht.Add("btypeid", AppUtils.FetchValue<ulong>(pageParams, "btypeid"));
            if (!isKtypeEnable) ht.Add("ktypeid", AppUtils.FetchValue<ulong>(pageParams, "ktypeid"));

            ht.Add("customershopaccount", pageParams["customershopaccount"]);
            ht.Add("customerpayaccount", pageParams["customerpayaccount"]);
            ht.Add("isBtypeEnable", pageParams["isBtypeEnable"]);
            ht.Add("isKtypeEnable", pageParams["isKtypeEnable"]);
            ht.Add("bfullname", pageParams["bfullname"]);
            ht.Add("kfullname", pageParams["kfullname"]);
            // Today minus 6 days through today covers seven calendar days, both as short date
            // strings.
            ht.Add("begindate", DateTime.Now.AddDays(-6).ToShortDateString());
            ht.Add("enddate", DateTime.Now.ToShortDateString());
            Context["params"] = ht;
            Context["isBtypeEnable"] = isBtypeEnable;
            Context["isKtypeEnable"] = isKtypeEnable;
        }

    }
}
