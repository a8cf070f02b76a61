/*
 * Computes sales-panel statistics for the current profile: recent and current-period sales totals,
 * comparisons with the previous period or the same period of the previous profile, and top-five
 * lists of customers, receivables and products with each row's share of a grand total. Most
 * methods use the DbHelper given to the constructor and add @profileid from
 * AppUtils.GetProfileId() before each query. The two comparison methods open their own helpers.
 * They take the hash built by QueryMonthMoney, read its saletotal, backmoney and backtotal keys
 * (and period for the year comparison), and write *add keys back into it.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Web;
using Aspose.Excel;

namespace Narnia.adminNavigator
{
    public class leftSalePanellHelper
    {
        /// <summary>
        /// Shared helper passed in by the caller; no method here disposes it, so the caller
        /// controls its lifetime.
        /// </summary>
        private DbHelper dbHelper;
        public leftSalePanellHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        // 近期销售统计数据
        public IHashObject QueryOutStock(int days)
        {
            // Counts and sums dlyndx rows with vchtype 11 or 26, draft not 1 and redword 0, dated
            // within the window; ifnull turns an empty set's null sum into 0, and count(*) already
            // gives 0.
            string sql = @"select count(*) num ,ifnull(sum(total),0) total 
                                      from dlyndx 
                                            where profileid=@profileid and vchtype in(11,  26) and draft<>1 and redword=0 and date between @begin and @end";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The window is measured from the current time, not midnight: days = 7 at 15:00 starts
            // at 15:00 seven days earlier.
            dbHelper.AddParameter("@begin", DateTime.Now.AddDays(-days));
            dbHelper.AddParameter("@end", DateTime.Now);
            return dbHelper.SelectSingleRow(sql);
        }
        public IHashObject QueryMonthMoney()
        {
            // Returns one row of current-period dlya sums, with the period read from the sysdata
            // row named 'period'. backmoney and backtotal are conditional sums chosen by vchtype
            // and account typeId prefix, and saletotal is a 0 placeholder replaced below. The
            // period column is returned for QueryPreYearMoney; with no dlya rows the aggregates
            // still yield one row, but period comes back null.
            string sql = @"select 0 saletotal , 
                                ifnull(sum(if(dlya.vchtype in (11,45,4,26) and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%'), dlya.total,0)),0) backmoney , 
                               ifnull(sum(if(dlya.vchtype in (11,45,26) and atype.typeId like '0000100005%' ,dlya.total,0)),0) backtotal, dlya.period 
                                 from (select * from dlya where profileid=@profileid and 
                                 period =(select subvalue from sysdata where profileid=@profileid and subname='period')) dlya 
                            left join (select * from atype where profileid=@profileid) atype
                            on dlya.atypeid=atype.id ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", DateTime.Today.AddDays(-DateTime.Today.Day));
            dbHelper.AddParameter("@end", DateTime.Now);
            IHashObject monthMoney = dbHelper.SelectSingleRow(sql);
            // Period sales come from dlysale with the sum negated, so stored totals of -300 and
            // -200 give 500.
            sql = @"select ifnull(-sum(total),0) total from dlysale d 
                                           where d.profileid=@profileid and 
                           period =(select subvalue from sysdata where profileid=@profileid and subname='period')";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject saletotal = dbHelper.SelectSingleRow(sql);
            monthMoney["saletotal"] = saletotal["total"];//本月销售
            return monthMoney;
        }
        // 上一年同期数据
        public bool QueryPreYearMoney(IHashObject nowMonthMoney)
        {
            string sql = "";
            // A master-database helper, which hides the field of the same name, finds the
            // company's profile row that has no endDate; its prevprofileid selects the profile to
            // compare against.
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                sql = "select * from profile where companyid =@id and endDate is null";
                dbHelper.AddParameter("@id", AppUtils.CurrentSession["CompanyId"]);
                IHashObject profileMod = dbHelper.SelectFirstRow(sql);
                // Returns false and writes nothing when no such profile row exists or
                // prevprofileid parses to 0.
                if (profileMod != null && DbHelper.ParseCuid(profileMod["prevprofileid"]) != 0)
                {
                    sql = @"select ifnull(sum(if(dlya.vchtype in(11,45,26) and atype.typeId like '0000300001%',dlya.total,0)),0) saletotal ,
                                      ifnull(sum(if(dlya.vchtype in (11,45,4,26) and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%'),dlya.total,0)),0) backmoney   ,                                     
                                      ifnull(sum(if(dlya.vchtype in (11,45,26) and atype.typeId like '0000100005%' ,dlya.total,0)),0) backtotal 
                                       from dlya 
                                        join atype
                                        on dlya.atypeid=atype.id 
                                         where dlya.profileid=@profileid and atype.profileid=@profileid and dlya.period =@period";
                    // A helper opened for prevprofileid runs both queries against that profile's
                    // data for the same period number as the current one.
                    using (DbHelper dbHelperPrev = AppUtils.CreateDbHelper(AppUtils.FetchValue<ulong>(profileMod, "prevprofileid")))
                    {
                        dbHelperPrev.AddParameter("@profileid", AppUtils.FetchValue<ulong>(profileMod, "prevprofileid"));
                        // An empty period is read from the current profile's sysdata.
                        string period = nowMonthMoney["period"].ToString();
                        if (period == "")
                            period = AppUtils.GetSysData(this.dbHelper, "period", "1", AppUtils.GetProfileId());
                        dbHelperPrev.AddParameter("@period", period);
                        IHashObject pre = dbHelperPrev.SelectFirstRow(sql);
                        sql = @"select ifnull(-sum(total),0) total from dlysale d 
                                           where d.profileid=@profileid and 
                           period =@period";
                        dbHelperPrev.AddParameter("@profileid", AppUtils.FetchValue<ulong>(profileMod, "prevprofileid"));
                        dbHelperPrev.AddParameter("@period", period);
                        IHashObject preSale = dbHelperPrev.SelectSingleRow(sql);
                        pre["saletotal"] = preSale["total"];
                        // These are plain differences, not the ratios QueryPreMonthMoney produces:
                        // now 500 against 300 before gives saletotaladd 200, and a drop gives a
                        // negative value.
                        nowMonthMoney["saletotaladd"] = Convert.ToDecimal(nowMonthMoney["saletotal"]) - Convert.ToDecimal(pre["saletotal"]);
                        nowMonthMoney["backmoneyadd"] = Convert.ToDecimal(nowMonthMoney["backmoney"]) - Convert.ToDecimal(pre["backmoney"]);
                        nowMonthMoney["backtotaladd"] = Convert.ToDecimal(nowMonthMoney["backtotal"]) - Convert.ToDecimal(pre["backtotal"]);
                    }
                    return true;
                }
                else
                    return false;
            }

        }
        //上月数据
        public bool QueryPreMonthMoney(IHashObject nowMonthMoney)
        {
            string sql = "";
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                sql = "select * from sysdata where profileid=@profileid and subname='period'";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObject periodMod = dbHelper.SelectFirstRow(sql);
                // Returns false, leaving nowMonthMoney unchanged, when there is no period row or
                // the period is "1"; otherwise period 5 is compared with period 4.
                if (periodMod != null && periodMod["subvalue"].ToString() != "1")
                {
                    // Same sums as QueryMonthMoney but for the previous period number; saletotal
                    // is a placeholder overwritten with the dlysale total below.
                    sql = @"select 0 saletotal ,
                                      ifnull(sum(if(dlya.vchtype in (11,45,4,26) and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%'),dlya.total,0)),0) backmoney   ,                                     
                                      ifnull(sum(if(dlya.vchtype in (11,45,26) and atype.typeId like '0000100005%' ,dlya.total,0)),0) backtotal 
                                       from dlya 
                                        join atype
                                        on dlya.atypeid=atype.id 
                                         where dlya.profileid=@profileid and atype.profileid=@profileid and dlya.period =@period";
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@period", int.Parse(periodMod["subvalue"].ToString()) - 1);
                    IHashObject pre = dbHelper.SelectFirstRow(sql);
                    sql = @"select ifnull(-sum(total),0) total from dlysale d 
                                           where d.profileid=@profileid and 
                           period =@period";
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@period", int.Parse(periodMod["subvalue"].ToString()) - 1);
                    IHashObject saletotal = dbHelper.SelectSingleRow(sql);
                    pre["saletotal"] = saletotal["total"];
                    //当上个月总值为0的时候是没有计算上升幅度的。
                    if (pre["saletotal"].ToString() != "0.0000")
                        nowMonthMoney["saletotaladd"] = (Convert.ToDecimal(nowMonthMoney["saletotal"]) - Convert.ToDecimal(pre["saletotal"])) / Convert.ToDecimal(pre["saletotal"]);
                    // Each *add value is a fraction, not a percentage: now 150 against 100 before
                    // gives (150 - 100) / 100 = 0.5. The zero test compares the printed
                    // four-decimal text, so a key is skipped only when the previous value prints
                    // as "0.0000".
                    if (pre["backmoney"].ToString() != "0.0000")
                        nowMonthMoney["backmoneyadd"] = (Convert.ToDecimal(nowMonthMoney["backmoney"]) - Convert.ToDecimal(pre["backmoney"])) / Convert.ToDecimal(pre["backmoney"]);
                    if (pre["backtotal"].ToString() != "0.0000")
                        nowMonthMoney["backtotaladd"] = (Convert.ToDecimal(nowMonthMoney["backtotal"]) - Convert.ToDecimal(pre["backtotal"])) / Convert.ToDecimal(pre["backtotal"]);
                    return true;
                }
                else
                    return false;
            }

        }
        // 本家单位销售分布
        public IHashObjectList QuerySaleBtype()
        {
            // Grand total over all of the profile's dlysale rows; it is used only as the
            // denominator for proportion.
            string sql = @"select -sum(d.qty) qty,ifnull(-sum(total),0) total from dlysale d 
                                           where d.profileid=@profileid  ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject b = dbHelper.SelectFirstRow(sql);

            // Top five customers by negated sales total; proportion is selected as 0 and filled in
            // below.
            sql = @" select -sum(d.qty) qty,-sum(total) total,b.FullName,b.id,0 proportion from dlysale d left join btype b
                                      on d.btypeid=b.id
                                           where d.profileid=@profileid and b.profileid=@profileid  group by d.btypeid order by total desc limit 5";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            decimal total = Convert.ToDecimal(b["total"]);

            foreach (HashObject h in list)
            {
                // A zero grand total leaves every proportion at 0 instead of dividing by zero;
                // otherwise 250 out of 1000 gives AppUtils.Round(25, 2) = 25.
                if(total!=0)
                    h["proportion"] = AppUtils.Round(Convert.ToDecimal(h["total"]) / total * 100, 2);
            }

            return list;
        }
        // 本月客户销售分布
        public IHashObjectList QuerySaleBtypeMonth()
        {
            // Both queries in this method filter on the sysdata period, so each share is taken of
            // that period's total rather than the all-time one.
            string sql = @"select -sum(d.qty) qty,ifnull(-sum(total),0) total from dlysale d 
                                           where d.profileid=@profileid and d.period=(select subvalue from sysdata where profileid=@profileid and subname='period') ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject b = dbHelper.SelectFirstRow(sql);

            sql = @"  select -sum(d.qty) qty,-sum(d.total) total,b.FullName,b.id,0 proportion from dlysale d left join btype b
                                      on d.btypeid=b.id
                                           where d.profileid=@profileid and b.profileid=@profileid
                           and d.period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                          group by d.btypeid  order by total desc limit 5";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            decimal total = Convert.ToDecimal(b["total"]);

            foreach (HashObject h in list)
            {
                if (total != 0)
                    h["proportion"] = AppUtils.Round(Convert.ToDecimal(h["total"]) / total * 100, 2);
            }

            return list;
        }
        // 本家单位应收账款分布
        public IHashObjectList QueryPayBtype()
        {
            // Grand receivable total: each non-deleted Btype row is paired with the non-deleted
            // rows that have sonnum = 0 and the same typeid, and their artotal is summed.
            string sql = @" Select ifnull(sum(b.artotal),0) artotal
           From  (Select * From Btype Where deleted<>1 and profileid=@profileid) a,
           (Select typeid,artotal,aptotal From btype Where deleted<>1 and sonnum=0 and profileid =@profileid) b
           Where b.typeid =a.typeid and a.profileid =@profileid ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObject a = dbHelper.SelectFirstRow(sql);


            // The name is indented by (leveal - 1) * 5 - 5 spaces, so leveal 3 gets 5 spaces and
            // leveal 2 gets none. Rows are grouped per a.id and the five largest artotal sums are
            // kept.
            sql = @" Select a.id, CONCAT(SPACE((a.leveal-1)*5-5),a.fullname) fullname,sum(b.artotal) as artotal,sum(b.aptotal) aptotal,0 proportion
           From  (Select * From Btype Where deleted<>1 and profileid=@profileid) a,
           (Select typeid,artotal,aptotal From btype Where deleted<>1 and sonnum=0 and profileid =@profileid) b
           Where b.typeid =a.typeid and a.profileid =@profileid group by a.id  order by artotal desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);
            decimal total = Convert.ToDecimal(a["artotal"]);
            foreach (HashObject h in list)
            {
                if (total != 0)
                    h["proportion"] = AppUtils.Round(Convert.ToDecimal(h["artotal"]) / total * 100, 2);
            }

            return list;
        }

        // 本月本家单位应收账款分布
        public IHashObjectList QueryPayBtypeMonth()
        {
            // Computes, per customer in the current period, negated sales minus receipts from dlya
            // rows with vchtype 11, 45, 4 or 26 on accounts whose typeId is '0000100003' or starts
            // with '0000100004'. Here each side is taken as an absolute value before subtracting,
            // so sales 1000 and receipts 400 give 600.
            string sql = @" select ifnull(sum(k.artotal),0) artotal from ( select a.btypeid ,(abs(total)-abs(ifnull(arytotal,0))) artotal from (
                                        select -sum(total) total,btypeid from dlysale where profileid=@profileid 
                                        and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        group by btypeid
                                        ) a left join 
                                        (
                                        select sum(if(dlya.vchtype in (11,45,4,26),dlya.total,0)) arytotal,dlya.btypeid from dlya left join atype 
                                        on dlya.atypeid=atype.id 
                                        where dlya.profileid=@profileid and atype.profileid=@profileid 
                                        and dlya.period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        and (atype.typeId='0000100003' or atype.typeId like '0000100004%')
                                        group by dlya.btypeid) b
                                        on a.btypeid=b.btypeid  ) k order by artotal ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObject a = dbHelper.SelectFirstRow(sql);


            // This query uses the signed difference and lists only customers with artotal > 0,
            // while the denominator above sums every customer's difference, so the listed shares
            // need not add up to 100.
            sql = @"select * from ( select a.btypeid ,(total-ifnull(arytotal,0)) artotal,0 proportion,fullname from (
                                        select -sum(total) total,btypeid from dlysale where profileid=@profileid 
                                        and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        group by btypeid
                                        ) a left join 
                                        (
                                        select sum(if(dlya.vchtype in (11,45,4,26),dlya.total,0)) arytotal,dlya.btypeid from dlya left join atype 
                                        on dlya.atypeid=atype.id 
                                        where dlya.profileid=@profileid and atype.profileid=@profileid 
                                        and dlya.period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        and (atype.typeId='0000100003' or atype.typeId like '0000100004%')
                                        group by dlya.btypeid) b
                                        on a.btypeid=b.btypeid left join btype on a.btypeid=btype.id where btype.profileid=@profileid ) k where k.artotal>0 order by artotal desc limit 5";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);
            decimal total = Convert.ToDecimal(a["artotal"]);
            foreach (HashObject h in list)
            {
                // Unlike the other methods, proportion is not passed through AppUtils.Round, so
                // 600 out of 1800 keeps full decimal precision instead of 33.33.
                if (total != 0)
                    h["proportion"] = Convert.ToDecimal(h["artotal"]) / total * 100;
            }

            return list;
        }

        //该账户下未付金额
        public IHashObject QueryArtotal()
        {
            // Reads the total of the profile's atype row whose typeid is exactly '0000100005'.
            string sql = @"select total from atype where typeid='0000100005' and profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectFirstRow(sql);
        }

        // 历年热销产品
        public IHashObjectList QueryHotPtype()
        {
            // Grand quantity over all the profile's sales; with no rows the negated sum is null.
            string sql = @"select -sum(qty) qty from dlysale where profileid=@profileid  ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject b = dbHelper.SelectFirstRow(sql);

            // Top five products by negated quantity, grouped per ptypeid, with fullname taken from
            // the ptype join.
            sql = @"select -sum(qty) qty,0 proportion ,fullname from dlysale
                             left join ptype on dlysale.ptypeid=ptype.id where dlysale.profileid=@profileid 
                              and ptype.profileid=@profileid group by ptypeid  order by qty desc limit 5";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            // DBNull prints as an empty string, so an empty sales table gives total 0 and all
            // proportions stay 0 rather than reaching Convert.ToDecimal on a null.
            decimal total = b["qty"].ToString() == "" ? 0 : Convert.ToDecimal(b["qty"]);

            foreach (HashObject h in list)
            {
                if (total != 0)
                    h["proportion"] = AppUtils.Round(Convert.ToDecimal(h["qty"]) / (total) * 100, 2);
            }

            return list;
        }
        //  本月热销产品
        public IHashObjectList QueryHotPtypeMonth()
        {
            // Same as QueryHotPtype, but both the grand quantity and the top-five list are limited
            // to the current sysdata period.
            string sql = @"select -sum(qty) qty from dlysale where profileid=@profileid 
                                     and period=(select subvalue from sysdata where profileid=@profileid and subname='period')";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject b = dbHelper.SelectFirstRow(sql);

            sql = @"select -sum(qty) qty,0 proportion ,fullname from dlysale left join ptype 
                             on dlysale.ptypeid=ptype.id
                                  where dlysale.profileid=@profileid 
                                    and ptype.profileid=@profileid   and dlysale.period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        group by ptypeid  order by qty desc limit 5";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObjectList list = dbHelper.Select(sql);

            // A period with no sales yields an empty qty text, which becomes 0 here and leaves the
            // proportions at 0.
            decimal total = b["qty"].ToString()==""?0:Convert.ToDecimal(b["qty"]);

            foreach (HashObject h in list)
            {
                if (total != 0)
                    h["proportion"] = AppUtils.Round(Convert.ToDecimal(h["qty"]) / (total) * 100, 2);
            }

            return list;
        }
        
    }

}
