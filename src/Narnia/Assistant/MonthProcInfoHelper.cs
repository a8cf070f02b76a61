/*
 * Builds the period list shown by MonthProcInfo: the periods stored in monthproc for the current
 * profile, in period order, followed by one extra row for the open current month. The helper does
 * not own its DbHelper; the caller creates and disposes it.
 */
using System;
using System.Data;
using Carpa.Web.Script;
namespace Narnia.Assistant
{
    public class MonthProcInfoHelper
    {
        private DbHelper dbHelper;

        public MonthProcInfoHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;            
        }
      
        public IHashObjectList QueryMonthProcInfoList()
        {
            UInt64 profileId = AppUtils.GetProfileId();
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList list = dbHelper.Select(@"select period,monthname,startdate,enddate,ndxnum from monthproc 
                    where profileid=@profileid order by period");
            // The extra row takes the current period number from system data (default "1"), its
            // dates from the period_startdate and period_enddate settings, and its document count
            // from non-draft dlyndx rows in that period; e.g. with periods 1 to 3 stored and
            // system period 4, the list ends with a period-4 row.
            IHashObject obj = new HashObject();
            int currPeriod = Convert.ToInt32(AppUtils.GetSysData(dbHelper, "period", "1"));
            // The profile id is bound again because the count query needs its own @profileid
            // alongside @period.
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@period", currPeriod);
            int count = dbHelper.ExecuteIntSQL(@"select count(*) from dlyndx where profileid=@profileid and 
                    period=@period and draft=0");
            obj["period"] = currPeriod;//当前月
            obj["monthname"] = "本月";//当前月                    
            obj["startdate"] = AppUtils.GetSysData(dbHelper, "period_startdate", "");//开账日期
            obj["enddate"] = AppUtils.GetSysData(dbHelper, "period_enddate", "");//当前月结束日期
            obj["ndxnum"] = count;
            list.Add(obj);

            return list;
        }

    }
}
