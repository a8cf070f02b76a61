/*
 * Builds the numbers for a sales summary panel shown to a logged-in user. Initialize opens one
 * database helper, runs the leftSalePanellHelper queries and puts the formatted totals, change
 * percentages, label texts, colours and lists into Context for the page. The web methods let the
 * client rerun single queries later, each with its own helper, and a key string picks which of two
 * queries runs. Calls share no state except the Context values that Initialize fills.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.adminNavigator
{
    [NeedLogin()]
    public class leftSalePanel : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // All queries in Initialize share this one helper, which is disposed when the block
            // ends, so every result must be read inside it.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftSalePanellHelper Helper = new leftSalePanellHelper(dbHelper);

                // The out-of-stock summary covers 7 days; doQueryOutStock lets the client pass
                // another span.
                IHashObject Infstock = Helper.QueryOutStock(7);
                // num goes through its string form, so Convert.ToUInt32 throws if the text is
                // empty, negative or not a whole number.
                Context["outStock"] = Convert.ToUInt32(Infstock["num"].ToString());
                // The "0.##" format drops trailing zeros, so 12.50 shows as "12.5" and 12.00 as
                // "12".
                Context["outStockMoney"] = Convert.ToDecimal(Infstock["total"].ToString()).ToString("0.##");
                
                IHashObject Info = Helper.QueryMonthMoney();

                // Must run after QueryMonthMoney because it works from that month's totals.
                Context["showadd"] = Helper.QueryPreMonthMoney(Info);
                Context["saletotal"] = Convert.ToDecimal(Info["saletotal"].ToString()).ToString("0.##");
                Context["backmoney"] = Convert.ToDecimal(Info["backmoney"].ToString()).ToString("0.##");
                // The net figure is sales minus returns, e.g. 1200 - 200 gives "1000".
                Context["backtotals"] = (Convert.ToDecimal(Info["saletotal"].ToString()) 
                                        - Convert.ToDecimal(Info["backmoney"].ToString())).ToString("0.##");
                
                // Here total goes straight to Convert.ToDecimal without ToString, so a null value
                // gives 0 and not an exception.
                Context["aptotal"] = Convert.ToDecimal(Helper.QueryArtotal()["total"]).ToString("0.##");
                
                // The three change values are read from Info, the same hash that
                // QueryPreMonthMoney received above.
                decimal saletotaladd = AppUtils.FetchValue<decimal>(Info, "saletotaladd");
                decimal backmoneyadd = AppUtils.FetchValue<decimal>(Info, "backmoneyadd");
                decimal backtotaladd = AppUtils.FetchValue<decimal>(Info, "backtotaladd");
                
                // Only the absolute value is shown; the sign goes into the text. A decrease is
                // shown in green and a rise in red, and zero counts as a rise.
                if (saletotaladd < 0)
                {
                    // "#0.####" keeps up to four decimals, so -3.125 shows as "3.125%".
                    Context["saletotaladd"] = Math.Abs(saletotaladd).ToString("#0.####") + "%";
                    Context["saletotaltext"] = "环比减少: ";
                    Context["saletotalcolor"] = "green";
                }
                else
                {
                    Context["saletotaladd"] = Math.Abs(saletotaladd).ToString("#0.####") + "%";
                    Context["saletotaltext"] = "环比增加: ";
                    Context["saletotalcolor"] = "red";

                }

                // Returns follow the same rule. For example, backmoneyadd -2.5 shows as "2.5%"
                // with the decrease text in green.
                if (backmoneyadd < 0)
                {
                    Context["backmoneyadd"] = Math.Abs(backmoneyadd).ToString("#0.####") + "%";
                    Context["backmoneytext"] = "环比减少: ";
                    Context["backmoneycolor"] = "green";
                }
                else
                {
                    Context["backmoneyadd"] = Math.Abs(backmoneyadd).ToString("#0.####") + "%";
                    Context["backmoneytext"] = "环比增加: ";
                    Context["backmoneycolor"] = "red";

                }

                // These keys use the "backtotals" prefix, matching Context["backtotals"] above,
                // even though the local value is named backtotaladd.
                if (backtotaladd < 0)
                {
                    Context["backtotalsadd"] = Math.Abs(backtotaladd).ToString("#0.####") + "%";
                    Context["backtotalstext"] = "环比减少: ";
                    Context["backtotalscolor"] = "green";
                }
                else
                {
                    Context["backtotalsadd"] = Math.Abs(backtotaladd).ToString("#0.####") + "%";
                    Context["backtotalstext"] = "环比增加: ";
                    Context["backtotalscolor"] = "red";

                }


                // On first load, the sales and hot lists use the same queries as key "0" in the
                // web methods, but the pay list uses QueryPayBtype, the query a non-"0" key
                // selects.
                Context["list"] = Helper.QuerySaleBtypeMonth();
                Context["listpay"] = Helper.QueryPayBtype();
                Context["listhotptype"] = Helper.QueryHotPtypeMonth();

            }
        }



        //调出月商品明细
        [WebMethod()]
        public IHashObject doQueryOutStock(int days)
        {
            // Each call opens its own connection and disposes it before returning.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftSalePanellHelper Helper = new leftSalePanellHelper(dbHelper);
                return Helper.QueryOutStock(days);
            }
        }

        [WebMethod()]
        public IHashObjectList doQuerySaleBtype(string key)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftSalePanellHelper Helper = new leftSalePanellHelper(dbHelper);
                // Key "0" selects the month list; any other value selects the other query.
                if (key == "0")
                {
                    return Helper.QuerySaleBtypeMonth();
                }
                else
                {
                    return Helper.QuerySaleBtype();
                }
            }
        }

        [WebMethod()]
        public IHashObjectList doQueryPayBtype(string key)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftSalePanellHelper Helper = new leftSalePanellHelper(dbHelper);
                // Same key rule as doQuerySaleBtype: "0" calls QueryPayBtypeMonth and any other
                // value, null included, calls QueryPayBtype.
                if (key == "0")
                {
                    return Helper.QueryPayBtypeMonth();
                }
                else
                {
                    return Helper.QueryPayBtype();
                }
            }
        }

        [WebMethod()]
        public IHashObjectList doQueryHotBtype(string key)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftSalePanellHelper Helper = new leftSalePanellHelper(dbHelper);
                // Both branches call the HotPtype queries that also fill Context["listhotptype"],
                // with "0" choosing QueryHotPtypeMonth.
                if (key == "0")
                {
                    return Helper.QueryHotPtypeMonth();
                }
                else
                {
                    return Helper.QueryHotPtype();
                }
            }
        }

    }
}
