/*
 * Builds the stock upper-limit and lower-limit alarm report and turns its rows into draft bills.
 * `Initialize` checks the alarm direction and permissions. In batch-alarm mode it loads the
 * profile's first enabled `stockalarm` rule into the page parameters, then hands them to a
 * `StockAlarmReportPager`. The pager delegates to `StockAlarmReportPageHelper`: `QueryAlarm`
 * handles batch rules, whose thresholds come from `GetMaxMinQty`, and `QueryAlarmNotBatch` handles
 * per-product limits. Both return one row per alarming product with its stock, threshold and
 * `adjustqty`. Web methods edit or delete rows cached in the pager, and `BuildAlarmToDraft` writes
 * the remaining non-zero `adjustqty` rows into one draft bill inside a single transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;

using Carpa.Web.Script;
using Narnia.Bill;
using Carpa.Web.Ajax;
using Narnia.Assistant;

namespace Narnia.Report
{
    [NeedLogin]
    public class StockAlarmReport : DbPage<StockAlarmReportPageParams>
    {
        /// <summary>
        /// Sets the captions, the data source and the `nonerule` flag that the page reads. The
        /// batch configuration decides whether the rule fields come from the request or from the
        /// database.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            string msg;
            // Only `warnup` and `warndown` are accepted; any other `querytype` throws before a
            // query is built. `msg` is reused in the page caption.
            if (pageParams.querytype == "warnup")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockAlarmUpReport, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockAlarmUpReport, LimitAction.Print);
                msg = "上限";
                Context["alarmtypecaption"] = "库存上限";
            }
            else if (pageParams.querytype == "warndown")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockAlarmDownReport, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockAlarmDownReport, LimitAction.Print);
                msg = "下限";
                Context["alarmtypecaption"] = "库存下限";
            }
            else
            {
                throw new Exception("未知的上下限报警类型");
            }

            bool batchAlarmConfig = AppUtils.GetUserConfig(UserConfigTypes.BatchAlarmConfig);
            // Without batch alarms, the request's `ktypeid` and `stockname` are used unchanged and
            // the pager runs `QueryAlarmNotBatch`.
            if (batchAlarmConfig == false)
            {
                Context["nonerule"] = false;
                Context["alarmtype"] = pageParams.querytype;
                Context["pagecaption"] = string.Format("【{0}】库存商品数量{1}报警", pageParams.stockname, msg);
                Context["datasource"] = new StockAlarmReportPager(pageParams, batchAlarmConfig);
            }
            else
            {
                // 首先查看是不是有全部仓库的报警规则
                IHashObject alarmInfo = GetKtypeInfo();
                // No enabled rule: every rule field is reset so the pager still builds, with an
                // empty warehouse and `ruletype` 0, and `nonerule` tells the page that no rule
                // exists.
                if (alarmInfo == null)
                {
                    Context["alarmtype"] = pageParams.querytype;
                    Context["pagecaption"] = string.Format("库存商品数量{0}报警", msg);
                    pageParams.ktypeid = string.Empty;
                    pageParams.ruleid = string.Empty;
                    pageParams.stockname = string.Empty;
                    pageParams.ruletype = 0;
                    pageParams.a_maxqty = 0;
                    pageParams.a_minqty = 0;
                    pageParams.r_maxtype = 0;
                    pageParams.r_mintype = 0;
                    pageParams.r_maxday = 0;
                    pageParams.r_minday = 0;
                    Context["datasource"] = new StockAlarmReportPager(pageParams, batchAlarmConfig);
                    Context["nonerule"] = true;
                }
                else
                {
                    // Copies the rule into the page parameters. Each `GetValue` falls back to its
                    // default when the column is missing.
                    pageParams.ktypeid = alarmInfo.GetValue<string>("ktypeid", "");
                    pageParams.ruleid = alarmInfo.GetValue<string>("id", "");
                    pageParams.stockname = alarmInfo.GetValue<string>("kfullname", "");
                    pageParams.ruletype = alarmInfo.GetValue<int>("ruletype", 0);
                    pageParams.a_maxqty = alarmInfo.GetValue<decimal>("a_maxqty", 0);
                    pageParams.a_minqty = alarmInfo.GetValue<decimal>("a_minqty", 0);
                    pageParams.r_maxtype = alarmInfo.GetValue<int>("r_maxtype", 0);
                    pageParams.r_mintype = alarmInfo.GetValue<int>("r_mintype", 0);
                    pageParams.r_maxday = alarmInfo.GetValue<int>("r_maxday", 0);
                    pageParams.r_minday = alarmInfo.GetValue<int>("r_minday", 0);
                    Context["alarmtype"] = pageParams.querytype;
                    Context["pagecaption"] = string.Format("【{0}】库存商品数量{1}报警", pageParams.stockname, msg);
                    Context["datasource"] = new StockAlarmReportPager(pageParams, batchAlarmConfig);
                    Context["nonerule"] = false;
                }
            }
            // Set after both branches, so in batch mode it carries the rule's warehouse, or the
            // empty string when no rule was found.
            Context["stockid"] = pageParams.ktypeid;
        }

        #region 根据当前登录用户的配置 获取当前仓库的报警规则信息
        /// <summary>
        /// Returns the first enabled `stockalarm` row for the current profile, or null when there
        /// is none. There is no ORDER BY, so with several enabled rules the row returned is
        /// whichever the database yields first. `IFNULL` turns missing limits into 0. A `ktypeid`
        /// with no matching stock row gets the fixed all-warehouses caption as its name.
        /// </summary>
        public static IHashObject GetKtypeInfo()
        {
            IHashObject alarmInfo = null;
            using (DbHelper dbhelper = AppUtils.CreateDbHelper())
            {

                IHashObjectList alarmList = dbhelper.Select("SELECT a.id,a.ktypeid,IFNULL(k.fullname,  '全部仓库') AS kfullname,\r\n" +
                    "a.ruletype,IFNULL(a.a_maxqty,0) AS a_maxqty,IFNULL(a.a_minqty,0) a_minqty,IFNULL(a.r_maxtype,0) r_maxtype,\r\n" +
                    "IFNULL(a.r_mintype,0) AS r_mintype,IFNULL(a.r_maxday,0) AS r_maxday,IFNULL(a.r_minday,0) AS r_minday\r\n" +
                    "FROM stockalarm a LEFT JOIN stock k ON a.ktypeid = k.id\r\n" +
                    "WHERE a.enabled=1 AND a.profileid=" + AppUtils.GetProfileId() +" LIMIT 1");
                if (alarmList.Count > 0)
                {
                    alarmInfo = alarmList[0];
                }

                return alarmInfo;

            }
        }
        #endregion
        #region 获取当前仓库的报警规则信息 未开启批量报警
        /// <summary>
        /// True when at least one non-deleted product of the profile has total stock, summed over
        /// every warehouse, above a non-zero `WarnUp`. Only the upper limit is checked. The outer
        /// join to `ptype` only adds code and name columns; just the row count is used.
        /// </summary>
        public static bool GetNotBatchKtypeInfo()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {

                string sql = @" select ptype.UserCode, ptype.FullName, warn.* from (  SELECT a.id, a.WarnUp, a.WarnDown, " +
                "\t SUM(IFNULL(b.Qty, 0)) AS QTY     FROM ptype a LEFT JOIN GoodsStocks b" +
                "       ON a.id = b.PTypeID  and b.profileid=@profileid   Where a.profileid=@profileid and a.deleted=0  " +
                "  GROUP BY a.id ,a.WarnUp, a.WarnDown   HAVING SUM(IFNULL(b.Qty, 0)) > a.WarnUp and a.WarnUp<>0) as warn left join ptype on" +
                " warn.id=ptype.id and ptype.profileid=@profileid LIMIT 1";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                DataTable alarmList = dbHelper.ExecuteSQL(sql);

                return alarmList.Rows.Count > 0;
            }
        }
        #endregion

        /// <summary>
        /// Takes its rows from the pager cache named by `pagerId`, so edits made through
        /// `ModifyRowData` and rows removed through `DeleteRowData` are reflected. `queryParams`
        /// supplies the warehouse and direction.
        /// </summary>
        [WebMethod]
        public void BuildAlarmToDraft(string pagerId, int vchType, StockAlarmReportPageParams queryParams)
        {
            StockAlarmReportPageHelper pageHelper = new StockAlarmReportPageHelper(queryParams);
            pageHelper.BuildAlarmToDraft(vchType, GetDbPagerDataTable(pagerId));
        }

        [WebMethod]
        public void ModifyRowData(string pagerId, HashObject data)
        {
            // Rows in the cached pager data are matched by `ptypeid`. The profile-modify check
            // runs before the cache is touched.
            AppUtils.CheckProfileCanModify();

            ModifyRowInPagerDataSourceCache(pagerId, "ptypeid", data);
        }

        [WebMethod]
        public void DeleteRowData(string pagerId, string ptypeid)
        {
            AppUtils.CheckProfileCanModify();

            // Removes the row whose `ptypeid` matches, so that product is left out of any draft
            // built later from this pager.
            DeleteRowInPagerDataSourceCache(pagerId, "ptypeid", ptypeid);
        }

        /// <summary>
        /// Returns true only when batch alarms are on and no enabled rule exists, the same
        /// condition under which `Initialize` sets `nonerule` to true. With batch alarms off it
        /// always returns false.
        /// </summary>
        [WebMethod]
        public bool JudgeBatchHasNoRule()
        {

            bool batchAlarmConfig = AppUtils.GetUserConfig(UserConfigTypes.BatchAlarmConfig);
            bool nonerule = false;
            if (batchAlarmConfig)
            {
                IHashObject alarmInfo = GetKtypeInfo();
                if (alarmInfo == null)
                {
                    nonerule = true;
                }
                alarmInfo = null;
            }

            return nonerule;

        }

    }

    /// <summary>
    /// Chooses at construction between the batch and non-batch query. The base class's
    /// `queryParams` is passed through as the name filter on each query.
    /// </summary>
    [Serializable]
    public class StockAlarmReportPager : DbPagerDataSource<PTypeBaseInfoQueryParams>
    {
        private StockAlarmReportPageHelper _pageHelper;
        private bool _isBatchAlarm;
        public StockAlarmReportPager(StockAlarmReportPageParams pageParams, bool isBatchAlarm)
            : base(AppUtils.ConnectionString)
        {
            _pageHelper = new StockAlarmReportPageHelper(pageParams);
            _isBatchAlarm = isBatchAlarm;
        }

        /// <summary>
        /// The `dbHelper` argument is not used; each helper query opens its own connection.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            if (_isBatchAlarm)
            {
                return _pageHelper.QueryAlarm(queryParams);
            }
            else
            {
                return _pageHelper.QueryAlarmNotBatch(queryParams);
            }
        }

    }

    /// <summary>
    /// Holds the page parameters shared by the queries and the draft builder. `QueryAlarm` and
    /// `HasAlarm` overwrite `_pageParams.querytype`, so later calls on the same instance see the
    /// changed direction.
    /// </summary>
    [Serializable]
    public class StockAlarmReportPageHelper
    {
        private StockAlarmReportPageParams _pageParams;
        public StockAlarmReportPageHelper(StockAlarmReportPageParams pageParams)
        {
            _pageParams = pageParams;
        }

        /// <summary>
        /// `checkQtys` must have an `adjustqty` column that holds decimals, because the value is
        /// unboxed with a `(decimal)` cast. Rows with an absolute value of at most 1e-9 count as
        /// zero and are skipped; for example, 0.0000000005 is dropped. If no row is left, it throws
        /// before opening a connection.
        /// </summary>
        public void BuildAlarmToDraft(int vchType, DataTable checkQtys)
        {
            List<DataRow> noZeroNeedBill = new List<DataRow>();
            DataRow row;
            foreach (DataRow dr in checkQtys.Rows)
            {
                row = dr;
                if (Math.Abs((decimal)row["adjustqty"]) > 0.000000001M)
                {
                    noZeroNeedBill.Add(row);
                }
            }
            if (noZeroNeedBill.Count == 0)
            {
                throw new Exception("没有需要调整的商品！");
            }

            // The header and every line are written in one transaction. Any exception, including
            // the deleted-product check, rolls everything back and is rethrown, so a partial draft
            // is never committed.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);

                    DateTime now = DateTime.Now;
                    ulong profId = AppUtils.GetProfileId();

                    HashObject bill = new HashObject();
                    bill["draft"] = true;
                    bill["date"] = now;

                    bill["profileid"] = profId;
                    bill["summary"] = "";
                    bill["comment"] = "";
                    bill["total"] = 0;
                    // For `vchType` 21 the alarm warehouse goes to `ktypeid` for upper alarms and
                    // to `ktypeid2` for lower alarms, on the header and on each line alike. Every
                    // other type uses `ktypeid`.
                    if (vchType == 21)
                    {
                        if (_pageParams.querytype == "warnup")
                        {
                            bill["ktypeid"] = _pageParams.ktypeid;
                        }
                        else
                        {
                            bill["ktypeid2"] = _pageParams.ktypeid;
                        }
                    }
                    else
                    {
                        bill["ktypeid"] = _pageParams.ktypeid;
                    }
                    // `vchcode` is read back from the bill after `WriteDlyndx`, so the header must
                    // be written before any line that references it.
                    BillUtils.WriteDlyndx(dbHelper, bill, vchType);
                    object vchcode = bill["vchcode"];

                    foreach (DataRow dr in noZeroNeedBill)
                    {
                        row = dr;
                        // Each product is checked again inside the transaction. A deleted product
                        // aborts the whole draft with its full name in the message.
                        dbHelper.AddParameter("@id", row["ptypeid"]);
                        if (dbHelper.ExecuteFirstRowSQL("select 1 from ptype where id=@id and deleted=0 limit 1") == null)
                        {
                            throw new Exception(string.Format("商品【{0}】已被删除！", row["fullname"]));
                        }
                        if (vchType == 21)
                        {
                            Dictionary<string, object> product = new Dictionary<string, object>();
                            if (_pageParams.querytype == "warnup")
                            {
                                product["ktypeid"] = _pageParams.ktypeid;
                            }
                            else
                            {
                                product["ktypeid2"] = _pageParams.ktypeid;
                            }
                            decimal price;

                            // With no warehouse the product's base reference price is used;
                            // otherwise the cost price in that warehouse. `ulong.Parse` throws on
                            // a non-numeric `ktypeid`.
                            if (string.IsNullOrEmpty(_pageParams.ktypeid))
                                price = BillUtils.ReadPTypeRecpriceBase(dbHelper, Convert.ToUInt64(row["ptypeid"]));
                            else
                                price = BillUtils.LoadCostPrice(dbHelper, Convert.ToUInt64(row["ptypeid"]), ulong.Parse(_pageParams.ktypeid)); ;

                            product["ptypeid"] = row["ptypeid"];
                            product["profileid"] = profId;
                            product["date"] = now;
                            product["vchtype"] = vchType;
                            product["vchcode"] = vchcode;
                            product["qty"] = row["adjustqty"];
                            product["price"] = price;
                            // The total is rounded with `Math.Round`'s default banker's rounding.
                            // For example, a quantity of 3 at 1.235 gives 3.705, which rounds to
                            // 3.70.
                            product["total"] = Math.Round(Convert.ToDecimal(product["qty"]) * Convert.ToDecimal(product["price"]), 2);
                            product["usedtype"] = 1;
                            product["assqty"] = product["qty"];
                            product["assprice"] = price;
                            product["unit"] = 1;
                            product["unitrate"] = 1;
                            BillUtils.WriteBakdly(dbHelper, product);

                            // The second line reuses the same dictionary. It gets a new
                            // `dlyorder`, `usedtype` 0 and the negated quantity, while the price,
                            // warehouse key and other fields carry over from the first line.
                            product["dlyorder"] = DbHelper.NewCuid();
                            product["usedtype"] = 0;
                            product["qty"] = -1 * Convert.ToDecimal(row["adjustqty"]);
                            product["assqty"] = product["qty"];
                            product["unit"] = 1;
                            product["unitrate"] = 1;
                            BillUtils.WriteBakdly(dbHelper, product);
                        }
                        else
                        {
                            // For other bill types one line per product is written, with the
                            // quantity set to `adjustqty` and every price, discount-free amount
                            // and tax field set to zero.
                            HashObject product = new HashObject();
                            product["date"] = now;
                            product["profileid"] = profId;
                            product["ktypeid"] = _pageParams.ktypeid;
                            product["ptypeid"] = row["ptypeid"];
                            product["qty"] = row["adjustqty"];
                            product["vchcode"] = vchcode;
                            product["vchtype"] = vchType;

                            product["dpprice"] = 0;
                            product["dptotal"] = 0;
                            product["tpprice"] = 0;
                            product["tptotal"] = 0;
                            product["price"] = 0;
                            product["total"] = 0;
                            product["discount"] = 1;
                            product["invoicetotal"] = 0;
                            product["tax"] = 0;
                            product["taxtotal"] = 0;
                            product["assqty"] = product["qty"];
                            product["assprice"] = 0;
                            product["unit"] = 1;
                            product["unitrate"] = 1;
                            BillUtils.WriteBakdly(dbHelper, product);
                        }
                    }
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns SQL text for a subquery that gives thresholds per product. With `ruletype` 0,
        /// every active, non-deleted product with `sonnum` 0 gets the rule's fixed `a_maxqty` and
        /// `a_minqty` as `warnup` and `warndown`. Otherwise the thresholds come from `dlysale` over
        /// the last `r_maxday` and `r_minday` days.
        /// </summary>
        private string GetMaxMinQty()
        {
            string sqlStr = "";
            string k = "";
            // The `@ktypeid` filter is added unless `ktypeid` is `"0"`. `QueryAlarm` binds
            // `@ktypeid` under the same condition.
            if (_pageParams.ktypeid.Trim() != "0")
            {
                k = " and ktypeid=@ktypeid";
            }
            if (_pageParams.ruletype == 0)
            {
                sqlStr = "SELECT id,IFNULL(preprice,0) preprice,`type`,sonnum,usercode, fullname,standard,unit1,area,supplyinfo,comment,typeid as pid,"
                    + _pageParams.a_maxqty + " AS warnup,"
                    + _pageParams.a_minqty + " AS warndown FROM ptype where sonnum=0 AND deleted=0 AND isstop=0 AND profileid="
                    + AppUtils.GetProfileId();
            }
            else
            {
                string q_maxday = "";
                string q_minday = "";
                int day = 1;
                // When the type is 0, the absolute sales total is divided by the day count, giving
                // a daily average; otherwise the total is used as is. For example, 30 units sold
                // over 10 days gives a threshold of 3 with type 0 and 30 otherwise.
                if (_pageParams.r_maxtype == 0)
                {
                    day = _pageParams.r_maxday;
                    q_maxday = "SELECT ptypeid,ABS(SUM(qty))/" + day + " AS qty FROM dlysale WHERE profileid={0} AND `date` BETWEEN '{1}' AND '{2}' "+ k + " GROUP BY ptypeid";
                    q_maxday = string.Format(q_maxday, AppUtils.GetProfileId(), DateTime.Now.AddDays(day * -1).ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"));
                }
                else
                {
                    day = _pageParams.r_maxday;
                    q_maxday = "SELECT ptypeid,ABS(SUM(qty)) AS qty FROM dlysale WHERE profileid={0} AND `date` BETWEEN '{1}' AND '{2}' " + k + " GROUP BY ptypeid";
                    q_maxday = string.Format(q_maxday, AppUtils.GetProfileId(), DateTime.Now.AddDays(day * -1).ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"));
                }

                if (_pageParams.r_mintype == 0)
                {
                    day = _pageParams.r_minday;
                    q_minday = "SELECT ptypeid,ABS(SUM(qty))/" + day + " AS qty FROM dlysale WHERE profileid={0} AND `date` BETWEEN '{1}' AND '{2}' " + k + " GROUP BY ptypeid";
                    q_minday = string.Format(q_minday, AppUtils.GetProfileId(), DateTime.Now.AddDays(day * -1).ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"));
                }
                else
                {
                    day = _pageParams.r_minday;
                    q_minday = "SELECT ptypeid,ABS(SUM(qty)) AS qty FROM dlysale WHERE profileid={0} AND `date` BETWEEN '{1}' AND '{2}' " + k + "  GROUP BY ptypeid";
                    q_minday = string.Format(q_minday, AppUtils.GetProfileId(), DateTime.Now.AddDays(day * -1).ToString("yyyy-MM-dd"), DateTime.Now.ToString("yyyy-MM-dd"));
                }

                // The left join keeps only products that had sales in the upper window. `warndown`
                // is NULL for products with no sales in the lower window.
                sqlStr = "select a.ptypeid,a.qty as warnup,b.qty as warndown from ("
                    + q_maxday + ") a left join ("
                    + q_minday + ") b on a.ptypeid=b.ptypeid ";
            }
            return sqlStr;
        }

        /// <summary>
        /// Returns 1 if any product exceeds its upper limit, otherwise 2 if any is below its lower
        /// limit, otherwise 0. Upper is tested first, and `_pageParams.querytype` is left at the
        /// last direction tried.
        /// </summary>
        public int HasAlarm()
        {
            PTypeBaseInfoQueryParams queryParams = new PTypeBaseInfoQueryParams();
            _pageParams.querytype = "warnup";
            DataTable dt = QueryAlarm(queryParams);
            if (dt != null && dt.Rows.Count > 0)
            {
                return 1;
            }
            else
            {
                _pageParams.querytype = "warndown";
                dt = QueryAlarm(queryParams);
                if (dt != null && dt.Rows.Count > 0)
                {
                    return 2;
                }
            }
            return 0;
        }

        public DataTable QueryAlarm(PTypeBaseInfoQueryParams queryParams)
        {
            // A set `alermtype` overrides the direction in the page parameters. Other enum values
            // leave `querytype` unchanged.
            if(queryParams.alermtype!=null)
            {
                if (queryParams.alermtype == XAlermType.GoodsStockUpperAlerm)
                {
                    _pageParams.querytype = "warnup";
                }
                else if (queryParams.alermtype == XAlermType.GoodsStockLowerAlerm)
                {
                    _pageParams.querytype = "warndown";
                }
            }
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string maxMinQty = GetMaxMinQty();
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                string warn;
                string adjustqty;
                string colname;
                string extraqry = "";
                // The returned condition text is appended directly after the alarm condition in
                // the WHERE clause.
                extraqry = PTypeBaseInfoQueryParams.GetQueryConditionJustFullName(dbHelper, queryParams);
                if (_pageParams.querytype == "warnup")
                {
                    warn = " a.warnup ";
                    adjustqty = " ,(ifnull(b.qty, 0) - a.warnup) adjustqty ";
                    colname = " a.warnup < ifnull(b.qty, 0) ";
                }
                else
                {
                    warn = " a.warndown ";
                    adjustqty = " ,(a.warndown - ifnull(b.qty, 0)) adjustqty ";
                    colname = " a.warndown > ifnull(b.qty, 0) ";
                }
                string qryStr;
                // With fixed limits, the threshold subquery already carries the product columns.
                // With sales-based limits, the thresholds are joined back to `ptype` for product
                // details, restricted to non-deleted products with `sonnum` 0, and NULL limits
                // become 0.
                if (_pageParams.ruletype == 0)
                {
                    if (_pageParams.ktypeid.Trim() == "0")
                    {
                        qryStr = "select a.id ptypeid,a.pid, ifnull(a.preprice,0) preprice,a.sonnum,a.usercode,a.fullname,ifnull(b.qty, 0) qty,"
                + warn + adjustqty
                + " from ("
                + maxMinQty
                + " ) a left join "
                +" ( select a.id ptypeid, ifnull(b.qty,0) qty from ptype a left join " 
                +" ( select ptypeid,SUM(IFNULL(qty,0)) AS qty from goodsstocks where  profileid=@profileid  GROUP BY ptypeid) " 
                +" b on a.id=b.PtypeId "
                +" where a.profileid=@profileid "
                +" ) b on a.id=b.PtypeId where "
                + colname + extraqry;
                    }
                    else {
                        dbHelper.AddParameter("@ktypeid", _pageParams.ktypeid);
                        qryStr = "select a.id ptypeid,a.pid, ifnull(a.preprice,0) preprice,a.sonnum,a.usercode,a.fullname,ifnull(b.qty, 0) qty,"
                + warn + adjustqty
                + " from ("
                + maxMinQty
                + " ) a left join "
                + " ( select a.id ptypeid, ifnull(b.qty,0) qty from ptype a left join "
                + " ( select ptypeid,SUM(IFNULL(qty,0)) AS qty from goodsstocks where ktypeid=@ktypeid and profileid=@profileid  GROUP BY ptypeid) "
                + " b on a.id=b.PtypeId "
                + " where a.profileid=@profileid "
                + " ) b on a.id=b.PtypeId where "
                + colname + extraqry;
                    }
                }
                else {
                    if (_pageParams.ktypeid.Trim() == "0")
                    {
                        qryStr = "select a.id ptypeid,a.pid, ifnull(a.preprice,0) preprice,a.sonnum,a.usercode,a.fullname,ifnull(b.qty, 0) qty,"
                + warn + adjustqty
                + " from ( select b.id,b.typeid pid, ifnull(a.warndown, 0) warndown, ifnull(a.warnup, 0) warnup, ifnull(b.preprice,0) preprice,b.sonnum,b.usercode, b.fullname,"
                + "b.standard, b.unit1,b.area,b.supplyinfo,b.comment,b.type from ("
                + maxMinQty
                + ") a  left join ptype b on a.ptypeid=b.id  WHERE b.sonnum=0 AND b.deleted=0 AND b.profileid=@profileid "
                + " ) a left join "
                + " ( select a.id ptypeid, ifnull(b.qty,0) qty from ptype a left join "
                + " ( select ptypeid,SUM(IFNULL(qty,0)) AS qty from goodsstocks where  profileid=@profileid  GROUP BY ptypeid) "
                + " b on a.id=b.PtypeId "
                + " where a.profileid=@profileid "
                + " ) b on a.id=b.PtypeId where " + colname + extraqry;
                    }
                    else {
                        dbHelper.AddParameter("@ktypeid", _pageParams.ktypeid);
                        qryStr = "select a.id ptypeid,a.pid, ifnull(a.preprice,0) preprice,a.sonnum,a.usercode,a.fullname,ifnull(b.qty, 0) qty,"
                + warn + adjustqty
                + " from ( select b.id,b.typeid pid, ifnull(a.warndown, 0) warndown, ifnull(a.warnup, 0) warnup, ifnull(b.preprice,0) preprice,b.sonnum,b.usercode, b.fullname,"
                + "b.standard, b.unit1,b.area,b.supplyinfo,b.comment,b.type from ("
                + maxMinQty
                + ") a  left join ptype b on a.ptypeid=b.id  WHERE b.sonnum=0 AND b.deleted=0 AND b.profileid=@profileid "
                + " ) a left join "
                + " ( select a.id ptypeid, ifnull(b.qty,0) qty from ptype a left join "
                + " ( select ptypeid,SUM(IFNULL(qty,0)) AS qty from goodsstocks where ktypeid=@ktypeid and profileid=@profileid  GROUP BY ptypeid) "
                + " b on a.id=b.PtypeId "
                + " where a.profileid=@profileid "
                + " ) b on a.id=b.PtypeId where " + colname + extraqry;
                    }
                }
                return dbHelper.ExecuteSQL(qryStr);
            }
        }

        /// <summary>
        /// Uses each product's own limits instead of a rule. With no warehouse, the limits come
        /// from `ptype` and the stock is summed over all warehouses; with a warehouse, the limits
        /// come from that warehouse's `goodswar` rows and only its stock rows. A threshold of 0 in
        /// the chosen direction is excluded, so an unset limit never raises an alarm. `adjustqty`
        /// is computed as in `QueryAlarm`.
        /// </summary>
        public DataTable QueryAlarmNotBatch(PTypeBaseInfoQueryParams queryParams)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                string extraqry = "";
                extraqry = PTypeBaseInfoQueryParams.GetQueryConditionJustFullName(dbHelper, queryParams);

                string warn;
                string adjustqty;
                string colname;
                if (_pageParams.querytype == "warnup")
                {
                    warn = " a.warnup ";
                    adjustqty = " ,(ifnull(b.qty, 0) - a.warnup) adjustqty ";
                    colname = " a.warnup < ifnull(b.qty, 0) ";
                }
                else
                {
                    warn = " a.warndown ";
                    adjustqty = " ,(a.warndown - ifnull(b.qty, 0)) adjustqty ";
                    colname = " a.warndown > ifnull(b.qty, 0) ";
                }
                string qryStr;
                if (string.IsNullOrEmpty(_pageParams.ktypeid))
                {
                    qryStr = @"select a.id ptypeid,a.usercode,a.fullname,ifnull(a.preprice,0) preprice,a.typeid pid,a.sonnum,ifnull(b.qty, 0) qty,"
            + warn + adjustqty
            + @" from ptype a " +
            @" left join " +
            @" (select ptypeid, ifnull(sum(qty),0) qty from goodsstocks where profileid=@profileid group by ptypeid) " +
            @"b on a.id=b.PtypeId " +
            @" where a.sonnum=0 and a.profileid=@profileid and a.deleted=0 and " + warn + @"<>0 and " + colname + extraqry;
                }
                else
                {
                    dbHelper.AddParameter("@ktypeid", _pageParams.ktypeid);
                    qryStr = @"select a.id ptypeid,a.pid, ifnull(a.preprice,0) preprice,a.sonnum,a.usercode,a.fullname,ifnull(b.qty, 0) qty,"
            + warn + adjustqty
            + @" from (
select b.id,b.typeid pid, b.Type `type`,ifnull(a.warndown, 0) warndown, ifnull(a.warnup, 0) warnup, ifnull(b.preprice,0) preprice,b.sonnum,b.usercode, b.fullname,"
            + @"b.standard, b.unit1,b.area,b.supplyinfo,b.comment from goodswar a
 left join ptype b on a.ptypeid=b.id where 
   " + warn + @"<>0 and b.deleted=0 and a.profileid=@profileid and a.ktypeid=@ktypeid 
) a left join "
            + @" ( select a.id ptypeid, ifnull(b.qty,0) qty from ptype a left join
 ( select * from goodsstocks where ktypeid=@ktypeid and profileid=@profileid) 
 b on a.id=b.PtypeId 
 where a.profileid=@profileid 
 ) b on a.id=b.PtypeId where " + colname + extraqry;
                }


                return dbHelper.ExecuteSQL(qryStr);
            }
        }
    }
}
