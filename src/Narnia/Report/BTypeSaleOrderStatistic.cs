/*
 * Builds a per-btype order statistics report for a date range, covering either purchase orders or
 * sales orders. Initialize formats the start and end dates into the page context. It then picks
 * the order kind from the vchtype query string, checks view permission, reads print permission and
 * stores a pager data source. The source keeps the dates and a completion flag in a serializable
 * params object and the voucher type in its own field. DoQuery binds these as SQL parameters, runs
 * one aggregate query grouped by btype and appends the pager's order clause.
 */
using System;
using System.Data;
using System.Web;
using Carpa.Web.Script;
using Carpa.Utility;
using Narnia;
using Narnia.Bill;

namespace Narnia.Report
{
    [NeedLogin]
    public class BTypeSaleOrderStatistic : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            IHashObject obj = new HashObject();
            // The dates are reformatted to yyyy-MM-dd for the page, while the data source below
            // receives the full DateTime values parsed again from the same params.
            obj.Add("startdate", Convert.ToDateTime(pageParams["startDate"]).ToString("yyyy-MM-dd"));
            obj.Add("enddate", Convert.ToDateTime(pageParams["endDate"]).ToString("yyyy-MM-dd"));
            Context["params"] = obj;

            // Any other value, including a missing vchtype, falls through to the sales-order
            // branch.
            if (Request.QueryString["vchtype"] == "stockorder")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockOrderReport, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockOrderReport, LimitAction.Print);
                // A flag of -1 matches neither filter branch, so orders are counted whatever their
                // close state. The purchase branch passes the stock-order voucher type.
                Context["datasource"] = new BTypeSaleOrderStatisticPagerSource(AppUtils.ConnectionString, Convert.ToDateTime(pageParams["startDate"]), Convert.ToDateTime(pageParams["endDate"]), -1, (int)VchType.StockOrder);
                Context["title"] = "进货订单统计";
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.SaleOrderReport, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleOrderReport, LimitAction.Print);
                // The sales branch passes the sale-order voucher type. It uses the same -1 flag, so
                // orders are unfiltered.
                Context["datasource"] = new BTypeSaleOrderStatisticPagerSource(AppUtils.ConnectionString, Convert.ToDateTime(pageParams["startDate"]), Convert.ToDateTime(pageParams["endDate"]), -1, (int)VchType.SaleOrder);
                Context["title"] = "销售订单统计";
            }
        }
    }

    [Serializable]
    public class BTypeSaleOrderStatisticParams 
    {
        public System.DateTime startDate;
        public System.DateTime endDate;
        public int isCompleteFlag;
    }

    [Serializable]
    public class BTypeSaleOrderStatisticPagerSource : DbPagerDataSource<BTypeSaleOrderStatisticParams>
    {
        /// <summary>
        /// The voucher type is held outside queryParams, so it lives in a field of the source
        /// rather than in the params object.
        /// </summary>
        int vchType;
        public BTypeSaleOrderStatisticPagerSource(string connectionString, DateTime startDate, DateTime endDate, int isCompleteFlag,int vchType)
            : base(connectionString)
        {
            this.queryParams = new BTypeSaleOrderStatisticParams();
            queryParams.startDate = startDate;
            queryParams.endDate = endDate;
            queryParams.isCompleteFlag = isCompleteFlag;
            this.vchType = vchType;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            string orderComplete = string.Empty;
            // Flag 1 keeps only orders where userover and orderover are both zero, and flag 2
            // keeps orders where either is nonzero. Any other value leaves the filter empty.
            if (queryParams.isCompleteFlag == 1)
                orderComplete = " and userover=0 and orderover = 0 ";
            if (queryParams.isCompleteFlag == 2)
                orderComplete = " and (userover<>0 or orderover <> 0) ";

            // Profile, dates and voucher type are bound as parameters. Only orderComplete, which
            // is one of two fixed strings, is formatted into the SQL text.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", queryParams.startDate);
            dbHelper.AddParameter("@enddate", queryParams.endDate);
            dbHelper.AddParameter("@vchtype", vchType);
            // For one line with qty 10 and toqty 12, repairqty is 2, completeqty is 12, and both
            // open quantities are 0. With qty 10, toqty 6 and userover 0, nocompleteqty is 4, and
            // it moves to forcecompleteqty when userover>0. Money columns divide quantities by
            // unitrate rounded to 4 places and multiply by asstpprice. The pstatus column sums qty
            // of lines with pstatus=1.
            string query = string.Format(@"select bb.usercode,bb.fullname,bb.phone,bb.typeid,
                                                            sum(b.qty) as orderqty,
                                                            sum((case when toqty-qty>0 then toqty-qty else 0 end)) as repairqty,
                                                            sum(toqty) as completeqty,
                                                            sum(case when userover>0 and qty-toqty>0 then qty-toqty else 0 end) as forcecompleteqty,
                                                            sum(case when userover=0 and qty-toqty>0 then qty-toqty else 0 end) as nocompleteqty,
                                                            round(sum(tptotal),2) as ordertotal,
                                                            round(sum((case when toqty-qty>0 then round((toqty-qty)/unitrate, 4)*asstpprice else 0 end)),2) as repairtotal,
                                                            round(sum(round(toqty/unitrate,4)*asstpprice),2) as completetotal,
                                                            round(sum(case when userover>0 and qty-toqty>0 then round((qty-toqty)/unitrate, 4)*asstpprice else 0 end),2) as forcecompletetotal,
                                                            round(sum(case when userover=0 and qty-toqty>0 then round((qty-toqty)/unitrate, 4)*asstpprice else 0 end),2) as nocompletetotal,
                                                            round(sum(tptotal)/sum(b.qty),2) as orderprice,sum(case when pstatus=1 then qty else 0 end) as pstatus  
                                                            from dlyndxorder a 
                                               inner join bakdlyorder b on a.vchcode = b.vchcode and b.profileid =@profileid and b.vchtype = @vchtype 
                                               inner join btype bb on b.btypeid = bb.id and  bb.profileid =@profileid
                                               where a.profileid = @profileid and a.date between @begindate and @enddate {0} 
                                               group by bb.id", orderComplete);
            // The base class's order clause is appended after the group by, so sorting applies to
            // the aggregated rows.
            return dbHelper.ExecuteSQL(query + GetOrderClause());
        }
    }
}
