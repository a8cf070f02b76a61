/*
 * Holds the selector's query state between page requests and supplies
 * CommissionSelectorPageHelper's SQL to the SqlPagerDataSource base for both the page query and
 * the count query. CommissionSelectorParams carries the search and tree-position values. The other
 * fields keep profileId, ktypeid, btypeid, vchtype and the stopped-item option, and these are
 * passed to each helper call.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Selector
{
    [Serializable]
    public class CommissionSelectorParams
    {
        /// <summary>
        /// True selects a flat search by filtermode and filterstr, and false browses the children
        /// of parid.
        /// </summary>
        public bool isfilter = false;
        public string filtermode;
        public string filterstr;
        /// <summary>
        /// Zero means no parent has been chosen yet, and the helper replaces it with the ptype root
        /// id.
        /// </summary>
        public ulong parid = 0;
        public string partypeid = "";
        /// <summary>
        /// The default matches the selector's value when no op is given, and it is written into the
        /// SQL as the g.type condition.
        /// </summary>
        public string type = "5";
    }

    [Serializable]
    public class CommissionSelectorPagerSource : SqlPagerDataSource<CommissionSelectorParams>
    {
        private bool hideStoppedItem;
        private ulong profileId;
        private ulong ktypeid;
        private ulong btypeid;
        private int vchtype;

        public CommissionSelectorPagerSource(string connectionString, ulong profileId, ulong ktypeid, int vchtype, ulong btypeid, bool isFilter, string filtermode, string filterstr,  ulong parId, string parTypeId, string type, bool hideStoppedItem)
            : base(connectionString)
        {
            this.queryParams = new CommissionSelectorParams();
            this.queryParams.isfilter = isFilter;
            this.queryParams.filtermode = filtermode;
            this.queryParams.filterstr = filterstr;
            this.queryParams.parid = parId;
            this.queryParams.partypeid = parTypeId;
            this.queryParams.type = type;
            this.hideStoppedItem = hideStoppedItem;
            this.profileId = profileId;
            this.ktypeid = ktypeid;
            this.btypeid = btypeid;
            this.vchtype = vchtype;
        }
        /// <summary>
        /// A new helper is made for each call, and its parameters are added to the DbHelper passed
        /// in here, which the base class then runs the SelectClause on.
        /// </summary>
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            CommissionSelectorPageHelper helper = new CommissionSelectorPageHelper(dbHelper, vchtype);
            pagerParams.SelectClause = helper.QueryPTypeInfos(this.queryParams, this.hideStoppedItem, this.profileId, ktypeid, this.btypeid);
        }
        protected override void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            CommissionSelectorPageHelper helper = new CommissionSelectorPageHelper(dbHelper, vchtype);
            // The count statement also goes into SelectClause because the helper returns a
            // complete SELECT COUNT(*) text.
            pagerParams.SelectClause = helper.QueryPTypeInfosCount(this.queryParams, this.profileId, ktypeid, this.btypeid);
        }

    }

}
