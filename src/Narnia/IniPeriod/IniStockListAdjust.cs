/*
 * Lets a user adjust opening stock for one ktype, product by product. Page parameters supply the
 * ktypeid, its name and a product filter. StockAdjustPagerDataSource lists leaf products with
 * their current and opening quantity and total, plus empty inventory columns for the grid to fill.
 * ModifyGridRow writes each edited row into the cached pager table keyed by ptypeid.
 * SaveAdjustIniStocksList then reads the rows flagged modified and records their inventory price
 * as the recent price. When the online-shop feature is on, it returns the ids of products that
 * still have unposted shop orders and adjusts nothing; otherwise it adjusts each product and
 * returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Carpa.Web.Script;
using Carpa.Web.Mvc.Controls;
using System.Data;
using Carpa.Web.Ajax;
using Narnia.Assistant;
using Narnia.Bill;

namespace Narnia.IniPeriod
{
    [Serializable]
    public class StockParams
    {
        public string ktypeid;
        public string stockname;
    }

    /// <summary>
    /// Both members are dereferenced without checks in Initialize and in the data source
    /// constructor and query, so neither may be null.
    /// </summary>
    [Serializable]
    public class AdjustStockPageParams
    {
        public StockParams stock;
        public PTypeBaseInfoQueryParams queryCondition;
    }

    [NeedLogin]
    public class IniStockListAdjust : DbPage<AdjustStockPageParams>
    {
        public override void Initialize()
        {
            //检查权限
            UserLimitPower.CheckLoginUserPower(LimitName.AutoCheckStockQty, LimitAction.View);
            //检查菜单权限
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.AutoCheckStockQty, LimitAction.Print);

            base.Initialize();

            Context["ktypeid"] = pageParams.stock.ktypeid;
            Context["stockname"] = pageParams.stock.stockname;
            Context["datasource"] = new StockAdjustPagerDataSource(pageParams);
            Context["queryCondition"] = pageParams.queryCondition;
        }

        [WebMethod]
        public void ModifyGridRow(HashObject data, string pagerId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Updates the cached pager row whose ptypeid matches the posted data, so a later
                // save reads the edited values from that cache.
                ModifyRowInPagerDataSourceCache(pagerId, "ptypeid", data);
            }
        }

        /// <summary>
        /// 保存调整
        /// </summary>
        [WebMethod]
        public string SaveAdjustIniStocksList(string pagerId, ulong ktypeid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                try
                {
                    // This check uses the page's DbHelper property, while the rest of the method
                    // works on the local dbHelper.
                    AppUtils.CheckProfileCanModify(DbHelper);

                    DataTable dt = GetDbPagerDataTable(pagerId);

                    IniStockAdjustor helper = new IniStockAdjustor(dbHelper);

                    StringBuilder ptypeStr = new StringBuilder();
                    List<Stocks> list = new List<Stocks>();

                    // The query starts every row with modified = 0, so only rows flagged since
                    // then are saved.
                    DataRow[] rows1 = dt.Select("modified = 1");

                    // With no flagged rows the method throws before any transaction is opened.
                    if (rows1.Length == 0)
                        throw new Exception("还未对商品库存做出任何调整！");

                    // This transaction covers only the recent-price writes and is committed before
                    // the online-shop check and the stock adjustments.
                    dbHelper.BeginTransaction();
                    try
                    {
                        foreach (DataRow row in rows1)
                        {
                            decimal inventoryprice = Convert.ToDecimal(row["inventoryprice"]);
                            BillUtils.WritePTypeRecprice(dbHelper, DbHelper.ParseCuid(row["ptypeid"]), inventoryprice, inventoryprice, 1, 1);

                            // Ids are collected with a trailing comma, e.g. "12,15,"; the
                            // online-shop branch strips the last comma before the list goes into
                            // an SQL IN clause.
                            ptypeStr.Append(DbHelper.ParseCuid(row["ptypeid"]).ToString()).Append(",");
                            // Null initotal and iniqty become 0, but inventoryprice and
                            // inventoryqty are converted without a null check, so those must hold
                            // values.
                            list.Add(new Stocks(row["fullname"].ToString(), DbHelper.ParseCuid(row["ptypeid"]), ktypeid, Convert.ToDecimal(row["inventoryprice"]), Convert.ToDecimal(row["inventoryqty"]),
                                (row["initotal"] is DBNull ? 0 : Convert.ToDecimal(row["initotal"])),
                                (row["iniqty"] is DBNull ? 0 : Convert.ToDecimal(row["iniqty"]))));
                        }
                        dbHelper.CommitTransaction();
                    }
                    catch
                    {
                        dbHelper.RollbackTransaction();
                        // Any error in the loop is replaced by a generic retry message, so the
                        // original exception is not passed on to the caller.
                        throw new Exception("提示：记录最近进价时发生错误！ 请重试！");
                    }

                    //如果是网店版，需要判断是否有未发货的网店订单商品
                    if (ProductController.SupportOp(ProductOp.EShopOp))
                    {
                        ptypeStr.Remove(ptypeStr.Length - 1, 1);
                        // A non-empty result goes back to the caller and no stock is adjusted,
                        // although the recent prices written above are already committed.
                        string canAdjustPTypeStr = CheckEshopOrderUnPostProducts(dbHelper, ptypeStr.ToString());

                        if (!string.IsNullOrEmpty(canAdjustPTypeStr))
                        {
                            return canAdjustPTypeStr;
                        }
                    }

                    // Each adjustment runs separately through IniStockAdjustor, outside the
                    // transaction opened above.
                    foreach (Stocks stock in list)
                    {
                        helper.Ajust(stock);
                    }

                    return "";
                }
                catch
                {
                    // Any error, including the no-changes exception thrown before a transaction
                    // began, reaches this rollback; the bare throw then keeps the original
                    // exception.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// 检查未冒泡到库存里的网店订单商品
        /// </summary>
        private string CheckEshopOrderUnPostProducts(DbHelper dbHelper, string param)
        {
            // Unions two sets of ptypeids: send-order lines whose header is not discarded, has
            // sendstatus 100 and postid <= 1, and refund lines whose header has postid <= 1. The
            // param string is placed into the IN lists by string.Format, so it must be a
            // comma-separated list of ids.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            string sql = string.Format(@"SELECT DISTINCT ptypeid FROM bakdly_eshoporder_send a 
                                     LEFT JOIN dlyndx_eshoporder_send b
                                    ON a.vchcode = b.vchcode AND b.profileid = @profileid   WHERE b.discarded = 0 AND b.sendstatus = 100 AND  b.postid <=1  AND  a.profileid = @profileid  AND  a.ptypeid  IN({0})
                                    UNION
                                    SELECT DISTINCT ptypeid FROM bakdly_eshoporder_refund a 
                                     LEFT JOIN dlyndx_eshoporder_refund b
                                    ON a.vchcode = b.vchcode  AND b.profileid = @profileid   WHERE  b.postid <=1  AND  a.profileid = @profileid  AND  a.ptypeid  IN({0})", param);
            DataTable dt = dbHelper.ExecuteSQL(sql);
            StringBuilder ptypeStr = new StringBuilder();
            foreach (DataRow row in dt.Rows)
            {
                ptypeStr.Append(row["ptypeid"].ToString()).Append(",");
            }
            // The trailing comma is dropped. For example, matches 12 and 15 give "12,15", and no
            // match gives an empty string.
            if (ptypeStr.Length > 0) ptypeStr.Remove(ptypeStr.Length - 1, 1);
            return ptypeStr.ToString();
        }
    }

    /// <summary>
    /// Pager source for the adjustment grid; it keeps the ktype parameters next to the product
    /// filter it inherits as queryParams.
    /// </summary>
    [Serializable]
    public class StockAdjustPagerDataSource : DbPagerDataSource<PTypeBaseInfoQueryParams>
    {
        private StockParams _stockParams;

        public StockAdjustPagerDataSource(AdjustStockPageParams pageParams)
            : base(AppUtils.ConnectionString)
        {
            _stockParams = pageParams.stock;
            queryParams = pageParams.queryCondition;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ktypeid", _stockParams.ktypeid);

            // GetQueryCondition receives the same dbHelper, and the text it returns is appended
            // directly after the last WHERE condition.
            string queryConditionSql = PTypeBaseInfoQueryParams.GetQueryCondition(dbHelper, queryParams);

            // Lists every non-deleted leaf product (leveal > 0, sonnum = 0) in the profile,
            // left-joined to current stock (b) and opening stock (c) for the ktype, with missing
            // stock shown as 0. Prices are total / qty rounded to 4 places, e.g. total 100 and qty
            // 3 give 33.3333. ifnull yields 0 when qty is 0, because MySQL division by zero gives
            // NULL. The inventory and adjustment columns start as NULL and modified starts as 0
            // for the grid to fill.
            string sql = @" SELECT
                                                          a.id,
                                                          IFNULL(b.qty, 0)    qty,
                                                          IFNULL(b.total, 0)    total,
                                                          IFNULL(c.qty, 0)    iniqty,
                                                          IFNULL(c.total, 0)    initotal,
                                                          round(ifnull(b.total / b.qty, 0), 4) price,
                                                          round(ifnull(c.total / c.qty, 0), 4) inipric,
                                                          a.id          ptypeid,
                                                          a.usercode,
                                                          a.fullname,
                                                          a.standard,
                                                          a.type,
                                                          a.area,
                                                          a.unit1,
                                                          0          AS modified,
                                                          NULL       AS inventoryqty,
                                                          NULL       AS inventoryprice,
                                                          NULL       AS adjustqty,
                                                          NULL       AS adustprice,
                                                          NULL       AS adjusttotal
                                                        FROM ptype a
                                                          LEFT JOIN (SELECT
                                                                       PtypeId,
                                                                       qty,
                                                                       price,
                                                                       total
                                                                     FROM goodsstocks
                                                                     WHERE profileid = @profileid
                                                                         AND ktypeid = @ktypeid) b
                                                            ON a.id = b.PtypeId
                                                          LEFT JOIN (SELECT
                                                                       PtypeId,
                                                                       qty,
                                                                       price,
                                                                       total
                                                                     FROM inigoodsstocks
                                                                     WHERE profileid = @profileid
                                                                         AND ktypeid = @ktypeid) c
                                                            ON a.id = c.PtypeId
                                                        WHERE a.deleted = 0
                                                            AND a.leveal > 0
                                                            AND a.sonnum = 0
                                                            AND a.profileid = @profileid" + queryConditionSql;

            DataTable result = dbHelper.ExecuteSQL(sql);
            // The sort is set on DefaultView, so the table rows keep query order while views bound
            // to it show the sort.
            result.DefaultView.Sort = GetDataViewSort();

            return result;
        }
    }
}
