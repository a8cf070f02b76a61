/*
 * Computes summary figures for one profile: money totals for the current period and for a number
 * of days, stock alarm counts, monthly and daily chart series, and top-five rankings that each
 * come with a pie or bar chart. Every query is limited to the @profileid from
 * AppUtils.GetProfileId, and "current period" always means the subvalue of the sysdata row whose
 * subname is 'period'. Most methods run on the DbHelper passed to the constructor and add each
 * statement's parameters right before that statement runs, so every AddParameter group must stay
 * next to the query it serves. The two previous-period methods open their own DbHelper and write
 * percentage changes into a row shaped like the one QueryMonthMoney or QueryMonthSaleMoney
 * returns. Most rankings follow one pattern: a totals query, a top-five query, a rounded share per
 * row, and a remainder slice.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    /// <summary>
    /// Holds no state besides the DbHelper; every method re-reads the profile id and, where needed,
    /// the period, so each result reflects the database at the time of the call.
    /// </summary>
    public class BusinessReprotHelper
    {
        /// <summary>
        /// Used by every method except QueryPreMonthMoney and QueryPreSaleMonthMoney, which work on
        /// a DbHelper of their own.
        /// </summary>
        private DbHelper dbHelper;
        /// <summary>
        /// The helper is stored as given; nothing in this class disposes it.
        /// </summary>
        public BusinessReprotHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 本月销售、收付款金额
        /// </summary>
        /// <returns></returns>
        public IHashObject QueryMonthMoney()
        {
            //收付款---不包括预收预付
            string sql = @"select 0 buytotal,0 buytotaladd,
                                      -(ifnull(sum(if(dlya.vchtype in (34,6,66,28,143) and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%'),dlya.total,0)),0)) paymoney   ,    0 paymoneyadd,                                   
                                       ifnull(sum(if(dlya.vchtype in (34,6,66,28,143) and atype.typeId like '0000200001%' ,dlya.total,0)),0) paytotal  ,0 paytotaladd  ,dlya.period
                                       from (select * from dlya where profileid=@profileid and (usedtype = 0 or vchtype = 66) and period =(select subvalue from sysdata where profileid=@profileid and subname='period')) dlya 
                                        left join (select * from atype where profileid=@profileid ) atype
                                        on dlya.atypeid=atype.id ";
            // The first query works on dlya rows of the current period that have usedtype 0 or
            // vchtype 66, left-joined to the profile's atype rows. paymoney is the negated sum of
            // totals for the listed vchtypes on atypes under either of the first two typeId
            // prefixes; paytotal is the plain sum for the same vchtypes under the third prefix.
            // buytotal and the three *add columns are zeros kept as slots for later steps. Without
            // GROUP BY the query returns exactly one row even when nothing matches, and ifnull
            // keeps both sums at 0.
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // period comes back with the row; every matched row shares the current period, so it
            // equals that period, or is null when no dlya row matched.
            IHashObject monthMoney = this.dbHelper.SelectSingleRow(sql);

            // Second query: purchase totals of the current period, where rows with ktypeid above
            // 1000 count positive and rows with ktypeid 3 count negative; the outer query adds the
            // two branch rows. Example: 5000 from the first branch and 800 from the second give
            // 4200. ifnull turns an empty period into 0.
            sql = @"select ifnull(sum(total),0) total  from ( select etypeid,sum(total) total
                        from dlybuy where  profileid = @profileid  and ktypeid>1000 
                        and period=(select subvalue from sysdata where profileid=@profileid  and subname='period')

                        union 
                         
                        select etypeid,-sum(total) total
                        from dlybuy where  profileid = @profileid  and ktypeid=3
                        and period=(select subvalue from sysdata where profileid=@profileid  and subname='period')

                        ) k  ";

            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject result = this.dbHelper.SelectSingleRow(sql);

            // Only buytotal is replaced; the *add fields stay 0 until QueryPreMonthMoney writes
            // percentages into them.
            monthMoney["buytotal"] = result["total"];

            return monthMoney;
        }



        /// <summary>
        /// 本月退款、收款金额
        /// </summary>
        /// <returns></returns>
        public IHashObject QueryMonthSaleMoney()
        {
            //退款、收款---不包括预收预付
            string sql = @"select 0 saletotal , 
                                ifnull(sum(if(dlya.vchtype in (11,45,4,26,142) and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%'), dlya.total,0)),0) backmoney , 
                               ifnull(sum(if(dlya.vchtype in (11,45,26,142) and atype.typeId like '0000100005%' ,dlya.total,0)),0) backtotal, dlya.period   from (select * from dlya where profileid=@profileid and 
                                 period =(select subvalue from sysdata where profileid=@profileid and subname='period')) dlya 
                            left join (select * from atype where profileid=@profileid) atype
                            on dlya.atypeid=atype.id and (dlya.usedtype = 0 or dlya.vchtype = 4) ";
            // backmoney sums current-period dlya totals for its vchtype list on atypes under the
            // first two prefixes; backtotal uses a list without 4, on atypes under the prefix
            // ending in 5. The usedtype/vchtype 4 condition sits in the join's ON clause, not in a
            // WHERE, so a row failing it still enters the sums with a null atype; its typeId tests
            // then are not true and if() adds 0 for it. saletotal is a zero slot filled from the
            // next query.
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.AddParameter("@begin", DateTime.Today.AddDays(-DateTime.Today.Day));
            this.dbHelper.AddParameter("@end", DateTime.Now);
            IHashObject monthMoney = this.dbHelper.SelectSingleRow(sql);

            // Current-period sales total, negated; with no sales rows ifnull returns 0.
            sql = @"select ifnull(-sum(total),0) total from dlysale d 
                                           where d.profileid=@profileid and 
                           period =(select subvalue from sysdata where profileid=@profileid and subname='period')";

            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject result = this.dbHelper.SelectSingleRow(sql);

            // Only saletotal is replaced; QueryPreSaleMonthMoney later adds saletotaladd,
            // backmoneyadd and backtotaladd to this same object.
            monthMoney["saletotal"] = result["total"];

            return monthMoney;
        }


        /// <summary>
        /// 获得收付款、进销项，销售、收款额是否高于上月同期
        /// </summary>
        public bool QueryPreMonthMoney(IHashObject nowMonthMoney)
        {
            // Compares the figures in nowMonthMoney, which must hold buytotal, paymoney and
            // paytotal as QueryMonthMoney returns them, with the period before the current one,
            // and writes the change in percent back into it.
            string sql = "";
            // The DbHelper comes from AppUtils.CreateDbHelper and is disposed when the using block
            // ends, on both return paths.
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                sql = "select * from sysdata where profileid=@profileid and subname='period'";
                db.AddParameter("@profileid", AppUtils.GetProfileId());
                // A missing period row is handled by the null test below: the method then returns
                // false and leaves nowMonthMoney untouched.
                IHashObject period = db.SelectFirstRow(sql);

                // When the period is "1" nothing is compared and false is returned. Any other
                // value must parse as an integer, since the previous period is taken as subvalue
                // minus 1, e.g. 5 gives 4.
                if (period != null && period["subvalue"].ToString() != "1")
                {
                    //收付款---不包括预收预付
                    sql = @"select 0  buytotal,
                                      -(ifnull(sum(if(dlya.vchtype in (34,6,66,28,143) and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%'),dlya.total,0)),0)) paymoney                    ,                    
                                       ifnull(sum(if(dlya.vchtype in (34,6,66,28,143) and atype.typeId like '0000200001%' ,dlya.total,0)),0) paytotal   
                                       from dlya 
                                        join atype
                                        on dlya.atypeid=atype.id 
                                         where dlya.profileid=@profileid and atype.profileid=@profileid and (dlya.usedtype = 0 or dlya.vchtype = 66) and dlya.period =@period";
                    // Same paymoney and paytotal as the first query of QueryMonthMoney, for the
                    // previous period, but with an inner join and every filter in WHERE. paymoney
                    // is negated here too, so both months are compared in the same sign.
                    db.AddParameter("@profileid", AppUtils.GetProfileId());
                    db.AddParameter("@period", int.Parse(period["subvalue"].ToString()) - 1);
                    IHashObject result = db.SelectFirstRow(sql);

                    // Previous-period purchase total, built as in QueryMonthMoney: ktypeid above
                    // 1000 added, ktypeid 3 subtracted.
                    sql = @"select ifnull(sum(total),0) total  from ( select etypeid,sum(total) total
                        from dlybuy where  profileid = @profileid  and ktypeid>1000 
                        and period=@period

                        union 
                         
                        select etypeid,-sum(total) total
                        from dlybuy where  profileid = @profileid  and ktypeid=3
                        and period=@period

                        ) k  ";

                    db.AddParameter("@profileid", AppUtils.GetProfileId());
                    db.AddParameter("@period", int.Parse(period["subvalue"].ToString()) - 1);
                    IHashObject preResult = db.SelectSingleRow(sql);

                    // The purchase total is copied into result so the three previous values below
                    // are all read from one object.
                    result["buytotal"] = preResult["total"]; 

                    // Each change is (now − previous) / previous × 100. Example: now 150 against
                    // previous 100 gives 50; now 80 gives −20. The previous value counts as zero
                    // only when its text is exactly "0.0000"; then the change is 0 if the current
                    // value is also 0, and 100 otherwise, so 250 against 0 gives 100.
                    if(result["buytotal"].ToString()!="0.0000")
                        nowMonthMoney["buytotaladd"] = (Convert.ToDecimal(nowMonthMoney["buytotal"]) - Convert.ToDecimal(result["buytotal"])) / Convert.ToDecimal(result["buytotal"]) * 100;
                    else
                        nowMonthMoney["buytotaladd"] = nowMonthMoney.GetValue<decimal>("buytotal") == 0 ? 0 : 100;
                    
                    // Same rule for paymoney; both sides are negated sums, so a rise in paid
                    // amount from 200 to 300 shows as (−300 − −200) / −200 × 100 = 50.
                    if (result["paymoney"].ToString() != "0.0000")
                        nowMonthMoney["paymoneyadd"] = (Convert.ToDecimal(nowMonthMoney["paymoney"]) - Convert.ToDecimal(result["paymoney"])) / Convert.ToDecimal(result["paymoney"]) * 100;
                    else
                        nowMonthMoney["paymoneyadd"] = nowMonthMoney.GetValue<decimal>("paymoney") == 0 ? 0 : 100;

                    if (result["paytotal"].ToString() != "0.0000")
                        nowMonthMoney["paytotaladd"] = (Convert.ToDecimal(nowMonthMoney["paytotal"]) - Convert.ToDecimal(result["paytotal"])) / Convert.ToDecimal(result["paytotal"]) * 100;
                    else
                        nowMonthMoney["paytotaladd"] = nowMonthMoney.GetValue<decimal>("paytotal") == 0 ? 0 : 100;

                    // On true the three *add keys of nowMonthMoney hold percentages; on false they
                    // keep their earlier values, which for a row from QueryMonthMoney are 0.
                    return true;
                }
                return false;
            }
        }

        //上月退款、收款金额
        public bool QueryPreSaleMonthMoney(IHashObject nowMonthMoney)
        {
            // Counterpart of QueryPreMonthMoney for the row from QueryMonthSaleMoney:
            // nowMonthMoney must hold saletotal, backmoney and backtotal.
            string sql = "";
            using (DbHelper db = AppUtils.CreateDbHelper())
            {
                sql = "select * from sysdata where profileid=@profileid and subname='period'";
                db.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObject sysdata = db.SelectFirstRow(sql);
                // Same guard as QueryPreMonthMoney: no period row, or period "1", returns false
                // without writing anything.
                if (sysdata != null && sysdata["subvalue"].ToString() != "1")
                {
                    //退款、收款---不包括预收预付
                    sql = @"select 0 saletotal ,
                                      ifnull(sum(if(dlya.vchtype in (11,45,4,26) and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%'),dlya.total,0)),0) backmoney   ,                                     
                                      ifnull(sum(if(dlya.vchtype in (11,45,26) and atype.typeId like '0000100005%' ,dlya.total,0)),0) backtotal 
                                       from dlya 
                                        join atype
                                        on dlya.atypeid=atype.id 
                                         where dlya.profileid=@profileid and (dlya.usedtype = 0 or dlya.vchtype = 4) and atype.profileid=@profileid and dlya.period =@period";
                    // Previous-period backmoney and backtotal. Here the join is inner and the
                    // usedtype/vchtype 4 filter is in WHERE, so rows that fail it are left out
                    // rather than adding 0.
                    db.AddParameter("@profileid", AppUtils.GetProfileId());
                    db.AddParameter("@period", int.Parse(sysdata["subvalue"].ToString()) - 1);
                    IHashObject result = db.SelectFirstRow(sql);

                    // Previous-period sales total, negated like the current one, so both compare
                    // in the same sign.
                    sql = @"select ifnull(-sum(total),0) total from dlysale d 
                                           where d.profileid=@profileid and 
                           period =@period";
                    db.AddParameter("@profileid", AppUtils.GetProfileId());
                    db.AddParameter("@period", int.Parse(sysdata["subvalue"].ToString()) - 1);
                    IHashObject resultPre = db.SelectSingleRow(sql);
                    // Copied so the three previous values below are read from one object.
                    result["saletotal"] = resultPre["total"];
                    // Same percentage rule as QueryPreMonthMoney, but the keys saletotaladd,
                    // backmoneyadd and backtotaladd are new on nowMonthMoney. Example: saletotal
                    // 1200 against a previous 1000 gives 20; a previous "0.0000" with a current 0
                    // gives 0.
                    if (result["saletotal"].ToString() != "0.0000")
                        nowMonthMoney["saletotaladd"] = (Convert.ToDecimal(nowMonthMoney["saletotal"]) - Convert.ToDecimal(result["saletotal"])) / Convert.ToDecimal(result["saletotal"]) * 100;
                    else
                    {
                        nowMonthMoney["saletotaladd"] = nowMonthMoney.GetValue<decimal>("saletotal") == 0 ? 0 : 100;
                    }
                    if (result["backmoney"].ToString() != "0.0000")
                        nowMonthMoney["backmoneyadd"] = (Convert.ToDecimal(nowMonthMoney["backmoney"]) - Convert.ToDecimal(result["backmoney"])) / Convert.ToDecimal(result["backmoney"]) * 100;
                    else
                    {
                        nowMonthMoney["backmoneyadd"] = nowMonthMoney.GetValue<decimal>("backmoney") == 0 ? 0 : 100;
                    }
                    if (result["backtotal"].ToString() != "0.0000")
                        nowMonthMoney["backtotaladd"] = (Convert.ToDecimal(nowMonthMoney["backtotal"]) - Convert.ToDecimal(result["backtotal"])) / Convert.ToDecimal(result["backtotal"]) * 100;
                    else
                    {
                        nowMonthMoney["backtotaladd"] = nowMonthMoney.GetValue<decimal>("backtotal") == 0 ? 0 : 100;
                    }
                    // true means all three new keys were written.
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// 查询商品库存上限报警
        /// </summary>
        public IHashObject DoQueryGoodsStockUpperAlerm()
        {
            // Counts non-deleted products whose stock quantity, summed over all their GoodsStocks
            // rows, is above WarnUp; a WarnUp of 0 is never checked. Example: WarnUp 100 with
            // stock rows of 60 and 50 gives 110, so the product counts. GROUP BY a.id makes each
            // product count at most once in the inner result.
            string sql = @" select count(*) total from (  SELECT a.id, a.WarnUp as qty_limit, a.WarnDown, 
	 SUM(IFNULL(b.Qty, 0)) AS QTY 
    FROM ptype a LEFT JOIN GoodsStocks b 
      ON a.id = b.PTypeID  and b.profileid=@profileid
  Where a.profileid=@profileid and a.deleted=0  
   GROUP BY a.id ,a.WarnUp, a.WarnDown
   HAVING SUM(IFNULL(b.Qty, 0)) > a.WarnUp and a.WarnUp<>0) as warn left join ptype on warn.id=ptype.id and ptype.profileid=@profileid ";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return this.dbHelper.SelectSingleRow(sql);
        }


        /// <summary>
        /// 查询商品库存下限报警
        /// </summary>
        /// <returns></returns>
        public IHashObject DoQueryGoodsStockLowerAlerm()
        {
            // Products with no stock row get quantity 0 through the LEFT JOIN and IFNULL, so a
            // product with WarnDown 10 and no stock counts, as does one with stock 4. A WarnDown
            // of 0 is never checked.
            string sql = @" select count(*) total from (  SELECT a.id, a.WarnUp, a.WarnDown as qty_limit, 
	 SUM(IFNULL(b.Qty, 0)) AS QTY 
    FROM ptype a LEFT JOIN GoodsStocks b 
      ON a.id = b.PTypeID and b.profileid=@profileid
  Where a.profileid=@profileid and a.deleted=0
   GROUP BY a.id,a.WarnUp, a.WarnDown
   HAVING SUM(IFNULL(b.Qty, 0)) < a.warndown and a.WarnDown<>0 ) as warn left join ptype on warn.id=ptype.id and ptype.profileid=@profileid  ";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return this.dbHelper.SelectSingleRow(sql);
        }


        /// <summary>
        /// 获取总金额和总数量
        /// </summary>
        public IHashObject QueryGoodsStockTotalMoney()
        {
            // Starts from non-deleted top-level products (leveal 1), matches every product whose
            // typeid begins with that typeid, the top-level row included, and sums their stock qty
            // and total. Without GROUP BY the result is one row for the whole profile; id is taken
            // from one of the joined rows. ifnull returns 0 for both sums when nothing matches.
            string sql = @"select a.id,ifnull(sum(c.qty), 0) qty, ifnull(sum(c.total), 0) total 
                                    from ( select id,typeid from ptype a 
                                    where  a.leveal=1 and a.deleted=0 and a.profileid=@profileid ) a 
                                     left join ptype b on b.profileid=@profileid and b.typeid like concat(a.typeid, '%') 
                                    left join goodsstocks c on c.ptypeid=b.id and c.profileid=@profileid ";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return this.dbHelper.SelectSingleRow(sql);
        }


        /// <summary>
        /// 查询本月出入库商品金额
        /// </summary>
        public IHashObject QueryGoodsInOutStock()
        {
            // Adds three current-period parts: purchase tptotal as money in, negated sales
            // costtotal as money out, and dlyother rows of the listed vchtypes, whose total goes
            // to money in when qty is positive and, negated, to money out when qty is negative.
            // Example: purchases 3000, sales cost −1800, and dlyother rows (qty 5, total 200) and
            // (qty −2, total −80) give in 3200 and out 1880. Rows without a dlyndx match drop out,
            // since d.redold is then null and fails the WHERE.
            string sql = @"select ifnull(sum(a.instockMoney),0) instockMoney,ifnull(sum(a.outstockMoney),0) outstockMoney from (
                                          select SUM( tptotal)  instockmoney, 0 outstockmoney 
                                                   from dlybuy AS b  LEFT JOIN dlyndx AS d ON d.vchcode = b.Vchcode
                                                   where d.redold = 0 and b.profileid=@profileid and b.period = (
                                                          select subvalue from sysdata where profileid=@profileid and subname='period')

                                     union

                                         select 0  instockmoney, -SUM( costtotal) outstockmoney
                                                  from dlysale AS s  LEFT JOIN dlyndx AS d ON d.vchcode = s.Vchcode
                                                   where d.redold = 0 and s.profileid=@profileid and s.period = (
                                                          select subvalue from sysdata where profileid=@profileid and subname='period')
                                   union
                                      select sum(if(t.qty>0,t.total,0)) instockMoney,-sum(if(t.qty<0,t.total,0)) outstockMoney 
                                                from dlyother as t LEFT JOIN dlyndx AS d ON d.vchcode = t.vchcode
                                                where d.redold = 0 and  t.profileid=@profileid and t.vchtype in (14,9,16,21) and t.period = (
                                                        select subvalue from sysdata where profileid=@profileid and subname='period')
                                   ) a";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return this.dbHelper.SelectSingleRow(sql);
        }

        /// <summary>
        /// 获得现金与银行账户
        /// </summary>
        public IHashObject QueryCashAccount()
        {
            // Reads balances straight from atype.total, with no period limit. cashtotal and
            // accounttotal sum every atype under the first two prefixes, while retotal and rptotal
            // take only the atype whose typeid equals the code exactly, not those below it. The
            // WHERE repeats the four conditions so no other rows are read.
            string sql = @"select ifnull(sum(if(typeid like '0000100003%',total,0)),0) cashtotal,
                                          ifnull(sum(if(typeid like '0000100004%',total,0)),0) accounttotal ,
                                          ifnull(sum(if(typeid = '0000100005',total,0)),0) retotal,
                                          ifnull(sum(if(typeid = '0000200001',total,0)),0) rptotal
                                  from atype 
                                  where profileid=@profileid and (typeid like '0000100003%' or typeid like '0000100004%' or typeid='0000100005'  or typeid ='0000200001' )";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return this.dbHelper.SelectSingleRow(sql);
        }

        /// <summary>
        /// 获得入库金额
        /// </summary>
        public IHashObject QueryInStock(int days)
        {
            // Counts and sums dlyndx records of vchtype 34 or 28 that are not drafts and have
            // redold 0, dated from days ago through today. Both bounds are ToShortDateString text,
            // which follows the current culture's date format and drops the time. Example: days 7
            // on the 15th covers the 8th through the 15th, both inclusive; days 0 covers today
            // only.
            string sql = @"select count(*) num ,ifnull(sum(total),0) total from dlyndx 
                                     where profileid=@profileid and vchtype in(34,28) and draft<>1 
                                     and redold=0  and date between @begin and @end";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.AddParameter("@begin", DateTime.Now.AddDays(-days).ToShortDateString());
            this.dbHelper.AddParameter("@end", DateTime.Now.ToShortDateString());
            return this.dbHelper.SelectSingleRow(sql);
        }

        /// <summary>
        /// 获得出库（销售）金额
        /// </summary>
        public IHashObject QueryOutStock(int days)
        {
            // Same window and filters as QueryInStock, for vchtypes 11 and 26.
            string sql = @"select count(*) num ,ifnull(sum(total),0) total 
                                      from dlyndx 
                                            where profileid=@profileid and vchtype in(11,  26) and draft<>1 and redold=0 and date between @begin and @end";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.AddParameter("@begin", DateTime.Now.AddDays(-days).ToShortDateString());
            this.dbHelper.AddParameter("@end", DateTime.Now.ToShortDateString());
            return this.dbHelper.SelectSingleRow(sql);
        }

        /// <summary>
        /// 收款/付款统计
        /// </summary>
        public IHashObject QueryPayinfo(int days)
        {
            // ap_num and ap_total count and sum vchtype 66, ar_num and ar_total vchtype 4, within
            // the same day window as QueryInStock. vchtype is compared with the text '66' and '4',
            // which MySQL converts for the comparison; ifnull keeps all four at 0 when no record
            // falls in the window.
            string sql = @"select ifnull(sum(if(vchtype='66',1,0)),0) ap_num,ifnull(sum(if(vchtype='4',1,0)),0) ar_num ,
                                 ifnull(sum(if(vchtype='66',total,0)),0) ap_total,ifnull(sum(if(vchtype='4' ,total,0)),0) ar_total 
                                         from dlyndx where profileid=@profileid  and vchtype in(66,4) and draft<>1 and redold=0   and date between @begin and @end";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.AddParameter("@begin", DateTime.Now.AddDays(-days).ToShortDateString());
            this.dbHelper.AddParameter("@end", DateTime.Now.ToShortDateString());
            return this.dbHelper.SelectSingleRow(sql);
        }

        /// <summary>
        /// 查询费用
        /// </summary>
        public IHashObject QueryMoney(int days)
        {
            // The profile id is read once and added again before each of the three statements.
            ulong profileid = AppUtils.GetProfileId();
            this.dbHelper.AddParameter("@profileid", profileid);
            // Ids of atypes under the first prefix, joined into a comma-terminated list: ids 12
            // and 15 give "12,15,".
            IHashObjectList feeType = this.dbHelper.Select("SELECT id FROM atype WHERE profileid=@profileid and typeId LIKE '0000300003%'");
            StringBuilder fee = new StringBuilder();
            foreach (HashObject item in feeType)
            {
                fee.Append(item.GetValue<string>("id") + ",");
            }

            this.dbHelper.AddParameter("@profileid", profileid);

            // Ids of atypes under the second prefix, built the same way; id 7 alone gives "7,".
            IHashObjectList otherType = this.dbHelper.Select("SELECT id FROM atype WHERE profileid=@profileid and typeId LIKE '0000400003%'");
            StringBuilder other = new StringBuilder();
            foreach (HashObject item in otherType)
            {
                other.Append(item.GetValue<string>("id") + ",");
            }

            string sql = @" SELECT IFNULL(SUM(IF(a.atypeid IN({0}),a.total,0)),0) feetotal,
                            IFNULL(SUM(IF(a.atypeid IN ({1}),a.total,0)),0) othertotal
                            FROM dlya a 
                            WHERE a.profileid=@profileid AND a.atypeid IN ({2}) 
                            AND a.date BETWEEN @begin AND  @end";
            // The lists are pasted into the SQL as literal text: {0} gets the trimmed list from
            // the second query, {1} the trimmed list from the first, and {2} the untrimmed second
            // list followed by the trimmed first, its trailing comma serving as separator. With
            // the examples above this yields IN(7), IN(12,15) and IN(7,12,15).
            sql = string.Format(sql, other.ToString().TrimEnd(','), fee.ToString().TrimEnd(','), other.ToString() + fee.ToString().TrimEnd(','));

            this.dbHelper.AddParameter("@profileid", profileid);
            // These bounds are DateTime values that keep the time of day, unlike the short-date
            // strings in QueryInStock, so @begin lies exactly days × 24 hours before now.
            this.dbHelper.AddParameter("@begin", DateTime.Now.AddDays(-days));
            this.dbHelper.AddParameter("@end", DateTime.Now);

            return dbHelper.SelectSingleRow(sql);
        }

        /// <summary>
        /// 查询用户列表
        /// </summary>
        public IHashObjectList QueryUserList()
        {
            // Lists non-deleted logins joined to their employee, with info set to '到期时间' followed
            // by expiredate as text. The inner join leaves out logins with no matching employee.
            string sql = "select employee.FullName,CONCAT('到期时间' , CAST( loginuser.expiredate as char)) AS info " +
                         " from employee  join loginuser on employee.id=loginuser.etypeid where loginuser.deleted=0 and employee.profileid=@profileid and loginuser.profileid=@profileid";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(sql);
        }

        /// <summary>
        /// Returns the five newest log rows of the profile, newest first, each with the employee's
        /// fullname and info set to '登陆' when type is 0, otherwise '退出', followed by the timestamp
        /// as text. The employee.profileid test in WHERE removes log rows without a matching
        /// employee even though the join is a LEFT JOIN.
        /// </summary>
        public IHashObjectList QueryLoginList()
        {
            string sql = @"select fullname,CONCAT(IF(log.type=0,'登陆','退出') , CAST( DATETIME AS CHAR)) AS info from log left join employee on log.etypeid=employee.id 
                                  where  log.profileid=@profileid and employee.profileid=@profileid order by datetime desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.Select(sql);
        }


        /// <summary>
        /// 获得总销售额（柱形图）
        /// </summary>
        public ChartDataSource GetChartDataSourceBySale()
        {
            // Builds a one-series chart of sales per period.
            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();
            // GetAtypeIds must return bankcondition and moneycondition; their text is pasted into
            // the IN() clauses as {0} and {1}, so it has to be valid SQL list text.
            Report.SaleDayReporHelper helper = new Narnia.Report.SaleDayReporHelper(this.dbHelper);
            IHashObject idic = helper.GetAtypeIds(AppUtils.GetProfileId());
            // One row per distinct period that has any dlya record of the listed vchtypes. mTotal
            // is the negated tpTotal sum of that period's dlysale records of vchtypes 11, 45, 89,
            // 26 and 142, rounded to 4 places, or 0 when the period has none. Rows come back
            // ordered by period.
            string sql = string.Format(@"SELECT distinct a.period AS Month1, 
                             round(IFNULL(XSTotal, 0),4) AS mTotal
                             FROM dlya a LEFT OUTER JOIN 
                             ( 
	                         SELECT da.Period,
	                         IFNULL(SUM(case when ((da.atypeid in({0}))
                              AND (da.VchType IN (34, 6, 66, 73, 28,143)))
                              then da.total else 0 end), 0) AS FKTotal,
				              IFNULL(SUM(case when (da.atypeid in ({1})) 
                              then da.total else 0 end), 0) AS FYTotal	,
				              IFNULL(SUM(case when ((da.atypeid in ({0})) 
                              AND (da.VchType IN (11, 45, 4, 89, 26,142))) 
                              then da.total else 0 end), 0) AS HKTotal 
                             FROM dlya da 
                             WHERE 1=1 and da.usedtype = 0 and vchtype IN (34, 6, 66, 73, 28,143,11, 45, 4, 89, 26,142,35,36) and profileid=@profileid GROUP BY  da.Period) FK ON a.period = FK.Period 
                             LEFT OUTER JOIN 
                             (SELECT  da.Period, - SUM(IFNULL(da.CostTotal, 0)) AS CBTotal,   
	                         - SUM(IFNULL(da.tpTotal,0)) AS XSTotal 
                             FROM dlySale da 
                             WHERE (da.VchType IN (11, 45, 89, 26,142))  and profileid=@profileid GROUP BY  da.Period) CB ON a.period = CB.Period 
                             WHERE (a.vchtype IN (11, 45, 4, 89, 26, 34, 6, 66, 73, 28,35,36,142,143)) and profileid=@profileid ORDER BY  a.period"
                                            , idic["bankcondition"].ToString(), idic["moneycondition"].ToString());

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable data = dbHelper.ExecuteSQL(sql);

            // Coordinates are added only when at most 12 rows come back. Missing months are
            // padded with 0, and labels run from 0月 to 11月 by row position, not by period value.
            if (data.Rows.Count <= 12)
            {
                for (int i = 0; i < 12; i++)
                {
                    double val = 0.0;
                    if (data.Rows.Count > i)
                    {
                        // Example: periods 3, 4 and 5 come back, so 0月 shows period 3's total, 1月
                        // period 4's, 2月 period 5's, and 3月 to 11月 show 0.
                        val = Convert.ToDouble(data.Rows[i]["mTotal"]);
                    }
                    item.AddCoordinate(i + "月", val);
                }
            }

            return ds;
        }

        /// <summary>
        /// Builds a 15-point series of daily sales ending today. The query fetches per-date totals
        /// for the last 20 days, negated, and the loop looks each of the last 15 dates up in that
        /// table.
        /// </summary>
        public ChartDataSource GetSaleTotalByDay()
        {
            ChartDataSource ds = new ChartDataSource();

            ChartItem item = ds.AddItem();

            string sql = @"SELECT -SUM(total) AS total,DATE  FROM dlysale 
                                     WHERE profileid=@profileid and date between @begin and @end 
                                        GROUP BY DATE ORDER BY DATE ASC";


            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The 20-day query window is wider than the 15 days the loop reads, so every date the
            // loop asks for lies inside it.
            dbHelper.AddParameter("@begin", DateTime.Now.AddDays(-20));
            dbHelper.AddParameter("@end", DateTime.Now);
            DataTable dt = dbHelper.ExecuteSQL(sql);

            DataRow[] drs = null;

            DateTime date = default(DateTime);
            int index = 0;
            // i runs from 14 down to 0, so points go from 14 days ago to today; index counts up
            // from 0 in the same order.
            for (int i = 14; i >= 0 ; i--)
            {
                // The filter compares the date column with the current culture's short-date text.
                // A date counts as found only when exactly one row matches; GROUP BY DATE gives at
                // most one row per date.
                drs = dt.Select(string.Format("date='{0}'", DateTime.Now.AddDays(-i).ToShortDateString()));

                if (drs.Length == 1)
                {
                    date = Convert.ToDateTime(drs[0]["date"].ToString());
                    // Only even positions get an axis label "day/month", so of 15 points the 1st,
                    // 3rd and so on to the 15th are labelled: 8 labels, the first 14 days ago and
                    // the last today. The third argument joins the #val# marker and the full short
                    // date with a <br>.
                    item.AddCoordinate(index % 2 == 0 ? string.Format("{0}/{1}", date.Day, date.Month): "", Convert.ToDouble(drs[0]["total"]),
                     string.Format("#val#<br>{0}", date.ToShortDateString()));
                }
                else
                {
                    // A day without a sales row still gets a point of 0 with the same labelling,
                    // so the series always has 15 points.
                    date = DateTime.Now.AddDays(-i);
                    item.AddCoordinate(index % 2 == 0 ? string.Format("{0}/{1}", date.Day, date.Month) : "", 0.00,
                    string.Format("#val#<br>{0}", date.ToShortDateString())); 
                }
                index++;
            }



            return ds;
        }


        /// <summary>
        /// 获得收款走势（柱形图）
        /// </summary>
        public ChartDataSource GetChartDataSourceByBackMoney()
        {
            // Per period, sums dlya totals of the listed vchtypes on the atype whose typeId equals
            // the first code exactly or starts with the second prefix; rows need usedtype 0 unless
            // vchtype is 4. The atype test in WHERE makes the LEFT JOIN act as an inner join. No
            // period filter applies, so every period in the table is grouped.
            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();
            string sql = @"SELECT
                                 (SUM((CASE WHEN atype.typeId = '0000100003'   AND VchType IN (11, 45, 4, 89, 26, 142)       THEN dlya.Total ELSE 0 END))  + 
                                 SUM((CASE WHEN atype.typeId LIKE  '0000100004%' AND VchType IN (11, 45, 4, 89, 26, 142) THEN dlya.Total ELSE 0 END))) AS BackTotal  ,dlya.period
                                FROM dlya LEFT JOIN atype 
                                ON dlya.atypeid=atype.id
                                WHERE (dlya.usedtype = 0 or VchType = 4) and dlya.profileid=@profileid AND atype.profileid=@profileid AND ( atype.typeId = '0000100003' OR atype.typeId LIKE  '0000100004%' )
                                GROUP BY dlya.period";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable data = dbHelper.ExecuteSQL(sql);

            // Unlike the other monthly charts, points are matched to period values: 1月 shows
            // period 1 and so on to 12月. A missing period shows 0 and periods outside 1 to 12 are
            // not shown. Example: rows for periods 2 and 5 give nonzero bars only at 2月 and 5月.
            DataRow[] drs = data.Select("period='1'");
            item.AddCoordinate("1月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='2'");
            item.AddCoordinate("2月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='3'");
            item.AddCoordinate("3月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='4'");
            item.AddCoordinate("4月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='5'");
            item.AddCoordinate("5月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='6'");
            item.AddCoordinate("6月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='7'");
            item.AddCoordinate("7月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='8'");
            item.AddCoordinate("8月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='9'");
            item.AddCoordinate("9月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='10'");
            item.AddCoordinate("10月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='11'");
            item.AddCoordinate("11月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            drs = data.Select("period='12'");
            item.AddCoordinate("12月", drs.Length == 1 ? Convert.ToDouble(drs[0]["BackTotal"]) : 0.0);

            return ds;
        }

        /// <summary>
        ///     毛利统计(折线图)
        /// </summary>
        public ChartDataSource GetProfitByMonth()
        {

            // Runs the same per-period query as GetChartDataSourceBySale with the same two id
            // lists, but selects FKTotal negated and gainTotal = XSTotal − CBTotal, each rounded
            // to 4 places. Example: a period whose sales sum to tpTotal −1000 and CostTotal −700
            // gets XSTotal 1000, CBTotal 700 and gainTotal 300.
            Report.SaleDayReporHelper helper = new Narnia.Report.SaleDayReporHelper(this.dbHelper);
            IHashObject dict = helper.GetAtypeIds(AppUtils.GetProfileId());
            string sql = string.Format(@"SELECT distinct a.period AS Month1, 
                             ROUND(IFNULL(-FKTotal, 0),4) AS FKTotal, ROUND(IFNULL(XSTotal-CBTotal, 0),4) AS gainTotal
                             FROM dlya a LEFT OUTER JOIN 
                             ( 
	                         SELECT da.Period,
	                         IFNULL(SUM(case when ((da.atypeid in({0}))
                              AND (da.VchType IN (34, 6, 66, 73, 28,143)))
                              then da.total else 0 end), 0) AS FKTotal,
				              IFNULL(SUM(case when (da.atypeid in ({1})) 
                              then da.total else 0 end), 0) AS FYTotal	,
				              IFNULL(SUM(case when ((da.atypeid in ({0})) 
                              AND (da.VchType IN (11, 45, 4, 89, 26,142))) 
                              then da.total else 0 end), 0) AS HKTotal 
                             FROM dlya da 
                             WHERE 1=1 and da.usedtype = 0 and vchtype IN (34, 6, 66, 73, 28,143,11, 45, 4, 89, 26,142,35,36) and profileid=@profileid GROUP BY  da.Period) FK ON a.period = FK.Period 
                             LEFT OUTER JOIN 
                             (SELECT  da.Period, - SUM(IFNULL(da.CostTotal, 0)) AS CBTotal,   
	                         - SUM(IFNULL(da.tpTotal,0)) AS XSTotal 
                             FROM dlySale da 
                             WHERE (da.VchType IN (11, 45, 89, 26,142))  and profileid=@profileid GROUP BY  da.Period) CB ON a.period = CB.Period 
                             WHERE (a.vchtype IN (11, 45, 4, 89, 26, 34, 6, 66, 73, 28,35,36,142,143)) and profileid=@profileid ORDER BY  a.period"
                                            , dict["bankcondition"].ToString(), dict["moneycondition"].ToString());

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable data = dbHelper.ExecuteSQL(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();
            // Same padding as GetChartDataSourceBySale: up to 12 rows taken by position, labelled
            // 0月 to 11月 and zero-filled; with more than 12 rows the item is returned with no
            // points. Only gainTotal is plotted.
            if (data.Rows.Count <= 12)
            {
                for (int i = 0; i < 12; i++)
                {
                    double val = 0.0;
                    if (data.Rows.Count > i)
                    {
                        val = Convert.ToDouble(data.Rows[i]["gainTotal"]);
                    }
                    item.AddCoordinate(i + "月", val);
                }
            }
            return ds;
        }



        /// <summary>
        /// 查询热销商品(本年)
        /// </summary>
        public HotDataSource QueryHotPtype()
        {
            // Negated sum of quantity over all dlysale rows of the profile; no period or date
            // filter applies.
            string sql = @"select -sum(qty) qty from dlysale where profileid=@profileid  ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObject sums = dbHelper.SelectFirstRow(sql);

            // Top five products by negated quantity; proportion is a 0.0 slot filled in below.
            // Rows whose ptype does not belong to the profile drop out, since ptype.profileid is
            // tested in WHERE.
            sql = @"select -sum(qty) qty,-sum(total) as total,0.0 proportion ,fullname from dlysale
                             left join ptype on dlysale.ptypeid=ptype.id where dlysale.profileid=@profileid 
                              and ptype.profileid=@profileid group by ptypeid  order by qty desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            // An empty text for the sum, as when there are no sales rows, is taken as 0.
            decimal total = (sums["qty"].ToString() == "" ) ? 0 : Convert.ToDecimal(sums["qty"]);
            decimal ordinaryRate = 0.0m;
            // Each share is qty / total × 100 rounded to 2 places, written back to the row for the
            // grid and added as a pie point; ordinaryRate adds up the rounded shares. Example:
            // total 1000 and quantities 400, 200, 100, 50 and 50 give 40, 20, 10, 5 and 5, so
            // ordinaryRate is 80.
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["qty"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["qty"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion"));
                }
            }
            // The remainder slice is added only when five rows came back; in the example it is 100
            // − 80 = 20. With a total of 0 no share is added, yet five rows still produce a 其它
            // slice of 100.
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            // The grid gets the same row objects, now carrying proportion, and the pie gets the
            // chart built above.
            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;
            return dataSource;
        }

        /// <summary>
        /// 查询热销商品(本月)
        /// </summary>
        public HotDataSource QueryHotPtypeMonth()
        {
            // Same as QueryHotPtype but limited to the current period in both the total and the
            // top-five query, so shares are of that period's quantity.
            string sql = @"select -sum(qty) qty from dlysale where profileid=@profileid 
                                     and period=(select subvalue from sysdata where profileid=@profileid and subname='period')";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @"select -sum(qty) qty,-sum(total) as total,0.0 proportion ,fullname from dlysale left join ptype 
                             on dlysale.ptypeid=ptype.id
                                  where dlysale.profileid=@profileid 
                                    and ptype.profileid=@profileid   and dlysale.period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        group by ptypeid  order by qty desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            // An empty sum becomes 0, which skips every share; a list of five rows then still gets
            // a 其它 slice of 100.
            decimal total = (sums["qty"].ToString() == "") ? 0 : Convert.ToDecimal(sums["qty"]);

            decimal ordinaryRate = 0;
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["qty"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["qty"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;
            return dataSource;
        }

        //周：上周的周一到周日
        public HotDataSource QueryHotPtypeWeek()
        {

            // Both queries below take beginDate and endDate from the same GetPreviousWeek result,
            // so the total and the top five cover the same range.
            PreviousWeek week = AppUtils.GetPreviousWeek();

            string sql = @"select -sum(qty) qty from dlysale where profileid=@profileid and  date between @begin and @end ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);

            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @"select -sum(qty) qty,-sum(total) as total,0.0 proportion ,fullname from dlysale
                             left join ptype on dlysale.ptypeid=ptype.id where dlysale.profileid=@profileid 
                              and ptype.profileid=@profileid and date between @begin and @end group by ptypeid  order by qty desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            // Shares follow the same rule as QueryHotPtype: rounded qty / total × 100, and a
            // remainder slice only when five rows came back.
            decimal total = (sums["qty"].ToString() == "") ? 0 : Convert.ToDecimal(sums["qty"]);
            decimal ordinaryRate = 0.0m;

            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["qty"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["qty"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion"));
                }
            }

            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;
            return dataSource;
        }

        /// <summary>
        /// 查询预收预付(本年)
        /// </summary>
        public HotDataSource QueryApPayBtype()
        {
            // Joins every non-deleted btype to the non-deleted leaf btypes (sonnum 0) with an
            // equal typeid and sums their aptotal; because the match is on equal typeid, only leaf
            // rows contribute amounts. ifnull returns 0 when nothing matches.
            string sql = @"Select ifnull(sum(b.aptotal),0) aptotal
           From  (Select * From Btype Where deleted<>1 and profileid=@profileid) a,
           (Select typeid,artotal,aptotal From btype Where deleted<>1 and sonnum=0 and profileid =@profileid) b
           Where b.typeid =a.typeid and a.profileid =@profileid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObject sums = dbHelper.SelectFirstRow(sql);

            // Top five btype ids by summed aptotal. fullname is indented by (leveal − 1) × 5 − 5
            // spaces: 5 spaces at leveal 3, 10 at leveal 4.
            sql = @" Select a.id, CONCAT(SPACE((a.leveal-1)*5-5),a.fullname) fullname,sum(b.aptotal) as total,0.0 proportion
           From  (Select * From Btype Where deleted<>1 and profileid=@profileid) a,
           (Select typeid,artotal,aptotal From btype Where deleted<>1 and sonnum=0 and profileid =@profileid) b
           Where b.typeid =a.typeid and a.profileid =@profileid  group by a.id  order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // The total comes from AppUtils.FetchValue rather than a direct conversion; shares
            // then follow the same rounding and remainder rule as the other rankings.
            decimal total = AppUtils.FetchValue<decimal>(sums, "aptotal");
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion"));
                }
            }

            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;
            return dataSource;
        }


        /// <summary>
        /// 查询预收预付(本年)
        /// </summary>
        public HotDataSource QueryArPayBtype()
        {

            // Same structure as QueryApPayBtype with artotal in place of aptotal.
            string sql = @" Select ifnull(sum(b.artotal),0) artotal
           From  (Select * From Btype Where deleted<>1 and profileid=@profileid) a,
           (Select typeid,artotal,aptotal From btype Where deleted<>1 and sonnum=0 and profileid =@profileid) b
           Where b.typeid =a.typeid and a.profileid =@profileid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @" Select a.id, CONCAT(SPACE((a.leveal-1)*5-5),a.fullname) fullname,sum(b.artotal) as total,0 proportion
           From  (Select * From Btype Where deleted<>1 and profileid=@profileid) a,
           (Select typeid,artotal,aptotal From btype Where deleted<>1 and sonnum=0 and profileid =@profileid) b
           Where b.typeid =a.typeid and a.profileid =@profileid group by a.id  order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // Converted directly; ifnull in the query keeps the value from being null, and a 0
            // total skips all shares.
            decimal total = Convert.ToDecimal(sums["artotal"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion"));
                }
            }

            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;
            return dataSource;
        }

        /// <summary>
        /// 查询热销客户(本年)
        /// </summary>
        public HotDataSource QuerySaleBtype()
        {
            // Negated sales quantity and total over all dlysale rows of the profile with no date
            // limit; only total is used as the divisor.
            string sql = @"select -sum(d.qty) qty,ifnull(-sum(total),0) total from dlysale d 
                                           where d.profileid=@profileid  ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            // Top five btypeids by negated sales total; the btype.profileid test in WHERE leaves
            // out sales whose btypeid matches no btype of the profile.
            sql = @" select -sum(d.qty) qty,-sum(total) total,b.FullName,b.id,0 proportion from dlysale d left join btype b
                                      on d.btypeid=b.id
                                           where d.profileid=@profileid and b.profileid=@profileid  group by d.btypeid order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // Example: total 2000 with row totals 500 and 300 gives shares of 25 and 15.
            decimal total = Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion"));
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }


        /// <summary>
        /// 查询热销客户(本月)
        /// </summary>
        public HotDataSource QuerySaleBtypeMonth()
        {
            // Same as QuerySaleBtype, limited to the current period in both queries.
            string sql = @"select -sum(d.qty) qty,ifnull(-sum(total),0) total from dlysale d 
                                           where d.profileid=@profileid and d.period=(select subvalue from sysdata where profileid=@profileid and subname='period') ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @"  select -sum(d.qty) qty,-sum(d.total) total,b.FullName,b.id,0 proportion from dlysale d left join btype b
                                      on d.btypeid=b.id
                                           where d.profileid=@profileid and b.profileid=@profileid
                           and d.period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                          group by d.btypeid  order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // ifnull in the totals query keeps this from being null, so it converts directly.
            decimal total =Convert.ToDecimal(sums["total"]);

            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;
            return dataSource;
        }

        /// <summary>
        /// 查询热销客户(本周)
        /// </summary>
        public HotDataSource QuerySaleBtypeWeek()
        {
            // Both queries use the range from the same GetPreviousWeek result.
            PreviousWeek week = AppUtils.GetPreviousWeek();
            string sql = @"select -sum(d.qty) qty,ifnull(-sum(total),0) total from dlysale d 
                                           where d.profileid=@profileid and  date between @begin and @end ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin",week.beginDate);
            dbHelper.AddParameter("@end",week.endDate);
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @" select -sum(d.qty) qty,-sum(total) total,b.FullName,b.id,0 proportion from dlysale d left join btype b
                                      on d.btypeid=b.id
                                           where d.profileid=@profileid and b.profileid=@profileid   and  date 
                                           between @begin and @end  group by d.btypeid order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();
            decimal ordinaryRate = 0.0m;
            // A 0 total skips every share; five rows still add a 其它 slice of 100.
            decimal total = Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }

        /// <summary>
        /// 查询热购客户(本年)
        /// </summary>
        public HotDataSource QueryBuyBtype()
        {
            // Purchase quantity and total of the profile: rows with ktypeid other than 3 add, rows
            // with ktypeid 3 subtract, and the outer query adds the two branch rows. Example:
            // 10000 from the first branch and −1500 from the second give 8500. No period or date
            // filter applies.
            string sql = @"select sum(k.qty) qty,sum(k.total) total from (
                                    select sum(d.qty) qty, sum(d.total) total,ifnull(ktypeid,0) ktypeid  from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid!=3 
                                    union

                                    select -sum(d.qty) qty, -sum(d.total) total,ifnull(ktypeid,0) ktypeid from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid=3  
                                      ) k ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            // Per btypeid, each branch sums its own rows and the outer GROUP BY adds the two
            // branch rows, so a btype with 3000 added and 500 subtracted shows 2500. The five
            // highest net totals are kept.
            sql = @"  select sum(k.qty) qty,sum(k.total) total,k.btypeid,k.fullname,k.id,0 proportion from (
                                    select sum(d.qty) qty, sum(d.total) total, d.btypeid,b.FullName,b.id from dlybuy d left join btype b
                                                                         on d.btypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid!=3 group by d.btypeid  
                                    union

                                    select -sum(d.qty) qty, -sum(d.total) total, d.btypeid,b.FullName,b.id from dlybuy d left join btype b
                                                                         on d.btypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid=3 group by d.btypeid  
                                    ) k group by btypeid order by total desc  limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // The total's text is checked for empty before conversion, since a SUM over no rows is
            // NULL.
            decimal total = sums["total"].ToString() == "" ? 0 : Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }


        /// <summary>
        /// 查询热购客户(本月)
        /// </summary>
        public HotDataSource QueryBuyBtypeMonth()
        {
            // Current-period version of QueryBuyBtype; every branch reads the period from sysdata.
            string sql = @"select sum(k.qty) qty,sum(k.total) total from (
                                    select sum(d.qty) qty, sum(d.total) total,ifnull(ktypeid,0) ktypeid from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid!=3 
                                       and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                    union

                                    select -sum(d.qty) qty, -sum(d.total) total,ifnull(ktypeid,0) ktypeid from dlybuy d 
                                                                            where d.profileid=@profileid  and ktypeid=3  
                                        and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                      ) k ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            // Same per-btype netting as QueryBuyBtype, limited to the current period in both
            // branches.
            sql = @"  select sum(k.qty) qty,sum(k.total) total,k.btypeid,k.fullname,k.id,0 proportion from (
                                    select sum(d.qty) qty, sum(d.total) total, d.btypeid,b.FullName,b.id from dlybuy d left join btype b
                                                                         on d.btypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid!=3 and
                                    period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                         group by d.btypeid  
                                           
                                    union

                                    select -sum(d.qty) qty, -sum(d.total) total, d.btypeid,b.FullName,b.id from dlybuy d left join btype b
                                                                         on d.btypeid=b.id
                                                                            where d.profileid=@profileid and b.profileid=@profileid and ktypeid=3 and
                                                period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                                  group by d.btypeid  
                                    ) k group by btypeid order by total desc  limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();
            decimal ordinaryRate = 0.0m;
            // Same empty-text guard as QueryBuyBtype.
            decimal total = sums["total"].ToString() == "" ? 0 : Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }

        /// <summary>
        /// 查询热购客户(本周)
        /// </summary>
        public HotDataSource QueryBuyBtypeWeek()
        {
            PreviousWeek week = AppUtils.GetPreviousWeek();

            // Range version of QueryBuyBtype, using the beginDate and endDate from GetPreviousWeek
            // in both branches.
            string sql = @"select sum(k.qty) qty,sum(k.total) total from (
                                    select sum(d.qty) qty, sum(d.total) total,ifnull(ktypeid,0) ktypeid  from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid!=3  and  date between @begin and @end
                                    union

                                    select -sum(d.qty) qty, -sum(d.total) total,ifnull(ktypeid,0) ktypeid from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid=3   and  date between @begin and @end
                                      ) k ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @"  select sum(k.qty) qty,sum(k.total) total,k.btypeid,k.fullname,k.id,0 proportion from (
                                    select sum(d.qty) qty, sum(d.total) total, d.btypeid,b.FullName,b.id from dlybuy d left join btype b
                                                                         on d.btypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid!=3 and  date between @begin and @end  group by d.btypeid  
                                    union

                                    select -sum(d.qty) qty, -sum(d.total) total, d.btypeid,b.FullName,b.id from dlybuy d left join btype b
                                                                         on d.btypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid=3 and  date between @begin and @end group by d.btypeid  
                                    ) k group by btypeid order by total desc  limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // Same empty-text guard; shares are total-based as in QueryBuyBtype.
            decimal total =  sums["total"].ToString() == "" ? 0 :  Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {

                    ordinaryRate +=  AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100,2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100,2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }

        /// <summary>
        /// 查询热购商品(本年)
        /// </summary>
        public HotDataSource QueryBuyPtype()
        {
            // Same add-and-subtract rule as QueryBuyBtype but summing dptotal instead of total,
            // over all products.
            string sql = @"select sum(k.qty) qty,sum(k.total) total from (
                                    select sum(d.qty) qty, sum(d.dptotal) total,ifnull(ktypeid,0) ktypeid from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid!=3 
                                    union

                                    select -sum(d.qty) qty, -sum(d.dptotal) total, ifnull(ktypeid,0) ktypeid from dlybuy d
                                                                            where d.profileid=@profileid and ktypeid=3  
                                      ) k ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            // Grouped per ptypeid and joined to ptype for the name; the five highest net dptotals
            // are kept. Example: a product with 1200 added and 200 subtracted ranks with 1000.
            sql = @" select sum(k.qty) qty,sum(k.total) total,k.ptypeid,k.fullname,k.id,0 proportion from (
                                    select sum(d.qty) qty, sum(d.dptotal) total, d.ptypeid,b.FullName,b.id from dlybuy d left join ptype b
                                                                         on d.ptypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid!=3 
                                        group by d.ptypeid  
                                    union

                                    select -sum(d.qty) qty, -sum(d.dptotal) total, d.ptypeid,b.FullName,b.id from dlybuy d left join ptype b
                                                                         on d.ptypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid=3  
                                     group by d.ptypeid  
                                    ) k group by ptypeid order by total desc  limit 5";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // An empty sum becomes 0, which skips every share.
            decimal total = sums["total"].ToString() == "" ? 0 : Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }


        /// <summary>
        /// 查询热购商品(本月)
        /// </summary>
        public HotDataSource QueryBuyPtypeMonth()
        {
            // Current-period totals of dptotal with the same sign rule.
            string sql = @"select sum(k.qty) qty,sum(k.total) total from (
                                    select sum(d.qty) qty, sum(d.dptotal) total from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid!=3 
                                      and   period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                    union

                                    select -sum(d.qty) qty, -sum(d.dptotal) total from dlybuy d
                                                                            where d.profileid=@profileid and ktypeid=3   and
                                       period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                      ) k ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            // Per-product netting of dptotal for the current period only.
            sql = @"  select sum(k.qty) qty,sum(k.total) total,k.ptypeid,k.fullname,k.id,0 proportion from (
                                    select sum(d.qty) qty, sum(d.dptotal) total, d.ptypeid,b.FullName,b.id from dlybuy d left join ptype b
                                                                         on d.ptypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid!=3 and
                                      period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        group by d.ptypeid  
                                    union

                                    select -sum(d.qty) qty, -sum(d.dptotal) total, d.ptypeid,b.FullName,b.id from dlybuy d left join ptype b
                                                                         on d.ptypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid=3  and
                                   period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                     group by d.ptypeid  
                                    ) k group by ptypeid order by total desc  limit 5";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            decimal total = sums["total"].ToString() == "" ? 0 : Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }

        /// <summary>
        /// 查询热购商品(本周)
        /// </summary>
        public HotDataSource QueryBuyPtypeWeek()
        {
            PreviousWeek week = AppUtils.GetPreviousWeek();
           
            // dptotal netting over the GetPreviousWeek range, for the total and for the
            // per-product query below.
            string sql = @"select sum(k.qty) qty,sum(k.total) total from (
                                    select sum(d.qty) qty, sum(d.dptotal) total,ifnull(ktypeid,0) ktypeid from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid!=3  and  date between @begin and @end
                                    union

                                    select -sum(d.qty) qty, -sum(d.dptotal) total, ifnull(ktypeid,0) ktypeid from dlybuy d
                                                                            where d.profileid=@profileid and ktypeid=3   and  date between @begin and @end
                                      ) k ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @" select sum(k.qty) qty,sum(k.total) total,k.ptypeid,k.fullname,k.id,0 proportion from (
                                    select sum(d.qty) qty, sum(d.dptotal) total, d.ptypeid,b.FullName,b.id from dlybuy d left join ptype b
                                                                         on d.ptypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid!=3  and  date between @begin and @end
                                        group by d.ptypeid  
                                    union

                                    select -sum(d.qty) qty, -sum(d.dptotal) total, d.ptypeid,b.FullName,b.id from dlybuy d left join ptype b
                                                                         on d.ptypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid=3   and  date between @begin and @end
                                     group by d.ptypeid  
                                    ) k group by ptypeid order by total desc  limit 5";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            decimal total = sums["total"].ToString() == "" ? 0 : Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100,2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }

        /// <summary>
        /// 查询热销商品(本年)
        /// </summary>
        public HotDataSource QueryGoodsSale()
        {

            // Totals use tptotal rather than total, negated, with no period filter; the ranking
            // below orders by the same negated tptotal.
            string sql = @"select -sum(qty) qty,-sum(tptotal) total from dlysale where profileid=@profileid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            // Shares here are of tptotal, not of quantity as in QueryHotPtype; qty is still
            // returned for the grid.
            sql = @" select -sum(tptotal) total,-sum(qty) qty,0 proportion ,fullname 
                             from dlysale left join ptype on dlysale.ptypeid=ptype.id 
                                 where dlysale.profileid=@profileid and ptype.profileid=@profileid 
                              group by ptypeid  order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // Example: total 5000 and a product with 1250 gives a share of 25.
            decimal total =sums["total"].ToString()=="" ? 0 : Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }

        /// <summary>
        /// 查询热销商品(本月)
        /// </summary>
        public HotDataSource QueryGoodsSaleMonth()
        {
            // Same as QueryGoodsSale, limited to the current period in both queries.
            string sql = @"select -sum(qty) qty,-sum(tptotal) total from dlysale where profileid=@profileid and  period=(select subvalue from sysdata where profileid=@profileid and subname='period')";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @"select -sum(tptotal) total,-sum(qty) qty,0 proportion ,fullname 
                         from dlysale left join ptype on dlysale.ptypeid=ptype.id 
                         where dlysale.profileid=@profileid and ptype.profileid=@profileid 
                          and  period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                           group by ptypeid order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem(); 

            decimal ordinaryRate = 0.0m;
            decimal total = sums["total"].ToString() == "" ? 0 : Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }

        /// <summary>
        /// 查询热销商品(本周)
        /// </summary>
        public HotDataSource QueryGoodsSaleWeek()
        {
             // Same as QueryGoodsSale over the GetPreviousWeek range in both queries.
             PreviousWeek week = AppUtils.GetPreviousWeek();
            string sql = @"select -sum(qty) qty,-sum(tptotal) total from dlysale where profileid=@profileid and  date between @begin and @end";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @" select -sum(tptotal) total,-sum(qty) qty,0 proportion ,fullname 
                             from dlysale left join ptype on dlysale.ptypeid=ptype.id 
                                 where dlysale.profileid=@profileid and ptype.profileid=@profileid and  date between @begin and @end
                              group by ptypeid  order by total desc limit 5";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            decimal total =  sums["total"].ToString() == "" ? 0 : Convert.ToDecimal(sums["total"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate +=  AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }

        /// <summary>
        /// 查询畅滞销商品排行(本年)
        /// </summary>
        public HotDataSource QueryPtypeSaleBuy()
        {
            // Per product, adds the absolute sales cost to the absolute cost of purchase rows with
            // negative qty and ktypeid above 1000, with no date limit; rate starts as the literal
            // 0.0. Products without a ptype of this profile drop out through the WHERE.
            string sql = @"select sum(total) total,ptypeid,0.0 rate,fullname from 
                                (
                                select abs(sum(costtotal)) total ,ptypeid from dlysale 

                                 where dlysale.profileid=@profileid  group by ptypeid 

                                union 

                                select abs(sum(costtotal)) total ,ptypeid from dlybuy  where profileid=@profileid and qty<0 and ktypeid>1000 group by ptypeid

                                ) k left join ptype on k.ptypeid=ptype.id where ptype.profileid=@profileid   group by ptypeid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable data = dbHelper.ExecuteSQL(sql);

            // Opening stock value per product, taken as an absolute value.
            sql = "select abs(sum(total)) total,ptypeid from inigoodsstocks where profileid=@profileid  group by ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable ini = dbHelper.ExecuteSQL(sql);

            // Current stock value per product, counting only rows with positive qty.
            sql = "select abs(sum(total)) total,ptypeid from goodsstocks where profileid=@profileid and qty>0  group by ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable now = dbHelper.ExecuteSQL(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            DataRow[] inits = null;
            DataRow[] nows = null;
            foreach (DataRow r in data.Rows)
            {
                // Lookups match the ptypeid as quoted text in a DataTable filter; a row is used
                // only when exactly one matches, and GROUP BY ptypeid gives at most one.
                inits = ini.Select(string.Format("ptypeid='{0}'", r["ptypeid"].ToString()));
                nows = now.Select(string.Format("ptypeid='{0}'", r["ptypeid"].ToString()));
                // Products with no current stock row keep the rate 0.0 from the query.
                if (nows.Length == 1)
                {
                    if (inits.Length == 1)
                    {
                        // Rate is total × 2 / (opening + current) × 100, rounded to 2 places, i.e.
                        // the total against the average of the two stock values. Example: total
                        // 300, opening 200 and current 400 give 600 / 600 × 100 = 100. A zero
                        // divisor leaves the rate at 0.0.
                        if (Convert.ToDecimal(inits[0]["total"]) + Convert.ToDecimal(nows[0]["total"]) != 0)
                            r["rate"] = AppUtils.Round(Convert.ToDecimal(r["total"]) * 2 / (Convert.ToDecimal(inits[0]["total"]) + Convert.ToDecimal(nows[0]["total"])) * 100,2);
                    }
                    else
                    {
                        // Without an opening row the divisor is the current value alone, skipped
                        // when its text is "0.0000". Example: total 300 and current 600 give 300 ×
                        // 2 / 600 × 100 = 100.
                        if (nows[0]["total"].ToString() != "0.0000")
                            r["rate"] = AppUtils.Round(Convert.ToDecimal(r["total"]) * 2 / Convert.ToDecimal(nows[0]["total"]) * 100,2);
                    }
                }
            }


            // Sorts every row by rate, highest first; the 1=1 filter keeps them all. The first
            // five go to the grid with only fullname and total, and their rates become chart
            // points; no remainder slice is added.
            DataRow[] rows = data.Select("1=1 ", "rate Desc");
            IHashObjectList list = new HashObjectList();
            for (int i = 0; i < Math.Min(5, rows.Length); i++)
            {

                list.Add(new HashObject(new string[]{
                    "fullname",
                    "total"}, new object[]{
                    rows[i]["fullname"],
                    rows[i]["total"]
                }));
                item.AddCoordinate(rows[i]["fullname"].ToString(), Convert.ToDouble(rows[i]["rate"])); 
            }

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;

        }

        /// <summary>
        /// 查询畅滞销商品排行(本月)
        /// </summary>
        public HotDataSource QueryPtypeSaleBuyMonth()
        {
            // Both branches are limited to the current period. k.vchcode comes along, from an
            // arbitrary row of each group.
            string sql = @"select sum(k.total) total,k.ptypeid,k.vchcode,fullname,0.0 rate from (
                                    select abs(sum(costtotal)) total ,ptypeid,vchcode
                                      from dlysale 
                                      where dlysale.profileid=@profileid 
                                      and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                       group by ptypeid 
                                    union

                                    select abs(sum(costtotal)) total ,ptypeid,vchcode
                                      from dlybuy  where profileid=@profileid and qty<0 and ktypeid>1000 
                                       and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                     group by ptypeid
                                    ) k left join ptype on k.ptypeid=ptype.id group by k.ptypeid  ";
            // Per-product cost for the current period, as described by the comment above the
            // query.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable data = dbHelper.ExecuteSQL(sql);

            // The current period's purchases (with ktypeid 3 rows negated), the current period's
            // sales, and the dlyother rows outside the listed vchtypes are summed per product. The
            // period filter is applied to all three parts.
            sql = @"select ifnull(sum(k.total),0) total,k.ptypeid  from (
                    select vchcode,ifnull(sum(k.total),0) total,k.ptypeid from (
                    select  vchcode,sum(d.costtotal) total ,ptypeid from dlybuy d 
				                        where d.profileid=@profileid and ktypeid!=3 
                    and period=(select subvalue from sysdata where profileid=@profileid and subname='period') group by ptypeid
                    union

                    select  vchcode,-sum(d.costtotal) total, ifnull(ptypeid,0) ptypeid  from dlybuy d 
				                        where d.profileid=@profileid  and ktypeid=3  
                    and period=(select subvalue from sysdata where profileid=@profileid and subname='period') group by ptypeid
                    ) k group by k.ptypeid
                    union
                    select vchcode,ifnull(sum(costtotal),0) total,ptypeid from dlysale where profileid=@profileid 
                    and period=(select subvalue from sysdata where profileid=@profileid and subname='period') group by ptypeid
                   union

                    select vchcode,ifnull(sum(costtotal),0) total,ptypeid from  dlyother where profileid=@profileid and  vchtype not in(25,26,27,28,30,31,50,51)
                    and period=(select subvalue from sysdata where profileid=@profileid and subname='period') group by ptypeid
                    )k group by ptypeid";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable ini = dbHelper.ExecuteSQL(sql);

            // Current stock value per product, here without the qty > 0 filter used by the other
            // two versions.
            sql = "select abs(sum(total)) total,ptypeid from goodsstocks where profileid=@profileid  group by ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable now = dbHelper.ExecuteSQL(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            DataRow[] inits = null;
            DataRow[] nows = null;
            foreach (DataRow r in data.Rows)
            {
                // Same lookup rule as QueryPtypeSaleBuy: exactly one matching row, matched by
                // ptypeid text.
                inits = ini.Select(string.Format("ptypeid='{0}'", r["ptypeid"].ToString()));
                nows = now.Select(string.Format("ptypeid='{0}'", r["ptypeid"].ToString()));
               if (nows.Length == 1)
                {
                    if (inits.Length == 1)
                    {
                        // Rate is total × 2 / (current × 2 − ini) × 100, rounded to 2 places; a
                        // zero divisor gives "0". Example: total 300, current 400 and ini 200 give
                        // 600 / 600 × 100 = 100.
                        if (Convert.ToDecimal(nows[0]["total"]) * 2 - Convert.ToDecimal(inits[0]["total"]) == 0)
                            r["rate"] = "0";
                        else
                            r["rate"] = AppUtils.Round(Convert.ToDecimal(r["total"]) * 2 / (Convert.ToDecimal(nows[0]["total"]) * 2 - Convert.ToDecimal(inits[0]["total"])) * 100, 2);
                    }
                    else
                    {
                        // Without an ini row the formula reduces to total / current × 100; e.g.
                        // total 300 and current 600 give 50. A zero current value gives "0".
                        if (Convert.ToDecimal(nows[0]["total"]) * 2 == 0)
                        {
                            r["rate"] = "0";
                        }
                        else
                        {
                            r["rate"] = AppUtils.Round(Convert.ToDecimal(r["total"]) * 2 / (Convert.ToDecimal(nows[0]["total"]) * 2) * 100, 2);
                        }
                    }
                }
            }
            // Top five by rate as in QueryPtypeSaleBuy; products without a current stock row keep
            // 0.0.
            DataRow[] rows = data.Select("1=1 ", "rate Desc");

            IHashObjectList list = new HashObjectList();
            for (int i = 0; i < Math.Min(5, rows.Length); i++)
            {

                list.Add(new HashObject(new string[]{
                    "fullname",
                    "total"}, new object[]{
                    rows[i]["fullname"],
                    rows[i]["total"]
                }));
                item.AddCoordinate(rows[i]["fullname"].ToString(), Convert.ToDouble(rows[i]["rate"])); 
            }
            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }

        /// <summary>
        /// 查询畅滞销商品排行(本周)
        /// </summary>
        public HotDataSource QueryPtypeSaleBuyWeek()
        {
            // Sales and purchase cost use the GetPreviousWeek range; the opening and current stock
            // tables are not limited by date, and the rate rule matches QueryPtypeSaleBuy.
            PreviousWeek week = AppUtils.GetPreviousWeek();
            string sql = @"select sum(total) total,ptypeid,0.0 rate,fullname from 
                                (
                                select abs(sum(costtotal)) total ,ptypeid from dlysale 

                                 where dlysale.profileid=@profileid and  date between @begin and @end  group by ptypeid 

                                union 

                                select abs(sum(costtotal)) total ,ptypeid from dlybuy  where profileid=@profileid and qty<0 and ktypeid>1000 
                                and  date between @begin and @end group by ptypeid

                                ) k left join ptype on k.ptypeid=ptype.id where ptype.profileid=@profileid   group by ptypeid ";
            dbHelper.AddParameter("@profileid",AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin",week.beginDate);
            dbHelper.AddParameter("@end",week.endDate);
            DataTable data = dbHelper.ExecuteSQL(sql);

            sql = "select abs(sum(total)) total,ptypeid from inigoodsstocks where profileid=@profileid  group by ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable ini = dbHelper.ExecuteSQL(sql);

            sql = "select abs(sum(total)) total,ptypeid from goodsstocks where profileid=@profileid and qty>0  group by ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable now = dbHelper.ExecuteSQL(sql);

            ChartDataSource ds = new ChartDataSource();
          
            ChartItem item = ds.AddItem();
        
            DataRow[] inits = null;
            DataRow[] nows = null;
            foreach (DataRow r in data.Rows)
            {
                inits = ini.Select(string.Format("ptypeid='{0}'", r["ptypeid"].ToString()));
                nows = now.Select(string.Format("ptypeid='{0}'", r["ptypeid"].ToString()));
                if (nows.Length == 1)
                {
                    if (inits.Length == 1)
                    {
                        // Example: total 150, opening 100 and current 200 give 300 / 300 × 100 =
                        // 100.
                        if (Convert.ToDecimal(inits[0]["total"]) + Convert.ToDecimal(nows[0]["total"]) != 0)
                            r["rate"] = AppUtils.Round(Convert.ToDecimal(r["total"]) * 2 / (Convert.ToDecimal(inits[0]["total"]) + Convert.ToDecimal(nows[0]["total"])) * 100, 2);
                    }
                    else
                    {
                        if (nows[0]["total"].ToString() != "0.0000")
                            r["rate"] = AppUtils.Round(Convert.ToDecimal(r["total"]) * 2 / Convert.ToDecimal(nows[0]["total"]) * 100, 2);
                    }
                }
            }
            // Sorted by rate, highest first; the first five fill the grid and the chart.
            DataRow[] rows = data.Select("1=1 ", "rate Desc");

            IHashObjectList list = new HashObjectList();
         
            
            for (int i = 0; i < Math.Min(5, rows.Length); i++)
            {

                list.Add(new HashObject(new string[]{
                    "fullname",
                    "total"}, new object[]{
                    rows[i]["fullname"],
                    rows[i]["total"]
                }));
                item.AddCoordinate(rows[i]["fullname"].ToString(), Convert.ToDouble(rows[i]["rate"])); 
            }
            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }


        /// <summary>
        /// 查询业务员收款统计
        /// </summary>
        public HotDataSource QueryEmployBackMoney()
        {
            // Per etypeid, cashtotal and accounttotal sum dlya totals of the listed vchtypes on
            // atypes under the first and second prefix; rows need usedtype 0 unless vchtype is 4.
            // The atype test sits in the ON clause, so rows with another atype join to null and
            // add 0. The outer query adds every etypeid's sums into totalmoney, with no period or
            // date filter.
            string sql = @"select ifnull(sum((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0))),0) totalmoney,e.etypeid 
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.etypeid 
                                from (select period,etypeid,total,date,atypeid ,vchtype,profileid from dlya where profileid=@profileid and vchtype in(11,45,4,89,26,142) and (usedtype = 0 or vchtype = 4) )  d left join atype a on d.atypeid=a.id  
                                and (a.typeid like '0000100003%' or a.typeid like '0000100004%')  where d.profileid=@profileid  
                                group by etypeid
                                )e ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            // Top five etypeids by total, ties ordered by usercode; an etypeid with no employee
            // row is shown as 其他. The grouping is the same as in the totals query, so the shares
            // of all etypeids would add up to 100.
            sql = @"select (ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0)) total,e.etypeid ,ifnull(employee.fullname,'其他') fullname,employee.usercode,0 proportion
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.etypeid 
                                from (select period, etypeid,total,date,atypeid ,vchtype,profileid from dlya where profileid=@profileid and (usedtype = 0 or vchtype = 4) and vchtype in(11,45,4,89,26,142) )  d left join atype a on d.atypeid=a.id  
                                and (a.typeid like '0000100003%' or a.typeid like '0000100004%')  where d.profileid=@profileid  
                                group by etypeid
                                )e left join employee on e.etypeid=employee.id  order by total desc,employee.usercode  limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // ifnull keeps totalmoney from being null, so it converts directly. Example: 600 and
            // 400 out of 2000 give shares of 30 and 20.
            decimal total = Convert.ToDecimal(sums["totalmoney"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }


        /// <summary>
        /// 查询业务员本月收款统计
        /// </summary>
        public HotDataSource QueryEmployBackMoneyMonth()
        {
            // Same as QueryEmployBackMoney, limited to the current period inside the dlya subquery
            // of both statements.
            string sql = @"select ifnull(sum((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0))),0) totalmoney,e.etypeid 
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.etypeid 
                                from (select period, etypeid,total,date,atypeid ,vchtype,profileid from dlya 
                                            where profileid=@profileid and (usedtype = 0 or vchtype = 4) and period=(select subvalue from sysdata where profileid=@profileid and subname='period') 
                                       and vchtype in(11,45,4,89,26,142)   )  d left join atype a on d.atypeid=a.id   and (a.typeid like '0000100003%' or a.typeid like '0000100004%') 
                                where d.profileid=@profileid  
                                group by etypeid
                                )e ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @"  select (ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0)) total,e.etypeid ,ifnull(employee.fullname,'其他') fullname,employee.usercode,0 proportion
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.etypeid 
                                from (select period,etypeid,total,date,atypeid ,vchtype,profileid from dlya
                               where profileid=@profileid and (usedtype = 0 or vchtype = 4) and period=(select subvalue from sysdata where profileid=@profileid and subname='period') 
                                 and vchtype in(11,45,4,89,26,142)   )  d left join atype a on d.atypeid=a.id   and (a.typeid like '0000100003%' or a.typeid like '0000100004%') 
                                where d.profileid=@profileid  
                                group by etypeid
                                )e left join employee on e.etypeid=employee.id  order by total desc,employee.usercode  limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // A 0 total skips every share; five rows still add a 其它 slice of 100.
            decimal total =  Convert.ToDecimal(sums["totalmoney"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }


        /// <summary>
        /// 查询业务员本周收款统计
        /// </summary>
        public HotDataSource QueryEmployBackMoneyWeek()
        {
            // Same as QueryEmployBackMoney over the GetPreviousWeek range, applied to the dlya
            // subquery of both statements.
            PreviousWeek week = AppUtils.GetPreviousWeek();
            string sql = @"select ifnull(sum((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0))),0) totalmoney,e.etypeid 
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.etypeid 
                                from (select period,etypeid,total,date,atypeid ,vchtype,profileid from dlya 
                                      where profileid=@profileid and (usedtype = 0 or vchtype = 4) and vchtype in(11,45,4,89,26,142) and date between @begin and @end  )  d left join atype a on d.atypeid=a.id  
                                and (a.typeid like '0000100003%' or a.typeid like '0000100004%')  where d.profileid=@profileid   
                                group by etypeid
                                )e ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @"select (ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0)) total,e.etypeid ,ifnull(employee.fullname,'其他') fullname,employee.usercode,0 proportion
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.etypeid 
                                from (select period, etypeid,total,date,atypeid ,vchtype,profileid from dlya 
                                     where profileid=@profileid and (usedtype = 0 or vchtype = 4) and vchtype in(11,45,4,89,26,142) and date between @begin and @end)  d 
                                    left join atype a on d.atypeid=a.id  
                                and (a.typeid like '0000100003%' or a.typeid like '0000100004%')  where d.profileid=@profileid  
                                group by etypeid
                                )e left join employee on e.etypeid=employee.id  order by total desc,employee.usercode  limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // Shares follow the rounding and remainder rule of the other rankings.
            decimal total =  Convert.ToDecimal(sums["totalmoney"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }

            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }

        /// <summary>
        /// 查询客户收款统计
        /// </summary>
        public HotDataSource QueryBtypeBackMoney()
        {
            // Same cash-and-account sums as QueryEmployBackMoney, grouped by btypeid instead of
            // etypeid, with no period or date filter.
            string sql = @"select ifnull(sum((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0))),0) totalmoney,e.btypeid 
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.btypeid 
                                from (select period,btypeid,total,date,atypeid ,vchtype,profileid from dlya where profileid=@profileid and (usedtype = 0 or vchtype = 4) and vchtype in(11,45,4,89,26,142)  )  d
                               left join atype a on d.atypeid=a.id    and (a.typeid like '0000100003%' or a.typeid like '0000100004%')
                                where d.profileid=@profileid  
                                group by btypeid
                                )e ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);
            // fullname comes from btype with no fallback text, unlike the 其他 used for a missing
            // employee.
            sql = @"  select ifnull((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0)),0) total,e.btypeid ,btype.fullname,0 proportion
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.btypeid 
                                from (select period,btypeid,total,date,atypeid ,vchtype,profileid from dlya
                               where profileid=@profileid and (usedtype = 0 or vchtype = 4) and vchtype in(11,45,4,89,26,142)  )  d left join atype a on d.atypeid=a.id  
                                and (a.typeid like '0000100003%' or a.typeid like '0000100004%') where d.profileid=@profileid  
                                group by btypeid
                                )e left join btype on e.btypeid=btype.id  order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // Example: total 4000 with row totals 1000 and 600 gives shares of 25 and 15.
            decimal total = Convert.ToDecimal(sums["totalmoney"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }


        /// <summary>
        /// 查询客户本月收款统计
        /// </summary>
        public HotDataSource QueryBtypeBackMoneyMonth()
        {
            // Same as QueryBtypeBackMoney, limited to the current period inside the dlya subquery
            // of both statements.
            string sql = @"select ifnull(sum((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0))),0) totalmoney,e.btypeid 
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.btypeid 
                                from (select period,btypeid,total,date,atypeid ,vchtype,profileid from dlya
                                 where profileid=@profileid and (usedtype = 0 or vchtype = 4) and  period=(select subvalue from sysdata where profileid=@profileid and subname='period') 
                               and vchtype in(11,45,4,89,26,142)   )  d left join atype a on d.atypeid=a.id   and (a.typeid like '0000100003%' or a.typeid like '0000100004%')
                                where d.profileid=@profileid  
                                group by btypeid
                                )e ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @" select ifnull((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0)),0) total,e.btypeid ,btype.fullname,0 proportion
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.btypeid 
                                from (select period,btypeid,total,date,atypeid ,vchtype,profileid from dlya 
                               where profileid=@profileid and (usedtype = 0 or vchtype = 4) and period=(select subvalue from sysdata where profileid=@profileid and subname='period') 
                              and vchtype in(11,45,4,89,26,142)   )  d left join atype a on d.atypeid=a.id   and (a.typeid like '0000100003%' or a.typeid like '0000100004%')
                                where d.profileid=@profileid  
                                group by btypeid
                                )e left join btype on e.btypeid=btype.id  order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);

            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();

            decimal ordinaryRate = 0.0m;
            // A 0 total skips every share; five rows still add a 其它 slice of 100.
            decimal total = Convert.ToDecimal(sums["totalmoney"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);

                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);

            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }


        /// <summary>
        /// 查询客户本周收款统计
        /// </summary>
        public HotDataSource QueryBtypeBackMoneyWeek()
        {
           
            PreviousWeek week = AppUtils.GetPreviousWeek();
                // Same as QueryBtypeBackMoney over the GetPreviousWeek range, applied to the dlya
                // subquery of both statements.
                string sql = @"select ifnull(sum((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0))),0) totalmoney,e.btypeid 
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.btypeid 
                                from (select period,btypeid,total,date,atypeid ,vchtype,profileid from dlya 
                                     where profileid=@profileid and (usedtype = 0 or vchtype = 4) and vchtype in(11,45,4,89,26,142) and date between @begin and @end  )  d
                               left join atype a on d.atypeid=a.id    and (a.typeid like '0000100003%' or a.typeid like '0000100004%')
                                where d.profileid=@profileid  
                                group by btypeid
                                )e ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);
            IHashObject sums = dbHelper.SelectFirstRow(sql);

            sql = @"  select ifnull((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0)),0) total,e.btypeid ,btype.fullname,0 proportion
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.btypeid 
                                from (select period,btypeid,total,date,atypeid ,vchtype,profileid from dlya
                               where (usedtype = 0 or vchtype = 4) and profileid=@profileid and vchtype in(11,45,4,89,26,142) and date between @begin and @end )  d left join atype a on d.atypeid=a.id  
                                and (a.typeid like '0000100003%' or a.typeid like '0000100004%') where d.profileid=@profileid  
                                group by btypeid
                                )e left join btype on e.btypeid=btype.id  order by total desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", week.beginDate);
            dbHelper.AddParameter("@end", week.endDate);
            IHashObjectList list = dbHelper.Select(sql);
            ChartDataSource ds = new ChartDataSource();
            ChartItem item = ds.AddItem();
            
            decimal ordinaryRate = 0.0m;
            // ifnull keeps totalmoney from being null; shares are rounded to 2 places and summed
            // for the remainder slice.
            decimal total = Convert.ToDecimal(sums["totalmoney"]);
            foreach (HashObject row in list)
            {
                if (total != 0)
                {
                    ordinaryRate += AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["total"]) / total * 100, 2);

                    item.AddCoordinate(row.GetValue<string>("fullname"), row.GetValue<double>("proportion")); 
                }
            }
            if (list.Count >= 5)
                item.AddCoordinate("其它", 100 - ordinaryRate);
            HotDataSource dataSource = new HotDataSource();
            dataSource.gridDataSource = list;
            dataSource.pieDataSource = ds;

            return dataSource;
        }



    }
}
