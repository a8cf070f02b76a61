/*
 * Sale profit detail for one sale voucher. The page reads vchcode from the request and creates a
 * pager source. For each page query, the source passes the vchcode and the current sort clause to
 * ProductsSaleCostDetailHelper. Query joins that voucher's dlysale rows with product, customer,
 * stock and employee names. It returns sign-flipped amounts and gain, with the cost columns passed
 * through FormatCostPrice.
 */
using System;
using System.Data;
using Carpa.Web.Script;


namespace Narnia.Report
{
    [NeedLogin]
    public class ProductsSaleCostDetail : Page
    {
        public override void Initialize()
        {
            // Only the print right is read here, and no view check is made.
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProductsSaleCostQuery, LimitAction.Print);
            // A missing vchcode becomes 0, and the query then matches no dlysale rows.
            ulong vchcode = Convert.ToUInt64(base.Request["vchcode"]);
            Context["datasource"] = new ProductsSaleCostDetailPagerSource(AppUtils.ConnectionString, vchcode);
            base.Initialize();
        }
    }

    [Serializable]
    public class ProductsSaleCostDetailQueryParams
    {
        /// <summary>
        /// Voucher whose dlysale rows are listed; orderStr holds the sort clause appended to the
        /// SQL.
        /// </summary>
        public ulong vchcode;
        public string orderStr;
    }

    [Serializable]
    public class ProductsSaleCostDetailPagerSource : DbPagerDataSource<ProductsSaleCostDetailQueryParams>
    {
        public ProductsSaleCostDetailPagerSource(string connectionString, ulong vchcode)
            : base(connectionString)
        {
            queryParams = new ProductsSaleCostDetailQueryParams();
            queryParams.vchcode = vchcode;
        }
        /// <summary>
        /// Column totals are shown for amount, quantity, cost and gain.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("tptotal");
            items.Add("qty");
            items.Add("costtotal");
            items.Add("gain");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsSaleCostDetailHelper helper = new ProductsSaleCostDetailHelper(dbHelper);
            // Each query picks up the current sort order before running.
            queryParams.orderStr = this.GetOrderClause();
            return helper.Query(queryParams);
        }
    }


    public class ProductsSaleCostDetailHelper
    {


        private DbHelper dbHelper;


        public ProductsSaleCostDetailHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;   
        }

        public DataTable Query(ProductsSaleCostDetailQueryParams queryParams)
        {
            // Sale rows are negated for display. For example, tpTotal -100 and CostTotal -60 show
            // as tptotal 100 and costtotal 60, with gain 100 - 60 = 40. Rows with ktypeid 2 show a
            // fixed warehouse label instead of a stock name. A missing employee gives a single
            // space, and every lookup table is restricted to the current profile.
            var sql = @"select 
                                d.date,
		                        p.usercode  ,
		                        p.FullName as pfullname,
                                p.unit1  ,
		                        d.tpPrice ,   
		                        d.CostPrice ,                  
		                        -d.Qty as qty,
		                        -tpTotal as tptotal,
		                        -CostTotal as costtotal,
		                        ((-tptotal) - (-CostTotal)) as gain,
		                        b.FullName as bfullname,
		                        ifnull(e.fullname,' ') as efullname ,  
		                        (case  d.ktypeid when 2 then  CAST( '委托仓库' AS CHAR CHARACTER SET utf8) else  CAST( k.fullname AS CHAR CHARACTER SET utf8) end) as kfullname
                                   from 
		                        (select date,tpPrice,CostPrice,Qty,tpTotal,CostTotal,PTypeID,etypeid,Btypeid,ktypeid
                                        from dlysale where  profileid=@profileid and VchCode=@vchcode ) d
		                        left join (select * from ptype where profileid=@profileid) p on d.ptypeid=p.id
                                        left join (select *from btype where profileid=@profileid)b on d.btypeid=b.id
		                        left join (select * from stock where profileid=@profileid) k on d.ktypeid=k.id
		                        left join (select * from employee where profileid=@profileid) e on d.etypeid=e.id";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@vchcode", queryParams.vchcode);
            // The sort clause is appended directly after the last join.
            DataTable dt = dbHelper.ExecuteSQL(sql + queryParams.orderStr);
            // Cost price, cost total and gain are passed to FormatCostPrice before returning.
            return AppUtils.FormatCostPrice(dt, "costprice", "costtotal", "gain");
        }

    }
        
}
