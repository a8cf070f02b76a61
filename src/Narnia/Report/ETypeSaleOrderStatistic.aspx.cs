/*
 * Builds an order statistics report grouped by handling employee. It covers stock orders when the
 * query string's vchtype is stockorder, and sale orders otherwise. Initialize checks the matching
 * report power and publishes the print power, a title and the date range as yyyy-MM-dd strings. It
 * then creates the pager data source with that range and the voucher type. DoQuery sums ordered,
 * completed, over-delivered, force-completed and open quantities and amounts per employee within
 * the current profile, then appends the grid's order clause.
 */
using System;
using Carpa.Web.Script;
using Narnia;
using System.Data;
using RalrarixWeb.UI.Controls.ReportGrid;
using RalrarixWeb.UI.Controls;
using Narnia.UI.Controls;
using Narnia.Bill;

namespace Narnia.Report
{
    [NeedLogin]
    public class ETypeSaleOrderStatistic : Carpa.Web.Script.Page
    {        
        public override void Initialize()
        {
            base.Initialize();

            IHashObject param = new HashObject();
            // These formatted dates only feed Context["params"]. The same page params are parsed
            // again below for the data source.
            param.Add("startdate", Convert.ToDateTime(pageParams["startDate"]).ToString("yyyy-MM-dd"));
            param.Add("enddate", Convert.ToDateTime(pageParams["endDate"]).ToString("yyyy-MM-dd"));
            Context["params"] = param;
            // Only the exact value stockorder selects the stock order branch. Any other or missing
            // vchtype falls back to sale orders.
            if (Request.QueryString["vchtype"] == "stockorder")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockOrderReport, LimitAction.View);                
                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockOrderReport, LimitAction.Print);
                // -1 is passed as isCompleteFlag, which matches neither 1 nor 2 in DoQuery. As a
                // result no completion filter is applied and every order counts.
                this.Context["datasource"] = new ETypeSaleOrderStatisticPagerSource(AppUtils.ConnectionString,
                                                                                                  Convert.ToDateTime(pageParams["startDate"]),
                                                                                                  Convert.ToDateTime(pageParams["endDate"]),
                                                                                                  -1, (int)VchType.StockOrder);
                this.Context["title"] = "进货订单统计";

            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.SaleOrderReport, LimitAction.View);
                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleOrderReport, LimitAction.Print);
                this.Context["datasource"] = new ETypeSaleOrderStatisticPagerSource(AppUtils.ConnectionString,
                                                                                                  Convert.ToDateTime(pageParams["startDate"]),
                                                                                                  Convert.ToDateTime(pageParams["endDate"]),
                                                                                                  -1, (int)VchType.SaleOrder);
                this.Context["title"] = "销售订单统计";
            }
        }
    }

    #region 分析方式参数

    [Serializable]
    public class ETypeSaleOrderStatisticParams
    {
        public DateTime startDate;
        public DateTime endDate;
        public int isCompleteFlag;  //0 表示全部，1表示未完成，2表示已完成
        public string orderClause;

    }

    #endregion//分析方式参数

    #region 分页的数据源定义

    [Serializable]
    public class ETypeSaleOrderStatisticPagerSource : DbPagerDataSource<ETypeSaleOrderStatisticParams>
    {
        int vchType;
        public ETypeSaleOrderStatisticPagerSource(string connectionString, DateTime startDate, DateTime endDate, int isCompleteFlag, int vchType)
            : base(connectionString)
        {
            this.queryParams = new ETypeSaleOrderStatisticParams();
            this.queryParams.startDate = startDate;
            this.queryParams.endDate = endDate;
            this.queryParams.isCompleteFlag = isCompleteFlag;
            this.vchType = vchType;
        }


        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            string subSql = string.Empty;
            // Flag 1 keeps orders where both userover and orderover are 0. Flag 2 keeps orders
            // where either is non-zero. Any other value, such as -1, leaves subSql empty.
            if (queryParams.isCompleteFlag == 1) //未完成
                subSql = " and userover=0 and orderover = 0 ";
            if (queryParams.isCompleteFlag == 2) //已完成
                subSql = " and (userover<>0 or orderover <> 0) ";

            // @profileid is shared by the index, detail and employee tables. All parameters are on
            // the helper before ExecuteSQL.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", queryParams.startDate);
            dbHelper.AddParameter("@enddate", queryParams.endDate);
            dbHelper.AddParameter("@vchtype", vchType);
            // Per employee, repairqty sums toqty-qty where more was delivered than ordered.
            // forcecompleteqty sums the shortfall qty-toqty where userover is set, and
            // nocompleteqty sums the shortfall where it is 0. Amounts convert quantity with
            // round(q/unitrate,4)*asstpprice: a shortfall of 12 with unitrate 6 and asstpprice 5
            // gives 10. orderprice is sum(tptotal)/sum(qty). Rows without a matching employee form
            // one group under the default name. The date range is inclusive at both ends.
            string sql = string.Format(@"select e.usercode,ifnull(e.fullname,'其他经手人') as fullname,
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
                                               inner join bakdlyorder b on a.vchcode = b.vchcode and  b.profileid=@profileid and b.vchtype = @vchtype   
                                               left join employee e on b.etypeid = e.id and  e.profileid =@profileid 
                                               where a.profileid = @profileid and a.date between @begindate and @enddate  {0}
                                               group by e.id", subSql);

            // The base class's GetOrderClause output is appended after the group by clause.
            return dbHelper.ExecuteSQL(sql + GetOrderClause());
        }
    }



    #endregion//分页的数据源定义


}
