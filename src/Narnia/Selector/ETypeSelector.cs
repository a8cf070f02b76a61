/*
 * Builds an employee picker. The page reads its options from the query string, takes the last
 * browsed parent id from the base selector, and stores an ETypeSelectorPagerSource in the context.
 * That source keeps the options in a serializable ETypeSelectorParams and passes them to
 * ETypeSelectorPageHelper on each query, where the SQL is assembled. Without filter text the list
 * shows one level under a parent. With filter text it searches the leaf employees of the profile.
 * QueryEmployeeInfo separately resolves a typed text to one employee only when exactly one
 * matches.
 */
using System;
using System.Data;
using System.Web;

using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Selector
{
    #region ==========  Page  ==========

    [NeedLogin]
    public class ETypeSelector : FilterSupportedSelector
    {
        public override void Initialize()
        {
            base.Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.InsertOrCopy);

            base.Initialize();
            UInt64 parid = 0;
            string partypeid = string.Empty;
            string filterstr = base.Request.QueryString["FilterStr"];
            int all = 0;
            // all stays 0 when the key is absent; a non-numeric value makes int.Parse throw.
            if (base.Request.QueryString["all"] != null)
                all = int.Parse(base.Request.QueryString["all"].ToString());

            string filtermode = "quickquery";
            // The key's presence is tested on Request, but its value is read from QueryString.
            // Convert.ToBoolean turns a null string into false and throws on text other than true
            // or false.
            string selectAllString = base.Request["SelectAll"] == null ? "False" : base.Request.QueryString["SelectAll"];
            bool selectAll = Convert.ToBoolean(selectAllString);
            bool filter = false;

            // Filter text switches the source to search mode and ignores the remembered parent.
            // Otherwise the stored parent id is restored, and parid stays 0 when nothing is
            // stored.
            if (!string.IsNullOrEmpty(filterstr))
            {
                filter = true;
            }
            else
            {
                if (base[LastSelectedParId_Key] != null)
                    parid = (UInt64)base[LastSelectedParId_Key];
            }

          
            // A missing value converts to false, so stopped employees are listed unless the
            // request asks to hide them.
            bool hideStoppedItem = Convert.ToBoolean(Request["HideStoppedItem"]);


            // Initialize always passes filter mode "quickquery".
            Context["filterMode"] = filtermode;
            Context["selectAll"] = selectAll;
            Context["filterStr"] = filterstr;
            Context["dataSource"] = new ETypeSelectorPagerSource(AppUtils.ConnectionString, filter, filtermode, filterstr, parid, hideStoppedItem,all);
            //如果该户授权了部门信息功能则显示部门的有关信息，否则隐藏相关列
            Context["Op_IsShowDept"] = ProductController.SupportOp(ProductOp.DepartmentInfo);
        }

        /// <summary>
        /// Initialize reads the remembered parent id through the base indexer under this key.
        /// </summary>
        protected override string LastSelectedParId_Key
        {
            get { return "LastSelectedETypeParId"; }
        }

        protected override string LastSelectedParTypeId_Key
        {
            get { return "LastSelectedETypeParTypeId"; }
        }
    }
    #endregion

    #region ==========  PagerSource  ==========

    /// <summary>
    /// Holds the query options as a serializable object. The constructor does not set partypeid, so
    /// it keeps its empty default unless something else assigns it.
    /// </summary>
    [Serializable]
    public class ETypeSelectorParams
    {
        public string filtermode;
        public string filterstr;
        public UInt64 parid = 0;
        public string partypeid = "";
        public bool isfilter = false;
        public int all = 0;
    }

    [Serializable]
    public class ETypeSelectorPagerSource : DbPagerDataSource<ETypeSelectorParams>
    {
        /// <summary>
        /// The stopped-item flag is kept outside queryParams and passed to the helper separately on
        /// each query.
        /// </summary>
        private bool hideStoppedItem = false;

        public ETypeSelectorPagerSource(string connectionString, bool isFilter, string filtermode, string filterstr, UInt64 parId, bool hideStoppedItem,int allFlag)
            :base(connectionString)
        {
            queryParams = new ETypeSelectorParams();
            queryParams.isfilter = isFilter;
            queryParams.filtermode = filtermode;
            queryParams.filterstr = filterstr;
            queryParams.parid = parId;
            queryParams.all = allFlag;

            this.hideStoppedItem = hideStoppedItem;
        }

        /// <summary>
        /// Each query creates a new helper over the dbHelper supplied for that call.
        /// </summary>
        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            ETypeSelectorPageHelper helper = new ETypeSelectorPageHelper(dbHelper);
            return helper.QueryEmpoyeeInfos(queryParams, hideStoppedItem);
        }
    }

    #endregion

    #region ==========  PageHelper  ==========

    public class ETypeSelectorPageHelper
    {
        private DbHelper dbHelper;

        public ETypeSelectorPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Finds active, non-deleted, non-stopped leaf employees whose usercode, fullname or namepy
        /// equals the text exactly. limit 2 is enough to tell one match from several: exactly one
        /// row is returned, while zero or two matches give null, so an ambiguous text resolves to
        /// nothing.
        /// </summary>
        public IHashObject QueryEmployeeInfo(string filterstr)
        {
            string sql = @" select e.id,e.typeid,e.name,e.fullname,e.usercode,e.sonnum, e.deptid,ifnull(d.fullname, '') as dfullname
                   from employee e
                   left join department d on e.deptid=d.id
                   where e.leveal<>0 and e.deleted=0 and e.isstop=0 and 
                         e.sonnum=0 and e.profileid=@profileid and 
                         (e.usercode=@filterstr or e.fullname=@filterstr or e.namepy=@filterstr)
                   limit 2";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@filterstr", filterstr);
            IHashObjectList list = dbHelper.Select(sql);
            if (list.Count == 1)
                return list[0];
            else
                return null;
        }

        /// <summary>
        /// Builds the SQL in pieces: an optional first select joined by union all, then the main
        /// select. The main select's {0} placeholder receives the stopped-item clause at the end.
        /// </summary>
        public DataTable QueryEmpoyeeInfos(ETypeSelectorParams queryParams, bool hideStoppedItem)
        {
            string sql = string.Empty;

            // With all=1 and partypeid empty or "00000", the employee whose typeid is "00000" is
            // put in front of the list. Its sonnum is forced to 0, and it is not subject to the
            // deleted, leveal or {0} stopped-item conditions. In filter mode with quickquery it
            // must also match the filter text.
            if(queryParams.all==1 && (queryParams.partypeid=="00000" || queryParams.partypeid=="")){ 
           sql +=@"select e.id,e.typeid,e.name,e.fullname,e.usercode,0 as sonnum,e.deptid,ifnull(d.fullname, '') as dfullname 
                            from employee e
                            left join department d on e.deptid=d.id
                            where  e.typeid='00000'  and  e.profileid=@profileid  ";
            if (queryParams.isfilter)
            {
                if (queryParams.filtermode == "quickquery")
                {
                    sql += @" and (e.fullname like @filterstr or
                                   e.usercode like @filterstr or
                                   e.namepy like @filterstr) ";
                }
            }

             sql +=" union all ";

            }


            // The main select's where clause ends at {0}, so every clause appended after this
            // point joins that where clause.
            sql +=@"select e.id,e.typeid,e.name,e.fullname,e.usercode,e.sonnum,e.deptid,ifnull(d.fullname, '') as dfullname 
                            from employee e
                            left join department d on e.deptid=d.id
                            where  e.deleted=0  and e.leveal<>0  {0}";

            if (!queryParams.isfilter)
            {
                // parid 0 means no parent was chosen, so the employee root id is used. The value
                // is written back into queryParams, so later queries from the same source reuse
                // it.
                if (queryParams.parid == 0)
                    queryParams.parid = AppUtils.GetBaseInfoRootId(dbHelper, "employee");

                sql += "and e.profileid=@profileid " + " and e.parid = @parId  ";

                dbHelper.AddParameter("@parId", queryParams.parid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            }
            else
            {
                // Search mode lists leaves only (sonnum = 0) across the whole profile rather than
                // one level.
                sql += " and e.profileid=@profileid and e.sonnum = 0 ";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

                // Any partypeid other than "00000" narrows the search with a like match on
                // parTypeId, using the pattern from AppUtils.GetLeftLikeStr. The empty default
                // also takes this branch.
                if (queryParams.partypeid != "00000")
                {
                    sql += " and e.parTypeId like @parTypeId ";
                    dbHelper.AddParameter("@parTypeId", AppUtils.GetLeftLikeStr(queryParams.partypeid));
                }

      
                // A null filter becomes empty text before the like pattern is built from it.
                if (string.IsNullOrEmpty(queryParams.filterstr))
                    queryParams.filterstr = string.Empty;

                // The mode is checked here because, outside quickquery, it is written into the SQL
                // text as a column name.
                AppUtils.CheckCommonFilterMode(queryParams.filtermode);

                if (queryParams.filtermode == "quickquery")
                {
                    sql +=  @" and (e.fullname like @filterstr or
                                   e.usercode like @filterstr or
                                   e.namepy like @filterstr) ";

                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
                else
                {
                    // For example, mode "usercode" appends " and e.usercode like @filterstr ".
                    sql += string.Format(" and e.{0} like @filterstr ", queryParams.filtermode);
                    dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
                }
            }

            string stoppedItemWhere = string.Empty;
            if (hideStoppedItem)
            {
                stoppedItemWhere = " and e.isstop=0 ";
            }

            // Format fills {0} with empty text when stopped items are shown, so the SQL must
            // contain no other braces.
            sql = string.Format(sql, stoppedItemWhere);

            // With all=1 the rows are left unordered; otherwise they follow rowindex.
            if(queryParams.all!=1)
                sql += "order by e.rowindex ";

            return dbHelper.ExecuteSQL(sql);
        }
    }

    #endregion
}
