/*
 * Runs the month-end close (月结存) and its reversal for the logged-in profile, and prepares the
 * figures the page shows. The MonthProc page checks the user's right and fills Context["info"]
 * from MonthProcHelper.PrepareMonthProcInfo. Each web method opens a transaction on one DbHelper
 * and hands it to MonthProcHelper; it commits on success, and on any exception it rolls back and
 * rethrows. A close advances the sys "period" value and moves later documents into the new period.
 * It also copies each account's total into the TTLnn column of the closed period and records a
 * monthproc row. A reversal takes the latest monthproc row and undoes those steps.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;

using Carpa;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant
{
    /// <summary>
    /// 月结存。
    /// </summary>
    [NeedLogin]
    public class MonthProc : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.MonthProc, LimitAction.ViewOrExecute);

            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                MonthProcHelper monthProcHelper = new MonthProcHelper(dbHelper);
                Context["info"] = monthProcHelper.PrepareMonthProcInfo();
            }
        }

        [WebMethod]
        public int MonthClose(string monthName, DateTime endDate)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The profit update and the close share this transaction, so a failure anywhere in
                // the close also undoes the profit update.
                dbHelper.BeginTransaction();
                try
                {
                    Narnia.Report.ProfitAndLossPageHelper profitHelper = new Narnia.Report.ProfitAndLossPageHelper(dbHelper);
                    // updateProfit runs first, on the same helper and transaction, so whatever it
                    // writes is in place before MonthClose reads totals and snapshots them.
                    profitHelper.updateProfit();

                    MonthProcHelper monthProcHelper = new MonthProcHelper(dbHelper);
                    int result = monthProcHelper.MonthClose(monthName, endDate);
                    dbHelper.CommitTransaction();
                    return result;
                }
                catch
                {
                    // The original exception still reaches the caller, and none of the period,
                    // document or snapshot changes remain.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public int UnMonthClose()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try 
                {
                    MonthProcHelper monthProcHelper = new MonthProcHelper(dbHelper);
                    int result = monthProcHelper.UnMonthClose();
                    dbHelper.CommitTransaction();
                    return result;
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// MonthProcHelper 的摘要说明。
    /// </summary>
    public class MonthProcHelper
    {
        /// <summary>
        /// Every method uses this one helper; the caller creates it, disposes it and controls its
        /// transaction.
        /// </summary>
        private DbHelper dbHelper;

        public MonthProcHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Builds the page defaults: the current period's start date, today as the suggested end
        /// date, a month label from the period number, and a reversal hint. Example: period "4"
        /// gives "4月"; with 3 monthproc rows the hint reports 4 accounting months and 3 possible
        /// reversals.
        /// </summary>
        public IHashObject PrepareMonthProcInfo()
        {
            IHashObject info = new HashObject();
            // The stored text is parsed and reformatted as yyyy-MM-dd, so it must hold a date
            // DateTime.Parse accepts.
            info["startdate"] = DateTime.Parse(AppUtils.GetSysData(dbHelper, "period_startdate", "2004-01-01")).ToString("yyyy-MM-dd");
            info["enddate"] = DateTime.Today.ToString("yyyy-MM-dd");
            info["monthname"] = string.Format("{0}月", AppUtils.GetSysData(dbHelper, "period", "1"));

            int count = QueryMonthProcCount();
            info["unmonthprochint"] = string.Format("注：当前系统中有{0}个会计月，你可以反{1}次。",
                count + 1, count);

            return info;
        }

        /// <summary>
        /// Closes the current period at endDate and returns the new period number. Example: with
        /// period 3, period becomes 4 and period_startdate becomes the day after endDate. Documents
        /// dated after endDate move to period 4, and atype.TTL03 gets each account's total. A
        /// monthproc row for period 3 is inserted with its non-draft document count, and 4 is
        /// returned.
        /// </summary>
        public int MonthClose(string monthName, DateTime endDate)
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            // The close is refused until the books are opened, before any value is read or
            // written.
            if (!AppUtils.Iniover(dbHelper)) throw new Exception("尚未开账，不允许月结存！");
            ulong profileid = AppUtils.GetProfileId(); //登陆帐套
            int period = Convert.ToInt32(AppUtils.GetSysData("period", "1"));
            DateTime startDate = Convert.ToDateTime(AppUtils.GetSysData("period_startdate", "2004-01-01"));
            DateTime defenddate = Convert.ToDateTime(AppUtils.GetSysData("period_enddate", "2004-01-01"));
            DateTime nextStartDate = endDate.AddDays(1);

            // Period 12 cannot be closed, so at most 11 closes fit in a year (periods 1 to 11).
            if (period == 12) throw new Exception("一年只能月结存11次！");
            // An endDate equal to startDate is accepted, giving a one-day period.
            if (endDate < startDate) throw new Exception("月结存结束日期小于开始日期！");
            int nextPeriod = period + 1;

            AppUtils.SetSysData(dbHelper, "period", nextPeriod.ToString());
            AppUtils.SetSysData(dbHelper, "period_startdate", nextStartDate.ToShortDateString());
            // period_enddate never moves backward: it becomes the later of nextStartDate and its
            // stored value.
            if (nextStartDate >= defenddate)
                AppUtils.SetSysData(dbHelper, "period_enddate", nextStartDate.ToShortDateString());
            else
                AppUtils.SetSysData(dbHelper, "period_enddate", defenddate.ToShortDateString());

            dbHelper.AddParameter("@period", nextPeriod);
            dbHelper.AddParameter("@date", endDate);
            dbHelper.AddParameter("@profileid", profileid);

            // In all five document tables, documents dated after endDate are moved into
            // nextPeriod; those on or before endDate keep their period.
            dbHelper.ExecuteNonQuerySQL(@"  update   dlybuy      set   period = @period  where   date>@date and profileid=@profileId;
                    update   dlysale     set   period = @period  where   date>@date and profileid=@profileId;                                     
                    update   dlyother    set   period = @period  where   date>@date and profileid=@profileId;                                    
                    update   dlya        set   period = @period  where   date>@date and profileid=@profileId;                                  
                    update   dlyndx      set   period = @period  where   date>@date and profileid=@profileId;");

            // The column name is built from the closed period as two digits: period 3 gives TTL03,
            // so atype needs a TTLnn column for each period that can be closed.
            string col = "TTL" + period.ToString("00");
            // Every account of the profile gets its current total copied into that column.
            string sql = string.Format("update atype set {0}=total where profileid=@profileid", col);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.ExecuteNonQuerySQL(sql);

            // When endDate is before the stored period end, total can include later documents, so
            // leaf accounts are recomputed without them.
            if (endDate < defenddate)
            {
                AdjustATypeTTL(period, endDate);
            }

            dbHelper.AddParameter("@period", period);
            dbHelper.AddParameter("@profileid", profileid);
            // Counts the non-draft document headers left in the closed period after later ones
            // were moved out; the count is stored as ndxnum.
            int ndxCount = dbHelper.ExecuteIntSQL(@"select count(*) from dlyndx where profileid=@profileid and 
                    period=@period and draft=0");

            dbHelper.AddParameter("@period", period);
            dbHelper.AddParameter("@monthname", monthName);
            dbHelper.AddParameter("@startdate", startDate);
            dbHelper.AddParameter("@enddate", endDate);
            dbHelper.AddParameter("@ndxnum", ndxCount);
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.ExecuteNonQuerySQL(@"insert into monthproc (period, monthname, startdate, enddate, ndxnum, profileid) 
                    values (@period, @monthname, @startdate, @enddate, @ndxnum, @profileid)");
            return nextPeriod;

        }

        /// <summary>
        /// Reopens the most recent closed period. It deletes that period's monthproc row, restores
        /// period and period_startdate from it, moves documents from period+1 back and zeroes the
        /// TTLnn column. Example: the latest row has period 3, so period becomes 3, period-4
        /// documents return to 3, TTL03 is set to 0 and 3 is returned. Throws when the profile has
        /// no monthproc row.
        /// </summary>
        public int UnMonthClose()
        {
            AppUtils.CheckProfileCanModify(dbHelper);
            if (!AppUtils.Iniover(dbHelper)) throw new Exception("尚未开账，不允许反月结存！");
            ulong profileid = AppUtils.GetProfileId(); //登陆帐套
            dbHelper.AddParameter("@profileid", profileid);
            // Highest period first with limit 1, so reversals unwind closes in reverse order, one
            // per call.
            IHashObject row = dbHelper.SelectFirstRow("select * from monthproc where profileid=@profileid order by period desc limit 1");
            if (row == null) throw new Exception("没有月结存过！");

            int period = (int)((IDictionary<string, object>)row)["period"];
            dbHelper.AddParameter("@profileid", profileid);
            dbHelper.AddParameter("@period", period);
            dbHelper.ExecuteNonQuerySQL("delete from monthproc where profileid=@profileid and period=@period");
            AppUtils.SetSysData(dbHelper, "period", period.ToString());
            // The start date comes from the deleted row, the start the period had when it was
            // closed.
            AppUtils.SetSysData(dbHelper, "period_startdate", ((DateTime)((IDictionary<string, object>)row)["startdate"]).ToShortDateString());

            dbHelper.AddParameter("@lastperiod", period);
            dbHelper.AddParameter("@curperiod", (period + 1));
            dbHelper.AddParameter("@profileid", profileid);
            // Only documents in exactly period+1 move back, matching the single period the close
            // moved later documents into.
            dbHelper.ExecuteNonQuerySQL(@"  update   dlybuy      set   period = @lastperiod  where   period=@curperiod and profileid=@profileId;
                    update   dlysale     set   period = @lastperiod  where   period=@curperiod and profileid=@profileId;                                     
                    update   dlyother    set   period = @lastperiod  where   period=@curperiod and profileid=@profileId;                                    
                    update   dlya        set   period = @lastperiod  where   period=@curperiod and profileid=@profileId;                                  
                    update   dlyndx      set   period = @lastperiod  where   period=@curperiod and profileid=@profileId;");

            string col = "TTL" + period.ToString("00");
            dbHelper.AddParameter("@profileid", profileid);
            // The reopened period's snapshot column is set to 0 for every account of the profile.
            dbHelper.ExecuteNonQuerySQL(string.Format(@"update atype set {0}=0 where profileid=@profileid",col));

            return period;
        }

        /// <summary>
        /// Leaf account snapshots become total minus the dlya amounts dated after closingDate, up
        /// to the last non-draft document.
        /// </summary>
        private void AdjustATypeTTL(int period, DateTime closingDate)
        {
            ulong profileid = AppUtils.GetProfileId(); //登陆帐套
            dbHelper.AddParameter("@profileid", profileid);
            // The latest non-draft document date bounds the range. If it is not after closingDate,
            // no later document exists and the snapshots stay equal to total.
            DateTime endDate = (DateTime)dbHelper.ExecuteScalerSQL("select  max(date) from dlyndx where profileid=@profileid and draft=0");
            if (endDate > closingDate)
            {
                string col = "TTL" + period.ToString("00");

                dbHelper.AddParameter("@profileid", profileid);
                // Only leaf accounts (sonnum=0) are recomputed. The two accounts in the NOT IN
                // list are skipped, and one of them is set from the others below.
                IHashObjectList rows = dbHelper.Select(@"select id,typeid from atype where sonnum=0 and profileid=@profileid and 
                        typeid not in ('0000500001', '0000500002')");

                
                foreach (IHashObject row in rows)
                {
                    dbHelper.AddParameter("@profileid", profileid);
                    dbHelper.AddParameter("@startdate", closingDate);
                    dbHelper.AddParameter("@enddate", endDate);
                    dbHelper.AddParameter("@atypeid", ((IDictionary<string, object>)row)["id"]);
                    // Example: an account with total 500 and 120 of dlya amounts dated after
                    // closingDate up to endDate gets 380. ifnull lets an account with no such rows
                    // keep its total.
                    string sql = @"update atype set {0}=total-(
                            select ifnull(sum(total),0) from dlya 
                            where atypeid=@atypeid and date> @startdate and date<=@enddate 
                              and profileid=@profileid
                        ) 
                        where id=@atypeid and profileid=@profileid";
                    dbHelper.ExecuteNonQuerySQL(string.Format(sql, col));
                }

                string sqlColTotal = string.Format(@"select sum({0}) from atype where profileid=@profileid 
                                                    and sonnum=0 and typeid", col);

                dbHelper.AddParameter("@profileid", profileid);
                // Three sums feed the balancing update: the leaf TTL sums for typeids beginning
                // 00001 and 00002, and the 0000500001 account's own value.
                decimal assetTotal = (decimal)dbHelper.ExecuteScalerSQL(sqlColTotal + " like '00001%' ");
                dbHelper.AddParameter("@profileid", profileid);
                decimal debtTotal = (decimal)dbHelper.ExecuteScalerSQL(sqlColTotal + " like '00002%' ");
                dbHelper.AddParameter("@profileid", profileid);
                decimal assetInit = (decimal)dbHelper.ExecuteScalerSQL(sqlColTotal + "='0000500001' ");

                dbHelper.AddParameter("@profileid", profileid);
                dbHelper.AddParameter("@assettotal", assetTotal);
                dbHelper.AddParameter("@debttotal", debtTotal);
                dbHelper.AddParameter("@assetinit", assetInit);
                // Example: assetTotal 1000, debtTotal 400 and assetInit 500 set the 0000500002
                // account's column to 100.
                dbHelper.ExecuteNonQuerySQL( string.Format(@"update atype set {0}=@assettotal-@debttotal-@assetinit where typeid='0000500002' 
                       and profileid=@profileid", col));
            }
        }

        /// <summary>
        /// Counts the closes recorded for the profile, one monthproc row each.
        /// </summary>
        private int QueryMonthProcCount()
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.ExecuteIntSQL("select count(*) from monthproc where profileid=@profileid");
        }
    }
}
