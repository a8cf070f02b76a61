/*
 * Backs a report page that lists what happened to one sales order. SaleOrderExecInfo reads the
 * order's vchcode from the page parameters and gives the page a pager source built for it.
 * SaleOrderExecutePagerSource keeps the vchcode in a serializable parameter object. On each query
 * it returns the sales bills raised against that order, together with the order itself, in the
 * pager's current order.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Caching;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Common;

namespace Narnia.Report
{
    public class SaleOrderExecInfo : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // Convert.ToUInt64 turns a null parameter into 0 and throws on text that is not a
            // non-negative integer.
            this.Context["datasource"] = new SaleOrderExecutePagerSource(AppUtils.ConnectionString,Convert.ToUInt64(pageParams["vchcode"]));
        }
    }

    [Serializable]
    public class SaleOrderExecuteParams
    {
        public ulong vchcode;
        public string orderCaluse;
    }

    [Serializable]
    public class SaleOrderExecutePagerSource : DbPagerDataSource<SaleOrderExecuteParams>
    {
        public SaleOrderExecutePagerSource(string connectionString, ulong vchcode)
            : base(connectionString)
        {
            this.queryParams = new SaleOrderExecuteParams();
            this.queryParams.vchcode = vchcode;
        }

        /// <summary>
        /// The first half of the union lists sales bill rows that point at the order through
        /// ordercode. Each is valued as the absolute value of its quantity times the price on the
        /// order's bakdlyorder rows. The second half adds the order's own rows, only when userover
        /// is nonzero.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@vchcode", this.queryParams.vchcode);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Order rows are valued at their undelivered part: with qty 10, toqty 4, price 5 and
            // userover 1, the total is 30. With userover negative, or toqty at or above qty, it is
            // 0. UNION drops rows that are identical in every column.
            string sql = string.Format(@"select ndx.vchcode,ndx.vchtype, '销售单' as billtype,number,summary, ndx.date,e.FullName as ename, 
                                                abs(dly.qty*bak.price) as total,dly.comment from dlyndx ndx
                                                inner join dlysale dly on ndx.Vchcode = dly.Vchcode and ndx.profileid = dly.profileid 
                                                inner join employee e on ndx.etypeid = e.id and ndx.profileid = e.profileid 
                                                inner join bakdlyorder bak on dly.ordercode = bak.Vchcode and bak.profileid = dly.profileid 
                                                where dly.ordercode = @vchcode  and ndx.profileid = @profileid
                                                union
                                                select ndx.vchcode,ndx.vchtype, '销售订单' as billtype,number,summary, ndx.date,e.FullName as ename, 
                                                (case when userover>0 and qty-toqty>0 then (qty-toqty)*price else 0 end) as total, 
                                                ndx.comment 
                                                from dlyndxorder ndx
                                                inner join bakdlyorder dly on ndx.Vchcode = dly.Vchcode and ndx.profileid = dly.profileid 
                                                inner join employee e on ndx.etypeid = e.id and ndx.profileid = e.profileid
                                                where userover<>0 and ndx.profileid = @profileid and ndx.Vchcode = @vchcode ");
            // The pager's order clause is appended after the whole union, so it sorts both halves
            // together.
            return dbHelper.ExecuteSQL(sql + base.GetOrderClause());
        }
    }
}
