/*
 * Produces a paged, summarized list of sale lines for one product in a date range, limited to
 * sales made with a VIP card or with one given card. VIPCardProductDetailPagerSource stores the
 * filters in a VIPCardProductDetailParam when it is constructed. On each query, DoQuery copies the
 * current sort clause into those params and passes them to VIPCardProductDetailHelper, which
 * builds and runs the SQL for the current profile.
 */
namespace Narnia.Assistant.VIPCard
{
	using System;
	using System.Data;
	using System.Linq;
	using System.Web;
	using System.Web.Security;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Web.UI.WebControls.WebParts;
	using Carpa.Web.Script;
	
    [Serializable]
    public class VIPCardProductDetailPagerSource : DbPagerDataSource<VIPCardProductDetailParam>
    {
        public VIPCardProductDetailPagerSource(string connectionString,object cardid, object ptypeid, object begindate, object enddate)
            : base(connectionString)
        {
            base.queryParams = new VIPCardProductDetailParam()
            {
                begindate = begindate,
                enddate = enddate,
                ptypeid = ptypeid,
                cardid=cardid
                
            };

        }

        /// <summary>
        /// Totals qty, dptotal and total over the result; these names match the column aliases in
        /// the helper's select.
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
            VIPCardProductDetailHelper helper = new VIPCardProductDetailHelper(dbHelper);
            // The order clause is written into the stored params on every query, so a changed sort
            // takes effect. An empty clause falls back to ordering by fullname in the helper.
            queryParams.orderStr = this.GetOrderClause();
            return helper.DoQuery(queryParams);
        }

      
    }
    public class VIPCardProductDetailHelper
    {
        private DbHelper dbHelper;

        public VIPCardProductDetailHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable DoQuery(VIPCardProductDetailParam queryParam)
        {
            String cardFilter = string.Empty;
            if (string.IsNullOrEmpty(queryParam.orderStr))
                queryParam.orderStr = " order by fullname ";
            // A null or empty cardid takes every sale linked to any VIP card, meaning vipcardid is
            // not 0 on both the sale line and its header. Otherwise both must equal the given
            // card.
            if (queryParam.cardid == null || queryParam.cardid.ToString() == "")
            {
                cardFilter = " and sale.vipcardid<>0 and ndx.vipcardid<>0 ";
            }
            else
            {
                dbHelper.AddParameter("@cardid", queryParam.cardid);
                cardFilter = " and sale.vipcardid=@cardid and ndx.vipcardid=@cardid ";
            }
            // Quantity and the two amounts are negated in the output, with prices rounded to 4
            // decimals and amounts to 2. The ndx, p and c joins are each pre-filtered to the
            // current profile, and the filter on ndx.date also drops sale lines that have no
            // matching header.
            string sql = string.Format(
                                @" select ndx.vchcode,ndx.vchtype,ndx.redold,number,ndx.date, ptypeid,UserCode,fullname,Standard,p.Type,Area,Unit1,(-qty) as qty,round(dpprice,4) as dpprice,round((-dptotal) ,2) as dptotal,discount,round(tpprice,4) as price,round((-sale.tptotal),2) as total,cardno,holdername
                                 from dlysale sale left join (select * from dlyndx where profileid=@profileid) ndx on sale.vchcode=ndx.vchcode
                                                   left join (select * from ptype where profileid=@profileid) p on sale.ptypeid=p.id
                                                   left join (select * from vipcards where profileid=@profileid) c on sale.vipcardid=c.cardid
                                where  ndx.date BETWEEN @begindate and @enddate and sale.profileid=@profileid and ptypeid=@ptypeid" + cardFilter + "");

            // Parameters are registered after the SQL text is built but before it runs, and the
            // order clause is appended last, after the card filter.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", queryParam.begindate);
            dbHelper.AddParameter("@enddate", queryParam.enddate);
            dbHelper.AddParameter("@ptypeid", queryParam.ptypeid);
            return dbHelper.ExecuteSQL(sql + queryParam.orderStr);
        }
    }
}
