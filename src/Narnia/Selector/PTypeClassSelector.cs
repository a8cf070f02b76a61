/*
 * Sets up a selector over the ptype_taobaoclass category table for the current profile. Initialize
 * always uses taobao_cname as the filter column and turns filtering on only when the query string
 * has FilterStr. The params reach PTypeClassSelectorPagerSource through its write-only setter.
 * DoPrepare asks PTypeClassSelectorPageHelper for the select clause, which comes back as text,
 * with its parameters added to the pager's DbHelper.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Selector
{
    #region PTypeClass

    [NeedLogin]
    public class PTypeTaobaoClassSelector : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            string filterStr = Request.QueryString["FilterStr"];
            string filterMode = "taobao_cname";
            bool isFilter = false;
            if ( !string.IsNullOrEmpty( filterStr ) )
            {
                filterMode = "taobao_cname";
                isFilter = true;
            }

            Context["filterMode"] = filterMode;
            Context["filterStr"] = filterStr;

            PTypeTaobaoClassSelectorParams queryParams = new PTypeTaobaoClassSelectorParams();

            queryParams.filtermode = filterMode;
            queryParams.filterstr = filterStr;
            queryParams.isfilter = isFilter;

            PTypeClassSelectorPagerSource ds = new PTypeClassSelectorPagerSource();
            ds.setQueryParams = queryParams;

            Context[ "dataSource" ] = ds;
        }
    }


    [Serializable]
    public class PTypeTaobaoClassSelectorParams
    {
        public string filtermode;
        public string filterstr = string.Empty;
        public bool isfilter = false;
    }

    #region PTypeClassSelectorPagerSource
    [Serializable]
    public class PTypeClassSelectorPagerSource : SqlPagerDataSource<PTypeTaobaoClassSelectorParams>
    {
        public PTypeClassSelectorPagerSource()
            : base( AppUtils.ConnectionString )
        { }

        /// <summary>
        /// Replaces the whole params object; DoPrepare reads whichever object was set last.
        /// </summary>
        public PTypeTaobaoClassSelectorParams setQueryParams
        {
            set { queryParams = value; }
        }

        protected override void DoPrepare( DbHelper dbHelper, SqlPagerParams pagerParams )
        {
            PTypeClassSelectorPageHelper helper = new PTypeClassSelectorPageHelper( dbHelper );
            pagerParams.SelectClause = helper.QueryPTyeTaobaoClasses( queryParams );
        }
    }
    #endregion
    #region PTypeClassSelectorPageHelper
    public class PTypeClassSelectorPageHelper
    {
        private DbHelper dbHelper;

        public PTypeClassSelectorPageHelper( DbHelper dbHelper )
        {
            this.dbHelper = dbHelper;
        }

        public string QueryPTyeTaobaoClasses( PTypeTaobaoClassSelectorParams queryParams )
        {

            string sql = string.Empty;
            // Rows whose taobao_cname equals the fixed marker text are always left out.
            sql ="  select * from ptype_taobaoclass where profileId=@profileid and taobao_cname<>'该类目已被淘宝删除' ";
                
            if ( queryParams.isfilter )
            {
                    // filtermode is placed into the SQL as a column name, so it must name a real
                    // column; Initialize always passes taobao_cname. The filter text is wrapped in
                    // % on both sides, so it matches anywhere in the value: 'shoe' matches
                    // 'running shoes'.
                    sql += string.Format( " and {0} like @filterstr", queryParams.filtermode );
                    dbHelper.AddParameter( "@filterstr", "%" + queryParams.filterstr + "%" );
            }

            dbHelper.AddParameter( "@profileid", AppUtils.GetProfileId() );

            return sql;
        }
    }
    #endregion
    #endregion
 
}
