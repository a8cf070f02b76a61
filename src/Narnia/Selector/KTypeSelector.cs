/*
 * Backs the stock picker, which either browses one level of the stock tree under the last opened
 * parent or searches leaf rows by a filter string. Results are limited to the ids from
 * BaseInfoLimitPower whenever that list is not empty. KTypeSelector.Initialize picks the mode from
 * FilterStr and builds a KTypeSelectorPagerSource. Its DoQuery hands queryParams and the
 * hide-stopped flag to KTypeSelectorPageHelper.QueryKTypeInfos, while QueryKTypeInfo is a separate
 * exact-match lookup returning one row or null.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Narnia;

// <summary >
//  仓库类别，带过滤功能
// <summary>

namespace Narnia.Selector
{
    [NeedLogin]
    public class KTypeSelector : FilterSupportedSelector
    {
        public override void Initialize()
        {
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.InsertOrCopy);
            base.Initialize();
            string selectAll = Request.QueryString["SelectAll"];

            // Convert.ToBoolean gives false for a missing SelectAll and throws for text other than
            // true or false.
            bool selectall = Convert.ToBoolean(selectAll);
            UInt64 parId = 0;
            string parTypeId = string.Empty;
            String FilterStr = Request.QueryString["FilterStr"];
            String FilterMode = "quickquery";

            bool isFilter = false;
            // A non-empty FilterStr switches to search mode. Otherwise the selector reopens the
            // parent id stored under LastSelectedParId_Key, or 0 when none is stored, and the
            // helper later replaces 0 with the root id.
            if (!string.IsNullOrEmpty(FilterStr))
            {
                isFilter = true;
            }
            else
            {
                if (this[LastSelectedParId_Key] != null)
                    parId = (UInt64)this[LastSelectedParId_Key];
            }

            bool hideStoppedItem = Convert.ToBoolean(Request["HideStoppedItem"]);

            Context["selectAll"] = selectall;
            Context["filterMode"] = FilterMode;
            Context["filterStr"] = FilterStr;

            KTypeSelectorPagerSource dataSource = new KTypeSelectorPagerSource(AppUtils.ConnectionString, isFilter, FilterMode, FilterStr, parId, hideStoppedItem);

            Context["dataSource"] = dataSource;

            Context["Op_IsT5"] = ProductController.SupportOp(ProductOp.EShopOp);
        }

        protected override string LastSelectedParId_Key
        {
            get { return "LastSelectedKTypeParId"; }
        }

        protected override string LastSelectedParTypeId_Key
        {
            get { return "LastSelectedKTypeParTypeId"; }
        }
    }

    [Serializable]
    public class KTypeSelectorParams
    {
        public string filtermode;
        public string filterstr;
        public UInt64 parid = 0;
        public string partypeid = "";
        public bool isfilter = false;
    }

    [Serializable]
    public class KTypeSelectorPagerSource : DbPagerDataSource<KTypeSelectorParams>
    {
        /// <summary>
        /// This flag is kept outside queryParams and passed to the helper separately on each query.
        /// </summary>
        private bool hideStoppedItem = false; // 是否隐藏已停用的项目

        public KTypeSelectorPagerSource(string connectionString, bool isFilter, string filtermode, string filterstr, UInt64 parId, bool hideStoppedItem)
            : base(connectionString)
        {
            queryParams = new KTypeSelectorParams();
            queryParams.isfilter = isFilter;
            queryParams.filtermode = filtermode;
            // partypeid is not set and keeps its default empty string, which differs from "00000",
            // so search mode always adds the parTypeId condition.
            queryParams.filterstr = filterstr;
            queryParams.parid = parId;
            this.hideStoppedItem = hideStoppedItem;
        } 

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            KTypeSelectorPageHelper pageHelper = new KTypeSelectorPageHelper(dbHelper);
            return pageHelper.QueryKTypeInfos(queryParams, hideStoppedItem);
        }
    }

    public class KTypeSelectorPageHelper
    {
        private DbHelper dbHelper;
        /// <summary>
        /// This value is placed verbatim inside an IN list in both queries.
        /// </summary>
        private string allowId = string.Empty; // 有权限的id

        public KTypeSelectorPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            allowId = new BaseInfo.BaseInfoLimitPower().GetAllowIds(BaseInfo.BaseInfoType.Stock);
        }

        public IHashObject QueryKTypeInfo(String filterstr)
        {
            // limit 2 is enough to tell one match from several. A single row is returned, while
            // zero rows, or two rows matching on usercode, fullname or namepy, give null.
            String selectSql = " select id,typeid,fullname,usercode,sonnum " +
                               "   from stock " +
                               "   where leveal<>0 and deleted=0 and isstop=0 and" +
                               "         profileid=@profileid and sonnum = 0 and " +
                               "         (usercode=@filterstr or fullname=@filterstr or namepy=@filterstr)" +
                               "         and id in(" + this.allowId + ") limit 2";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@filterstr", filterstr);
            IHashObjectList result = dbHelper.Select(selectSql);
            if (result.Count == 1)
                return result[0];
            else
                return null;
        }

        public DataTable QueryKTypeInfos(KTypeSelectorParams queryParams, bool hideStoppedItem)
        {
            // {0} is left open for the stopped-item clause, which string.Format fills once every
            // other condition has been appended.
            String selectSql = " select id,typeid,fullname,usercode,sonnum from stock where leveal<>0 and deleted=0 {0} ";
            if (!queryParams.isfilter) //not isFilter
            {
                // Writing the root id back into queryParams lets later pages reuse it without
                // another lookup.
                if (queryParams.parid == 0)
                    queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "stock");
                selectSql = selectSql + " and parid = @parId and profileid=@profileid ";
                dbHelper.AddParameter("@parId", queryParams.parid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            }
            else
            {
                // Search mode ignores the tree position and returns only leaf rows (sonnum = 0),
                // narrowed by parTypeId.
                selectSql = selectSql + " and profileid=@profileid and sonnum = 0 ";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                if (queryParams.partypeid != "00000")
                {
                    selectSql = selectSql + " and parTypeId like @parTypeId ";
                    dbHelper.AddParameter("@parTypeId", AppUtils.GetLeftLikeStr(queryParams.partypeid));
                }

                if (string.IsNullOrEmpty(queryParams.filterstr))
                    queryParams.filterstr = String.Empty;

                // This is called before filtermode is placed into the SQL text as a column name in
                // the else branch.
                AppUtils.CheckCommonFilterMode(queryParams.filtermode);

                if (queryParams.filtermode == "quickquery")
                {
                    selectSql = selectSql + " and (fullname like @filterstr or\r\n" +
                                            "                                   usercode like @filterstr or\r\n" +
                                            "                                   namepy like @filterstr) ";
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                else
                {
                    selectSql = selectSql + String.Format(" and {0} like @filterstr ", queryParams.filtermode);
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
            }

            String stoppedItemClause = string.Empty;

            if (hideStoppedItem)
            {
                stoppedItemClause = " and isstop=0 ";
            }

            selectSql = string.Format(selectSql, stoppedItemClause);
            // When no allowed ids come back, no id restriction is added.
            if(!string.IsNullOrEmpty(allowId))
            {
                selectSql += (" and id in (" + this.allowId + ")");
            }
            selectSql += "order by rowindex ";  

            return dbHelper.ExecuteSQL(selectSql);
        }
    }
}
