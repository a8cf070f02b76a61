/*
 * Prepares the condition page for a current-account report. It reads the return url and the unit
 * id and name from the request, picks a date range, and stores them in Context before
 * base.Initialize runs. saveStatus lets the page store its date settings through
 * DateSysDataHelper, each call with its own DbHelper.
 */
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Assistant;
using NarniaUtils.Value;
using System;
using System.Web;
using System.Web.SessionState;

namespace Narnia.Report
{
    [NeedLogin]
    public class CurrentAccountCondition : Page
    {
        public override void Initialize()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string btypeid = string.Empty;
                string bfullname = string.Empty;

                if (Request.QueryString["url"] != null)
                    Context["url"] = Request.QueryString["url"];
                else
                    Context["url"] = "";

                // The presence check uses the query string, but the value is read through the
                // Request indexer, which also searches form, cookie and server variables.
                if (Request.QueryString["BtypeId"] != null)
                    btypeid = Request["BtypeId"].ToString();

                if (Request["BtypeName"] != null)
                    bfullname = Request["BtypeName"].ToString();

                DateSysDataHelper dds = new DateSysDataHelper(dbHelper);

                Context["checked"] = dds.ifAutoSaveDate();

                IHashObject orderParams = new HashObject();

                orderParams.Add("btypeid", btypeid);
                orderParams.Add("bfullname", bfullname);
                
                // When saving dates is enabled, the stored begin and end dates are reused.
                // Otherwise the range is the last seven days including today: six days back
                // through now.
                if ((Boolean)Context["checked"])
                {
                    orderParams.Add("begin", DateTime.Parse(dds.getBeginDate()).ToShortDateString());
                    orderParams.Add("end", DateTime.Parse(dds.getEndDate()).ToShortDateString());
                }
                else
                {
                    orderParams.Add("begin", DateTime.Now.AddDays(-6).ToShortDateString());
                    orderParams.Add("end", DateTime.Now.ToShortDateString());
                }

                Context["params"] = orderParams;
            }
            // Called only after the context values are set and the DbHelper has been disposed.
            base.Initialize();
        }

        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper dds = new DateSysDataHelper(dbHelper);
                dds.saveStatus(hashValue);
            }
        }
    }
}
