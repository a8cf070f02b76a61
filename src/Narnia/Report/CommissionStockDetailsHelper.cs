/*
 * Computes opening consignment balances dated before a start date, for the current profile, on a
 * DbHelper supplied by the caller. Each method adds together two single-row sums. The first covers
 * dlyother and dlybuy rows with ktypeid '3' dated before the start date. The second covers
 * inicommission rows of type 5. Both sums are narrowed to one partner when btypeid is set and not
 * "0". QueryPreQty returns a quantity over a product list derived from one product, QueryPreMoney
 * returns an amount across all products, and QueryPreProductMoney returns an amount for a single
 * product id.
 */
#region

using System;
using Carpa.Web.Script;
using Page=Carpa.Web.Script.Page;

#endregion

namespace Narnia.Report
{
    public class CommissionStockDetailsHelper
    {
        /// <summary>
        /// Supplied by the caller. Every method adds its parameters to this helper immediately
        /// before each query it runs.
        /// </summary>
        private DbHelper dbHelper;

        public CommissionStockDetailsHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }


        /// <summary>
        /// 查询期初数量
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="pid"></param>
        /// <param name="btypeid"></param>
        /// <returns></returns>
        public decimal QueryPreQty(string beginDate, string pid, string btypeid)
        {
            // Keeps the caller's id, because pid is reused below as the literal text of the SQL IN
            // list.
            string pidParam = pid;
            // Collects the products whose partypeid starts with the typeid of the product @pid.
            string sql = "SELECT id FROM ptype p1 WHERE  partypeid LIKE  CONCAT((SELECT typeid FROM ptype WHERE id = @pid LIMIT 1),'%')  AND profileid = @profileid";
            dbHelper.AddParameter("@pid", pid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var dt = dbHelper.ExecuteSQL(sql);

            string PTypeIDS = string.Empty;

            foreach (System.Data.DataRow dr in dt.Rows)
            {
                PTypeIDS += dr["id"].ToString() + ",";
            }
            // The trailing comma is trimmed, so ids 12 and 15 become "12,15". If no product
            // matched, pid becomes the literal "@pid", so IN (@pid) selects just the given product
            // through the parameter.
            if (!string.IsNullOrEmpty(PTypeIDS))
            {
                PTypeIDS = PTypeIDS.Substring(0, PTypeIDS.Length - 1);
                pid = PTypeIDS;
            }
            else
            {
                pid = "@pid";
            }
            decimal preQty = 0;

            IHashObject hashObj = null;

            // {0} is the product id list and {1} the optional partner filter. Other and purchase
            // rows before @begin in ktypeid '3' are summed separately, then added; each side is a
            // single total row, so the two are joined on 1=1.
            sql = " select ifnull(sum(k.qty),0) qty from ( select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid,ptype.typeid from " +
                            "\r\n                            (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from  dlyother where profileid=@profileid and date <@begin  and ktypeid='3' and ptypeid in ({0})  {1} ) a" +
                            "\r\n                            left join (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from dlybuy where profileid=@profileid and date <@begin  and ktypeid='3'and ptypeid in ({0}) {1} )b" +
                            "\r\n                            on 1=1 left join ptype on ptype.id=a.ptypeid and ptype.profileid=@profileid) k";
            // An empty or "0" btypeid covers all partners. Otherwise the partner clause fills {1}
            // in both subqueries.
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sql = string.Format(sql, pid, " and btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sql = string.Format(sql, pid, "");
            dbHelper.AddParameter("@begin", beginDate);
            // @pid is bound to the original id. That binding is what the IN (@pid) fallback and
            // the typeid lookup rely on.
            dbHelper.AddParameter("@pid", pidParam);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            hashObj = dbHelper.SelectFirstRow(sql);
            if (hashObj != null)
            {
                preQty = Convert.ToDecimal(hashObj["qty"]);
            }

            // Opening entries of inicommission type 5 for the same product list. Because
            // ptype.profileid is tested in the WHERE clause, only rows whose product is found in
            // ptype are counted.
            sql = "select ifnull(sum(k.qty),0) qty from ( select inicommission.*,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id " +
                         "\r\n                         where inicommission.profileid=@profileid and ptype.profileid=@profileid" +
                               "\r\n                               and inicommission.type =5  and inicommission.ptypeid in ({0}) {1}) k";

            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sql = string.Format(sql, pid, " and inicommission.btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sql = string.Format(sql, pid, "");
            dbHelper.AddParameter("@pid", pidParam);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            hashObj = dbHelper.SelectFirstRow(sql);
            if (hashObj != null)
            {
                // Adds the opening entries to the document quantity. For example, 40 from
                // documents plus 10 opening gives 50.
                preQty += Convert.ToDecimal(hashObj["qty"]);
            }
            return preQty;
        }

        /// <summary>
        /// 查询期初金额
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="btypeid"></param>
        /// <returns></returns>
        public decimal QueryPreMoney(string beginDate, string btypeid)
        {
            decimal preTotal = 0;

            IHashObject hashObj = null;

            // Same shape as the quantity query, but sums total and has no product filter. {0}
            // takes the optional partner clause.
            string sql = " select ifnull(sum(k.total),0) total from ( select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid,ptype.typeid from " +
                            "\r\n                            (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from  dlyother where profileid=@profileid and date <@begin  and ktypeid='3'  {0} ) a" +
                            "\r\n                            left join (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from dlybuy where profileid=@profileid and date <@begin  and ktypeid='3' {0} )b" +
                            "\r\n                            on 1=1 left join ptype on ptype.id=a.ptypeid and ptype.profileid=@profileid) k";
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sql = string.Format(sql, " and btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sql = string.Format(sql, "");
            // The first query does not use @pid, so it is not added here.
            dbHelper.AddParameter("@begin", beginDate);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            hashObj = dbHelper.SelectFirstRow(sql);
            if (hashObj != null)
            {
                preTotal = Convert.ToDecimal(hashObj["total"]);
            }

            // Opening entries are summed from taxtotal, while the document subqueries above sum
            // their total column.
            sql = "select ifnull(sum(k.taxtotal),0) total from ( select inicommission.*,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id " +
                         "\r\n                         where inicommission.profileid=@profileid and ptype.profileid=@profileid" +
                               "\r\n                               and inicommission.type =5  {0}) k";

            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sql = string.Format(sql, " and inicommission.btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sql = string.Format(sql, "");
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            hashObj = dbHelper.SelectFirstRow(sql);
            if (hashObj != null)
            {
                // The result is the document amount plus the opening amount, each 0 when nothing
                // matches.
                preTotal += Convert.ToDecimal(hashObj["total"]);
            }
            return preTotal;
        }

        /// <summary>
        /// 查询期初金额按商品
        /// </summary>
        /// <param name="beginDate"></param>
        /// <param name="pid"></param>
        /// <param name="btypeid"></param>
        /// <returns></returns>
        public decimal QueryPreProductMoney(string beginDate, string pid, string btypeid)
        {
            decimal preTotal = 0;

            IHashObject hashObj = null;

            // Only the single product @pid is matched here, with no expansion to products beneath
            // it.
            string sql = " select ifnull(sum(k.total),0) total from ( select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid,ptype.typeid from " +
                            "\r\n                            (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from  dlyother where profileid=@profileid and date <@begin  and ktypeid='3' and ptypeid =@pid  {0} ) a" +
                            "\r\n                            left join (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from dlybuy where profileid=@profileid and date <@begin  and ktypeid='3' and ptypeid =@pid {0} )b" +
                            "\r\n                            on 1=1 left join ptype on ptype.id=a.ptypeid and ptype.profileid=@profileid) k";
            // Both subqueries share {0}, so the partner clause, when given, narrows dlyother and
            // dlybuy alike.
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sql = string.Format(sql, " and btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sql = string.Format(sql, "");
            dbHelper.AddParameter("@begin", beginDate);
            dbHelper.AddParameter("@pid", pid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            hashObj = dbHelper.SelectFirstRow(sql);
            if (hashObj != null)
            {
                preTotal = Convert.ToDecimal(hashObj["total"]);
            }

            // Both inicommission.ptypeid and ptype.id must equal @pid, so only this product's type
            // 5 opening rows count.
            sql = "select ifnull(sum(k.taxtotal),0) total from ( select inicommission.*,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id " +
                         "\r\n                         where inicommission.profileid=@profileid and ptype.profileid=@profileid" +
                               "\r\n                               and inicommission.type =5 and inicommission.ptypeid=@pid and ptype.id=@pid  {0}) k";

            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sql = string.Format(sql, " and inicommission.btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sql = string.Format(sql, "");
            // @pid is added again for this second query, alongside @profileid and, when filtered,
            // @btypeid.
            dbHelper.AddParameter("@pid", pid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            hashObj = dbHelper.SelectFirstRow(sql);
            if (hashObj != null)
            {
                preTotal += Convert.ToDecimal(hashObj["total"]);
            }
            return preTotal;
        }
    }
}
