/*
 * Fills a stock-in and payment summary panel for a logged-in user. Initialize puts seven-day
 * figures into the page context: payment total, stock-in count, amount and quantity. It adds this
 * month's buy and payment figures with their month-on-month change, aptotal and two BType lists.
 * The web methods let the page re-run single figures for another day count or switch a BType list
 * between the month query and the other query. Each call gets its own DbHelper and
 * leftInStockPanelHelper.
 */
using System;

using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data;


namespace Narnia.adminNavigator
{
    [NeedLogin]
    public class leftInStockPanel : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftInStockPanelHelper helper = new leftInStockPanelHelper(dbHelper);
                // The first load always uses a seven-day window; other windows come through
                // doQueryPayTotal, doQueryInStock and doQueryInStockQty.
                Context["paytotal"] = helper.QueryPayTotal(7);
                IHashObject temp = helper.QueryInStock(7);
                Context["inStock"] = AppUtils.FetchValue<uint>(temp, "num");
                Context["inStockMoney"] = AppUtils.FetchValue<decimal>(temp, "total").ToString("0.##");
                // On first load the quantity shows at most two decimals, while doQueryInStockQty
                // shows up to four. A refreshed quantity can therefore show more digits than the
                // first load.
                Context["qty"] = Convert.ToDecimal(helper.QueryInStockQty(7)["qty"]).ToString("0.##");
                temp = helper.QueryMonthMoney();
                // temp now holds the month row, which feeds showadd, the three month totals and
                // their change percentages below.
                Context["showadd"] = helper.QueryPreMonthMoney(temp);
                Context["buytotal"] = AppUtils.FetchValue<decimal>(temp, "buytotal").ToString("0.##");
                Context["paymoney"] = AppUtils.FetchValue<decimal>(temp, "paymoney").ToString("0.##");
                Context["paytotals"] = AppUtils.FetchValue<decimal>(temp, "paytotal").ToString("0.##");
                Context["aptotal"] = Convert.ToDecimal(helper.QueryAptotal()["total"]).ToString("0.##");
                decimal buytotaladd = AppUtils.FetchValue<decimal>(temp, "buytotaladd");
                decimal paymoneyadd = AppUtils.FetchValue<decimal>(temp, "paymoneyadd");
                decimal paytotaladd = AppUtils.FetchValue<decimal>(temp, "paytotaladd");
                // A negative change shows its absolute value with the decrease text in green; zero
                // or a positive change shows the increase text in red. For example, -12.5 becomes
                // 12.5% with the decrease text, and 0 becomes 0% with the increase text. Only the
                // buy decrease branch formats to at most two decimals; the other branches use up
                // to four.
                if (buytotaladd < 0)
                {
                    Context["buytotaladd"] = Math.Abs(buytotaladd).ToString("#0.##") + "%";
                    Context["buytotaltext"] = "环比减少: ";
                    Context["buytotalcolor"] = "green";
                }
                else
                {
                    Context["buytotaladd"] = Math.Abs(buytotaladd).ToString("#0.####") + "%";
                    Context["buytotaltext"] = "环比增加: ";
                    Context["buytotalcolor"] = "red";
                }
                if (paymoneyadd < 0)
                {
                    Context["paymoneyadd"] = Math.Abs(paymoneyadd).ToString("#0.####") + "%";
                    Context["paymoneytext"] = "环比减少: ";
                    Context["paymoneycolor"] = "green";
                }
                else
                {
                    Context["paymoneyadd"] = Math.Abs(paymoneyadd).ToString("#0.####") + "%";
                    Context["paymoneytext"] = "环比增加: ";
                    Context["paymoneycolor"] = "red";
                }
                if (paytotaladd < 0)
                {
                    Context["paytotalsadd"] = Math.Abs(paytotaladd).ToString("#0.####") + "%";
                    Context["paytotalstext"] = "环比减少: ";
                    Context["paytotalscolor"] = "green";
                }
                else
                {
                    Context["paytotalsadd"] = Math.Abs(paytotaladd).ToString("#0.####") + "%";
                    Context["paytotalstext"] = "环比增加: ";
                    Context["paytotalscolor"] = "red";
                }
                Context["list"] = helper.QueryBuyBtypeMonth();
                Context["listpay"] = helper.QueryPayBtype();
            }
        }
        #region [ public ]
        [WebMethod]
        public string doQueryPayTotal(int days)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftInStockPanelHelper helper = new leftInStockPanelHelper(dbHelper);
                return helper.QueryPayTotal(days);
            }
        }

        [WebMethod]
        public string doQueryInStockQty(int days)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftInStockPanelHelper helper = new leftInStockPanelHelper(dbHelper);
                return Convert.ToDecimal(helper.QueryInStockQty(days)["qty"]).ToString("0.####");
            }
        }

        [WebMethod]
        public IHashObject doQueryInStock(int days)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftInStockPanelHelper helper = new leftInStockPanelHelper(dbHelper);
                return helper.QueryInStock(days);
            }
        }

        [WebMethod]
        public IHashObjectList doChangeBuyBtype(string key)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftInStockPanelHelper helper = new leftInStockPanelHelper(dbHelper);
                // A key of "0" returns the current-month BType list; any other value, including
                // null, runs QueryBuyBtype instead.
                if (key == "0")
                    return helper.QueryBuyBtypeMonth();
                else
                    return helper.QueryBuyBtype();
            }
        }

        [WebMethod]
        public IHashObjectList doChangePayBtype(string key)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftInStockPanelHelper helper = new leftInStockPanelHelper(dbHelper);
                // Same switch as doChangeBuyBtype, applied to the payment BType lists.
                if (key == "0")
                    return helper.QueryPayBtypeMonth();
                else
                    return helper.QueryPayBtype();
            }
        }
        #endregion
    }
}
