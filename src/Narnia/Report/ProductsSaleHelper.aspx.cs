/*
 * Produces a per-product sales summary over a date range. ProductsSaleQueryPagerSource holds the
 * filters in ProductsSaleQueryParams and names qty, total and presentqty as summary columns. On
 * each query it copies the pager's order clause into the params before calling
 * ProductsSaleHelper.Query. Query sums dlysale rows of the chosen voucher types per product,
 * left-joins those sums onto undeleted leaf products, and negates the quantity and amount columns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{

    [Serializable]
    public class ProductsSaleQueryParams
    {
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public bool salePaper;
        public bool saleAndOutPaper;
        public DateTime startDate;
        public DateTime endDate;
        public int leveal;
        public string orderstr;
    }

    [Serializable]
    public class ProductsSaleQueryPagerSource : DbPagerDataSource<ProductsSaleQueryParams>
    {
        /// <summary>
        /// orderstr is not set here; DoQuery fills it in before each query.
        /// </summary>
        public ProductsSaleQueryPagerSource(string connectionString, object bTypeId, object eTypeId, object kTypeId, bool salePaper, bool saleAndOutPaper, DateTime startDate, DateTime endDate, int leveal)
            : base(connectionString)
        {
            queryParams = new ProductsSaleQueryParams();
            queryParams.bTypeId = bTypeId;
            queryParams.eTypeId = eTypeId;
            queryParams.kTypeId = kTypeId;
            queryParams.salePaper = salePaper;
            queryParams.saleAndOutPaper = saleAndOutPaper;
            queryParams.startDate = startDate;
            queryParams.endDate = endDate;
            queryParams.leveal = leveal;
        }

        /// <summary>
        /// Names the result columns that the pager summarizes.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("qty");
            items.Add("total");
            items.Add("presentqty");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsSaleHelper saleHelper = new ProductsSaleHelper(dbHelper);
            // The order clause must be in place before Query runs, because Query appends orderstr
            // to the SQL text.
            queryParams.orderstr = GetOrderClause();
            return saleHelper.Query(queryParams);
        }         
    }

    public class ProductsSaleHelper
    {
        private DbHelper dbHelper;

        public ProductsSaleHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(ProductsSaleQueryParams queryParams)
        {
            string type = string.Empty;

            if (queryParams.salePaper)
            {
                type += "11,";
            }
            if (queryParams.saleAndOutPaper)
            {
                type += "45,";
            }
            
            // Builds the voucher type list in the same way as the purchase report. With neither
            // salePaper nor saleAndOutPaper the list is "null", so no voucher matches.
            type = type.Length > 0 ? type.Remove(type.Length - 1) : "null";

            // 选择显示所有商品或有交易额或无交易额
            string having = string.Empty;
            // leveal 1 keeps products whose summed qty is not 0, and leveal 2 keeps those where it
            // is 0; any other value, such as 0, keeps all. A product with no sale rows shows qty 0
            // and so passes leveal 2.
            if (queryParams.leveal == 1)
            {
                having = "having qty<>0";
            }
            if (queryParams.leveal == 2)
            {
                having = "having qty=0";
            }

            // Each set partner, employee or warehouse id limits the sale rows to records whose
            // class code matches its LIKE pattern in that profile; an unset id adds nothing.
            string sumWhere1 = string.Empty;
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                sumWhere1 += " and  btypeid in (select id from btype where typeid like @btypeid and profileid=@profileid) ";
            }
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                sumWhere1 += "and etypeid in (select id from employee where typeid like @etypeid and profileid=@profileid) ";
            }
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                sumWhere1 += "and ktypeid in (select id from stock where typeid like @ktypeid and profileid=@profileid) ";
            }

            sumWhere1 += " and profileid=@profileid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Both dates are bound as text from ToShortDateString, and BETWEEN includes both end
            // dates.
            dbHelper.AddParameter("@startdate", queryParams.startDate.ToShortDateString());
            dbHelper.AddParameter("@enddate", queryParams.endDate.ToShortDateString());

            // qty, total and presentqty are negated, so a summed qty of -5 shows as 5. price
            // divides the raw sums, so the signs cancel: total -50 over qty -5 gives 10.
            // presentqty counts only rows with pstatus 1. isnullflag is -1 when the summed qty is
            // 0, and 1 otherwise; with no sale rows a.Qty is null, the WHEN 0 branch does not
            // match, and the flag is 1.
            string sql = string.Format(@"select id, p.typeid as ptypeid,fullname,standard,type,-round(ifnull(a.qty,0),4) as qty,-round(ifnull(a.total,0),4) as total,round(ifnull(a.total/a.qty,0),4) as price,
                                            -round(ifnull(a.presentqty,0),4) as presentqty,  (case a.Qty when 0 then -1 else 1 end) as isnullflag
                                             from (select * from ptype where sonnum=0 and profileid=@profileid and deleted=0 and typeid<>'00000') p        	                                     
                                             left join
                                                (
                                                    select ptypeid,sum(qty) as qty,
				                                sum(total) as total,sum(case when pstatus =1 then qty else 0 end) AS presentqty
				                                from dlysale where vchtype in ({0}) and date between @startdate and @enddate " + sumWhere1 + @"
				                                group by ptypeid
                                                ) a  
       	                                    on p.id=a.ptypeid {1} ", type, having );
            // orderstr is appended as it stands after the join and HAVING text.
            return dbHelper.ExecuteSQL(sql + queryParams.orderstr);
        }
    }
}
