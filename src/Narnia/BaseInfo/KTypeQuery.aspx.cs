/*
 * Backs a login-only query page over Stock rows. Initialize checks the view power and publishes
 * the modify/delete and print powers. It then hands the page a pager data source bound to the
 * connection string and the current profile id. Each DoQuery passes the filter parameters and that
 * profile id to KTypeQueryHelper, which builds and runs the SQL.
 */
using System;
using Carpa.Web.Script;
using Narnia;
using System.Data;
using RalrarixWeb.UI.Controls.ReportGrid;
using Narnia.UI.Controls;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class KTypeQuery : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.ViewOrExecute);            
            this.Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.ModifyOrDelete);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.Print);
            
            base.Initialize();
            this.Context["dataSource"] = new KTypeQueryPagerSource(AppUtils.ConnectionString, AppUtils.GetProfileId());
        }
    }
    
    #region 查询过滤器
    [Serializable]
    public class KTypeQueryParams
    {        
        /// <summary>
        /// filtermode is either quickquery or a column name that the helper places directly in the
        /// where clause. filterstr is the text to match.
        /// </summary>
        public string filtermode;
        public string filterstr;        
    }

    #endregion//查询过滤器

    #region 分页的数据源定义

    [Serializable]
    public class KTypeQueryPagerSource : DbPagerDataSource<KTypeQueryParams>
    {   
        /// <summary>
        /// Captured at construction, so every later DoQuery filters by this same profile id.
        /// </summary>
        ulong profileId;
        public KTypeQueryPagerSource(string connectionString, ulong profileId)
            : base(connectionString)
        {
            this.profileId = profileId;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            KTypeQueryHelper helper = new KTypeQueryHelper(dbHelper);
            return helper.QueryKTypes(queryParams, profileId);
        }

    }//class    

    #endregion//分页的数据源定义
   
}//Narnia.BaseInfo
