/*
 * Serves a search page over leaf ptype records of the current profile, plus delete and status web
 * methods that forward to PTypeList. Initialize checks the rights, sets the right flags and
 * registers a pager source built only from the connection string and profile id. QueryPTypes
 * returns an empty table while filtermode is null or empty. Otherwise it filters by one chosen
 * column or, in quickquery mode, by fullname, usercode or namepy.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class PTypeQuery : BaseInfoList
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ViewOrExecute);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.InsertOrCopy);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.Print);
            // The profile id is captured here, when the page is built, and is reused for every
            // page of results.
            Context["dataSource"] = new PTypeQueryPagerSource(AppUtils.ConnectionString, AppUtils.GetProfileId());
            base.Initialize();
        }

        [WebMethod]
        public void DeleteType(string pagerId, ulong id, string typeId)
        {
            // A new PTypeList receives all arguments, so the deletion rules and the cache update
            // are those of that class.
            PTypeList list = new PTypeList();
            list.DeleteType(pagerId,id, typeId);
        }

        [WebMethod]
        public HashObject ModifyStatus(string pagerId, HashObject data)
        {
            PTypeList list = new PTypeList();
            // The result from PTypeList is returned unchanged to the client.
            return list.ModifyStatus(pagerId,data);
        }
    }
    [Serializable]
    public class PTypeQueryParams
    {
        public string filtermode;        //过滤模式
        public string filterstr;     //过滤字符串（高级模式中的查询内容）
    }
    [Serializable]
    public class PTypeQueryPagerSource : DbPagerDataSource<PTypeQueryParams>
    {
        ulong profileId;
        public PTypeQueryPagerSource(string connectionString, ulong profileId)
            : base(connectionString)
        {
            this.profileId = profileId;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // A helper is created for each query and given the stored parameters and profile id.
            PTypeQueryHelper queryHelper = new PTypeQueryHelper(dbHelper);
            return queryHelper.QueryPTypes(queryParams, profileId);
        }
    }

    public class PTypeQueryHelper
    {
        private DbHelper dbHelper;
        public PTypeQueryHelper(DbHelper helper)
        {
            dbHelper = helper;
        }

        public DataTable QueryPTypes(PTypeQueryParams queryParams,ulong profileId)
        {
            // An empty DataTable stands for "no search yet", so the page opens blank.
            if (string.IsNullOrEmpty(queryParams.filtermode))
                return new DataTable();

            // The mode is checked before it is formatted into the SQL text below as a column name.
            AppUtils.CheckCommonFilterMode(queryParams.filtermode);
            string sqlText = string.Empty;


            if (queryParams.filtermode == "quickquery")
            {
                // leveal<>0 and sonnum=0 keep only non-level-0 leaf items. Unlike the account
                // search, there is no parent type filter.
                sqlText = @"select * from ptype where leveal<>0 and  deleted=0 and sonnum=0 and (fullname like @filterstr or
                                   usercode like @filterstr or
                                   namepy like @filterstr) and profileid=@profileid";
            }
            else
            {
                sqlText = string.Format(@" select * from ptype where leveal<>0 and  deleted=0 and sonnum=0 and {0} like @filterstr and profileid=@profileid", queryParams.filtermode);
            }

            // The one @filterstr value serves all three columns in quick mode.
            dbHelper.AddParameter("@filterstr",AppUtils.GetLikeStr(queryParams.filterstr));
            dbHelper.AddParameter("@profileid", profileId);
            return dbHelper.ExecuteSQL(sqlText);
        }
    }  
}
