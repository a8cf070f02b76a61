/*
 * Serves a product lookup page. Initialize first checks that the user may view product base info.
 * It then stores the user's modify, insert and print permissions in Context, along with a flag
 * derived from product capabilities and a pager data source. That source is bound to the
 * connection string and the current profile id. When the pager asks for data,
 * PTypeQueryPagerSource hands its query parameters and profile id to PTypeQueryHelper, which
 * builds and runs a SQL select over ptype. Delete and status-change requests are passed straight
 * to PTypeList.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.BaseInfo;

namespace Narnia.BaseInfo2
{
    [NeedLogin]
    public class PTypeQuery : BaseInfoList
    {
        public override void Initialize()
        {
            // The view check on PTypeBaseInfo runs before any Context values are filled in, so the
            // page state is only built after it.
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ViewOrExecute);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.InsertOrCopy);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.Print);
            // isG3Version is the inverse of multi-unit support: true when ProductController
            // reports that MultUnits is not supported.
            Context["isG3Version"] = !ProductController.SupportOp(ProductOp.MultUnits);
            //请求和获取信息信息
            Context["dataSource"] = new PTypeQueryPagerSource(AppUtils.ConnectionString, AppUtils.GetProfileId());
            // The base initialization runs after all Context entries, including the data source,
            // have been set.
            base.Initialize();
        }
        [WebMethod("JSON")]
        public void DeleteType(string pagerId, ulong id, string typeId)
        {
            PTypeList pTypeList = new PTypeList();
            // pagerId, id and typeId are passed through unchanged; the deletion logic lives
            // entirely in PTypeList.
            pTypeList.DeleteType(pagerId, id, typeId);
        }
        [WebMethod("JSON")]
        public HashObject ModifyStatus(string pagerId, HashObject data)
        {
            PTypeList pTypeList = new PTypeList();
            return pTypeList.ModifyStatus(pagerId, data);
        }
    }

    /// <summary>
    /// 基础信息/商品，查询窗口
    /// </summary>
    [Serializable]
    public class PTypeQueryParams
    {
        /// <summary>
        /// Either the literal "quickquery" or a column name that QueryPTypes formats directly into
        /// the SQL text.
        /// </summary>
        public string filtermode;
        /// <summary>
        /// Raw search text; QueryPTypes turns it into a LIKE pattern through AppUtils.GetLikeStr
        /// before binding it.
        /// </summary>
        public string filterstr;
    }

    /// <summary>
    /// 基础信息/商品，查询窗口数据源
    /// </summary>
    [Serializable]
    public class PTypeQueryPagerSource : DbPagerDataSource<PTypeQueryParams>
    {
        /// <summary>
        /// Captured at construction so every query this source runs is restricted to that profile's
        /// rows.
        /// </summary>
        private ulong profileId;
        public PTypeQueryPagerSource(string connectionString, ulong profileId)
            : base(connectionString)
        {
            this.profileId = profileId;
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // A new helper is built on the DbHelper supplied by the pager base class, and the base
            // class's queryParams are passed in as they stand.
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
        /// <summary>
        /// 查询商品信息
        /// </summary>
        /// <param name="queryParams"></param>
        /// <param name="profileId"></param>
        /// <returns></returns>
        public DataTable QueryPTypes(PTypeQueryParams queryParams, ulong profileId)
        {
            // With no filter mode, an empty DataTable with no columns is returned and no SQL is
            // run.
            if (string.IsNullOrEmpty(queryParams.filtermode))
                return new DataTable();

            //防止下面filtermode的SQL注入
            AppUtils.CheckCommonFilterMode(queryParams.filtermode);

            string sql = string.Empty;
            // Both branches keep only rows with nonzero leveal, deleted=0 and sonnum=0. Quick
            // query tests the one pattern against fullname, usercode and namepy at once.
            if (queryParams.filtermode == "quickquery")
            {
                sql = @"select * from ptype where leveal<>0 and  deleted=0 and sonnum=0 and (fullname like @filterstr or
                                   usercode like @filterstr or
                                   namepy like @filterstr) and profileid=@profileid";
            }
            else
            {
                // Any other mode value is used as the column name, so "usercode" would produce
                // "usercode like @filterstr".
                sql = string.Format(@" select * from ptype where leveal<>0 and  deleted=0 and sonnum=0 and {0} like @filterstr and profileid=@profileid"
                    , queryParams.filtermode);
            }
            // Both SQL shapes use the same two parameters, so they are bound once after the
            // branch.
            dbHelper.AddParameter("@filterstr", AppUtils.GetLikeStr(queryParams.filterstr));
            dbHelper.AddParameter("@profileid", profileId);
            return dbHelper.ExecuteSQL(sql);
        }
    }
}
