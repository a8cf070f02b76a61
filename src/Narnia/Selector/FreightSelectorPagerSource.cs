/*
 * Supplies the freight selector grid with paged SQL. The constructor copies the filter and parent
 * settings into serializable params, and DoPrepare and DoPrepareCount ask
 * FreightSelectorPageHelper for the list and count SELECTs. In browse mode AfterSelect then
 * replaces each fetched row's artotal with the sum for its typeid subtree.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Selector
{
    [Serializable]
    public class FreightSelectorParams
    {
        public string filtermode;
        public string filterstr;

        public ulong parid = 0;
        public string partypeid = "";
        public bool isfilter = false;
    }

    [Serializable]
    public class FreightSelectorPagerSource : SqlPagerDataSource<FreightSelectorParams>, ISqlPagerDataAfterSelect
    {
        private ulong profileId = 0;

        public FreightSelectorPagerSource(string connectionString, ulong profileId, bool isFilter, string filtermode, string filterstr, ulong parId, string parTypeId)
            : base(connectionString)
        {
            queryParams = new FreightSelectorParams();
            queryParams.isfilter = isFilter;
            queryParams.filtermode = filtermode;
            queryParams.filterstr = filterstr;
            queryParams.parid = parId;
            queryParams.partypeid = parTypeId;
            this.profileId = profileId;
        }

        #region Overrides of SqlPagerDataSource<FreightSelectorParams>

        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            FreightSelectorPageHelper helper = new FreightSelectorPageHelper(dbHelper);
            pagerParams.SelectClause = helper.QueryFreightInfos(queryParams, profileId);
        }

        protected override void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            FreightSelectorPageHelper helper = new FreightSelectorPageHelper(dbHelper);
            pagerParams.SelectClause = helper.QueryFreightInfosCount(queryParams, profileId);
        }

        #endregion

        #region ISqlPagerDataAfterSelect 成员

        public void AfterSelect(DbHelper dbHelper, SqlPagerParams pagerParams, IHashObjectList list)
        {
            // Filter results keep their per-row artotal. An empty page returns early, since the IN
            // list would otherwise be empty.
            if (queryParams.isfilter) return;
            if (list.Count == 0) return;
            // Groups btype rows with leveal above @level by their first 5*(@level+1) typeid
            // characters and sums artotal - aptotal. Each listed typeid thus receives the total of
            // the rows under that prefix. For example, with @level 1, rows are grouped by their
            // first 10 characters.
            string sql = @"select left(typeid, 5*(@level+1)) as typeid, sum(artotal - aptotal) as artotal from btype
			               where profileid=@profileid and deleted=0 and isFreight=1 and leveal>@level and left(typeid, 5*(@level+1)) in ({0})
			               group by left(typeid, 5*(@level+1))";
            // The page's typeids are inserted into the IN list as text by GetCommaText, and @level
            // is derived from partypeid.
            sql = string.Format(sql, AppUtils.GetCommaText(list, "typeid", true));
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@level", AppUtils.GetTypeIdLevel(queryParams.partypeid));
            IHashObjectList detail = dbHelper.Select(sql);
            string[] fieldsInDetail = { "artotal" };
            // Merges the grouped artotal back into the page's rows, matching them by typeid.
            AppUtils.FillData(list, detail, "typeid", fieldsInDetail);
        }

        #endregion
    }
}
