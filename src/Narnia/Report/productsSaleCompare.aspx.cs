/*
 * Two-row sales comparison by month: one row of quantities and one of amounts for periods 1 to 12.
 * The page builds a productsSaleCompareQueryPagerSource from page parameters, and its DoQuery
 * passes the stored params to ProductsSaleCompareHelper.Query. Query gets the filter clause from
 * PutInParams once, then uses it in both halves of a UNION.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Web.Script;


namespace Narnia.Report
{
    [NeedLogin]
	public class productsSaleCompare : Page
	{
        public override void Initialize()
        {
            AppUtils.CheckLoginUserPower(UserPowers.GoodsSaleQuery);
            base.Initialize();
            //存储productName，用于搜索返回时的条件用
            Context["productName"] = pageParams["fullname"].ToString();
            this.Context["datasource"] = new productsSaleCompareQueryPagerSource(
                AppUtils.ConnectionString, pageParams["bTypeid"], 
                pageParams["eTypeid"],
                pageParams["kTypeid"],
                null,
                Convert.ToBoolean(pageParams["salePaper"]),
                Convert.ToBoolean(pageParams["saleAndOutPaper"]),
                Convert.ToInt32(pageParams["index"]),
                Convert.ToUInt64( pageParams["id"]) );

        }
	}


    [Serializable]
    public class productsSaleCompareQueryParams
    {
        //单位，业务员，库房，商品类别
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public object pTypeId;


        /// <summary>
        /// index 1 limits the query to the product with this id; with any other index the id is
        /// ignored.
        /// </summary>
        public int index;
        public ulong id;

        public bool salePaper;
        public bool saleAndOutPaper;
          
    }

    [Serializable]
    public class productsSaleCompareQueryPagerSource : DbPagerDataSource<productsSaleCompareQueryParams>
    {
        public productsSaleCompareQueryPagerSource(string connectionString, object bTypeId,
                                             object eTypeId,
                                             object kTypeId,
                                             object pTypeId, 
                                             bool salepaper,
                                             bool saleAndOutPaper,
                                             int index,
                                             ulong id)
            : base(connectionString)
        {
            queryParams = new productsSaleCompareQueryParams();
            queryParams.bTypeId = bTypeId;
            queryParams.eTypeId = eTypeId;
            queryParams.kTypeId = kTypeId;
            queryParams.pTypeId = pTypeId;

            queryParams.salePaper = salepaper;
            queryParams.saleAndOutPaper = saleAndOutPaper;
            queryParams.index = index;
            queryParams.id = id;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsSaleCompareHelper helper = new ProductsSaleCompareHelper(dbHelper);
            return helper.Query(queryParams);
        }
    }

    public class ProductsSaleCompareHelper
    {
        private DbHelper dbHelper;

        public ProductsSaleCompareHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(productsSaleCompareQueryParams queryParams)
        {
            string vchtype = string.Empty;
            if (queryParams.salePaper)
                vchtype += "11,";
            if (queryParams.saleAndOutPaper)
                vchtype += "45,";

            // With no paper flag the list is "null", so no voucher matches.
            vchtype = vchtype.Length > 0 ? vchtype.Remove(vchtype.Length - 1) : "null";

            string select  = string.Empty;
            string select2 = string.Empty;
            string param = PutInParams(dbHelper, queryParams);
            string project = string.Empty;
            string project2 = string.Empty;

            // intunit always ends up -1, so every month column is the negated sum.
            int intunit = 1;
           
            intunit = -1;
            project = "'销售数量' as project ";
            project2 = "'销售金额' as project ";

            for (int i = 1; i <= 12; i++)      
            {
                // For i = 2 this appends "-1*sum(case period when 2 then qty else 0 end) as
                // month2,"; the trailing comma is followed in the SQL by the project column.
                select += intunit.ToString() + string.Format("*sum(case period when {0} then qty else 0 end) as month{0}", i.ToString()) + ",";
              
                select2 += intunit.ToString() + string.Format("*sum(case period when {0} then total else 0 end) as month{0}", i.ToString()) + ",";
            }
            // Added to the shared parameters; the SQL built below does not refer to @dly.
            dbHelper.AddParameter("@dly",1);
            // The inner query sums quantity per period over the chosen voucher types, negating
            // type 28. The outer query pivots the periods into month1..month12 and labels the row
            // with the project text.
            string sql = string.Format(@"select  {0}  
                                                                       {1}
                                                                        from (
                                                                        select period,
                                                                                  sum(case vchtype when 28 then -qty else qty end) as qty                 
                                                                        from dlysale where vchtype in ({2}) {3}  group by period 
                                                                        ) a ", select, project, vchtype, param);

            // The same shape for totals. The two rows have different labels, so UNION never merges
            // them, but without ORDER BY their order is not fixed.
            sql += string.Format(@" union select  {0}  
                                                                       {1}
                                                                        from (
                                                                        select period,
                                                                                  sum(case vchtype when 28 then -total else total end) as total                 
                                                                        from dlysale where vchtype in ({2}) {3}  group by period 
                                                                        ) a ", select2, project2, vchtype, param);

            return dbHelper.ExecuteSQL(sql);

        }

        public string PutInParams(Carpa.Web.Script.DbHelper dbHelper, productsSaleCompareQueryParams queryParams)
        {
            string param = string.Empty;

            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                param += " and  btypeid in (select id from btype where typeid like @btypeid and profileid=@profileid) ";
            }

            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                param += "and etypeid in (select id from employee where typeid like @etypeid and profileid=@profileid) ";
            }

            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                param += "and ktypeid in (select id from stock where typeid like @ktypeid and profileid=@profileid) ";
            }

            // The id is bound as one string value, so "in (@id)" matches a single product.
            if (queryParams.index == 1)
            {
                dbHelper.AddParameter("@id", queryParams.id.ToString());
                param += "and ptypeid in (@id) ";
            }

            // @profileid is added last and the clause ends with the profile condition, so every
            // filter applies within the current profile.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            param += " and profileid=@profileid ";
            return param;
        }
    }
}
