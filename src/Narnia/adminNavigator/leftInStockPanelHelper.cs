/*
 * Builds dashboard figures on purchasing and payments for the current profile. Each method runs
 * parameterized SQL against the profile's dlya, dlyndx, dlybuy, atype, btype and sysdata tables
 * and returns a scalar, a row or a short list. Methods that use the shared DbHelper bind
 * @profileid from AppUtils.GetProfileId before each of their statements. The month figures need a
 * fixed order: QueryMonthMoney builds a row for the current period with zeroed *add columns, and
 * QueryPreYearMoney or QueryPreMonthMoney then fill those columns in place by comparing against
 * the previous profile or the previous period. The supplier methods each return at most five rows,
 * with a proportion column worked out in C# from a separate total query.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.adminNavigator {
    public class leftInStockPanelHelper {
        /// <summary>
        /// Shared helper for the current profile's database, with parameters added right before
        /// each query runs. QueryPreYearMoney and QueryPreMonthMoney open their own helpers, and
        /// QueryPreYearMoney touches this one only for its period fallback.
        /// </summary>
        private DbHelper dbHelper;

        public leftInStockPanelHelper(DbHelper dbHelper) {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// The date window runs from now minus days to now, and the result is formatted with at most
        /// four decimals and no trailing zeros. For example, 12.5000 becomes "12.5".
        /// </summary>
        public string QueryPayTotal(int days) {
            // Sums dlya totals in the window for the listed vchtypes whose account is the atype
            // row with typeId '0000200001' in this profile; ifnull makes the query yield 0 rather
            // than NULL when no row matches.
            string sql = @"select ifnull(sum(dlya.total),0) total from dlya 
                            where profileid=@profileid and 
                               date between @begin and @end and 
                               vchtype in (34,6,66) and 
                               atypeid=(select id from atype where profileid=@profileid and typeId='0000200001')";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Begin and end come from two separate reads of DateTime.Now and keep the time of day,
            // so days = 7 at 15:00 covers from 15:00 seven days ago until now, and days = 0 gives
            // an almost empty window.
            this.dbHelper.AddParameter("@begin", System.DateTime.Now.AddDays(-days));
            this.dbHelper.AddParameter("@end", System.DateTime.Now);
            return Convert.ToDecimal(this.dbHelper.ExecuteScalerSQL(sql)).ToString("0.####");
        }

        public IHashObject QueryInStock(int days) {
            // Counts and sums dlyndx rows of vchtypes 34 and 28 in the window, leaving out rows
            // with draft = 1 or a nonzero redword; the single row carries num and total, with
            // total 0 instead of NULL when nothing matches.
            string sql = @"select count(*) num ,ifnull(sum(total),0) total from dlyndx 
                                     where profileid=@profileid and vchtype in(34,28) and draft<>1 
                                     and redword=0  and date between @begin and @end";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.AddParameter("@begin", System.DateTime.Now.AddDays(-days));
            this.dbHelper.AddParameter("@end", System.DateTime.Now);
            return this.dbHelper.SelectSingleRow(sql);
        }

        public IHashObject QueryInStockQty(int days) {
            // Net quantity from dlybuy rows in the window: vchtype 28 quantities are subtracted
            // and vchtype 34 ones added, so 10 units on a 34 row and 3 on a 28 row give qty 7.
            string sql = @"select ifnull(sum(if(vchtype=28,-qty,qty)),0) qty from dlybuy 
                                         where profileid=@profileid and vchtype  in(34,28) 
                                     and date between @begin and @end";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            this.dbHelper.AddParameter("@begin", System.DateTime.Now.AddDays(-days));
            this.dbHelper.AddParameter("@end", System.DateTime.Now);
            return this.dbHelper.SelectSingleRow(sql);
        }

        public IHashObject QueryMonthMoney() {
            // Aggregates the current period's dlya rows, with the period read from the sysdata row
            // whose subname is 'period'. paymoney is the negated sum over accounts whose typeId
            // starts with '0000100003' or '0000100004', and paytotal is the sum over accounts
            // starting with '0000200001', both for the same four vchtypes. buytotal and the three
            // *add columns are literal 0 placeholders that later code overwrites.
            string sql = @"select 0 buytotal,0 buytotaladd,
                                      -(ifnull(sum(if(dlya.vchtype in (34,6,66,28) and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%'),dlya.total,0)),0)) paymoney   ,    0 paymoneyadd,                                   
                                       ifnull(sum(if(dlya.vchtype in (34,6,66,28) and atype.typeId like '0000200001%' ,dlya.total,0)),0) paytotal  ,0 paytotaladd  ,dlya.period
                                       from (select * from dlya where profileid=@profileid and period =(select subvalue from sysdata where profileid=@profileid and subname='period')) dlya 
                                        left join (select * from atype where profileid=@profileid ) atype
                                        on dlya.atypeid=atype.id ";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // All filtered rows share one period, so the ungrouped period column echoes it; when
            // the period has no dlya rows it has no value, which QueryPreYearMoney checks for.
            IHashObject nowMonthMoney = this.dbHelper.SelectSingleRow(sql);
            // Net purchase total for the current period: dlybuy totals with ktypeid above 1000
            // count as positive, those with ktypeid 3 as negative, and the outer query adds both
            // branches, so 800 and 150 give 650. Other ktypeid values are ignored.
            sql = @"select ifnull(sum(total),0) total  from ( select etypeid,sum(total) total
                        from dlybuy where  profileid = @profileid  and ktypeid>1000 
                        and period=(select subvalue from sysdata where profileid=@profileid  and subname='period')

                        union 
                         
                        select etypeid,-sum(total) total
                        from dlybuy where  profileid = @profileid  and ktypeid=3
                        and period=(select subvalue from sysdata where profileid=@profileid  and subname='period')

                        ) k  ";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject payTotal = this.dbHelper.SelectSingleRow(sql);
            // Replaces the buytotal placeholder from the first query with this net figure; the
            // *add columns stay 0 until a comparison method fills them.
            nowMonthMoney["buytotal"] = payTotal["total"];
            return nowMonthMoney;
        }

        /// <summary>
        /// Expects nowMonthMoney as returned by QueryMonthMoney, with period, buytotal, paymoney
        /// and paytotal set, and writes the three *add columns into it in place.
        /// </summary>
        public bool QueryPreYearMoney(IHashObject nowMonthMoney) {
            string sql = "";
            // This local helper is on the master database and shadows the field, so inside the
            // block the current profile's helper is reached only as this.dbHelper.
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper()) {
                // Finds the company's profile with no endDate, using CompanyId from the current
                // session; if there is no such row or its prevprofileid is empty, the method
                // returns false and leaves nowMonthMoney untouched.
                sql = @"select * from profile where companyid =@id and endDate is null";
                dbHelper.AddParameter("@id", AppUtils.CurrentSession["CompanyId"]);
                IHashObject profile = dbHelper.SelectFirstRow(sql);
                if (profile != null && profile["prevprofileid"].ToString() != "") {
                    // Same paymoney and paytotal sums as QueryMonthMoney, but run against the
                    // previous profile for a given period; the inner join keeps only dlya rows
                    // whose account exists in atype.
                    sql = @"select 0  buytotal,
                                      -(ifnull(sum(if(dlya.vchtype in (34,6,66,28) and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%'),dlya.total,0)),0)) paymoney   ,                                       
                                       ifnull(sum(if(dlya.vchtype in (34,6,66,28) and atype.typeId like '0000200001%' ,dlya.total,0)),0) paytotal   
                                       from dlya 
                                        join atype
                                        on dlya.atypeid=atype.id 
                                         where dlya.profileid=@profileid and atype.profileid=@profileid and dlya.period =@period";
                    // The previous profile gets its own helper, keyed by prevprofileid converted
                    // to UInt64; it is disposed at the end of this block, and the master helper at
                    // the end of the outer one.
                    using (DbHelper dbHelper1 = AppUtils.CreateDbHelper(Convert.ToUInt64(profile["prevprofileid"]))) {
                        dbHelper1.AddParameter("@profileid", profile["prevprofileid"]);
                        // An empty period is read from the current profile's sysdata.
                        string period = nowMonthMoney["period"].ToString();
                        if (period == "")
                            period = AppUtils.GetSysData(this.dbHelper, "period", "1", AppUtils.GetProfileId());
                        // The same period number is looked up in the previous profile's data, so
                        // period 5 of this profile is compared with period 5 of the previous one.
                        dbHelper1.AddParameter("@period", period);
                        IHashObject preMonthMoney = dbHelper1.SelectFirstRow(sql);
                        // Same net purchase query as in QueryMonthMoney, with the period bound as
                        // a parameter instead of read from sysdata.
                        sql = @"select ifnull(sum(total),0) total  from ( select etypeid,sum(total) total
                        from dlybuy where  profileid = @profileid  and ktypeid>1000 
                        and period=@period

                        union 
                         
                        select etypeid,-sum(total) total
                        from dlybuy where  profileid = @profileid  and ktypeid=3
                        and period=@period

                        ) k  ";
                        dbHelper1.AddParameter("@profileid", profile["prevprofileid"]);
                        dbHelper1.AddParameter("@period", period);
                        IHashObject preBuyTotal = dbHelper1.SelectSingleRow(sql);
                        preMonthMoney["buytotal"] = preBuyTotal["total"];
                        // The year comparison stores plain differences, not ratios: a current
                        // buytotal of 1200 against 1000 gives a buytotaladd of 200.
                        // QueryPreMonthMoney stores ratios instead.
                        nowMonthMoney["buytotaladd"] = Convert.ToDecimal(nowMonthMoney["buytotal"]) - Convert.ToDecimal(preMonthMoney["buytotal"]);
                        nowMonthMoney["paymoneyadd"] = Convert.ToDecimal(nowMonthMoney["paymoney"]) - Convert.ToDecimal(preMonthMoney["paymoney"]);
                        nowMonthMoney["paytotaladd"] = Convert.ToDecimal(nowMonthMoney["paytotal"]) - Convert.ToDecimal(preMonthMoney["paytotal"]);
                    }
                    // Returns true whenever a previous profile exists, after the three differences
                    // have been written.
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Compares the current period with the one before it in the same profile and writes the
        /// three *add columns of nowMonthMoney as growth ratios, using a fresh helper from
        /// AppUtils.CreateDbHelper that shadows the field.
        /// </summary>
        public bool QueryPreMonthMoney(IHashObject nowMonthMoney) {
            string sql = "";
            using (DbHelper dbHelper = AppUtils.CreateDbHelper()) {
                sql = @"select * from sysdata where profileid=@profileid and subname='period'";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                IHashObject period = dbHelper.SelectFirstRow(sql);
                // A missing sysdata row or a subvalue of "1" (compared as text) returns false
                // without touching nowMonthMoney. Otherwise the previous period is subvalue minus
                // 1, so "5" gives 4; int.Parse throws if subvalue is not an integer.
                if (period != null && period["subvalue"].ToString() != "1") {
                    sql = @"select 0  buytotal,
                                      -(ifnull(sum(if(dlya.vchtype in (34,6,66,28) and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%'),dlya.total,0)),0)) paymoney   ,                                       
                                       ifnull(sum(if(dlya.vchtype in (34,6,66,28) and atype.typeId like '0000200001%' ,dlya.total,0)),0) paytotal   
                                       from dlya 
                                        join atype
                                        on dlya.atypeid=atype.id 
                                         where dlya.profileid=@profileid and atype.profileid=@profileid and dlya.period =@period";
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@period",int.Parse( period["subvalue"].ToString()) - 1) ;
                    IHashObject preMonthMoney = dbHelper.SelectFirstRow(sql);
                    sql = @"select ifnull(sum(total),0) total  from ( select etypeid,sum(total) total
                        from dlybuy where  profileid = @profileid  and ktypeid>1000 
                        and period=@period

                        union 
                         
                        select etypeid,-sum(total) total
                        from dlybuy where  profileid = @profileid  and ktypeid=3
                        and period=@period

                        ) k  ";
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@period", int.Parse( period["subvalue"].ToString()) - 1);
                    IHashObject preBuyTotal = dbHelper.SelectSingleRow(sql);
                    preMonthMoney["buytotal"] = preBuyTotal["total"];
                    // Each ratio is (current − previous) / previous, so 1200 against 1000 gives
                    // 0.2. The guard compares the previous value's text with "0.0000"; when they
                    // match, the division is skipped and the column keeps the 0 set by
                    // QueryMonthMoney.
                    if (preMonthMoney["buytotal"].ToString() != "0.0000")
                        nowMonthMoney["buytotaladd"] = (Convert.ToDecimal(nowMonthMoney["buytotal"]) - Convert.ToDecimal(preMonthMoney["buytotal"])) / Convert.ToDecimal(preMonthMoney["buytotal"]);
                    if (preMonthMoney["paymoney"].ToString() != "0.0000")
                        nowMonthMoney["paymoneyadd"] = (Convert.ToDecimal(nowMonthMoney["paymoney"]) - Convert.ToDecimal(preMonthMoney["paymoney"])) / Convert.ToDecimal(preMonthMoney["paymoney"]);
                    if (preMonthMoney["paytotal"].ToString() != "0.0000")
                        nowMonthMoney["paytotaladd"] = (Convert.ToDecimal(nowMonthMoney["paytotal"]) - Convert.ToDecimal(preMonthMoney["paytotal"])) / Convert.ToDecimal(preMonthMoney["paytotal"]);
                    return true;
                }
                return false;
            }
        }

        public IHashObjectList QueryBuyBtype() {
            // Grand total over all periods for the profile: quantities and totals with a ktypeid
            // other than 3 are added and those with ktypeid 3 are subtracted. With no dlybuy rows
            // the sums are empty, and the total is treated as 0 below.
            string sql = @"select sum(k.qty) qty,sum(k.total) total from (
                                    select sum(d.qty) qty, sum(d.total) total,ifnull(ktypeid,0) ktypeid  from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid!=3 
                                    union

                                    select -sum(d.qty) qty, -sum(d.total) total,ifnull(ktypeid,0) ktypeid from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid=3  
                                      ) k ";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject totalObj = this.dbHelper.SelectFirstRow(sql);
            // Same split per btypeid, with the supplier's FullName from btype. The outer group by
            // merges each supplier's two branches into one net row, the five largest net totals
            // are kept, and proportion starts at 0.
            sql = @"  select sum(k.qty) qty,sum(k.total) total,k.btypeid,k.fullname,k.id,0 proportion from (
                                    select sum(d.qty) qty, sum(d.total) total, d.btypeid,b.FullName,b.id from dlybuy d left join btype b
                                                                         on d.btypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid!=3 group by d.btypeid  
                                    union

                                    select -sum(d.qty) qty, -sum(d.total) total, d.btypeid,b.FullName,b.id from dlybuy d left join btype b
                                                                         on d.btypeid=b.id
                                                                            where d.profileid=@profileid and ktypeid=3 group by d.btypeid  
                                    ) k group by btypeid order by total desc  limit 5";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList BtypeProportionHash = this.dbHelper.Select(sql);
            // An empty grand total becomes 0, and a zero total leaves every proportion at 0
            // instead of dividing. Otherwise proportion is the row's share in percent, passed to
            // AppUtils.Round with 2 digits, so 500 of 2000 gives 25; the five shares need not add
            // up to 100.
            decimal total = totalObj["total"].ToString() == "" ? 0 : Convert.ToDecimal(totalObj["total"]);
            foreach (HashObject hash in BtypeProportionHash) {
                if (total != 0) hash["proportion"] = AppUtils.Round(Convert.ToDecimal(hash["total"]) / total * 100, 2);
            }
            return BtypeProportionHash;
        }

        public IHashObjectList QueryBuyBtypeMonth() {
            // Same as QueryBuyBtype, limited to the current period read from sysdata.
            string sql = @"select sum(k.qty) qty,sum(k.total) total from (
                                    select sum(d.qty) qty, sum(d.total) total,ifnull(ktypeid,0) ktypeid from dlybuy d 
                                                                            where d.profileid=@profileid and ktypeid!=3 
                                       and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                    union

                                    select -sum(d.qty) qty, -sum(d.total) total,ifnull(ktypeid,0) ktypeid from dlybuy d 
                                                                            where d.profileid=@profileid  and ktypeid=3  
                                        and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                      ) k ";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject totalObj = this.dbHelper.SelectFirstRow(sql);
            // In the ktypeid 3 branch, the extra b.profileid condition keeps only rows whose
            // btypeid matches a btype row in this profile.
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
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList BtypeProportionHash = this.dbHelper.Select(sql);
            // Same empty-to-zero conversion and zero guard as in QueryBuyBtype.
            decimal total = totalObj["total"].ToString() == "" ? 0 : Convert.ToDecimal(totalObj["total"]);
            foreach (HashObject hash in BtypeProportionHash) {
                if (total != 0) hash["proportion"] = AppUtils.Round(Convert.ToDecimal(hash["total"]) / total * 100, 2);
            }
            return BtypeProportionHash;
        }

        public IHashObjectList QueryPayBtype() {
            // Sums aptotal of non-deleted leaf btype rows (sonnum = 0), each paired with the
            // non-deleted btype rows of the same typeid in the profile; this sum is the
            // denominator for the proportions.
            string sql = @"Select ifnull(sum(b.aptotal),0) aptotal
           From  (Select * From Btype Where deleted<>1 and profileid=@profileid) a,
           (Select typeid,artotal,aptotal From btype Where deleted<>1 and sonnum=0 and profileid =@profileid) b
           Where b.typeid =a.typeid and a.profileid =@profileid ";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject totalObj = this.dbHelper.SelectFirstRow(sql);
            // Per btype id, the same pairing is summed, and fullname is indented by (leveal − 1) ×
            // 5 − 5 spaces, so level 3 gets 5 spaces and level 2 none. The five largest aptotal
            // rows are kept, and the figures come from btype columns rather than bills, so no
            // period applies.
            sql = @" Select a.id, CONCAT(SPACE((a.leveal-1)*5-5),a.fullname) fullname,sum(b.artotal) as artotal,sum(b.aptotal) aptotal,0 proportion
           From  (Select * From Btype Where deleted<>1 and profileid=@profileid) a,
           (Select typeid,artotal,aptotal From btype Where deleted<>1 and sonnum=0 and profileid =@profileid) b
           Where b.typeid =a.typeid and a.profileid =@profileid  group by a.id  order by aptotal desc limit 5";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList BtypeProportionHash = this.dbHelper.Select(sql);
            // The total is read as a decimal through AppUtils.FetchValue, and a zero total leaves
            // all proportions at 0.
            decimal total =AppUtils.FetchValue<decimal>(totalObj,"aptotal");
            foreach(HashObject hash in BtypeProportionHash) {
                if (total != 0) hash["proportion"] = AppUtils.Round(Convert.ToDecimal(hash["aptotal"]) / total * 100, 2); 
            }
            return BtypeProportionHash;
        }

        public IHashObjectList QueryPayBtypeMonth() {
            // This is the total amount owed in the current period: each supplier's purchases
            // (vchtype 28 counted as negative) minus its payments on the listed account types
            // by the buy and payment bills, whose rows are stored negative.
            // Example: purchases of 500 and payments of 200 leave 300. The order and limit apply
            // to the single summed row, so they do not cut the total.
            string sql = @" select ifnull(sum(k.aptotal),0) aptotal from ( select a.btypeid ,(total-ifnull(apytotal,0)) aptotal from (
                                        select sum(if(vchtype=28,-total,total)) total,btypeid,vchtype from dlybuy where profileid=@profileid 
                                        and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        group by btypeid
                                        ) a left join 
                                        (
                                        select -sum(if(dlya.vchtype in (34,6,66,28),dlya.total,0)) apytotal,dlya.btypeid from dlya left join atype 
                                        on dlya.atypeid=atype.id 
                                        where dlya.profileid=@profileid and atype.profileid=@profileid 
                                        and dlya.period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        and (atype.typeId='0000100003' or atype.typeId like '0000100004%')
                                        group by dlya.btypeid) b
                                        on a.btypeid=b.btypeid  ) k order by aptotal desc limit 5";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject totalObj = this.dbHelper.SelectFirstRow(sql);
            // Per-supplier version of the query above, with fullname from btype. The where clause
            // on btype.profileid drops suppliers without a btype row in this profile, and the five
            // largest amounts are kept.
            sql = @" select a.btypeid ,(total-ifnull(apytotal,0)) aptotal,0 proportion,fullname from (
                                        select sum(if(vchtype=28,-total,total)) total,btypeid from dlybuy where profileid=@profileid 
                                        and period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        group by btypeid
                                        ) a left join 
                                        (
                                        select -sum(if(dlya.vchtype in (34,6,66,28),dlya.total,0)) apytotal,dlya.btypeid from dlya left join atype 
                                        on dlya.atypeid=atype.id 
                                        where dlya.profileid=@profileid and atype.profileid=@profileid 
                                        and dlya.period=(select subvalue from sysdata where profileid=@profileid and subname='period')
                                        and (atype.typeId='0000100003' or atype.typeId like '0000100004%')
                                        group by dlya.btypeid) b
                                        on a.btypeid=b.btypeid left join btype on a.btypeid=btype.id where btype.profileid=@profileid order by aptotal desc limit 5";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList BtypeProportionHash = this.dbHelper.Select(sql);
            // The total is taken as an absolute value, so a net of −300 divides as 300. Each row's
            // proportion keeps the sign of its own aptotal: 150 gives 50 and −150 gives −50.
            decimal total = Math.Abs( Convert.ToDecimal(totalObj["aptotal"])) ;
            foreach (HashObject hash in BtypeProportionHash) {
                if (total != 0) hash["proportion"] = AppUtils.Round(Convert.ToDecimal(hash["aptotal"]) / total * 100, 2);
            }
            return BtypeProportionHash;
        }

        public IHashObject QueryAptotal() {
            // Reads the total column of the account with typeId '0000200001', the same account
            // QueryPayTotal takes its rows from, as the first matching row.
            string sql = @"select total from atype where typeid='0000200001' and profileid=@profileid";
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return this.dbHelper.SelectFirstRow(sql);
        }

    }
}
