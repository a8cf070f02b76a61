/*
 * Department picker. Initialize decides whether the window opens in filter mode or at the last
 * browsed parent, then stores a DepartmentSelectorPagerSource in the context. The source keeps
 * those settings in DepartmentSelectorParams. For each request, its prepare methods ask
 * DepartmentSelectorPageHelper for a select or count clause, and the helper adds the matching
 * parameters to the pager's DbHelper. Browsing lists the children of one parent, while filtering
 * lists undeleted leaf departments that match the text. QueryDepartmentInfo separately finds one
 * leaf by exact usercode, fullname or namepy.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Selector;
using Narnia;

namespace Narnia.Selector
{
    [NeedLogin]
    public class DepartmentSelector : FilterSupportedSelector
    {
        public override void Initialize()
        {
            // The permission is read before base.Initialize, which fills showAdd and
            // showSelectClass from the request.
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.DeparmentBaseInfo, LimitAction.InsertOrCopy);

            base.Initialize();
            ulong profileId = AppUtils.GetProfileId();

            //下面描述单据界面或其他页面通过[参照]调用该窗口时的上下文，如filterMode以及filterStr，
            //注意，传过来的这俩参数是为了方便直接定位（如果用户能方便的选取当然最好），而并非说明这样才会给出结果
            #region 计算传入的部分并且填写到Context供界面进行初始化
            ulong parId = 0;
            string parTypeId = string.Empty;
            string filterStr = Request.QueryString["FilterStr"];
            // filterMode always starts as "quickquery", which matches name, code and namepy
            // together.
            string filterMode = "quickquery";
            bool isFilter = false;

            // A non-empty FilterStr switches to filter mode and ignores the remembered location,
            // so parId stays 0 and parTypeId stays empty.
            if (!string.IsNullOrEmpty(filterStr))
            {
                isFilter = true;
            }
            else
            {
                // Without a filter, the window reopens at the parent last stored by
                // RecordSelectedInfo under this class's keys. If nothing is stored, parId stays 0
                // and later resolves to the department root.
                if (this[LastSelectedParId_Key] != null)
                {
                    parId = (ulong)this[LastSelectedParId_Key];
                    parTypeId = (string)this[LastSelectedParTypeId_Key];
                }
            }
            Context["filterMode"] = filterMode;
            Context["filterStr"] = filterStr;
            Context["dataSource"] = new DepartmentSelectorPagerSource(AppUtils.ConnectionString, profileId, isFilter, filterMode, filterStr, parId, parTypeId);
            #endregion
        }

        /// <summary>
        /// These department-specific keys keep this selector's remembered location apart from other
        /// FilterSupportedSelector pages.
        /// </summary>
        protected override string LastSelectedParId_Key { get { return "LastSelectedDepartmentParId"; } }
        protected override string LastSelectedParTypeId_Key { get { return "LastSelectedDepartmentParTypeId"; } }
    }

    [Serializable]
    public class DepartmentSelectorParams
    {
        public ulong parid = 0;
        public string partypeid = "";
        public bool isfilter = false;
        public string filtermode;
        public string filterstr;
    }

    [Serializable]
    public class DepartmentSelectorPagerSource : Carpa.Web.Script.SqlPagerDataSource<DepartmentSelectorParams>
    {
        /// <summary>
        /// profileId is fixed at construction and used by the list and count clauses instead of
        /// reading the profile again.
        /// </summary>
        private ulong profileId = 0;

        public DepartmentSelectorPagerSource(string connectionString, ulong profileId, bool isFilter, string filtermode, string filterstr, ulong parId, string parTypeId)
            : base(connectionString)
        {
            queryParams = new DepartmentSelectorParams();
            queryParams.isfilter = isFilter;
            queryParams.filtermode = filtermode;
            queryParams.filterstr = filterstr;
            queryParams.parid = parId;
            queryParams.partypeid = parTypeId;
            this.profileId = profileId;
        }

        /// <summary>
        /// The select and count clauses come from separate helper calls, and each call adds its own
        /// parameters to the DbHelper it receives.
        /// </summary>
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            DepartmentSelectorPageHelper pageHelper = new DepartmentSelectorPageHelper(dbHelper);
            pagerParams.SelectClause = pageHelper.QueryDepartmentInfos(queryParams, profileId);
        }

        protected override void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            DepartmentSelectorPageHelper pageHelper = new DepartmentSelectorPageHelper(dbHelper);
            pagerParams.SelectClause = pageHelper.QueryDepartmentInfosCount(queryParams, profileId);
        }
    }

    public class DepartmentSelectorPageHelper
    {
        private DbHelper dbHelper;

        public DepartmentSelectorPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObject QueryDepartmentInfo(string filterstr)
        {
            // limit 2 is enough to tell a unique match from several: exactly one row is returned
            // as is, while zero or two rows give null.
            string select = @"select *
                   from department a 
                   where a.profileid=@profileid and a.sonnum = 0 and 
                         a.deleted=0 and
                         (a.usercode=@filterstr or 
                          a.fullname=@filterstr or 
                          a.namepy=@filterstr)
                   limit 2";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@filterstr", filterstr);
            IHashObjectList infos = dbHelper.Select(select);
            if (infos.Count == 1) return infos[0];
            else return null;
        }

        public string QueryDepartmentInfos(DepartmentSelectorParams queryParams, ulong profileId)
        {
            string select = string.Empty;
            // Browsing lists the undeleted children of parid below the parent's level, ordered by
            // rowindex. The derived table b holds the distinct typeid prefixes of deeper
            // departments, 5 characters per level, e.g. level 1 keeps 10 characters.
            if (!queryParams.isfilter)
            {
                select = @" select a.* from
	                         department a
	                         left join 
		                        (select left(typeid, 5*(@level+1)) as typeid from department
		                           where profileid=@profileid and deleted=0 and leveal>@level
		                           group by left(typeid, 5*(@level+1))
		                        ) b on a.typeId=b.typeid
	                         where a.profileid=@profileid and a.deleted=0 and a.leveal>@level and parid=@parid  order by a.rowindex";

                // queryParams is changed in place. A parid of 0 becomes the department root id. If
                // partypeid is empty and parid is the root, partypeid becomes "00000"; under a
                // non-root parent it stays empty.
                if (queryParams.parid == 0) 
                { 
                    queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "department");
                }
                if (string.IsNullOrEmpty(queryParams.partypeid))
                {
                    if (queryParams.parid == AppUtils.GetBaseInfoRootId(dbHelper, "department")) queryParams.partypeid = "00000";
                }
                
                int level = AppUtils.GetTypeIdLevel(queryParams.partypeid);
                dbHelper.AddParameter("@profileid", profileId);
                dbHelper.AddParameter("@parid", queryParams.parid);
                dbHelper.AddParameter("@level", level);
            }
            else
            {
                // Filter mode searches the whole tree for undeleted leaves, leaving out level 0,
                // instead of one parent's children.
                select = @"select a.*  from department a where a.profileid=@profileid and a.leveal<>0 and a.sonnum = 0 and a.deleted=0 ";

                //查询的[起点位置]
                if (queryParams.partypeid != "00000")
                {
                    select += " and a.parTypeId like @parTypeId ";
                    dbHelper.AddParameter("@parTypeId", AppUtils.GetLeftLikeStr(queryParams.partypeid));
                }

                //查询条件
                if (string.IsNullOrEmpty(queryParams.filterstr)) queryParams.filterstr = string.Empty;
                // filtermode goes through AppUtils.CheckCommonFilterMode before it is written into
                // the SQL as a column name.
                AppUtils.CheckCommonFilterMode(queryParams.filtermode);
                if (queryParams.filtermode == "quickquery")
                {
                    select += @" and (a.fullname like @filterstr or
                                   a.usercode like @filterstr or
                                   a.namepy like @filterstr) ";
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                else
                {
                    select += string.Format(" and a.{0} like @filterstr ", queryParams.filtermode);
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                
                select+=" order by a.rowindex ";
                dbHelper.AddParameter("@profileid", profileId);
            }
            return select;
        }

        public string QueryDepartmentInfosCount(DepartmentSelectorParams queryParams, ulong profileId)
        {
            // In browsing mode this counts undeleted departments whose leveal is not 0 under
            // parid, resolving parid 0 to the root as the select does. In filter mode it repeats
            // the select's leaf, starting-point and filter conditions. @profileid is bound once,
            // after either branch.
            string selectCount = " select count(*) from department a where a.leveal<>0 and a.deleted=0  ";
            if (!queryParams.isfilter)
            {
                if (queryParams.parid == 0) queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "department");
                selectCount += " and a.parid = @parId and a.profileid=@profileid";
                dbHelper.AddParameter("@parId", queryParams.parid);
            }
            else
            {
                selectCount += " and a.profileid=@profileid and a.sonnum = 0 ";

                //查询的[起点位置]
                if (queryParams.partypeid != "00000")
                {
                    selectCount += " and a.parTypeId like @parTypeId ";
                    dbHelper.AddParameter("@parTypeId", AppUtils.GetLeftLikeStr(queryParams.partypeid));
                }

                //查询条件
                if (string.IsNullOrEmpty(queryParams.filterstr)) queryParams.filterstr = string.Empty;
                AppUtils.CheckCommonFilterMode(queryParams.filtermode);
                if (queryParams.filtermode == "quickquery")
                {
                    selectCount += @" and (a.fullname like @filterstr or
                                   a.usercode like @filterstr or
                                   a.namepy like @filterstr) ";
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                else
                {
                    selectCount += string.Format(" and a.{0} like @filterstr ", queryParams.filtermode);
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
            }
            dbHelper.AddParameter("@profileid", profileId);
            return selectCount;
        }
    }
}
