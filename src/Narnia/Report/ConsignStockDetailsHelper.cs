/*
 * Computes opening figures for the consignment ledger as of a begin date: a money total, and a
 * quantity, money and cost amount for one goods id. Each method runs two MySQL-style queries on
 * the caller's DbHelper and adds the results. One sums dlyother and dlybuy rows dated before
 * @begin at ktypeid '2'; the other sums inicommission rows of type 1. A partner id other than
 * empty or "0" filters both queries. Each query adds the parameters its own text uses before it
 * runs.
 */
using System;
using Carpa.Web.Script;
using Top4Net;

namespace Narnia.Report
{
    public class ConsignStockDetailsHelper
    {
        /// <summary>
        /// Supplied by the caller and never disposed here; parameters are added on the caller's
        /// helper.
        /// </summary>
        private DbHelper dbHelper;

        public ConsignStockDetailsHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 查询此前余额
        /// </summary>
        public decimal QueryPreMoney(string beginDate, string btypeid)
        {
            // Money held before beginDate across all goods; the second argument is compared with
            // btypeid as a partner id.
            decimal totalmoney = 0m;
            IHashObject o = null;

            // Subqueries a and b aggregate without GROUP BY, so each returns exactly one row even
            // when nothing matches, and ifnull turns empty sums into 0. Joining them on 1=1 yields
            // one row, and the outer sum returns its total. The same {0} fragment goes into both
            // subqueries.
            string sqlall = @" select ifnull(sum(k.total),0) total from ( select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid,ptype.typeid from 
                            (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from  dlyother where profileid=@profileid and date <@begin  and ktypeid='2'  {0} ) a
                            left join (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from dlybuy where profileid=@profileid and date <@begin  and ktypeid='2' {0} )b
                            on 1=1 left join ptype on ptype.id=a.ptypeid and ptype.profileid=@profileid) k";
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sqlall = string.Format(sqlall, " and btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sqlall = string.Format(sqlall, "");
            dbHelper.AddParameter("@begin", beginDate);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            o = dbHelper.SelectFirstRow(sqlall);
            // When a row comes back, its total replaces the initial 0.
            if (o != null)
            {
                totalmoney = Convert.ToDecimal(o["total"]);
            }
            //其他部分
            sqlall = @"select ifnull(sum(k.taxtotal),0) total from ( select inicommission.*,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id 
                         where inicommission.profileid=@profileid and ptype.profileid=@profileid
                               and inicommission.type =1  {0}) k";
            // This second part adds inicommission entries of type 1 by taxtotal; it has no date
            // condition, so they count whatever beginDate is.
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sqlall = string.Format(sqlall, " and inicommission.btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sqlall = string.Format(sqlall, "");

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            o = dbHelper.SelectFirstRow(sqlall);
            if (o != null)
            {
                totalmoney += Convert.ToDecimal(o["total"]);


            }

            // Example: dlyother total 50, dlybuy total 30 and inicommission taxtotal 20 return
            // 100.
            return totalmoney;
        }
        /// <summary>
        /// 此前剩余总数量
        /// </summary>
        public decimal QueryPreQty(string beginDate, string pid, string btypeid)
        {
            // Same two-part shape as QueryPreMoney, but it sums qty and restricts both parts to
            // goods id pid; DoQuery writes the result into the first row's endqty.
            decimal totalqty = 0m;
            IHashObject o = null;

            string sqlall = @" select ifnull(sum(k.qty),0) qty from ( select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid,ptype.typeid from 
                            (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from  dlyother where profileid=@profileid and date <@begin  and ktypeid='2' and ptypeid =@pid  {0} ) a
                            left join (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from dlybuy where profileid=@profileid and date <@begin  and ktypeid='2'and ptypeid=@pid {0} )b
                            on 1=1 left join ptype on ptype.id=a.ptypeid and ptype.profileid=@profileid) k";
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sqlall = string.Format(sqlall, " and btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sqlall = string.Format(sqlall, "");
            dbHelper.AddParameter("@begin", beginDate);
            dbHelper.AddParameter("@pid", pid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            o = dbHelper.SelectFirstRow(sqlall);
            if (o != null)
            {
                totalqty = Convert.ToDecimal(o["qty"]);
            }
            //其他部分
            sqlall = @"select ifnull(sum(k.qty),0) qty from ( select inicommission.*,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id 
                         where inicommission.profileid=@profileid and ptype.profileid=@profileid
                               and inicommission.type =1  and inicommission.ptypeid=@pid and ptype.id=@pid {0}) k";
            // The inicommission part matches pid on both inicommission.ptypeid and the joined
            // ptype.id.
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sqlall = string.Format(sqlall, " and inicommission.btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sqlall = string.Format(sqlall, "");

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@pid", pid);
            o = dbHelper.SelectFirstRow(sqlall);
            if (o != null)
            {
                totalqty += Convert.ToDecimal(o["qty"]);


            }

            // Example: 8 before the begin date plus an inicommission quantity of 2 returns 10.
            return totalqty;
        }

        /// <summary>
        /// 此前剩余总金额
        /// </summary>
        public decimal QueryPreProductMoney(string beginDate, string pid, string btypeid)
        {
            // Like QueryPreMoney but limited to goods id pid; DoQuery uses it in place of
            // QueryPreMoney for showreport "1".
            decimal totalmoney = 0m;
            IHashObject o = null;

            string sqlall = @" select ifnull(sum(k.total),0) total from ( select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid,ptype.typeid from 
                            (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from  dlyother where profileid=@profileid and date <@begin  and ktypeid='2' and ptypeid =@pid  {0} ) a
                            left join (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(total),0) total from dlybuy where profileid=@profileid and date <@begin  and ktypeid='2' and ptypeid =@pid {0} )b
                            on 1=1 left join ptype on ptype.id=a.ptypeid and ptype.profileid=@profileid) k";
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sqlall = string.Format(sqlall, " and btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sqlall = string.Format(sqlall, "");
            dbHelper.AddParameter("@begin", beginDate);
            dbHelper.AddParameter("@pid", pid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            o = dbHelper.SelectFirstRow(sqlall);
            if (o != null)
            {
                totalmoney = Convert.ToDecimal(o["total"]);
            }
            //其他部分
            sqlall = @"select ifnull(sum(k.taxtotal),0) total from ( select inicommission.*,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id 
                         where inicommission.profileid=@profileid and ptype.profileid=@profileid
                               and inicommission.type =1 and inicommission.ptypeid=@pid and ptype.id=@pid  {0}) k";
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sqlall = string.Format(sqlall, " and inicommission.btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sqlall = string.Format(sqlall, "");
            dbHelper.AddParameter("@pid", pid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            o = dbHelper.SelectFirstRow(sqlall);
            if (o != null)
            {
                totalmoney += Convert.ToDecimal(o["total"]);


            }


            return totalmoney;
        }

        /// <summary>
        /// 此前剩余总成本价金额
        /// </summary>
        public decimal QueryPreProductCostMoney(string beginDate, string pid, string btypeid)
        {
            // Same shape as QueryPreProductMoney but sums costtotal in both parts; DoQuery adds
            // the result into row 0's endcosttotal.
            decimal totalmoney = 0m;
            IHashObject o = null;

            // The alias total in a and b holds summed costtotal, so the outer query reads the same
            // as in the other methods.
            string sqlall = @" select ifnull(sum(k.total),0) total from ( select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid,ptype.typeid from 
                            (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(costtotal),0) total from  dlyother where profileid=@profileid and date <@begin  and ktypeid='2' and ptypeid =@pid  {0} ) a
                            left join (select ifnull(sum(qty),0) qty,ifnull(ptypeid,0) ptypeid,ifnull(sum(costtotal),0) total from dlybuy where profileid=@profileid and date <@begin  and ktypeid='2' and ptypeid =@pid {0} )b
                            on 1=1 left join ptype on ptype.id=a.ptypeid and ptype.profileid=@profileid) k";
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sqlall = string.Format(sqlall, " and btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sqlall = string.Format(sqlall, "");
            dbHelper.AddParameter("@begin", beginDate);
            dbHelper.AddParameter("@pid", pid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            o = dbHelper.SelectFirstRow(sqlall);
            if (o != null)
            {
                totalmoney = Convert.ToDecimal(o["total"]);
            }
            //其他部分
            sqlall = @"select ifnull(sum(k.costtotal),0) total from ( select inicommission.*,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id 
                         where inicommission.profileid=@profileid and ptype.profileid=@profileid
                               and inicommission.type =1 and inicommission.ptypeid=@pid and ptype.id=@pid  {0}) k";
            if (!string.IsNullOrEmpty(btypeid) && btypeid != "0")
            {
                sqlall = string.Format(sqlall, " and inicommission.btypeid=@btypeid");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
                sqlall = string.Format(sqlall, "");
            dbHelper.AddParameter("@pid", pid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            o = dbHelper.SelectFirstRow(sqlall);
            if (o != null)
            {
                totalmoney += Convert.ToDecimal(o["total"]);
            }
            // Example: cost 40 in dlyother, 0 in dlybuy and 15 from inicommission return 55.
            return totalmoney;
        }
    }
}
