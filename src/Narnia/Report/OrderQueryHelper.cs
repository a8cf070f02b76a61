/*
 * Serves the order-query page for purchase and sales orders. Initialize picks one of the two from
 * the vchtype query string, enforces view permission, and puts a paged data source, a title and
 * permission flags into Context. On each page request the data source passes its OrderQueryParams
 * and the current sort clause to OrderQueryHelper.Query, which filters DlyndxOrder and sums totals
 * from BakDlyOrder. The web methods delete, force-complete, copy and check orders; each opens its
 * own DbHelper and hands it to a helper, so all statements share one connection. Both delete
 * methods run inside a transaction and clear the pager cache after commit, and every SQL statement
 * here is limited to the login profile id.
 */
using System;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data;
using System.Web;
using Narnia.Bill;

namespace Narnia.Report
{
    /// <summary>
    /// 查询订单页面。
    /// </summary>
    [Carpa.Web.Script.NeedLogin]
    public class OrderQuery : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            // Any other value, including a missing vchtype, takes the sales branch.
            if (Request.QueryString["vchtype"] == "stockorder")//采购
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockOrderQuery, LimitAction.View);
                // The first listing applies no partner or date filter, uses dlyType -1 (no dlytype
                // filter in Query) and isComplete 1, which shows only unfinished orders.
                Context["datasource"] = new OrderQueryPagerSource(AppUtils.ConnectionString, (int)VchType.StockOrder, "", null, null, -1, 1);
                Context["title"] = "进货订单查询";
                // These flags are only published for the page to use; the modify flag checks the
                // bill-modify limit, while view and insert check the order-bill limit.
                Context["canView"] = UserLimitPower.GetLoginUserPower(LimitName.StockOrderBill, LimitAction.View);
                Context["canModify"] = UserLimitPower.GetLoginUserPower(LimitName.BuyGoodsBillModify, LimitAction.ModifyOrDelete);
                Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.StockOrderBill, LimitAction.Input);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockOrderQuery, LimitAction.Print);
            }
            else//销售
            {
                UserLimitPower.CheckLoginUserPower(LimitName.SaleOrderQuery, LimitAction.View);
                Context["datasource"] = new OrderQueryPagerSource(AppUtils.ConnectionString, (int)VchType.SaleOrder, "", null, null, -1, 1);
                Context["title"] = "销售订单查询";
                Context["canView"] = UserLimitPower.GetLoginUserPower(LimitName.SaleOrderBill, LimitAction.View);
                Context["canModify"] = UserLimitPower.GetLoginUserPower(LimitName.SaleBillModify, LimitAction.ModifyOrDelete);
                Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.SaleOrderBill, LimitAction.Input);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleOrderQuery, LimitAction.Print);
            }

        }
        /// <summary>
        /// 删除单张订单
        /// </summary>
        /// <param name="vchcode"></param>
        /// <param name="recCount"></param>
        /// <param name="pagerId"></param>
        [WebMethod]
        public void DelOrder(ulong vchcode, int recCount, string pagerId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@vchcode", vchcode);
                // Reads the order's type to choose which modify permission to check. If no row
                // matches, Convert.ToString turns the null into an empty string, and neither check
                // below runs.
                string orderType = Convert.ToString(dbHelper.ExecuteScalerSQL("select vchtype from DlyndxOrder where vchcode = @vchcode and profileid = @profileid"));
                // A type string of "7" requires the purchase modify permission; any other
                // non-empty type requires the sales modify permission.
                if (orderType == "7")
                    UserLimitPower.CheckLoginUserPower(LimitName.BuyGoodsBillModify, LimitAction.ModifyOrDelete);
                else if (!string.IsNullOrEmpty(orderType))
                    UserLimitPower.CheckLoginUserPower(LimitName.SaleBillModify, LimitAction.ModifyOrDelete);

                // The transaction makes DelOrder's three delete statements commit or roll back
                // together.
                dbHelper.BeginTransaction();
                try
                {
                    OrderQueryHelper OrderQueryHelper = new OrderQueryHelper(dbHelper);
                    OrderQueryHelper.DelOrder(vchcode);

                    dbHelper.CommitTransaction();

                    // The pager cache is cleared only after commit, so the reloaded page no longer
                    // lists the deleted order.
                    if (!string.IsNullOrEmpty(pagerId))
                        InvalidatePagerDataSourceCache(pagerId);
                }
                catch
                {
                    // Rolls back, then rethrows the original exception so that the caller still
                    // sees the failure.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
        /// <summary>
        /// 删除单张订单并删除关联单据
        /// </summary>
        /// <param name="vchcode"></param>
        /// <param name="type"></param>
        /// <param name="recCount"></param>
        /// <param name="pagerId"></param>
        [WebMethod]
        public void DelOrderAndRef(ulong vchcode, int type, int recCount, string pagerId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    OrderQueryHelper OrderQueryHelper = new OrderQueryHelper(dbHelper);
                    // The order delete and the red reversal of the bill made from it run in this
                    // one transaction, so a failure in the reversal also restores the order.
                    OrderQueryHelper.DelOrderAndRef(vchcode, type);

                    dbHelper.CommitTransaction();

                    if (!string.IsNullOrEmpty(pagerId))
                        InvalidatePagerDataSourceCache(pagerId);
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
        /// <summary>
        /// 更新订单状态为已完成（强制）
        /// </summary>
        /// <param name="vchcode"></param>
        [WebMethod]
        public void UpdateUserOver(ulong vchcode)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                OrderQueryHelper OrderQueryHelper = new OrderQueryHelper(dbHelper);
                // Performs a single update statement, so no explicit transaction is opened.
                OrderQueryHelper.UpdateUserOver(vchcode);
            }
        }
        [WebMethod]
        public ulong CopyOrder(ulong vchcode, int type)
        {
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                // Every type other than StockOrder is copied as a sales order.
                if (type == (int)VchType.StockOrder)//采购
                {
                    CopyStockOrderHelper copyBill = new CopyStockOrderHelper(dbHelper);
                    return copyBill.DoCopyStockOrder(vchcode);
                }
                else       //销售
                {
                    CopySaleOrderHelper copyBill = new CopySaleOrderHelper(dbHelper);
                    return copyBill.DoCopySaleOrder(vchcode);
                }
            }
        }
        [WebMethod]
        public string DelOrderCheck(ulong OrderCode)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                OrderQueryHelper OrderQueryHelper = new OrderQueryHelper(dbHelper);
                // Returns the number of a linked bill, or an empty string when none matches.
                return OrderQueryHelper.DelOrderCheck(OrderCode);
            }
        }
        /// <summary>
        /// 检查订单是否完成
        /// </summary>
        /// <param name="vchcode"></param>
        [WebMethod]
        public void CheckOrderIsCompleted(string vchcode)
        {
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@vchcode", vchcode);
                // Yields 1 when either the user-completed flag or the order-completed flag is set,
                // and 0 only when both are 0; the result is null only when the order row does not
                // exist.
                object r1 = dbHelper.ExecuteScalerSQL(@"SELECT (case when UserOver = 0 and OrderOver = 0 then 0 else 1 end) as OrderOver
                                                                FROM DlyndxOrder where profileid = @profileid and vchcode = @vchcode ");
                if (r1 == null)
                    throw new Exception("订单不存在！");
                if (int.Parse(r1.ToString()) == 1)
                    throw new Exception("订单已经完成，请选择【查看单据】");
            }
        }
        /// <summary>
        /// 检查订单是否已经被执行
        /// </summary>
        /// <param name="vchcode"></param>
        /// <param name="vchtype"></param>
        [WebMethod]
        public void CheckOrderIsExecuted(string vchcode, int vchtype)
        {
            // Fails when the order is missing or when a purchase or sales bill already references
            // it through ordercode.
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@vchcode", vchcode);
                var r1 = dbHelper.ExecuteScalerSQL("select 1 from DlyndxOrder where vchcode = @vchcode and profileid = @profileid");
                if (r1 == null)
                    throw new Exception("订单不存在！");
                int r2 = 0;
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@vchcode", vchcode);
                dbHelper.AddParameter("@vchtype", vchtype);
                // For a vchtype other than StockOrder or SaleOrder, neither query runs; r2 stays 0
                // and the check passes.
                if (vchtype == (int)VchType.StockOrder)
                    r2 = dbHelper.ExecuteIntSQL("select 1 from dlybuy where ordercode = @vchcode and profileid = @profileid limit 1");
                if (vchtype == (int)VchType.SaleOrder)
                    r2 = dbHelper.ExecuteIntSQL("select 1 from dlysale where ordercode = @vchcode and profileid = @profileid limit 1");
                if (r2 > 0)
                    throw new Exception("订单已经被执行，请选择【查看单据】！");
            }
        }
    }

    /// <summary>
    /// 订单查询的参数类
    /// </summary>
    [Serializable]
    public class OrderQueryParams
    {
        public int vchType;
        public string xTypeid;
        public object beginDate;
        public object endDate;
        /// <summary>
        /// A value of -1 (the default) turns off the dlytype filter in Query; only values above -1
        /// are applied.
        /// </summary>
        public int dlyType = -1;
        //订单是否完成，1=未完成；2=已完成
        public int isComplete;
        /// <summary>
        /// Filled from GetOrderClause before every query and appended after the filter text, so it
        /// must be a complete SQL tail such as an ORDER BY clause.
        /// </summary>
        public string orderCaluse;
    }

    /// <summary>
    /// 订单查询的数据源
    /// </summary>
    [Serializable]
    public class OrderQueryPagerSource : DbPagerDataSource<OrderQueryParams>
    {
        /// <summary>
        /// The isComplete argument follows the field's convention: 1 means unfinished, 2 means
        /// finished, and any other value returns both.
        /// </summary>
        public OrderQueryPagerSource(string connectionString, int vchType, string xTypeid, object beginDate, object endDate, int dlyType, int isComplete)
            : base(connectionString)
        {
            queryParams = new OrderQueryParams();
            queryParams.vchType = vchType;
            queryParams.xTypeid = xTypeid;
            queryParams.beginDate = beginDate;
            queryParams.endDate = endDate;
            queryParams.dlyType = dlyType;
            queryParams.isComplete = isComplete;
        }

        /// <summary>
        /// These names match the total, dptotal and tptotal column aliases produced by Query, so
        /// the pager can sum those columns.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("total");
            items.Add("dptotal");
            items.Add("tptotal");
        }

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            OrderQueryHelper helper = new OrderQueryHelper(dbHelper);
            // Set again on every query, so a sort change made in the pager takes effect on the
            // next fetch.
            queryParams.orderCaluse = GetOrderClause();
            return helper.Query(queryParams);
        }
    }

    /// <summary>
    /// 订单查询的帮助类。
    /// </summary>
    public class OrderQueryHelper
    {
        /// <summary>
        /// Borrowed from the caller, which disposes it and controls any transaction.
        /// </summary>
        DbHelper dbHelper;

        public OrderQueryHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public System.Data.DataTable Query(OrderQueryParams queryParams)
        {
            // Each condition begins with " and" so that it can be appended directly to the fixed
            // WHERE clause.
            string sWhere = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.xTypeid))
            {
                // One search value matches either the input number or the employee id.
                sWhere += " and (O.InputNo = @xtypeid or O.ETypeID = @xtypeid) ";
                dbHelper.AddParameter("@xtypeid", queryParams.xTypeid);
            }
            // The date filter is used only when both bounds are present and non-empty; a single
            // bound is ignored. BETWEEN includes both end dates.
            if (queryParams.beginDate != null && queryParams.endDate != null && !string.IsNullOrEmpty(queryParams.beginDate.ToString()) && !string.IsNullOrEmpty(queryParams.endDate.ToString()))
            {
                sWhere += " and ToDate between @begindate and @enddate";
                dbHelper.AddParameter("@begindate", queryParams.beginDate);
                dbHelper.AddParameter("@enddate", queryParams.endDate);
            }

            if (queryParams.dlyType > -1)
            {
                sWhere += " and O.dlytype=@dlytype";
                dbHelper.AddParameter("@dlytype", queryParams.dlyType.ToString());
            }

            // Completion is filtered with HAVING because OrderOver1 is a select alias that WHERE
            // cannot reference. It must stay the last condition, since any "and" appended after it
            // would join the HAVING clause. For example, isComplete 1 keeps only rows where
            // UserOver = 0 and OrderOver = 0.
            if (queryParams.isComplete == 1)
                sWhere += " having OrderOver1 = '否' ";
            if (queryParams.isComplete == 2)
                sWhere += " having OrderOver1 = '是' ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@type", queryParams.vchType);
            // The inner join drops orders with no matching btype row, while the left join keeps
            // orders without an employee and shows an empty EName. reccnt counts the detail rows
            // whose ToQty is greater than 0.
            string SQL = string.Format(@"  SELECT O.vchcode, O.vchtype, O.Date, O.Number, O.ToDate, O.Comment, ifnull(E.FullName, '') AS EName, 
                                                    ifnull(B.FullName, '') AS BName,summary,btypeid,etypeid,ktypeid,
                                                    (case when UserOver = 0 and OrderOver = 0 then '否' else '是' end) as OrderOver1,
                                                    (SELECT Count(0) FROM BakDlyOrder WHERE BakDlyOrder.VchCode = O.VchCode AND ToQty > 0 and profileid = @profileid) as reccnt,
                                                    (select sum(total) from BakDlyOrder where o.vchcode = BakDlyOrder.vchcode " + @" and profileid = @profileid) total,
                                                    (select sum(tptotal) from BakDlyOrder where o.vchcode = BakDlyOrder.vchcode " + @" and profileid = @profileid) tptotal,
                                                    (select sum(dptotal) from BakDlyOrder where o.vchcode = BakDlyOrder.vchcode " + @" and profileid = @profileid) dptotal
                                                    FROM DlyndxOrder O left join employee E on O.etypeid = e.id  and O.profileid = E.profileid 
                                                    inner join btype B  on  O.btypeid = B.id  and  O.profileid = B.profileid      
                                                    WHERE  vchtype = @type and O.profileid = @profileid " + sWhere);
            return dbHelper.ExecuteSQL(SQL + queryParams.orderCaluse);
        }
        /// <summary>
        /// 删除单张订单
        /// </summary>
        /// <param name="vchcode"></param>
        public int DelOrder(ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // bakdlyorder_detail is deleted before bakdlyorder because its subquery finds rows
            // through bakdlyorder; reversing that order would leave the detail rows behind.
            return dbHelper.ExecuteNonQuerySQL(@"delete from dlyndxorder where vchcode = @vchcode and profileid = @profileid;
                                                 delete from bakdlyorder_detail where dlyorder in (select dlyorder from bakdlyorder 
                                                    where vchcode = @vchcode and profileid = @profileid) and profileid = @profileid;
                                                 delete from bakdlyorder where vchcode = @vchcode and profileid = @profileid");
        }

        /// <summary>
        /// 删除单张订单和其关联单据
        /// </summary>
        /// <param name="vchcode"></param>
        /// <param name="type"></param>
        public void DelOrderAndRef(ulong vchcode, int type)
        {
            // Stays 0 when type is neither order kind; in that case nothing is deleted, and the
            // bill lookup below uses 0.
            int vchtype = 0;
            if (type == (int)VchType.StockOrder)
            {
                StockOrderBillHelper StockOrderBillHelper = new StockOrderBillHelper(dbHelper);
                StockOrderBillHelper.Delete(vchcode);
                vchtype = 66; //进货订单
            }
            else if (type == (int)VchType.SaleOrder) //销售订单
            {
                SaleOrderBillHelper SaleOrderBillHelper = new SaleOrderBillHelper(dbHelper);
                SaleOrderBillHelper.Delete(vchcode);
                vchtype = 4;  //销售订单
            }

            //权限检查
            bool canExecute = UserLimitPower.GetLoginUserPower(LimitName.RedwordBill, LimitAction.ViewOrExecute);
            if (!canExecute)
                throw new Exception("您没有单据红冲权限！");

            ulong operatorId = AppUtils.GetLoginUserId();
            ulong profileId = AppUtils.GetProfileId();
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Finds the bill generated from this order. If none exists the scalar is null, and the
            // unboxing cast throws, which makes the calling web method roll back.
            ulong vchCodeWork = (ulong)dbHelper.ExecuteScalerSQL(@"select vchcode from dlyndx where fromordercode = @vchcode and profileid = @profileid and  vchtype = " + vchtype);

            //通过反向交易实现红冲
            bool allowNegativeStock = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AllowNegativeStock);
            // The bill helper type is resolved from vchtype and built with the same dbHelper, so
            // the reversal runs in the caller's transaction.
            var helperType = BillTypeHelper.GetPageHelperClass(vchtype);
            IBillHelper helper = Activator.CreateInstance(helperType, dbHelper) as IBillHelper;
            helper.Redword(vchCodeWork);
        }

        /// <summary>
        /// 更新订单状态为已完成（强制）
        /// </summary>
        /// <param name="vchcode"></param>
        public int UpdateUserOver(ulong vchcode)
        {
            dbHelper.AddParameter("@vchcode", vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // IFNULL makes a null comment become just the marker. Each repeated call appends the
            // marker again.
            return dbHelper.ExecuteNonQuerySQL(@"update dlyndxorder  set userover = 1 ,comment=concat(IFNULL(comment,''),'【强制完成】')
                                                                   where vchcode = @vchcode and profileid = @profileid; ");
        }
        public string DelOrderCheck(ulong OrderCode)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@OrderCode", OrderCode);
            // Only bills with redold = 0 count; the first matching number is returned.
            Object num = dbHelper.ExecuteScalerSQL("select number from dlyndx where profileid=@profileid and fromordercode=@OrderCode and redold = 0");
            if (num != null)
            {
                return num.ToString();
            }
            else
                return "";
        }
    }
}
