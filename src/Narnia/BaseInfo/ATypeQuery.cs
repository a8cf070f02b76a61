/*
 * Serves a search page over leaf account records under one parent type. Initialize reads the
 * parent id and type id from the request, checks the user's rights for the group whose prefix the
 * type id starts with, and puts the right flags, the caption and a pager source into Context. The
 * pager source keeps the profile id and an ATypeQueryParams with only parTypeId filled. While
 * filtermode is null or empty, QueryATypes returns an empty table without touching the database.
 * Otherwise it selects undeleted, childless AType rows of that profile whose typeid matches the
 * parent pattern.
 */
using System;
using Carpa.Web.Script;
using System.Data;


namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class ATypeQuery : Page
    {
        /// <summary>
        /// Both fields are overwritten in Initialize and then copied into Context, so these initial
        /// values are never shown to the page.
        /// </summary>
        protected ulong initParId = 0;
        protected string initParTypeId = "00000";

        public override void Initialize()
        {
            base.Initialize();
            // Convert.ToUInt64 turns a missing ParId into 0 and throws FormatException on
            // non-numeric text.
            initParId = Convert.ToUInt64(Request.Params["ParId"]);
            // A missing ParTypeId becomes "", which starts with none of the prefixes below, so the
            // request ends in the UnauthorizedAccessException.
            initParTypeId = Request.Params["ParTypeId"] ?? "";
            // Each known parent id, or a type id under it, is checked against its own rights. Any
            // other value is refused.
            if (initParTypeId.StartsWith("0000100004"))
            {
                UserLimitPower.CheckLoginUserPower(LimitName.BankAccountBaseInfo, LimitAction.ViewOrExecute);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.BankAccountBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BankAccountBaseInfo, LimitAction.Print);
            }
            else if (initParTypeId.StartsWith("0000400003"))
            {
                UserLimitPower.CheckLoginUserPower(LimitName.FeeBaseInfo, LimitAction.ViewOrExecute);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.FeeBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.FeeBaseInfo, LimitAction.Print);
            }
            else if (initParTypeId.StartsWith("0000300003"))
            {
                UserLimitPower.CheckLoginUserPower(LimitName.OtherIncomeBaseInfo, LimitAction.ViewOrExecute);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.OtherIncomeBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.OtherIncomeBaseInfo, LimitAction.Print);
            }
            else if (initParTypeId.StartsWith("0000100002"))
            {
                UserLimitPower.CheckLoginUserPower(LimitName.FixedAssetsBaseInfo, LimitAction.ViewOrExecute);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.FixedAssetsBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.FixedAssetsBaseInfo, LimitAction.Print);
            }
            else
            {
                throw new UnauthorizedAccessException("Unknown account group.");
            }
            // The caption comes from the query string only, while ParId and ParTypeId are read
            // through Request.Params, which also covers form values.
            Context["queryCaption"] = Request.QueryString["queryCaption"];
            Context["initParId"] = initParId;
            Context["initParTypeId"] = initParTypeId;
                    
            // Only parTypeId is set here, so the first query runs with filtermode still null and
            // yields an empty table.
            ATypeQueryParams queryParams = new ATypeQueryParams();
            queryParams.parTypeId = initParTypeId;
            // The profile id is taken once, when the page is built, and every later page of
            // results reuses it.
            Context["dataSource"] = new ATypeQueryPagerSource(AppUtils.ConnectionString,AppUtils.GetProfileId(),queryParams);
        }
    }

    /// <summary>
    /// Serializable, like the pager source that holds an instance, so both can be serialized
    /// together.
    /// </summary>
    [Serializable]
    public class ATypeQueryParams
    {
        public string parTypeId;         //父Id,
        public string filtermode;        //过滤模式
        public string filterstr;     //过滤字符串（高级模式中的查询内容）
    }
    [Serializable]
    public class ATypeQueryPagerSource : DbPagerDataSource<ATypeQueryParams>
    {
        ulong profileId;
        public ATypeQueryPagerSource(string connectionString, ulong profileId,ATypeQueryParams queryParams)
            : base(connectionString)
        {
            this.profileId = profileId;
            this.queryParams = queryParams;
        }

        /// <summary>
        /// A new helper is made for each query over the DbHelper the base class passes in, and the
        /// stored parameters and profile id are handed on.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ATypeQueryHelper queryHelper = new ATypeQueryHelper(dbHelper);
            return queryHelper.QueryATypes(queryParams, profileId);
        }
    }
    public class ATypeQueryHelper
    {
        private DbHelper dbHelper;
        public ATypeQueryHelper(DbHelper helper)
        {
            dbHelper = helper;
        }

        public DataTable QueryATypes(ATypeQueryParams queryParams,ulong profileId)
        {
            // An empty DataTable with no columns stands for "no search yet" instead of a query
            // without a filter.
            if (string.IsNullOrEmpty(queryParams.filtermode))
                return new DataTable();

            // The mode is checked before it is formatted into the SQL text below as a column name.
            AppUtils.CheckCommonFilterMode(queryParams.filtermode);
            string sqlText = string.Empty;


            if (queryParams.filtermode == "quickquery")
            {
                // In quick mode the one @filterstr value is matched against fullname, usercode and
                // namepy, and a row matching any of them is returned.
                sqlText = @"select * from AType where deleted=0 and sonnum=0 and (fullname like @filterstr or
                                   usercode like @filterstr or
                                   namepy like @filterstr) and profileid=@profileid and typeid like @partypeid ";
            }
            else
            {
                // Any other mode value is used directly as the column compared with LIKE, so the
                // check above decides which columns can be searched.
                sqlText = string.Format(@" select * from AType where deleted=0 and sonnum=0 and {0} like @filterstr and profileid=@profileid and typeid like @partypeid ", queryParams.filtermode);
            }

            dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
            // The typeid LIKE test against this value is what keeps the results under the parent
            // that was checked in Initialize.
            dbHelper.AddParameter("@partypeid", AppUtils.GetLeftLikeStr(queryParams.parTypeId));
            dbHelper.AddParameter("@profileid", profileId);
            return dbHelper.ExecuteSQL(sqlText);
        }
    } 
}
