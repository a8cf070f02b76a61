/*
 * Backs the suite picker over ptype_suite for the current profile, optionally narrowed by a Taobao
 * category id and a column filter. Initialize builds SuiteSelectorParams and a
 * SuiteSelectorPagerSource. Its DoPrepare asks SuiteSelectorPageHelper for the SELECT text, and
 * the helper registers the needed parameters on the same DbHelper.
 */
using System;
using System.Web;
using Carpa.Web.Script;
using Narnia;

// <summary >
//  套餐选择器
// <summary>

namespace Narnia.Selector
{
    [NeedLogin]
    public class SuiteSelector : FilterSupportedSelector
    {

        public override void Initialize()
        {
            base.Initialize();
            Int64 taobao_cid = -1;

            // -1 stands for no category filter; a non-numeric Taobao_cid makes Convert.ToInt64
            // throw.
            string taocid=Request["Taobao_cid"];
            if (!string.IsNullOrEmpty(taocid))
                taobao_cid = Convert.ToInt64(taocid);

            String FilterStr = Request.QueryString["FilterStr"];
            String FilterMode;
            bool isFilter = false;

            // xcode is only a default label: with an empty FilterStr the helper adds no filter at
            // all, and with a filter the mode becomes name.
            FilterMode = "xcode";
            if (!string.IsNullOrEmpty(FilterStr))
            {
                FilterMode = "name";
                isFilter = true;
            }

            Context["filterMode"] = FilterMode;
            Context["filterStr"] = FilterStr;

            SuiteSelectorParams queryParam = new SuiteSelectorParams();
            queryParam.filtermode = FilterMode;
            queryParam.filterstr = FilterStr;
            queryParam.isfilter = isFilter;        
            
            SuiteSelectorPagerSource dataSource = new SuiteSelectorPagerSource(taobao_cid);
            // setQueryParams must be assigned before the query runs, because QuerySuiteInfos reads
            // queryParams.filterstr without a null check.
            dataSource.setQueryParams = queryParam;

            Context["dataSource"] = dataSource;

            Context["Op_Eshop"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["xcodeName"] = ProductController.SupportOp(ProductOp.EShopOp) ? "套餐对照码" : "套餐编码";

            Context["canAdd"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeSuite, LimitAction.InsertOrCopy);
        }

        protected override string LastSelectedParId_Key
        {
            get
            {
                return "suite_key";
            }
        }
    }

    [Serializable]
    public class SuiteSelectorParams
    {
        public string filtermode;
        public string filterstr = string.Empty;
        public bool isfilter = false;
    }

    [Serializable]
    public class SuiteSelectorPagerSource : SqlPagerDataSource<SuiteSelectorParams>
    {
        private long taobao_cid;

        public SuiteSelectorPagerSource(long taobao_cid)
            : base(AppUtils.ConnectionString)
        {
            this.taobao_cid = taobao_cid;
        }

        public SuiteSelectorParams setQueryParams
        {
            set
            {
                queryParams = value;
            }
        }

        /// <summary>
        /// Produces only the SELECT text in pagerParams.SelectClause; the parameters it needs are
        /// added to dbHelper by the helper.
        /// </summary>
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            SuiteSelectorPageHelper pageHelper = new SuiteSelectorPageHelper(dbHelper);
            pagerParams.SelectClause = pageHelper.QuerySuiteInfos(queryParams, taobao_cid);
        }
    }

    public class SuiteSelectorPageHelper
    {
        private DbHelper dbHelper;

        public SuiteSelectorPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public string QuerySuiteInfos(SuiteSelectorParams queryParams, long taobao_cid)
        {
            string selectSql = string.Empty;
            // The aliases give rows the same id, fullname and sonnum names as the stock selector's
            // rows, and sonnum 0 makes every suite a leaf.
            selectSql = "  select name as fullname,id,xcode,0 as sonnum,taobao_cid from ptype_suite where profileId=@profileid  ";

            if (!string.IsNullOrEmpty(queryParams.filterstr))
            {
                // filtermode is used as the column name, so it must be a real column of
                // ptype_suite; Initialize only ever sets name or xcode.
                selectSql = selectSql + String.Format(" and {0} like @filterstr ", queryParams.filtermode);
                dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
            }

       
            if (taobao_cid != -1)
            {
                selectSql = selectSql + " and taobao_cid=@taobao_cid ";
                dbHelper.AddParameter("@taobao_cid", taobao_cid);
            }

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return selectSql;
        }
    }
}
