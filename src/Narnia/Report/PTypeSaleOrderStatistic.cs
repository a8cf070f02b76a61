/*
 * Builds per-product order statistics for either stock orders or sale orders within a date range.
 * The page picks the order kind from the vchtype query string and checks the matching view
 * permission. It stores the print permission and title, then builds a data source with completion
 * flag -1. When queried, the source groups order lines by product and sums ordered,
 * over-delivered, completed, force-completed and still-open quantities, with their amounts. The
 * summary row totals the listed columns.
 */
namespace Narnia.Report
{
    using AppExt;
    using Attachment;
    using Assistant;
    using BaseInfo;
    using Bill;
    using Carpa.Web;
    using Carpa.Web.Ajax;
    using Carpa.Web.Extensions;
    using Carpa.Web.Script;
    using System;
    using System.Data;
    using System.Linq;

    [NeedLogin]
    public class PTypeSaleOrderStatistic : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();

            IHashObject Objectparams = new HashObject();
            // The dates are only reformatted here for display; the data source below converts the
            // raw values again on its own.
            Objectparams.Add("startdate", Convert.ToDateTime(pageParams["startDate"]).ToString("yyyy-MM-dd"));
            Objectparams.Add("enddate", Convert.ToDateTime(pageParams["endDate"]).ToString("yyyy-MM-dd"));
            base.Context["params"] = Objectparams;

            // Only the exact value "stockorder" selects stock orders; any other value, including a
            // missing one, falls through to sale orders.
            if (Request.QueryString["vchtype"] == "stockorder")//进货订单
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockOrderReport, LimitAction.View);

                base.Context["canPrint"]= UserLimitPower.GetLoginUserPower(LimitName.StockOrderReport, LimitAction.Print);    
                base.Context["datasource"] = new PTypeSaleOrderStatisticPagerSource(AppUtils.ConnectionString,
                Convert.ToDateTime(pageParams["startDate"]), Convert.ToDateTime(pageParams["endDate"]), -1,(int)VchType.StockOrder);
                base.Context["title"] = "进货订单统计";
            }
            else//销售订单
            {
                UserLimitPower.CheckLoginUserPower(LimitName.SaleOrderReport, LimitAction.View);

                base.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleOrderReport, LimitAction.Print);               
                base.Context["datasource"] = new PTypeSaleOrderStatisticPagerSource(AppUtils.ConnectionString,
                Convert.ToDateTime(pageParams["startDate"]), Convert.ToDateTime(pageParams["endDate"]), -1,(int)VchType.SaleOrder);
                base.Context["title"] = "销售订单统计";
            }
        }
    }

    [Serializable]
    public class PTypeSaleOrderStatisticPagerSource : DbPagerDataSource<PTypeSaleOrderStatisticParams>
    {
        public PTypeSaleOrderStatisticPagerSource(string connectionString, DateTime startDate, DateTime endDate,int isCompleteFlag,int vchType)
            : base(connectionString)
        {
            this.queryParams = new PTypeSaleOrderStatisticParams();

            this.queryParams.startDate = startDate;
            this.queryParams.endDate = endDate;
            this.queryParams.isCompleteFlag = isCompleteFlag;
            this.vchType = vchType;
        }

        /// <summary>
        /// Kept outside the serializable params object; the constructor overwrites the initial 0
        /// with the caller's voucher type.
        /// </summary>
        private int vchType = 0;

        /// <summary>
        /// Does not call the base method, so only these columns, including pstatus, are totalled in
        /// the summary row.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("orderqty");
            items.Add("repairqty");
            items.Add("forcecompleteqty");
            items.Add("nocompleteqty");
            items.Add("ordertotal");
            items.Add("repairtotal");
            items.Add("completetotal");
            items.Add("forcecompletetotal");
            items.Add("nocompletetotal");
            items.Add("completeqty");
            items.Add("pstatus");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            string forceComplete = string.Empty;

            // Flag 1 keeps lines where neither userover nor orderover is set, that is, open lines.
            // Flag 2 keeps lines where either one is set.
            if (queryParams.isCompleteFlag == 1)
                forceComplete = " and userover=0 and orderover = 0 ";
            if (queryParams.isCompleteFlag == 2)
                forceComplete = " and (userover<>0 or orderover <> 0) ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", queryParams.startDate);
            dbHelper.AddParameter("@enddate", queryParams.endDate);          
            dbHelper.AddParameter("@vchtype", this.vchType);

            // repairqty is the excess delivered over ordered: qty 10 and toqty 12 give 2. With qty
            // 10 and toqty 7, the shortfall of 3 becomes forcecompleteqty when userover>0 and
            // nocompleteqty otherwise. Amounts divide the quantity by unitrate, round to 4 places
            // and multiply by asstpprice. orderprice is sum(tptotal)/sum(qty). The pstatus column
            // sums qty where pstatus=1. The completion filter is placed at {0}.
            string strSql = String.Format(@"select p.usercode,p.fullname,p.standard,p.type,p.area,p.unit1,p.typeid,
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
                                                            round(sum(tptotal)/sum(b.qty),4) as orderprice,sum(case when pstatus=1 then qty else 0 end) as pstatus  
                                                            from dlyndxorder a 
                                               inner join bakdlyorder b on a.vchcode = b.vchcode and  b.profileid =@profileid and b.vchtype = @vchtype  
                                               inner join ptype p on b.ptypeid = p.id and  p.profileid =@profileid
                                               where a.profileid = @profileid and a.date between @begindate and @enddate {0}
                                               group by p.id", forceComplete);

            // The inherited order clause is appended after the group by, so it sorts the grouped
            // product rows.
            return dbHelper.ExecuteSQL(strSql + GetOrderClause());
        }
    }
    [Serializable]
    public class PTypeSaleOrderStatisticParams
    {
        public DateTime startDate;
        public DateTime endDate;
        public int isCompleteFlag;//完成统计标志位，1：未完成统计，2：已完成统计，其他：全部统计
        public string orderClause;
    }
}
