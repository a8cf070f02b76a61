/*
 * Lists order statistics over a date range and optional product range, one row per product per
 * order voucher, for either purchase orders or sales orders. Initialize formats the dates for the
 * page header, checks the permission matching the voucher type and builds a pager source with that
 * type. DoQuery adds the completion and product filters and sums ordered, completed, excess,
 * force-closed and open quantities and amounts.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Data.Schema;
using Carpa.Web;
using Carpa.Web.Ajax;
using Narnia.UtilClass;
using Narnia.Bill;

namespace Narnia.Report
{
    [NeedLogin]
    public class PTypeSaleOrderStatisticDetails : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            IHashObject objparams = new HashObject();
            objparams.Add("startdate", Convert.ToDateTime(pageParams["startDate"]).ToString("yyyy-MM-dd"));
            objparams.Add("enddate", Convert.ToDateTime(pageParams["endDate"]).ToString("yyyy-MM-dd"));
            // The product line is added to the header only when typeid was passed, and it shows
            // fullname, not typeid.
            if (pageParams["typeid"] != null)
                objparams.Add("pfullname", "商品:" + pageParams["fullname"].ToString());
            this.Context["params"] = objparams;

            // Only a vchtype of exactly "stockorder" selects purchase orders; any other value, or
            // none, gives the sales-order report.
            if (Request.QueryString["vchtype"] == "stockorder")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.StockOrderReport, LimitAction.View);

                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockOrderReport, LimitAction.Print);   
                this.Context["datasource"] = new PTypeSaleOrderStatisticDetailsPagerSource(
                        AppUtils.ConnectionString,
                        Convert.ToDateTime(pageParams["startDate"]),
                        Convert.ToDateTime(pageParams["endDate"]),
                             Convert.ToInt16(pageParams["isCompleteFlag"]),
                        pageParams["typeid"],
                        (int)VchType.StockOrder);
                this.Context["title"] = "进货订单统计列表";
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.SaleOrderReport, LimitAction.View);

                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.SaleOrderReport, LimitAction.Print);   
                this.Context["datasource"] = new PTypeSaleOrderStatisticDetailsPagerSource(
                        AppUtils.ConnectionString, 
                        Convert.ToDateTime(pageParams["startDate"]),
                        Convert.ToDateTime(pageParams["endDate"]),
                             Convert.ToInt16(pageParams["isCompleteFlag"]),
                        pageParams["typeid"],
                        (int)VchType.SaleOrder);
                this.Context["title"] = "销售订单统计列表";
            }
        }
    }

    [Serializable]
    public class PTypeSaleOrderStatisticDetailsParams
    {
        public DateTime startDate;
        public DateTime endDate;
        /// <summary>
        /// 1 keeps open lines (userover and orderover both 0), 2 keeps lines where either is
        /// nonzero, and any other value keeps all lines.
        /// </summary>
        public int isCompleteFlag;
        /// <summary>
        /// Null means no product filter; otherwise its text is turned into a LIKE pattern on
        /// p.typeid.
        /// </summary>
        public Object typeid;
        public string orderClause;
    }

    [Serializable]
    public class PTypeSaleOrderStatisticDetailsPagerSource : DbPagerDataSource<PTypeSaleOrderStatisticDetailsParams>
    {
        private int vchType;
        public PTypeSaleOrderStatisticDetailsPagerSource(string connectionString, DateTime startDate, DateTime endDate, int isCompleteFlag, Object typeid, int vchType)
            : base(connectionString)
        {
            this.queryParams = new PTypeSaleOrderStatisticDetailsParams();
            this.queryParams.startDate = startDate;
            this.queryParams.endDate = endDate;
            this.queryParams.isCompleteFlag = isCompleteFlag;
            this.queryParams.typeid = typeid;
            this.vchType = vchType;
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            String strWhere = string.Empty;
            // Values 1 and 2 pick opposite filters; other values leave strWhere empty before the
            // typeid clause is appended.
            if (this.queryParams.isCompleteFlag == 1)
                strWhere = " and userover=0 and orderover = 0 ";
            if (this.queryParams.isCompleteFlag == 2)
                strWhere = " and (userover<>0 or orderover <> 0) ";
            if (queryParams.typeid != null)
            {

                dbHelper.AddParameter("@typeid", AppUtils.GetLeftLikeStr(queryParams.typeid.ToString()));
                strWhere += " and p.typeid like @typeid ";
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Dates are bound as DateTime values, and between includes both ends.
            dbHelper.AddParameter("@begindate", this.queryParams.startDate);
            dbHelper.AddParameter("@enddate", this.queryParams.endDate);
            dbHelper.AddParameter("@vchtype", this.vchType);
            // Each group is one product within one voucher; on each line qty is the ordered amount
            // and toqty the completed amount. A line with qty 10 and toqty 7 adds 3 to
            // nocompleteqty when userover is 0, or to forcecompleteqty when userover is above 0. A
            // line with qty 10 and toqty 12 adds 2 to repairqty. Each amount divides the quantity
            // by unitrate, rounded to 4 places, multiplies by asstpprice, and rounds the sum to 2.
            // orderprice is sum(tptotal)/sum(qty) to 4 places.
            string strSQL = string.Format(@"select p.usercode as pusercode,p.fullname as pfullname,p.standard,p.type,p.area,p.unit1,
                                                            bb.usercode as busercode,bb.fullname as bfullname,bb.telandaddress,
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
                                                            round(sum(tptotal)/sum(b.qty),4) as orderprice,sum(case when pstatus=1 then qty else 0 end) as pstatus  
                                                            from dlyndxorder a 
                                               inner join bakdlyorder b on a.vchcode = b.vchcode and  b.profileid =@profileid and b.vchtype = @vchtype  
                                               inner join ptype p on b.ptypeid = p.id and  p.profileid =@profileid
                                               inner join btype bb on b.btypeid = bb.id and  bb.profileid =@profileid
                                               where a.profileid = @profileid and a.date between @begindate and @enddate {0}
                                               group by p.id,a.vchcode ",
            strWhere);
            // The pager's order clause is appended after group by p.id, a.vchcode.
            return dbHelper.ExecuteSQL(strSQL + GetOrderClause());
        }

    }
}
