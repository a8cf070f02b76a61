/*
 * Fills the page Context with the voucher-type choices and a default date range before the
 * condition page renders.
 */
using System;
using Narnia.Bill;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    public class BusinessDraftCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            BindVchtypes();
            // Six days back plus today gives a seven-day inclusive range, e.g. a run on the 10th
            // starts on the 4th.
            Context["beginDate"] = DateTime.Now.AddDays(-6).ToShortDateString();
            Context["endDate"] = DateTime.Now.ToShortDateString();
        }

        private void BindVchtypes()
        {
            //单据类型
            IHashObjectList vchlist = BillTypeHelper.GetVchtypeAndNames();
            HashObject allhash = new HashObject();
            allhash["vchtype"] = 0;
            allhash["vchtypename"] = "全部";
            vchlist.Insert(0, allhash);
            Context["vchtypes"] = vchlist;
        }
    }
}
