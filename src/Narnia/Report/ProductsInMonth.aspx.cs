/*
 * Monthly sales report per leaf product. ProductsSaleMonthQueryPagerSource keeps the filters in a
 * ProductsSaleMonthQueryParams. On each query it sets the sort and calls
 * ProductsSaleMonthHelper.Query. That method builds one SQL statement that turns periods 1 to 12
 * into pqty/ptotal column pairs plus overall sums. PutInParams adds the filter clauses and
 * parameters, including @profileid, to the shared DbHelper before the SQL runs.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Narnia.Bill;

namespace Narnia.Report
{
    [Serializable]
    public class ProductsSaleMonthQueryParams
    {
        //业务员，业务类别，库房，商品类别，销售单和销售退货单
        public object bTypeId;
        public object eTypeId;
        public object kTypeId;
        public object pTypeId;
        public bool salePaper;
        public bool saleAndOutPaper;
        public string orderstr;//排序
    }

    [Serializable]
    public class ProductsSaleMonthQueryPagerSource : DbPagerDataSource<ProductsSaleMonthQueryParams>
    {
        public ProductsSaleMonthQueryPagerSource(string connectionString,
                                            object bTypeId,
                                            object eTypeId,
                                            object kTypeId,
                                            object pTypeId,
                                            bool salePaper,
                                            bool saleAndOutPaper)
            : base(connectionString)
        {
            queryParams = new ProductsSaleMonthQueryParams();
            queryParams.bTypeId = bTypeId;
            queryParams.eTypeId = eTypeId;
            queryParams.kTypeId = kTypeId;
            queryParams.pTypeId = pTypeId;
            queryParams.salePaper = salePaper;
            queryParams.saleAndOutPaper = saleAndOutPaper;
        }

        /// <summary>
        /// Summary columns: the overall sums and the twelve period pairs, with the same aliases
        /// Query produces.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("sumqty");
            items.Add("sumtotal");
            items.Add("pqty1");
            items.Add("ptotal1");
            items.Add("pqty2");
            items.Add("ptotal2");
            items.Add("pqty3");
            items.Add("ptotal3");
            items.Add("pqty4");
            items.Add("ptotal4");
            items.Add("pqty5");
            items.Add("ptotal5");
            items.Add("pqty6");
            items.Add("ptotal6");
            items.Add("pqty7");
            items.Add("ptotal7");
            items.Add("pqty8");
            items.Add("ptotal8");
            items.Add("pqty9");
            items.Add("ptotal9");
            items.Add("pqty10");
            items.Add("ptotal10");
            items.Add("pqty11");
            items.Add("ptotal11");
            items.Add("pqty12");
            items.Add("ptotal12");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProductsSaleMonthHelper helper = new ProductsSaleMonthHelper(dbHelper);
            // The sort comes from the data view and is applied to the table's DefaultView in
            // Query, not inside the SQL.
            queryParams.orderstr = base.GetDataViewSort();

            return helper.Query(queryParams);

        }
    }

    public class ProductsSaleMonthHelper
    {
        private Carpa.Web.Script.DbHelper dbHelper;

        public ProductsSaleMonthHelper(Carpa.Web.Script.DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(ProductsSaleMonthQueryParams queryParams)
        {
            string inParams = string.Empty;
            string btype1 = string.Empty;
            string qty = string.Empty;        //qty1+qty2+..+qty12
            string total = string.Empty;      //total1+total2+...+total12
            string caseqty = string.Empty;    //qty1,case qty2 ....qty12
            string casetotal = string.Empty;
            string allqty = string.Empty;      //ifnull(a.qty1,0) as pqty1,ifnull(a.qty2,0)...
            string alltotal = string.Empty;
            string netqty = string.Empty;
            string nettotal = string.Empty;
            string vchtype = string.Empty;

            // Builds the IN list of voucher types: 11 for sales, 45 for sales-and-out; with both
            // set it becomes "11,45" once the trailing comma is removed.
            if (queryParams.salePaper)
                vchtype += "11,";
            if (queryParams.saleAndOutPaper)
                vchtype += "45,";

            // With neither salePaper nor saleAndOutPaper, vchtype is "null" and no voucher
            // matches.
            vchtype = vchtype.Length > 0 ? vchtype.Remove(vchtype.Length - 1) : "null";

            // For i = 3 this adds " -sum(case a.period when 3 then a.qty else 0 end) as qty3 ," to
            // caseqty, "qty3+" to qty and "ifnull(a.qty3,0) as pqty3," to allqty; the same is done
            // for total.
            for (int i = 1; i <= 12; i++)
            {
                caseqty += string.Format(" -sum(case a.period when {0} then a.qty else 0 end) as qty{0} ,", i.ToString());
                casetotal += string.Format(" -sum(case a.period when {0} then a.total else 0 end)  as total{0} ,", i.ToString());
                qty += string.Format("qty{0}+", i.ToString());
                total += string.Format("total{0}+", i.ToString());
                allqty += string.Format("ifnull(a.qty{0},0) as pqty{0},", i.ToString());
                alltotal += string.Format("ifnull(a.total{0},0) as ptotal{0},", i.ToString());
            }

            // Removing the final '+' gives "(qty1+qty2+...+qty12)", the expression summed into
            // sumqty.
            qty = "(" + qty.Remove(qty.Length - 1) + ")";
            total = "(" + total.Remove(total.Length - 1) + ")";

            // The product filter goes into the outer WHERE on ptype ({8}), not into the dlysale
            // subquery.
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                btype1 += " and p.typeid like @ptypeid ";
            }

            // PutInParams must run before ExecuteSQL, because it adds @profileid, which both the
            // dlysale and ptype conditions use.
            inParams = PutInParams(dbHelper, queryParams);

            // Innermost: dlysale rows are summed per period and product, with vchtype 28 negated.
            // The RIGHT JOIN keeps every undeleted leaf product (sonnum=0) except typeid '00000',
            // even with no sales. The middle level groups by product to pivot the periods, and the
            // outer level replaces NULLs with 0.
            string sql = string.Format(@"select  ptypeid,sonnum,pfullname, pstandard,  ptype, parea,punit,
                                                          {0}
                                                          {1}
                                                          ifnull({2},0) as sumqty, ifnull({3},0)as sumtotal                                                                  
                                                 from(
                                                         select {4} {5} sonnum,pfullname,pstandard, ptype,parea, punit,ptypeid                                                                     
                                                          from(                                                             
		                                                       SELECT  p.typeid AS ptypeid, p.sonnum,p.fullname AS pfullname,
                                                                          p.standard AS pstandard, p.type AS ptype,p.area AS parea,p.unit1 AS punit, 
                                                                          a.qty,a.total,a.period 
                                                                FROM (
                                                                     SELECT 
	                                                                     ptypeid,
	                                                                     a.period,
	                                                                     SUM(CASE a.vchtype WHEN 28 THEN -a.qty ELSE a.qty END) AS qty, 
	                                                                     SUM(CASE a.vchtype WHEN 28 THEN -a.total ELSE a.total END) AS total  
	                                                                FROM dlysale a 
	                                                                WHERE profileid = @profileid  AND a.vchtype IN ({6})  {7}
	                                                                GROUP BY a.period,ptypeid 
	                                                        ) a
                                                         RIGHT JOIN ptype p  ON a.ptypeid = p.id 
                                                         WHERE p.profileid = @profileid  AND p.sonnum=0 AND p.deleted=0 AND p.typeid<>'00000' {8}
                                                             )a group by ptypeid
                                                         ) a ",
                                             allqty,
                                             alltotal,
                                             qty,
                                             total,
                                             caseqty,
                                             casetotal,
                                             vchtype,
                                             inParams,
                                             btype1
                                            );

            DataTable table = dbHelper.ExecuteSQL(sql);
            // Only the view is sorted; the rows keep the order the SQL returned.
            table.DefaultView.Sort = queryParams.orderstr;

            return table;
        }

        /// <summary>
        /// Each non-null filter adds a parameter built by GetLeftLikeStr and a clause that starts
        /// with "and", so the result can be appended straight after an existing WHERE condition.
        /// </summary>
        public string PutInParams(DbHelper dbHelper, ProductsSaleMonthQueryParams queryParams)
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

            // @profileid is added on every call; the filter subqueries also use it.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            return param;
        }
    }
}
