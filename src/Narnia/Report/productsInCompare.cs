/*
 * Serves the purchase comparison report for a product. The page checks the GoodsBuyQuery power,
 * then stores the product name and a pager source built from the page parameters in Context. When
 * the pager runs DoQuery, the source hands its saved filters to ProductsInCompareHelper. The
 * helper returns two rows, purchase quantity and purchase amount, each spread over twelve columns
 * month1 to month12 by period.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Data.SqlClient;

using Carpa.Web.Script;
using Carpa.Utils;

namespace Narnia.Report
{
    [NeedLogin]
    public class productsInCompare : Carpa.Web.Script.Page
    {
        

        /// <summary>
        /// The power check runs before base.Initialize. InPaper and InAndOutPaper are converted to
        /// bool, index to int and id to ulong. pTypeId is passed as null, so any product filter
        /// comes only from index and id.
        /// </summary>
        public override void Initialize()
        {
            AppUtils.CheckLoginUserPower(UserPowers.GoodsBuyQuery);

            base.Initialize();
            Context["productName"] = pageParams["fullname"].ToString();
            Context["datasource"] = new productsInCompareQueryPagerSource(AppUtils.ConnectionString, pageParams["bTypeid"], pageParams["eTypeid"], pageParams["kTypeid"], null, Convert.ToBoolean(pageParams["InPaper"]), Convert.ToBoolean(pageParams["InAndOutPaper"]), Convert.ToInt32(pageParams["index"]), Convert.ToUInt64(pageParams["id"]));
        }
    }

    /// <summary>
    /// A null type id means no filter on that type in PutInParams. The id filter applies only when
    /// index is 1.
    /// </summary>
    [Serializable]
    public class ProductsInCompareQueryParams
    {
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public object pTypeId;
        public int index;
        public UInt64 id;
        public bool inPaper;
        public bool inAndOutPaper;
        public string sortClause;
    }

    [Serializable]
    public class productsInCompareQueryPagerSource : DbPagerDataSource<ProductsInCompareQueryParams>
    {
        public productsInCompareQueryPagerSource(string connectionString, object bTypeId, object eTypeId, object kTypeId, object pTypeId, bool inpaper, bool inAndOutPaper, int index, UInt64 id)
            : base(connectionString)
        {
            queryParams = new ProductsInCompareQueryParams();

            queryParams.bTypeId = bTypeId;
            queryParams.eTypeId = eTypeId;
            queryParams.kTypeId = kTypeId;
            queryParams.pTypeId = pTypeId;
            queryParams.inPaper = inpaper;
            queryParams.inAndOutPaper = inAndOutPaper;
            queryParams.index = index;
            queryParams.id = id;
        }

        /// <summary>
        /// A new helper is created for each query on the DbHelper the pager supplies. sortClause is
        /// refreshed from GetDataViewSort before Query is called.
        /// </summary>
        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsInCompareHelper helper = new ProductsInCompareHelper(dbHelper);
            queryParams.sortClause = GetDataViewSort();
            return helper.Query(queryParams);
        }
    }

    public class ProductsInCompareHelper
    {
        DbHelper dbHelper;

        public ProductsInCompareHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Builds a union of two aggregate selects over dlybuy, one summing qty and one summing
        /// total, both with the same vchtype list and the same conditions.
        /// </summary>
        public DataTable Query(ProductsInCompareQueryParams queryParams)
        {
            string chktypeflag = string.Empty;
            if (queryParams.inPaper)
                chktypeflag += "34,";
            if (queryParams.inAndOutPaper)
                chktypeflag += "6,";
            // Drops the trailing comma, so both flags give "34,6". With neither flag the list
            // becomes "null", and "in (null)" matches no rows, so the outer sums come back null.
            chktypeflag = chktypeflag.Length > 0 ? chktypeflag.Remove(chktypeflag.Length - 1) : "null";

            string strmonthBuyqty = string.Empty;
            string strmonthBuytotal = string.Empty;
            string sqlselectproP = string.Empty;
            string sqlselectproF = string.Empty;
            // Must run before the SQL is sent, because it adds the filter parameters and
            // @profileid to dbHelper. Both selects reuse the returned condition text and the same
            // parameters.
            string sqlcond = PutInParams(dbHelper, queryParams);
            // Multiplies every monthly sum; with 1 the sums are unchanged.
            int step = 1;
            sqlselectproP = "'进货数量' as project ";
            sqlselectproF = "'进货金额' as project ";


            // For i = 3 this appends "1*sum(case period when 3 then qty else 0 end) as month3,".
            // The trailing comma of month12 is followed by the project column.
            for (int i = 1; i <= 12; i++)
            {
                strmonthBuyqty += step + "*sum(case period when " + i + " then qty else 0 end) as month" + i + ",";
                strmonthBuytotal += step + "*sum(case period when " + i + " then total else 0 end) as month" + i + ",";
            }

            dbHelper.AddParameter("@dly", 1);

            // The inner query sums qty per period and negates rows with vchtype 28. {0} is the
            // placeholder that string.Format fills with the vchtype list.
            string strsql1 = "select  " + strmonthBuyqty + sqlselectproP + @"                                                                       
                                                                        from (
                                                                        select period,
                                                                                  sum(case vchtype when 28 then -qty else qty end) as qty                 
                                                                        from dlybuy where vchtype in ({0}) " + sqlcond +
                                                                          "  group by period \r\n" +
                                                                          "                                                                        ) a ";

            string strsql = string.Format(strsql1, chktypeflag);



            // UNION removes duplicate rows, but the two rows differ in their project label, so
            // both are kept.
            string strsql2 = @" union select  " + strmonthBuytotal + sqlselectproF + @"                                                                       
                                                                        from (
                                                                        select period,
                                                                                  sum(case vchtype when 28 then -total else total end) as total                 
                                                                        from dlybuy where vchtype in ({0}) " + sqlcond +
                                                                           "  group by period \r\n" +
                                                                           "                                                                        ) a ";

            strsql += string.Format(strsql2, chktypeflag);

            return dbHelper.ExecuteSQL(strsql);

        }
        /// <summary>
        /// Each fragment begins with "and" and ends with a space so that it can follow the caller's
        /// "where vchtype in (...)". A type filter keeps rows whose id belongs to a btype, employee
        /// or stock record whose typeid matches, with LIKE, the pattern from
        /// AppUtils.GetLeftLikeStr within the profile.
        /// </summary>
        public string PutInParams(DbHelper dbHelper, ProductsInCompareQueryParams queryParams)
        {
            string cond = string.Empty;
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                cond += " and  btypeid in (select id from btype where typeid like @btypeid and profileid=@profileid) ";
            }
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                cond += "and etypeid in (select id from employee where typeid like @etypeid and profileid=@profileid) ";
            }
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                cond += "and ktypeid in (select id from stock where typeid like @ktypeid and profileid=@profileid) ";
            }
            // Only index 1 limits the result to the one product id. Any other index value leaves
            // all products in.
            if (queryParams.index == 1)
            {
                dbHelper.AddParameter("@id", queryParams.id.ToString());
                cond += "and ptypeid in (@id) ";
            }
            // Added last but referenced by every subquery above, so this parameter must be present
            // whenever any type filter is used.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            cond += " and profileid=@profileid ";
            return cond;
        }

    }
}
