/*
 * Builds a money dashboard panel for a logged-in user. Initialize opens one database helper and
 * asks leftMoneyPanelHelper for seven-day payable, receivable, money and other-income figures,
 * cash, account and pay/income totals, and two month rankings, then stores them in Context under
 * fixed keys. The Ajax web methods rerun the same helper queries with a caller-chosen day count or
 * ranking key. Each web method opens and disposes its own DbHelper, so they share no state with
 * Initialize or with each other.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.adminNavigator
{
    [NeedLogin]
    public class leftMoneyPanel:Page
    {
        public override void Initialize()
        {
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftMoneyPanelHelper panelHelper = new leftMoneyPanelHelper(dbHelper);
                // The same 7-day window goes to QueryPayinfo, QueryMoney and QueryOtherinCome, so
                // the first figures on the page match what the Ajax methods return for days = 7.
                IHashObject t = panelHelper.QueryPayinfo(7);
                Context["paycount"] = t["ap_num"];
                // Convert.ToDecimal followed by "0.##" drops trailing zeros and keeps at most two
                // decimals: 1234.500 becomes "1234.5", 80.000 becomes "80" and 3.456 becomes
                // "3.46".
                Context["paytotal"] = Convert.ToDecimal(t["ap_total"]).ToString("0.##");

                Context["arcount"] = t["ar_num"];
                Context["artotal"] = Convert.ToDecimal(t["ar_total"]).ToString("0.##");

                Context["moneytotal"] = Convert.ToDecimal(panelHelper.QueryMoney(7)["total"]).ToString("0.##");
                Context["othermoney"] = Convert.ToDecimal(panelHelper.QueryOtherinCome(7)["othertotal"]).ToString("0.##");

                // t now holds a different result, so the keys read below must be this query's
                // columns, not the payinfo ones.
                t = panelHelper.QueryCashAccount();
                Context["cashtotal"] = Convert.ToDecimal(t["cashtotal"]).ToString("0.##");
                Context["accounttotal"] = Convert.ToDecimal(t["accounttotal"]).ToString("0.##");

                t = panelHelper.QueryPayIncome();
                Context["paytotals"] = Convert.ToDecimal(t["paytotal"]).ToString("0.##");
                Context["incometotal"] = Convert.ToDecimal(t["incometotal"]).ToString("0.##");
                

                // The rankings are stored as lists without formatting, using the month variants,
                // which are the ones the Ajax ranking methods return for key "0".
                Context["employeebackmoney"] = panelHelper.QueryEmployBackMoneyMonth();
                Context["btypebackmoney"] = panelHelper.QueryBtypeBackMoneyMonth();

                

            }
        }
        #region Ajaxmethod

        /// <summary>
        /// 查询累计支出
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        [WebMethod]
        public IHashObject doQueryPayTotal(int days)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftMoneyPanelHelper panelHelper = new leftMoneyPanelHelper(dbHelper);
                // The hash is returned raw, so the caller gets unformatted ap_total and ar_total,
                // unlike the "0.##" strings placed in Context.
                return panelHelper.QueryPayinfo(days);
            }
        }

        /// <summary>
        /// 查询累计收入
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        [WebMethod]
        public IHashObject doMoneyTotal(int days)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftMoneyPanelHelper panelHelper = new leftMoneyPanelHelper(dbHelper);
                return panelHelper.QueryMoney(days);
            }
        }

        /// <summary>
        /// 查询累计其他收益
        /// </summary>
        /// <param name="days"></param>
        /// <returns></returns>
        [WebMethod]
        public IHashObject doOtherMoneyTotal(int days)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftMoneyPanelHelper panelHelper = new leftMoneyPanelHelper(dbHelper);
                return panelHelper.QueryOtherinCome(days);
            }
        }


     
        //员工收款排行
        [WebMethod]
        public IHashObjectList doQueryEmployBackMoney(string key)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftMoneyPanelHelper homepageHelper = new leftMoneyPanelHelper(dbHelper);

                // Only the exact string "0" picks the month ranking; any other key, including null
                // or an empty string, picks the other query.
                if (key == "0")
                    return homepageHelper.QueryEmployBackMoneyMonth();
                else
                    return homepageHelper.QueryEmployBackMoney();
            }
        }
        //客户收款排行
        [WebMethod]
        public IHashObjectList doQueryBtypeBackMoney(string key)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                leftMoneyPanelHelper homepageHelper = new leftMoneyPanelHelper(dbHelper);
                // Same key rule as the employee ranking: only "0" selects the month variant.
                if (key == "0")
                    return homepageHelper.QueryBtypeBackMoneyMonth();
                else
                    return homepageHelper.QueryBtypeBackMoney();
            }
        }

        #endregion
    }
}
