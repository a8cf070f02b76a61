/*
 * Builds a per-month purchase report that sums quantity and amount for every leaf product in the
 * profile over periods 1 to 12 and in total. Query assembles one SQL string. The innermost select
 * nets dlybuy rows per product and period, subtracting rows of vchtype 28. A right join keeps
 * products that have no purchases, and the outer selects pivot the periods into qty1..qty12 and
 * total1..total12 columns. PutInParams adds the partner, employee, warehouse and profile
 * conditions, binding their parameters on the same DbHelper before the query runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    public class ProductsInMonthHelper
    {
        private DbHelper dbHelper;

        public ProductsInMonthHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable Query(ProductsInMonthQueryParams queryParams)
        {
            string param = string.Empty;
            string sumWhere = string.Empty;
            string perPeriodQty = string.Empty;
            string perPeriodtotal = string.Empty;
            string s1=string.Empty;
            string s2=string.Empty;
            string str1=string.Empty;
            string str3 = string.Empty;
            string typeStr = string.Empty;

            if (queryParams.inPaper)
            {
                typeStr += "34,";
            }
            if (queryParams.inAndOutPaper)
            {
                typeStr += "6,";
            }
            
            // Each selected voucher type appends a number and a trailing comma; removing the last
            // character turns "34,6," into "34,6" for the IN list. With neither inPaper nor
            // inAndOutPaper the list is "null", so no voucher matches.
            typeStr = typeStr.Length > 0 ? typeStr.Remove(typeStr.Length - 1) : "null";
            // Each pass adds one month's fragments; for i = 3, perPeriodQty gains "sum(case
            // a.period when 3 then a.qty else 0 end) as qty3 ,". The trailing commas are harmless,
            // because more columns always follow these lists in the select.
            for (int i = 1; i <= 12; i++)
            {
                perPeriodQty += string.Format(" sum(case a.period when {0} then a.qty else 0 end) as qty{0} ,", i.ToString());
                perPeriodtotal += string.Format(" sum(case a.period when {0} then a.total else 0 end)  as total{0} ,", i.ToString());

                s1 += string.Format("qty{0}+", i.ToString());
                s2 += string.Format("total{0}+", i.ToString());
                str1 += string.Format("ifnull(a.qty{0},0) as pqty{0},", i.ToString());
                str3 += string.Format("ifnull(a.total{0},0) as ptotal{0},", i.ToString());
            }
            // Dropping the final "+" and wrapping gives "(qty1+qty2+...+qty12)", which the outer
            // select returns as sumqty.
            s1 = "(" + s1.Remove(s1.Length - 1) + ")";
            s2 = "(" + s2.Remove(s2.Length - 1) + ")";

            // The product filter binds a LIKE pattern built by GetLeftLikeStr from the id's text
            // and matches it against the product typeid.
            if (queryParams.pTypeId != null)
            {
                dbHelper.AddParameter("@ptypeid", AppUtils.GetLeftLikeStr(queryParams.pTypeId.ToString()));
                sumWhere += " and p.typeid like @ptypeid ";
            }
            // PutInParams also binds @profileid, which the inner query and the other filters use,
            // so it must run before ExecuteSQL.
            param = PutInParams(dbHelper, queryParams);
             // Placeholders: {0} and {1} are the null-to-zero month columns, {2} and {3} the
             // yearly sums, {4} and {5} the pivot sums, {6} the voucher type list, {7} the dlybuy
             // filters from PutInParams, and {8} the product filter on ptype.
             string s = string.Format(@"select  ptypeid,sonnum,pfullname, pstandard,  ptype, parea,punit,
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
	                                                                FROM dlybuy a 
	                                                                WHERE profileid = @profileid  AND a.vchtype IN ({6})  {7}
	                                                                GROUP BY a.period,ptypeid 
	                                                        ) a
	                                                         RIGHT JOIN ptype p  ON a.ptypeid = p.id 
	                                                         WHERE p.profileid = @profileid  AND p.sonnum=0 AND p.deleted=0 AND p.typeid<>'00000' {8}
                                                             )a group by ptypeid
                                                         ) a ", str1, str3, s1, s2, perPeriodQty, perPeriodtotal, typeStr, param, sumWhere);

            // The query filters on period, not on a date range, so it covers periods 1 to 12 of
            // whatever data dlybuy holds for the profile.
            DataTable tb = dbHelper.ExecuteSQL(s);

            // Only the default view is sorted; the table's own rows keep the SQL order, so callers
            // must read through DefaultView to see the sort.
            tb.DefaultView.Sort = queryParams.sortClause;           

            return tb;
        }

        public string PutInParams(DbHelper dbHelper, ProductsInMonthQueryParams queryParams)
        {
            string param = string.Empty;

            // An unset id adds nothing. A set id limits the rows to records whose btypeid, etypeid
            // or ktypeid belongs to a matching class in that profile's btype, employee or stock
            // table.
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

            // The profile condition is always appended, and @profileid is the same parameter the
            // subqueries above refer to.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            param += " and profileid=@profileid ";

            return param;
        }
    }
}
