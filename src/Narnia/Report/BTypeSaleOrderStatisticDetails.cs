/*
 * Builds the detailed order statistics report by business unit, for either purchase or sales
 * orders. Initialize checks the right for the chosen order kind and puts a header hash and a title
 * in Context. It also creates a pager data source holding the date range, completion filter, unit
 * code and voucher type. The source's DoQuery, run through DbPagerDataSource, turns these stored
 * values into one grouped SQL query over order headers, order lines, products and units.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Data;
using Carpa.Web.Ajax;
using System.Data;
using System.Web.Services.Protocols;
using Narnia.Common.Models;
using Narnia.Bill;

namespace Narnia.Report
{
    [NeedLogin]
    public class BTypeSaleOrderStatisticDetails : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            HashObject hash = new HashObject();
            // The dates are formatted as yyyy-MM-dd only for the header; the data source receives
            // the full DateTime values.
            hash.Add("startdate", Convert.ToDateTime(pageParams["startDate"]).ToString("yyyy-MM-dd"));
            hash.Add("enddate", Convert.ToDateTime(pageParams["endDate"]).ToString("yyyy-MM-dd"));
            // The unit label is added only when a typeid filter is present; without one the report
            // covers all units and fullname is not read.
            if (this.pageParams["typeid"] != null)
               hash.Add("pfullname", "单位:" + this.pageParams["fullname"].ToString());
            base.Context["params"] = hash;
            
            // Only the exact value stockorder selects the purchase order rights, title and
            // VchType.StockOrder; any other or missing value falls to the sales order branch.
            if (this.Request.QueryString["vchtype"] == "stockorder")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockOrderReport, LimitAction.View);
                base.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockOrderReport, LimitAction.Print);
                this.Context["datasource"] = new BTypeSaleOrderStatisticDetailsPagerSource(AppUtils.ConnectionString, Convert.ToDateTime(pageParams["startDate"]),
                    Convert.ToDateTime(pageParams["endDate"]), Convert.ToInt16(pageParams["isCompleteFlag"]), 
                    this.pageParams["typeid"], (int)VchType.StockOrder);
                this.Context["title"] = "进货订单统计列表";
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.SaleOrderReport, LimitAction.View);
                base.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleOrderReport, LimitAction.Print);
                this.Context["datasource"] = new BTypeSaleOrderStatisticDetailsPagerSource(AppUtils.ConnectionString, Convert.ToDateTime(pageParams["startDate"]),
                    Convert.ToDateTime(pageParams["endDate"]), Convert.ToInt16(pageParams["isCompleteFlag"]),
                    this.pageParams["typeid"], (int)VchType.SaleOrder);
                this.Context["title"] = "销售订单统计列表";
            }
        }
    }

    [Serializable]
    public class BTypeSaleOrderStatisticDetailsParams
    {
        public DateTime startDate;

        public DateTime endDate;

        /// <summary>
        /// Only 1 and 2 add a completion filter in DoQuery; any other value, 0 included, lists
        /// every order.
        /// </summary>
        public int isCompleteFlag;

        /// <summary>
        /// Null means all units; otherwise its text goes through AppUtils.GetLeftLikeStr and is
        /// matched with LIKE against the unit's typeid.
        /// </summary>
        public object typeid;

        public string orderClause;
    }

    [Serializable]
    public class BTypeSaleOrderStatisticDetailsPagerSource : DbPagerDataSource<BTypeSaleOrderStatisticDetailsParams>
    {
        private int vchType;
        public BTypeSaleOrderStatisticDetailsPagerSource(string connectionString, DateTime startDate, DateTime endDate,
            int isCompleteFlag, object typeid, int vchType): 
            base(connectionString)
        {
            queryParams = new BTypeSaleOrderStatisticDetailsParams();
            queryParams.startDate = startDate;
            queryParams.endDate = endDate;
            queryParams.isCompleteFlag = isCompleteFlag;
            queryParams.typeid = typeid;
            this.vchType = vchType;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {   
            string where = string.Empty;

            // Flag 1 keeps orders with neither userover nor orderover set; flag 2 keeps orders
            // with either one set.
            if (queryParams.isCompleteFlag == 1)
                where = " and userover=0 and orderover = 0 ";
            if (queryParams.isCompleteFlag == 2)
                where = " and (userover<>0 or orderover <> 0) ";
            if (queryParams.typeid != null)
            {
                dbHelper.AddParameter("@typeid", AppUtils.GetLeftLikeStr(queryParams.typeid.ToString()));
                where += " and bb.typeid like @typeid ";
            }  
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());     
            dbHelper.AddParameter("@begindate", queryParams.startDate);
            dbHelper.AddParameter("@enddate", queryParams.endDate);
            // Rows are grouped by product and order, so each result row is one product on one
            // order. With ordered qty 10, a toqty of 7 and userover 0 gives completeqty 7,
            // nocompleteqty 3 and forcecompleteqty 0. The same toqty with userover set moves the 3
            // to forcecompleteqty. A toqty of 12 gives repairqty 2 and no shortfall. Amount
            // columns divide the quantity by unitrate, round to 4 places and multiply by
            // asstpprice.
            dbHelper.AddParameter("@vchtype", vchType);
            //未审核的也算
            string	sql = string.Format(@"select p.usercode as pusercode,p.fullname as pfullname,
                                                            bb.usercode as busercode,bb.fullname as bfullname,bb.phone,
                                                            sum(b.qty) as orderqty,a.date as orderdate,a.todate,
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
                                               inner join ptype p on b.ptypeid = p.id and  p.profileid =@profileid
                                               inner join btype bb on b.btypeid = bb.id and  bb.profileid =@profileid
                                               where a.profileid = @profileid and a.date between @begindate and @enddate {0}
                                               group by p.id,a.vchcode ", where);
            // GetOrderClause is appended after GROUP BY, so the ordering applies to the grouped
            // rows.
            return dbHelper.ExecuteSQL(sql + this.GetOrderClause());
        }
    }
    
}
