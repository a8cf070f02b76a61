/*
 * Selector page for btype records. Initialize reads query-string options and the last selected
 * parent from the selector's stored state, then puts a BTypeSelectorPagerSource into Context. At
 * query time that source asks BTypeSelectorPageHelper for the page SQL and the count SQL, and
 * AfterSelect adds artotal and aptotal totals to the rows of the current page. There are two
 * modes: browse mode lists the direct children of one parent, and filter mode searches leaf rows
 * matching the filter text. The helper binds its parameters on the same DbHelper that later runs
 * the SQL it returns.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Carpa.Web.Script;
using Carpa.Common;

namespace Narnia.Selector
{
    [NeedLogin]
    public class BTypeSelector : FilterSupportedSelector
    {
        public override void Initialize()
        {
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.InsertOrCopy);
            base.Initialize();

            ulong lastParId = 0;
            string lastParTypeId = string.Empty;
            // Request searches every collection but the value is read only from QueryString, so a
            // SelectAll sent elsewhere becomes null, which Convert.ToBoolean turns into false.
            // Text that is not a boolean throws.
            string selectAllString = Request["SelectAll"] == null ? "False" : Request.QueryString["SelectAll"];

            bool selectAll = Convert.ToBoolean(selectAllString);
            string filterStr = Request.QueryString["FilterStr"];
            string filterMode = "quickquery";
            bool isFilter = false;
            // Filter text other than the all-units label switches to filter mode. With no filter
            // text, the last selected parent is restored; if the text is the all-units label,
            // browsing starts from parent 0, which later resolves to the root.
            if (!String.IsNullOrEmpty(filterStr))
            {
                if (!filterStr.Equals("全部单位")) isFilter = true;
            }
            else
            {
                if (this[LastSelectedParId_Key] != null)
                {
                    lastParId = (ulong)this[LastSelectedParId_Key];
                    lastParTypeId = (string)this[LastSelectedParTypeId_Key];
                }
            }

            // Convert.ToBoolean(null) returns false, so an absent flag means false.
            bool hideStoppedItem = Convert.ToBoolean(Request["HideStoppedItem"]);
            bool showFreight = Convert.ToBoolean(Request["ShowFreight"]);

            Context["selectAll"] = selectAll;
            Context["filterMode"] = filterMode;
            Context["filterStr"] = filterStr;
            // The freight flags placed in Context are forced to false when the product does not
            // support EShopOp.
            Context["showFreight"] = ProductController.SupportOp(ProductOp.EShopOp) ? showFreight : false;
            Context["dataSource"] = new BTypeSelectorPagerSource(AppUtils.ConnectionString, isFilter, filterMode, filterStr, lastParId, lastParTypeId, hideStoppedItem, showFreight);

            Context["OP_ShowLogistics"] = (!ProductController.SupportOp(ProductOp.EShopOp)) ? false : showFreight;
            Context["isG3"] = (ProductController.Product == Product.G3);
        }

        /// <summary>
        /// State keys under which the base selector keeps the last browsed parent id and its
        /// typeid.
        /// </summary>
        protected override string LastSelectedParId_Key
        {
            get { return "LastSelectedBTypeParId"; }
        }

        protected override string LastSelectedParTypeId_Key
        {
            get { return "LastSelectedBTypeParTypeId"; }
        }
    }

    /// <summary>
    /// Query settings kept in the serializable pager source; parid 0 and an empty partypeid mean
    /// the root.
    /// </summary>
    [Serializable]
    public class BTypeSelectorParams
    {
        public ulong parid = 0;
        public string partypeid = "";
        public bool isfilter = false;
        public string filtermode;
        public string filterstr;
        public bool showfreight;
    }

    [Serializable]
    public class BTypeSelectorPagerSource:SqlPagerDataSource<BTypeSelectorParams>, ISqlPagerDataAfterSelect
    {
        private bool hideStoppedItem = false;
        public BTypeSelectorPagerSource(string connectionString, bool isFilter, string filtermode, string filterstr, ulong parId, string parTypeId, bool hideStoppedItem, bool showfreight)
            : base(connectionString)
        {
            queryParams = new BTypeSelectorParams();
            queryParams.isfilter = isFilter;
            queryParams.filtermode = filtermode;
            queryParams.filterstr = filterstr;
            queryParams.parid = parId;
            queryParams.partypeid = parTypeId;
            queryParams.showfreight = showfreight;
            this.hideStoppedItem = hideStoppedItem;
        }

        /// <summary>
        /// DoPrepare and DoPrepareCount put the complete SQL into SelectClause, built by a helper
        /// bound to the DbHelper the pager passes in.
        /// </summary>
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            BTypeSelectorPageHelper pageHelper = new BTypeSelectorPageHelper(dbHelper);
            pagerParams.SelectClause = pageHelper.QueryBTypeInfos(queryParams, hideStoppedItem);
        }

        protected override void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            BTypeSelectorPageHelper pageHelper = new BTypeSelectorPageHelper(dbHelper);
            pagerParams.SelectClause = pageHelper.QueryBTypeInfosCount(queryParams, hideStoppedItem);
        }

        //获得末级单位的数量和期初数据
        public void AfterSelect(DbHelper dbHelper, SqlPagerParams pagerParams, IHashObjectList list)
        {
            // Only browse mode with a non-empty page gets totals: for each listed typeid, the
            // descendants' artotal and aptotal are summed.
            if (queryParams.isfilter) return;
            if (list.Count == 0) return;

            // Rows are grouped by the first 5*(level+1) characters of typeid; for example, at
            // level 1 each row's typeid is cut to 10 characters and summed under the listed code
            // with that prefix, counting only rows with leveal above 1.
            string sql = @"select left(typeid, 5*(@level+1)) as typeid, sum(artotal) as artotal, sum(aptotal) as aptotal from btype
		                           where profileid=@profileid and deleted=0 and leveal>@level and left(typeid, 5*(@level+1)) in ({0})
		                           group by left(typeid, 5*(@level+1))";

            // {0} becomes the comma list of typeid values from the rows on this page.
            sql = string.Format(sql, AppUtils.GetCommaText(list, "typeid", true));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@level", AppUtils.GetTypeIdLevel(queryParams.partypeid));
            IHashObjectList sonBTypeDataList = dbHelper.Select(sql);

            // Matches totals back to page rows by typeid and copies both sums.
            AppUtils.FillData(list, sonBTypeDataList, "typeid", new string[] { "artotal", "aptotal" });
        }
    }

    public class BTypeSelectorPageHelper
    {
        DbHelper dbHelper;

        public BTypeSelectorPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Exact lookup of one usable leaf row by user code, full name or pinyin. Fetching up to 2
        /// rows lets it return a row only when the match is unique; no match or an ambiguous match
        /// gives null.
        /// </summary>
        public IHashObject QueryBTypeInfo(string filterstr)
        {
            string sql = @"select a.id,a.typeid,a.fullname,a.usercode,a.area,a.person,a.phone,
                     a.artotal, a.aptotal, a.sonnum 
                   from btype a 
                   where a.profileid=@profileid and a.sonnum = 0 and 
                         a.deleted=0 and a.isstop=0 and
                         (a.usercode=@filterstr or 
                          a.fullname=@filterstr or 
                          a.namepy=@filterstr) and isfreight=0
                   limit 2";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@filterstr", filterstr);

            IHashObjectList list = dbHelper.Select(sql);
            if (list.Count == 1) return list[0];
            return null;
        }

        /// <summary>
        /// Returns the page SQL and binds its parameters. It also updates queryParams: parid 0
        /// becomes the root id, and the root's empty partypeid becomes "00000", so later calls see
        /// the resolved values.
        /// </summary>
        public string QueryBTypeInfos(BTypeSelectorParams queryParams, bool hideStoppedItem)
        {
            string sql = string.Empty;

            int level;

            if (!queryParams.isfilter)
            {
                sql = @" select a.id,a.typeid,a.fullname,a.usercode,a.area,a.person,a.phone,a.sonnum,parid from
	                         btype a
	                         where a.profileid=@profileid and a.deleted=0 and a.leveal>@level and parid=@parid {0}";

                if (queryParams.parid == 0)
                {
                    queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "btype");
                }

                if (String.IsNullOrEmpty(queryParams.partypeid))
                {
                    if (queryParams.parid == AppUtils.GetBaseInfoRootId(dbHelper, "btype"))
                        queryParams.partypeid = "00000";
                }

                // The level of the parent typeid limits the rows to leveal values above it.
                level = AppUtils.GetTypeIdLevel(queryParams.partypeid);

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@parid", queryParams.parid);
                dbHelper.AddParameter("@level", level);
            }
            else
            {
                // Filter mode searches leaf rows anywhere in the tree, narrowed to the parent's
                // subtree unless the parent is the root "00000".
                sql = @"select a.id,a.typeid,a.fullname,a.usercode,parid,a.area,a.person,a.phone,
                            a.artotal, a.aptotal, a.sonnum  from btype a where a.profileid=@profileid and a.leveal<>0 and a.sonnum = 0 and a.deleted=0 {0} ";

                if (queryParams.partypeid != "00000")
                {
                    sql += " and a.parTypeId like @parTypeId ";
                    dbHelper.AddParameter("@parTypeId", AppUtils.GetLeftLikeStr(queryParams.partypeid));
                }
                if (String.IsNullOrEmpty(queryParams.filterstr)) queryParams.filterstr = String.Empty;
                // A mode other than quickquery is put into the SQL as a column name, right after
                // this check of the mode.
                AppUtils.CheckCommonFilterMode(queryParams.filtermode);

                if (queryParams.filtermode == "quickquery")
                {
                    sql += @" and (a.fullname like @filterstr or
                                   a.usercode like @filterstr or
                                   a.namepy like @filterstr) ";
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                else
                {
                    sql += String.Format(" and a.{0} like @filterstr ", queryParams.filtermode);
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            }

            string itemFilter = string.Empty;

            if (hideStoppedItem)
            {
                itemFilter = " and a.isstop=0 ";
            }

            sql = String.Format(sql, itemFilter);
            // Rows are sorted by rowindex, and freight rows are excluded unless showfreight is
            // set.
            if (queryParams.showfreight) sql += " order by a.rowindex ";
            else sql += "and isfreight=0 order by a.rowindex ";

            return sql;
        }

        /// <summary>
        /// Count query for the pager, built with the same mode rules. In browse mode it counts the
        /// parent's direct, non-root, non-deleted children without a level condition.
        /// </summary>
        public string QueryBTypeInfosCount(BTypeSelectorParams queryParams, bool hideStoppedItem)
        {
            string sql = @" select count(*) from btype a where a.leveal<>0 and a.deleted=0 {0} ";

            if (!queryParams.isfilter)
            {
                if (queryParams.parid == 0) queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "btype");
                sql += " and a.parid = @parId and a.profileid=@profileid ";
                dbHelper.AddParameter("@parId", queryParams.parid);
            }
            else
            {
                sql += " and a.profileid=@profileid and a.sonnum = 0 ";

                if (queryParams.partypeid != "00000")
                {
                    sql += " and a.parTypeId like @parTypeId ";
                    dbHelper.AddParameter("@parTypeId", AppUtils.GetLeftLikeStr(queryParams.partypeid));
                }

                if (String.IsNullOrEmpty(queryParams.filterstr)) queryParams.filterstr = string.Empty;
                AppUtils.CheckCommonFilterMode(queryParams.filtermode);

                if (queryParams.filtermode == "quickquery")
                {
                    sql += @" and (a.fullname like @filterstr or
                                   a.usercode like @filterstr or
                                   a.namepy like @filterstr) ";
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                else
                {
                    sql += String.Format(" and a.{0} like @filterstr ", queryParams.filtermode);
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
            }

            string itemFilter = string.Empty;

            if (hideStoppedItem)
            {
                itemFilter = " and a.isstop=0 ";
            }

            sql = String.Format(sql, itemFilter);

            if (!queryParams.showfreight) sql += "and isfreight=0 ";
            // @profileid is bound once at the end for both modes, since both SQL strings use it.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return sql;
        }
    }
}
