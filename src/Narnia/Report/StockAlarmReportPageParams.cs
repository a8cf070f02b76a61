/*
 * A serializable set of public fields that carries stock alarm report settings: the chosen stock
 * and rule, quantity limits, type and day thresholds, and an alarm flag that starts false.
 */
using Carpa.Web.Ajax;
using Narnia.Assistant;
using System;

namespace Narnia.Report
{
    [Serializable]
    public class StockAlarmReportPageParams
    {
        public string stockname;
        public string ruleid;
        public string ktypeid;
        public string querytype;
        public int ruletype;
        public decimal a_maxqty;
        public decimal a_minqty ;
        public bool needAlarm = false;
        public int r_maxtype;
        public int r_mintype;
        public int r_maxday;
        public int r_minday;
    }
}
