/*
 * Computes the figures for a money dashboard panel of the current profile, each method sending
 * MySQL-style aggregate queries through the DbHelper given to the constructor. The methods taking
 * days cover a window ending at the current moment. QueryPayIncome and the Month variants use the
 * period stored in sysdata under subname period, and the others have no date limit. The four
 * ranking methods each run two statements: a grand total over all employees or btypes, then the
 * five largest groups, whose proportion column is filled in C# as a percentage of that grand
 * total.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.adminNavigator
{
    public class leftMoneyPanelHelper
    {
        private DbHelper dbHelper;
        public leftMoneyPanelHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        //查询应收账与应付账总合
        public IHashObject QueryPayinfo(int days)
        {
            // Counts and sums dlyndx documents of vchtype 66 and 4 in the window, leaving out
            // drafts (draft 1) and rows with redword set. The ifnull wrappers give 0 instead of
            // NULL when nothing matches, so each column holds a number.
            string sql = @"select ifnull(sum(if(vchtype='66',1,0)),0) ap_num,ifnull(sum(if(vchtype='4',1,0)),0) ar_num ,
                                 ifnull(sum(if(vchtype='66',total,0)),0) ap_total,ifnull(sum(if(vchtype='4' ,total,0)),0) ar_total 
                                         from dlyndx where profileid=@profileid  and vchtype in(66,4) and draft<>1 and redword=0   and date between @begin and @end";
            // @profileid is the only filter that keeps other profiles' documents out of these
            // sums.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Both bounds carry the current time of day, so days = 30 at 15:00 starts at 15:00
            // thirty days earlier rather than at midnight.
            dbHelper.AddParameter("@begin", DateTime.Now.AddDays(-days));
            dbHelper.AddParameter("@end", DateTime.Now);

            return dbHelper.SelectSingleRow(sql);
        }
        //查询其他收入
        public IHashObject QueryOtherinCome(int days)
        {
            // Sums ledger rows on accounts whose typeid starts with 0000300003 within the window;
            // othertotal is 0 when no row matches.
            string sql = @"select ifnull(sum(dlya.total),0) othertotal  from dlya left join atype on dlya.atypeid=atype.id
                           where dlya.profileid=@profileid and atype.profileid=@profileid and atype.typeId like '0000300003%' and dlya.date between @begin and @end";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", DateTime.Now.AddDays(-days));
            dbHelper.AddParameter("@end", DateTime.Now);

            return dbHelper.SelectSingleRow(sql);
        }
        //查询应收账应付帐
        public IHashObject QueryArApMoney(int days)
        {
            // ar_total matches the typeid exactly while ap_total matches it as a prefix, and each
            // uses its own vchtype list. These sums have no ifnull, so a window without rows
            // returns NULL in both columns rather than 0.
            string sql = @"select sum(if(atype.typeid ='0000100005' and vchtype in(11, 45, 4, 89, 26, 142),dlya.total,0)) ar_total
                             ,sum(if(atype.typeid like '0000200001%'  and vchtype in(34,6,28,66,73),dlya.total,0)) ap_total from dlya left join atype 
                            on dlya.atypeid=atype.id
                            where dlya.profileid=@profileid and atype.profileid=@profileid 
                            and (atype.typeId like '0000200001%' or atype.typeId like '0000100005%') and  dlya.date between @begin and @end ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // This window runs backwards: from now - days until now. With days = 7 it covers the
            // past week.
            dbHelper.AddParameter("@begin", DateTime.Now.AddDays(-days));
            dbHelper.AddParameter("@end", DateTime.Now);

            return dbHelper.SelectSingleRow(sql);
        }
        //查询费用
        public IHashObject QueryMoney(int days)
        {
            // Same shape as QueryOtherinCome, for typeid prefix 0000400003 and returned in column
            // total.
            string sql = @"select ifnull(sum(dlya.total),0) total  from dlya left join atype on dlya.atypeid=atype.id
                           where dlya.profileid=@profileid and atype.profileid=@profileid and atype.typeId like '0000400003%' and dlya.date between @begin and @end";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", DateTime.Now.AddDays(-days));
            dbHelper.AddParameter("@end", DateTime.Now);

            return dbHelper.SelectSingleRow(sql);
        }
        //查询实收款与实付款
        public IHashObject QueryPayIncome()
        {
            // Splits ledger rows of the two account prefixes by sign for the current period:
            // incometotal sums positive totals and paytotal negates the sum of negative ones.
            // Example: rows 100, -40 and 60 give incometotal 160 and paytotal 40.
            string sql = @"select ifnull(sum(if(dlya.total>0,dlya.total,0)),0) incometotal,ifnull(-sum(if(dlya.total<0,dlya.total,0)),0) paytotal
                                    from dlya left join atype
                                    on dlya.atypeid=atype.id
                                     where dlya.profileid=@profileid  and atype.profileid=@profileid and (atype.typeId like '0000100003%' or atype.typeId like '0000100004%')
                                     and  dlya.period =(select subvalue from sysdata where profileid=@profileid and subname='period')";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectSingleRow(sql);
        }
        //查询资产
        public IHashObject QueryCashAccount()
        {
            // Reads the stored total of each matching account record instead of summing ledger
            // rows, so the result has no date or period.
            string sql = @"select ifnull(sum(if(typeid like '0000100003%',total,0)),0) cashtotal,ifnull(sum(if(typeid like '0000100004%',total,0)),0) accounttotal from atype where profileid=@profileid and (typeid like '0000100003%' or typeid like '0000100004%')";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectSingleRow(sql);
        }

         //查询职员
        public IHashObjectList QueryEmployBackMoney()
        {
            // Grand total for the proportions: the inner query groups by employee and the outer
            // one sums those groups without GROUP BY, so one row comes back. ifnull turns an empty
            // result into 0, which Convert.ToDecimal below can read.
            string sql = @"select ifnull(sum((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0))),0) totalmoney,e.etypeid 
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.etypeid 
                                from (select period,etypeid,total,date,atypeid ,vchtype,profileid from dlya where profileid=@profileid and vchtype in(11,45,4,89,26,142)  )  d left join atype a on d.atypeid=a.id  
                                and (a.typeid like '0000100003%' or a.typeid like '0000100004%')  where d.profileid=@profileid  
                                group by etypeid
                                )e ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject result = dbHelper.SelectFirstRow(sql);

            // Same per-employee sums kept per group, joined to employee and cut to the five
            // largest, with ties ordered by usercode; an etypeid with no employee gets the literal
            // fallback name. proportion starts as 0 from the SQL.
            sql = @"select (ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0)) totalmoney,e.etypeid ,ifnull(employee.fullname,'其他') fullname,employee.usercode,0 proportion
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.etypeid 
                                from (select period, etypeid,total,date,atypeid ,vchtype,profileid from dlya where profileid=@profileid and vchtype in(11,45,4,89,26,142) )  d left join atype a on d.atypeid=a.id  
                                and (a.typeid like '0000100003%' or a.typeid like '0000100004%')  where d.profileid=@profileid  
                                group by etypeid
                                )e left join employee on e.etypeid=employee.id  order by totalmoney desc,employee.usercode  limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Select returns up to five rows, in the order set by the SQL.
            IHashObjectList ls = dbHelper.Select(sql);
            decimal totalmoney = Convert.ToDecimal(result["totalmoney"]);
            // proportion = group total / grand total * 100, rounded to 2 places; with a grand
            // total of 0 the SQL value 0 is kept and no division happens. Example: 500 of 2000
            // gives 25.00. Only five groups come back, so the proportions need not add up to 100.
            foreach (HashObject row in ls)
            {
                if (totalmoney != 0)
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["totalmoney"]) / totalmoney * 100, 2);
            }
            return ls;
        }

        //根据日期查询职员
        public IHashObjectList QueryEmployBackMoneyMonth()
        {
            // Same as QueryEmployBackMoney, except both statements keep only dlya rows whose
            // period equals the sysdata value under subname period. The atype join's ON clause
            // holds the typeid filter, so rows on other accounts still reach the groups with a
            // NULL a.typeid and add 0 through the if.
            string sql = @"select ifnull(sum((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0))),0) totalmoney,e.etypeid 
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.etypeid 
                                from (select period, etypeid,total,date,atypeid ,vchtype,profileid from dlya 
                                            where profileid=@profileid and period=(select subvalue from sysdata where profileid=@profileid and subname='period') 
                                       and vchtype in(11,45,4,89,26,142)   )  d left join atype a on d.atypeid=a.id   and (a.typeid like '0000100003%' or a.typeid like '0000100004%') 
                                where d.profileid=@profileid  
                                group by etypeid
                                )e ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject  result = dbHelper.SelectFirstRow(sql);

            // The same period filter is applied here, so the top five and the grand total cover
            // the same rows.
            sql = @"  select (ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0)) totalmoney,e.etypeid ,ifnull(employee.fullname,'其他') fullname,employee.usercode,0 proportion
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.etypeid 
                                from (select period,etypeid,total,date,atypeid ,vchtype,profileid from dlya
                               where profileid=@profileid and period=(select subvalue from sysdata where profileid=@profileid and subname='period') 
                                 and vchtype in(11,45,4,89,26,142)   )  d left join atype a on d.atypeid=a.id   and (a.typeid like '0000100003%' or a.typeid like '0000100004%') 
                                where d.profileid=@profileid  
                                group by etypeid
                                )e left join employee on e.etypeid=employee.id  order by totalmoney desc,employee.usercode  limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList ls = dbHelper.Select(sql);
            // Percentages are against the grand total for the same period and are computed as in
            // QueryEmployBackMoney.
            decimal totalmoney = Convert.ToDecimal(result["totalmoney"]);
            foreach (HashObject row in ls)
            {
                if (totalmoney != 0)
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["totalmoney"]) / totalmoney * 100,2);
            }
            return ls;

        }
         //查询客户
        public IHashObjectList QueryBtypeBackMoney()
        {
            // Same grand-total approach as QueryEmployBackMoney, grouped by btypeid instead of
            // etypeid and covering all periods.
            string sql = @"select ifnull(sum((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0))),0) totalmoney,e.btypeid 
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.btypeid 
                                from (select period,btypeid,total,date,atypeid ,vchtype,profileid from dlya where profileid=@profileid and vchtype in(11,45,4,89,26,142)  )  d
                               left join atype a on d.atypeid=a.id    and (a.typeid like '0000100003%' or a.typeid like '0000100004%')
                                where d.profileid=@profileid  
                                group by btypeid
                                )e ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject result = dbHelper.SelectFirstRow(sql);
            // Top five btypes by totalmoney; unlike the employee version there is no name fallback
            // and no tie-break column, so a btypeid without a btype record returns a NULL
            // fullname.
            sql = @"  select ifnull((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0)),0) totalmoney,e.btypeid ,btype.fullname,0 proportion
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.btypeid 
                                from (select period,btypeid,total,date,atypeid ,vchtype,profileid from dlya
                               where profileid=@profileid and vchtype in(11,45,4,89,26,142)  )  d left join atype a on d.atypeid=a.id  
                                and (a.typeid like '0000100003%' or a.typeid like '0000100004%') where d.profileid=@profileid  
                                group by btypeid
                                )e left join btype on e.btypeid=btype.id  order by totalmoney desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList ls = dbHelper.Select(sql);
            // The outer ifnull makes this a number; an empty ledger gives 0 and leaves every
            // proportion at 0.
            decimal totalmoney = Convert.ToDecimal(result["totalmoney"]);
            foreach (HashObject row in ls)
            {
                if (totalmoney != 0)
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["totalmoney"]) / totalmoney * 100, 2);
            }

            return ls;
        }
        //根据日期查询客户

        public IHashObjectList QueryBtypeBackMoneyMonth()
        {
            // Btype grand total restricted to the current period from sysdata; the second
            // statement repeats the period filter, so numerator and denominator come from the same
            // rows.
            string sql = @"select ifnull(sum((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0))),0) totalmoney,e.btypeid 
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.btypeid 
                                from (select period,btypeid,total,date,atypeid ,vchtype,profileid from dlya
                                 where profileid=@profileid and  period=(select subvalue from sysdata where profileid=@profileid and subname='period') 
                               and vchtype in(11,45,4,89,26,142)   )  d left join atype a on d.atypeid=a.id   and (a.typeid like '0000100003%' or a.typeid like '0000100004%')
                                where d.profileid=@profileid  
                                group by btypeid
                                )e ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject result = dbHelper.SelectFirstRow(sql);
            sql = @" select ifnull((ifnull(e.cashtotal,0)+ifnull(e.accounttotal,0)),0) totalmoney,e.btypeid ,btype.fullname,0 proportion
                                  from (
                                select sum(if(a.typeid like '0000100003%' and vchtype in(11,45,4,89,26,142),d.total,0)) cashtotal 
                                ,sum(if(a.typeid like '0000100004%'  and vchtype in(11,45,4,89,26,142),d.total,0)) accounttotal
                               ,d.btypeid 
                                from (select period,btypeid,total,date,atypeid ,vchtype,profileid from dlya 
                               where profileid=@profileid and period=(select subvalue from sysdata where profileid=@profileid and subname='period') 
                              and vchtype in(11,45,4,89,26,142)   )  d left join atype a on d.atypeid=a.id   and (a.typeid like '0000100003%' or a.typeid like '0000100004%')
                                where d.profileid=@profileid  
                                group by btypeid
                                )e left join btype on e.btypeid=btype.id  order by totalmoney desc limit 5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList ls = dbHelper.Select(sql);
            // Each returned row's proportion is its share of this period total, rounded to two
            // places.
            decimal totalmoney =Convert.ToDecimal(result["totalmoney"]);
            foreach (HashObject row in ls)
            {
                if (totalmoney != 0)
                    row["proportion"] = AppUtils.Round(Convert.ToDecimal(row["totalmoney"]) / totalmoney * 100, 2);
            }

            return ls;
        }
        
    }
}
