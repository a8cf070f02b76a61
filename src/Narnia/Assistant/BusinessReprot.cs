/*
 * Builds a business dashboard page and the AJAX web methods that refresh its panels, reading all
 * figures through BusinessReprotHelper. Initialize runs when the page loads. It opens one
 * DbHelper, pulls cash, stock, payment, money, login, profit-chart and account summaries, and
 * stores them in Context, mostly as "0.##" strings. Each WebMethod opens its own DbHelper in a
 * using block, so the helper is disposed when the call returns, and forwards to one helper query
 * chosen by its int arguments. The private Get*Info methods reshape helper results into display
 * fields such as percent text, labels and colors.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;


namespace Narnia.Assistant
{
    [NeedLogin]
    public class BusinessReprot : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            // The empty HashObject is only a starting value; each helper query below replaces it,
            // so it never holds more than one result at a time.
            IHashObject hashData = new HashObject();

            // Convert.ToInt32 turns a missing (null) clientHeight into 0, which falls to the "0"
            // branch. For 700 the blank height is (700 - 566) / 2 = 67, and integer division
            // truncates, so 701 also gives 67.
            int height = Convert.ToInt32(Context["clientHeight"]);
            if(height>460)
                Context["blankHeight"] = (height - 566) / 2;
            else
                Context["blankHeight"] = "0";

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);
                // The same 6 is passed to QueryInStock, QueryOutStock, QueryPayinfo and
                // QueryMoney, so those four summaries cover one shared window.
                const Int32 days=6;
                hashData = helper.QueryCashAccount();
                // "0.##" drops trailing zeros and keeps at most two decimals: 1234.500 renders as
                // "1234.5" and 12.347 as "12.35".
                Context["cashtotal"] = hashData.GetValue<decimal>("cashtotal").ToString("0.##");
                Context["accounttotal"] = hashData.GetValue<decimal>("accounttotal").ToString("0.##");
                Context["retotal"] = hashData.GetValue<decimal>("retotal").ToString("0.##");
                Context["rptotal"] = hashData.GetValue<decimal>("rptotal").ToString("0.##");
                hashData = helper.QueryInStock(days);
                // Counts are read as uint and kept as numbers, while the money totals beside them
                // are stored as formatted text.
                Context["inStock"] = hashData.GetValue<uint>("num");
                Context["inStockMoney"] = hashData.GetValue<decimal>("total").ToString("0.##");
                hashData = helper.QueryOutStock(days);
                Context["outStock"] = hashData.GetValue<uint>("num");
                Context["outStockMoney"] = hashData.GetValue<decimal>("total").ToString("0.##");
                hashData = helper.QueryPayinfo(days);
                // The ap_num and ar_num counts are copied as returned, without the conversion
                // applied to the totals.
                Context["paycount"] = hashData["ap_num"];
                Context["paytotal"] = hashData.GetValue<decimal>("ap_total").ToString("0.##");
                Context["arcount"] = hashData["ar_num"];
                Context["artotal"] = hashData.GetValue<decimal>("ar_total").ToString("0.##");
                hashData = helper.QueryMoney(days);
                Context["moneytotal"] = hashData.GetValue<decimal>("feetotal").ToString("0.##"); ;
                Context["othermoney"] = hashData.GetValue<decimal>("othertotal").ToString("0.##"); ;
                Context["userLoginLog"] =  helper.QueryLoginList();
                Context["chartDataSource"] = new saleAnalyseDataSource(helper.GetProfitByMonth().ChartItems);
                // A single QueryArPayBtype result feeds both the grid and the pie chart, so the
                // two show the same rows.
                HotDataSource dataSource = helper.QueryArPayBtype();
                Context["saleDataSource"] = dataSource.gridDataSource;
                Context["PieDataSource"] = new PieDataSource(dataSource.pieDataSource.ChartItems);
            }
        }

        #region 内容区域方法
        /// <summary>
        /// Takes the current-month purchase and payment figures from QueryMonthMoney and stores the
        /// flag returned by QueryPreMonthMoney, which receives the same result object, as showadd.
        /// Totals are overwritten in place as "0.##" strings, and paytotal is copied to paytotals.
        /// The sign of each growth rate picks the label and color. For example, -8.5 becomes "8.5%"
        /// with the 环比减少 label and green, while 0 or 3 gives the 环比增加 label and red. Reached
        /// through DoGetInstockAndSaveInfo with type 1.
        /// </summary>
        private IHashObject GetInStockInfo(BusinessReprotHelper helper)
        {
            IHashObject result = helper.QueryMonthMoney();
            bool showadd = helper.QueryPreMonthMoney(result);
            result["showadd"] = showadd;
            result["buytotal"] = AppUtils.FetchValue<Decimal>(result, "buytotal").ToString("0.##");
            result["paymoney"] = AppUtils.FetchValue<Decimal>(result, "paymoney").ToString("0.##");
            result["paytotals"] = AppUtils.FetchValue<Decimal>(result, "paytotal").ToString("0.##");
            // The rates are read into locals here because the same keys are overwritten with
            // percent text below.
            var buytotaladd = AppUtils.FetchValue<Decimal>(result, "buytotaladd");
            var paymoneyadd = AppUtils.FetchValue<Decimal>(result, "paymoneyadd");
            var paytotaladd = AppUtils.FetchValue<Decimal>(result, "paytotaladd");
            if (buytotaladd < 0)
            {
                result["buytotaladd"] = Math.Abs(buytotaladd).ToString("#0.##") + "%";
                result["buytotaltext"] = "环比减少: ";
                result["buytotalcolor"] = "green";
            }
            else
            {
                result["buytotaladd"] = Math.Abs(buytotaladd).ToString("#0.##") + "%";
                result["buytotaltext"] = "环比增加: ";
                result["buytotalcolor"] = "red";
            }

            // The rate read from paytotaladd is written under the paytotals* keys, matching the
            // paytotals field set above.
            if (paytotaladd < 0)
            {
                result["paytotalsadd"] = Math.Abs(paytotaladd).ToString("#0.##") + "%";
                result["paytotalstext"] = "环比减少: ";
                result["paytotalscolor"] = "green";
            }
            else
            {
                result["paytotalsadd"] = Math.Abs(paytotaladd).ToString("#0.##") + "%";
                result["paytotalstext"] = "环比增加: ";
                result["paytotalscolor"] = "red";
            }
            return result;
        }
        /// <summary>
        /// Applies the same pattern to this month's sales and reached through type 2. When showadd
        /// is true, salseWidth is set to 150, otherwise to 250. The sign rule for the rates is the
        /// same: negative gives the 环比减少 label and green, and zero or positive gives the 环比增加 label
        /// and red.
        /// </summary>
        private IHashObject GetSaleInfo(BusinessReprotHelper helper)
        {
            IHashObject result = helper.QueryMonthSaleMoney();
            bool showadd = helper.QueryPreSaleMonthMoney(result);
            result["showadd"] = showadd;
            if (showadd)
                result["salseWidth"] = 150;
            else
                result["salseWidth"] = 250;
            // The value is parsed from its string form, so a null saletotal or backmoney throws
            // NullReferenceException here.
            result["saletotal"] = Convert.ToDecimal(result["saletotal"].ToString()).ToString("0.##");
            result["backmoney"] = Convert.ToDecimal(result["backmoney"].ToString()).ToString("0.##");
            // backtotals is computed from the already rounded strings: saletotal "1200.5" minus
            // backmoney "200" gives "1000.5".
            result["backtotals"] = (Convert.ToDecimal(result["saletotal"].ToString()) - Convert.ToDecimal(result["backmoney"].ToString())).ToString("0.##");
            var saletotaladd = AppUtils.FetchValue<Decimal>(result, "saletotaladd");
            var backmoneyadd = AppUtils.FetchValue<Decimal>(result, "backmoneyadd");
            var backtotaladd = AppUtils.FetchValue<Decimal>(result, "backtotaladd");
            if (saletotaladd < 0)
            {
                result["saletotaladd"] = Math.Abs(saletotaladd).ToString("#0.##") + "%";
                result["saletotaltext"] = "环比减少: ";
                result["saletotalcolor"] = "green";
            }
            else
            {
                result["saletotaladd"] = Math.Abs(saletotaladd).ToString("#0.##") + "%";
                result["saletotaltext"] = "环比增加: ";
                result["saletotalcolor"] = "red";
            }
            if (backmoneyadd < 0)
            {
                result["backmoneyadd"] = Math.Abs(backmoneyadd).ToString("#0.##") + "%";
                result["backmoneytext"] = "环比减少: ";
                result["backmoneycolor"] = "green";
            }
            else
            {
                result["backmoneyadd"] = Math.Abs(backmoneyadd).ToString("#0.##") + "%";
                result["backmoneytext"] = "环比增加: ";
                result["backmoneycolor"] = "red";
            }
            if (backtotaladd < 0)
            {
                result["backtotalsadd"] = Math.Abs(backtotaladd).ToString("#0.##") + "%";
                result["backtotalstext"] = "环比减少: ";
                result["backtotalscolor"] = "green";
            }
            else
            {
                result["backtotalsadd"] = Math.Abs(backtotaladd).ToString("#0.##") + "%";
                result["backtotalstext"] = "环比增加: ";
                result["backtotalscolor"] = "red";
            }
            return result;
        }
        /// <summary>
        /// Reached through type 3. The lower-alarm and upper-alarm counts take each query's "total"
        /// column with the 个 suffix, so 5 becomes "5个". Total stock money and the in-stock and
        /// out-stock money are formatted as "0.##".
        /// </summary>
        private IHashObject GetStockInfo(BusinessReprotHelper helper)
        {
            IHashObject result = new HashObject();
            result["loweralerm"] = helper.DoQueryGoodsStockLowerAlerm()["total"].ToString() + "个";
            result["upperalerm"] = helper.DoQueryGoodsStockUpperAlerm()["total"].ToString() + "个";
            result["stocktotal"] = Convert.ToDecimal(helper.QueryGoodsStockTotalMoney()["total"]).ToString("0.##");
            IHashObject hashData = helper.QueryGoodsInOutStock();
            result["instockmoney"] = hashData.GetValue<decimal>("instockmoney").ToString("0.##");
            result["outstockmoney"] = hashData.GetValue<decimal>("outstockmoney").ToString("0.##");
            return result;
        }
        #endregion

        #region debug输出
        /// <summary>
        /// Types 1, 2 and 3 pick the matching Get*Info method. Any other type leaves the using
        /// block and returns null.
        /// </summary>
        [WebMethod]
        public IHashObject DoGetInstockAndSaveInfo(int type)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);
                if (type == 1)
                    return GetInStockInfo(helper);
                else if (type == 2)
                    return GetSaleInfo(helper);
                else if (type == 3)
                    return GetStockInfo(helper);
            }
            return null;
        }
        /// <summary>
        /// Lets the page refresh the in-stock summary for a caller-chosen number of days, unlike
        /// the fixed 6 in Initialize. The three methods that follow do the same for out-stock,
        /// payment and money.
        /// </summary>
        [WebMethod]
        public IHashObject doQueryInStock(int days)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);
                return helper.QueryInStock(days);
            }

        }
        [WebMethod]
        public IHashObject doQueryOutStock(int days)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);
                return helper.QueryOutStock(days);
            }

        }
        [WebMethod]
        public IHashObject doQueryPayinfo(int days)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);
                return helper.QueryPayinfo(days);
            }

        }
        [WebMethod]
        public IHashObject doQueryMoney(int days)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);
                return helper.QueryMoney(days);
            }
        }
        /// <summary>
        /// Type 1 returns the login list, and any other value returns the user list.
        /// </summary>
        [WebMethod]
        public IHashObjectList doQueryUserLog(int type)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);
                if (type == 1)
                    return helper.QueryLoginList();
                else
                    return helper.QueryUserList();
            }
        }

        /// <summary>
        /// Type 1 returns the sales chart, and any other value returns the back-money chart.
        /// </summary>
        [WebMethod]
        public ChartDataSource doQuerySaleAndBackMoney(int type)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);
                if (type == 1)
                    return helper.GetChartDataSourceBySale();
                else
                    return helper.GetChartDataSourceByBackMoney();
            }
        }

        /// <summary>
        /// 统计输出信息
        /// </summary>
        /// <param name="type">报表类型</param>
        /// <param name="outtype">统计类型</param>
        /// <returns></returns>
        [WebMethod]
        public IHashObjectList doQueryHot(int type, int outtype)
        {
            // Starts from a fresh HotDataSource, so a type outside 1–10 returns that empty
            // source's gridDataSource.
            HotDataSource dataSource = new HotDataSource();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BusinessReprotHelper helper = new BusinessReprotHelper(dbHelper);
                switch (type)
                {
                    case 1://商品销售量与退货量
                        // In every case that checks it, outtype 1 selects the monthly query, 2 the
                        // weekly query, and any other value the unsuffixed query. Cases 2 and 4
                        // ignore outtype.
                        if (outtype == 1)
                            dataSource = helper.QueryHotPtypeMonth();
                        else if (outtype == 2)
                            dataSource = helper.QueryHotPtypeWeek();
                        else
                            dataSource = helper.QueryHotPtype();
                        break;
                    case 2://客户往来账款
                        dataSource = helper.QueryApPayBtype();
                        break;

                    case 3://客户销售量与退货量
                        if (outtype == 1)
                            dataSource = helper.QuerySaleBtypeMonth();
                        else if (outtype == 2)
                            dataSource = helper.QuerySaleBtypeWeek();
                        else
                            dataSource = helper.QuerySaleBtype();
                        break;
                    case 4://供应商往来账款
                        dataSource = helper.QueryArPayBtype();
                        break;
                    case 5://供应商入库量与退货量
                        if (outtype == 1)
                            dataSource = helper.QueryBuyBtypeMonth();
                        else if (outtype == 2)
                            dataSource = helper.QueryBuyBtypeWeek();
                        else
                            dataSource = helper.QueryBuyBtype();
                        break;
                    case 6://商品入库量与退货量
                        if (outtype == 1)
                            dataSource = helper.QueryBuyPtypeMonth();
                        else if (outtype == 2)
                            dataSource = helper.QueryBuyPtypeWeek();
                        else
                            dataSource = helper.QueryBuyPtype();
                        break;
                    case 7://商品毛利排行
                        if (outtype == 1)
                            dataSource = helper.QueryGoodsSaleMonth();
                        else if (outtype == 2)
                            dataSource = helper.QueryGoodsSaleWeek();
                        else
                            dataSource = helper.QueryGoodsSale();
                        break;
                    case 8://出入库损益统计
                        if (outtype == 1)
                            dataSource = helper.QueryPtypeSaleBuyMonth();
                        else if (outtype == 2)
                            dataSource = helper.QueryPtypeSaleBuyWeek();
                        else
                            dataSource = helper.QueryPtypeSaleBuy();
                        break;
                    case 9://营业员销售统计 
                        if (outtype == 1)
                            dataSource = helper.QueryEmployBackMoneyMonth();
                        else if (outtype == 2)
                            dataSource = helper.QueryEmployBackMoneyWeek();
                        else
                            dataSource = helper.QueryEmployBackMoney();
                        break;
                    case 10://客户退货统计 
                        if (outtype == 1)
                            dataSource = helper.QueryBtypeBackMoneyMonth();
                        else if (outtype == 2)
                            dataSource = helper.QueryBtypeBackMoneyWeek();
                        else
                            dataSource = helper.QueryBtypeBackMoney();
                        break;
                }
            }
            return dataSource.gridDataSource;
        }

        #endregion

    }
}
