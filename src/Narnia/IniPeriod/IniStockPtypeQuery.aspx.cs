/*
 * Lists leaf products with their opening stock quantity and amount for the login profile,
 * optionally limited to one warehouse. Initialize copies column visibility flags from the page
 * parameters into the context and creates a pager source. That source runs
 * IniPTypeQueryHelper.QueryPTypes with the pager's query params and the stored profile id.
 * ModifyInitCache saves an edited row and patches the cached pager data.
 */
using System;
using System.Linq;
using System.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;

namespace Narnia.IniPeriod
{
    [NeedLogin]
    public class IniStockPtypeQuery : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["lookCostPrice"] = AppUtils.GetLoginUserPower(UserPowers.LookCostPrice);
            Context["usercodevisible"] = this.pageParams.FetchValue<bool>("usercodevisible");
            Context["fullnamevisible"] = this.pageParams.FetchValue<bool>("fullnamevisible");
            Context["qtyvisible"] = this.pageParams.FetchValue<bool>("qtyvisible");
            Context["pricevisible"] = this.pageParams.FetchValue<bool>("pricevisible");
            Context["totalvisible"] = this.pageParams.FetchValue<bool>("totalvisible");
            Context["prepricevisible"] = this.pageParams.FetchValue<bool>("prepricevisible");
            Context["saletotalvisible"] = this.pageParams.FetchValue<bool>("saletotalvisible");
            Context["revenueratevisible"] = this.pageParams.FetchValue<bool>("revenueratevisible");

            // The source takes the connection string and profile id now and keeps them itself,
            // rather than reading them when it queries.
            Context["dataSource"] = new IniPTypeQueryPagerSource(AppUtils.ConnectionString, AppUtils.GetProfileId());
        }

        [WebMethod]
        public void ModifyInitCache(string pagerId, HashObject data)
        {
            // Saves the edit, then updates only the cached row whose id matches, so the grid
            // reflects the edit without querying again.
            new IniStockEditHlper(DbHelper).ModifyInit(data);
            base.ModifyRowInPagerDataSourceCache(pagerId, "id", data);
        }
    }

    [Serializable]
    public class IniPTypeQueryParams
    {
        public string filtermode;
        public string filterstr;
        public ulong ktypeid;
    }

    /// <summary>
    /// 产品数据源
    /// </summary>
    [Serializable]
    public class IniPTypeQueryPagerSource : DbPagerDataSource<IniPTypeQueryParams>
    {
        /// <summary>
        /// Set once in the constructor and passed to every QueryPTypes call.
        /// </summary>
        ulong profileId;
        public IniPTypeQueryPagerSource(string connectionString, ulong profileId)
            : base(connectionString)
        {
            this.profileId = profileId;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            IniPTypeQueryHelper helper = new IniPTypeQueryHelper(dbHelper);
            return helper.QueryPTypes(queryParams, profileId);
        }
    }

    public class IniPTypeQueryHelper
    {
        DbHelper dbHelper;

        public IniPTypeQueryHelper(DbHelper helper)
        {
            dbHelper = helper;
        }

        public DataTable QueryPTypes(IniPTypeQueryParams queryParams, ulong profileId)
        {
            // Without a filter mode no SQL runs; the result is an empty DataTable that has no
            // columns.
            if (String.IsNullOrEmpty(queryParams.filtermode))
                return new DataTable();

            // filtermode is placed into the SQL text as the column expression for the LIKE filter,
            // not as a parameter, so it is checked before use.
            AppUtils.CheckCommonFilterMode(queryParams.filtermode);

            string filterktype = "";
            // A ktypeid of 0 means all warehouses: no condition is added, and stock rows are
            // summed across warehouses.
            if (queryParams.ktypeid != 0)
            {
                dbHelper.AddParameter("@ktypeid", queryParams.ktypeid);
                filterktype = " and c.ktypeid=@ktypeid ";
            }

            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));

            // The inner select takes undeleted leaf products (sonnum 0, leveal not 0) whose filter
            // column matches the LIKE pattern. price is total/qty to four places, so total 50 and
            // qty 4 give 12.5, and ifnull turns a null quotient into 0. revenuerate is (1 -
            // total/(qty*preprice))*100, so total 80, qty 10 and preprice 10 give 20; it has no
            // ifnull.
            string sql = @"select a.qty,a.total,b.fullname,b.standard,b.type,b.area,b.preprice,b.usercode,b.typeid pid,b.id, b.leveal,b.sonnum,round(ifnull(a.total / a.qty, 0), 4) price, 
                                round(ifnull(b.preprice * a.qty, 0) ,4) saletotal, 
                                round((1 - a.total / (a.qty * b.preprice)) * 100, 2) revenuerate
                            from 
                            ( select a.id,ifnull(sum(c.qty), 0) qty, ifnull(sum(c.total), 0) total
                              from 
                              ( select id,typeid from ptype where  leveal<>0 and sonnum=0 and deleted=0 and profileid=@profileid 
                                and {0} like @filterstr  
                              ) a ";
            // The left join keeps products that have no opening stock rows; the ifnull in the sums
            // turns their qty and total into 0.
            sql += " left join inigoodsstocks c on c.ptypeid=a.id and c.profileid=@profileid " + filterktype;
            // After grouping, the product details are joined back, and rows are ordered by the
            // product's rowindex.
            sql += " group by a.id ) a   left join ptype b on a.id=b.id  order by b.rowindex";
            sql = string.Format(sql, queryParams.filtermode);

            DataTable tb = dbHelper.ExecuteSQL(sql);
            // The price, total and revenuerate columns pass through FormatCostPrice before the
            // table is returned.
            return AppUtils.FormatCostPrice(tb, "price", "total", "revenuerate");
        }

    }
}
