/*
 * Builds a paged, per-product sales summary for one VIP card, or for all VIP cards, over a date
 * range. The pager source keeps card id, dates and sort clause in a serializable parameter object,
 * refreshes the sort clause before each query and passes the object to the helper, which builds
 * and runs the grouped SQL.
 */
using System;
using System.Linq;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Assistant.VIPCard
{
    [Serializable]
    public class VIPCardConsumeAnalyseParam
    {
        public object cardid;
        public object begin;
        public object end;
        public string orderStr;
    }

    /// <summary>
    /// 数据分页
    /// </summary>
    [Serializable]
    public class VIPCardConsumeAnalysePagerSource : DbPagerDataSource<VIPCardConsumeAnalyseParam>
    {
        public VIPCardConsumeAnalysePagerSource(string connectionString, object cardid, object begin, object end)
            : base(connectionString)
        {
            this.queryParams = new VIPCardConsumeAnalyseParam();
            this.queryParams.begin = begin;
            this.queryParams.end = end;
            this.queryParams.cardid = cardid;
        }

        /// <summary>
        /// These names match the qty, dptotal and total aliases of the helper's query.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("qty");
            items.Add("dptotal");
            items.Add("total");

            base.AddSummaryItems(items);
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            VIPCardConsumeAnalyseHelper helper = new VIPCardConsumeAnalyseHelper(dbHelper);
            // Set on every query so a newly chosen sort takes effect.
            queryParams.orderStr = GetOrderClause();
            return helper.DoQuery(queryParams);
        }
    }


    public class VIPCardConsumeAnalyseHelper
    {
        private DbHelper dbHelper;

        public VIPCardConsumeAnalyseHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 查询消费分析数据
        /// </summary>
        /// <param name="queryParam"></param>
        internal DataTable DoQuery(VIPCardConsumeAnalyseParam queryParam)
        {
            string sqlWhere = string.Empty;
            // A null or empty card id keeps every sale whose line and header both have a nonzero
            // vipcardid.
            if (queryParam.cardid == null || queryParam.cardid.ToString() == "")
            {
                sqlWhere = " and sale.vipcardid<>0 and ndx.vipcardid<>0 ";
            }
            else
            {
                dbHelper.AddParameter("@cardid",queryParam.cardid);
                sqlWhere = " and sale.vipcardid=@cardid and ndx.vipcardid=@cardid ";
            }

            // Quantities and totals are shown negated while unit prices divide the raw sums, so
            // qty -2 with dptotal -30 gives qty 2, dptotal 30 and dpprice 15. A zero net qty
            // divides by 1 for dpprice and by -1 for price, so a tptotal sum of -50 gives price
            // 50.
            string sql = @"select ptypeid,UserCode,fullname,Standard,p.Type,area,Unit1,
                               sum(-qty) qty,round(sum(dptotal) /
                               case when sum(qty) = 0 then 1 else sum(qty)  end ,4) dpprice,
                               round(sum(-dptotal),2) as  dptotal,
                                round(sum(sale.tptotal)/
                               case when sum(qty) = 0 then -1 else sum(qty) end ,4) price,
                               round(sum(-sale.tptotal),2) as total 
                              from dlysale sale left join (select * from ptype where profileid=@profileid) p on sale.ptypeid=p.id 
                               left join (select * from dlyndx where profileid=@profileid) ndx on sale.vchcode=ndx.vchcode where sale.profileid=@profileid  and 
				                ndx.date BETWEEN @begindate and @enddate " + sqlWhere + @" group by ptypeid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", queryParam.begin);
            dbHelper.AddParameter("@enddate", queryParam.end);


            // The order clause follows group by directly; a null orderStr concatenates as empty
            // and leaves the order to the database.
            return dbHelper.ExecuteSQL(sql + queryParam.orderStr);
        }
    }
}
