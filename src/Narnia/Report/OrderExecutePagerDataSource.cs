/*
 * Lists the execution of one order: every bill generated from it, plus one row valuing the order's
 * still-open quantity. The constructor stores the order vchcode and voucher type. DoQuery binds
 * the vchcode, the current profile id and the voucher type. It then picks the stock-order SQL when
 * the type equals VchType.StockOrder and the sale SQL otherwise, and appends the pager's order
 * clause.
 */
using System;
using System.Linq;
using Carpa.Web.Script;
using System.Data;
using System.Web.UI;
using Narnia.Report;
using Narnia.Bill;

namespace Narnia.Report
{
    [Serializable]
    public class OrderExecuteParams
    {
        /// <summary>
        /// Order voucher code; both queries match bill details by ordercode and the order header by
        /// Vchcode against it.
        /// </summary>
        public ulong vchcode;
        public string orderCaluse;
    }

    [Serializable]
    public class OrderExecutePagerSource : DbPagerDataSource<OrderExecuteParams>
    {
        /// <summary>
        /// Any value other than VchType.StockOrder selects the sale-order SQL in DoQuery.
        /// </summary>
        int vchType;
        public OrderExecutePagerSource(string connectionString, ulong vchcode, int vchType)
            : base(connectionString)
        {
            queryParams = new OrderExecuteParams();
            queryParams.vchcode = vchcode;
            this.vchType = vchType;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // All three parameters are bound before the SQL is chosen because both branches
            // reference @vchcode, @profileid and @vchtype.
            dbHelper.AddParameter("@vchcode", queryParams.vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchtype", vchType);
            string sql;
            if (vchType == (int)VchType.StockOrder)
            {
                // The first select returns each purchase bill whose dlybuy detail carries this
                // order's code. The second aggregates the order itself into one row, counting only
                // lines with userover>0 and qty-toqty>0. Its total is the sum of
                // round((qty-toqty)/unitrate,4)*assprice, rounded to 2 decimals. For example, qty
                // 10, toqty 4, unitrate 2 and assprice 5.5 give 3.0000*5.5 = 16.5. Lines with
                // userover=0 are excluded entirely.
                sql = string.Format(@"select ndx.vchcode,ndx.vchtype, '进货单' as billtype,number,summary, ndx.date,e.FullName as ename,ndx.redword,ndx.redold, 
                                                dly.total as total ,dly.comment from dlyndx ndx
                                                left join dlybuy dly on ndx.Vchcode = dly.Vchcode and ndx.profileid = dly.profileid 
                                                left join employee e on ndx.etypeid = e.id and ndx.profileid = e.profileid 
                                                left join bakdlyorder bak on dly.orderdlycode = bak.dlyorder and bak.profileid = dly.profileid 
                                                where dly.ordercode = @vchcode  and ndx.profileid = @profileid
                                                union all 
                                                select ndx.vchcode,ndx.vchtype, '进货订单' as billtype,number,summary, ndx.date,e.FullName as ename,0 as redword,0 as redold, 
                                                round(sum(case when userover>0 and qty-toqty>0 then round((qty-toqty)/unitrate, 4)*assprice else 0 end),2) as total, 
                                                ndx.comment 
                                                from dlyndxorder ndx
                                                left join bakdlyorder dly on ndx.Vchcode = dly.Vchcode and ndx.profileid = dly.profileid and dly.vchtype = @vchtype
                                                left join employee e on ndx.etypeid = e.id and ndx.profileid = e.profileid                                                
                                                where userover<>0 and ndx.profileid = @profileid and ndx.Vchcode = @vchcode group by Vchcode");
            }
            else
            {
                // Same shape as the stock query, but bills come from dlysale and their total is
                // negated. The order row's remaining-value formula is unchanged.
                sql = string.Format(@"select ndx.vchcode,ndx.vchtype, '销售单' as billtype,number,summary, ndx.date,e.FullName as ename,ndx.redword,ndx.redold, 
                                                -dly.total as total ,dly.comment from dlyndx ndx
                                                left join dlysale dly on ndx.Vchcode = dly.Vchcode and ndx.profileid = dly.profileid 
                                                left join employee e on ndx.etypeid = e.id and ndx.profileid = e.profileid 
                                                left join bakdlyorder bak on dly.orderdlycode = bak.dlyorder and bak.profileid = dly.profileid 
                                                where dly.ordercode = @vchcode  and ndx.profileid = @profileid
                                                union all 
                                                select ndx.vchcode,ndx.vchtype, '销售订单' as billtype,number,summary, ndx.date,e.FullName as ename,0 as redword,0 as redold,  
                                                round(sum(case when userover>0 and qty-toqty>0 then round((qty-toqty)/unitrate, 4)*assprice else 0 end),2) as total, 
                                                ndx.comment 
                                                from dlyndxorder ndx
                                                left join bakdlyorder dly on ndx.Vchcode = dly.Vchcode and ndx.profileid = dly.profileid and dly.vchtype = @vchtype
                                                left join employee e on ndx.etypeid = e.id and ndx.profileid = e.profileid                                                
                                                where userover<>0 and ndx.profileid = @profileid and ndx.Vchcode = @vchcode group by Vchcode");
            }
            
            // The order clause is appended after the union, so it sorts the combined bill and
            // order rows together.
            return dbHelper.ExecuteSQL(sql + GetOrderClause());
        }
    }
}
