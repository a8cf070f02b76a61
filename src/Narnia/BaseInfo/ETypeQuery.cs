/*
 * Employee query page. It checks the view right, exposes the modify and print flags, and binds an
 * ETypeListSource holding the connection string and current profile id. When the pager queries,
 * the source passes its ETypeQueryConParams and that profile id to ETypeQueryHelper.QueryETypes.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Utility;



namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class ETypeQuery : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.ViewOrExecute);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.ModifyOrDelete);       
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ETypeBaseInfo, LimitAction.Print);
            base.Initialize();
            Context["dataSource"] = new ETypeListSource(AppUtils.ConnectionString,AppUtils.GetProfileId());
        }      
    }

    [Serializable]
    public class ETypeQueryConParams
    {
        /// <summary>
        /// Either "quickquery" or a column name put into the SQL by the helper; null or empty
        /// returns no rows.
        /// </summary>
        public string filtermode;
        public string filterstr;
    }

    [Serializable]
    public class ETypeListSource : DbPagerDataSource<ETypeQueryConParams>
    {
        /// <summary>
        /// Fixed at construction and reused for every query the pager runs.
        /// </summary>
        private UInt64 profileId = 0;

        public ETypeListSource(string connectionString, UInt64 Profileid)
            : base(connectionString)
        {
            this.profileId = Profileid;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ETypeQueryHelper helper = new ETypeQueryHelper(dbHelper);
            return helper.QueryETypes(this.queryParams, profileId);
        }

    }
}
