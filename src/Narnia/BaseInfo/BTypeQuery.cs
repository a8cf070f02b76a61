/*
 * Sets up the query page for business units or, when the request carries an infotype value, for
 * freight companies. It checks the matching view right and stores the modify and print flags and
 * the captions in Context. The page's dataSource is a BTypeListSource bound to the connection
 * string and the current profile id. When the pager runs, DoQuery passes the pager's
 * BTypeQueryConParams to BTypeQueryHelper, whose query tests the infotype field to pick freight or
 * non-freight rows.
 */
using System;
using Carpa.Web.Script;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Utility;


namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class BTypeQuery : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // Any infotype value, even an empty string, selects the freight permission set; only a
            // missing parameter selects the business-unit rights.
            if (this.Request["infotype"] != null)
            {
                UserLimitPower.CheckLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.ViewOrExecute);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.FreightBTypeBaseInfo, LimitAction.Print);
                Context["pagetile"] = "物流公司";
                Context["columnname"] = "公司";

            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ViewOrExecute);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.Print);
                Context["pagetile"] = "往来单位";
                Context["columnname"] = "单位";
            }

            // Null when the request has no infotype parameter.
            Context["infotype"] = this.Request["infotype"];
            Context["dataSource"] = new BTypeListSource(AppUtils.ConnectionString, AppUtils.GetProfileId());

        }
    }

    [Serializable]
    public class BTypeQueryConParams
    {
        /// <summary>
        /// Either "quickquery" or a column name that BTypeQueryHelper puts into the SQL; null or
        /// empty returns an empty table.
        /// </summary>
        public string filtermode;
        public string filterstr;
        /// <summary>
        /// The helper only tests this against null, so any non-null value selects freight
        /// companies.
        /// </summary>
        public object infotype;
    }

    [Serializable]
    public class BTypeListSource : DbPagerDataSource<BTypeQueryConParams>
    {
        /// <summary>
        /// Set once at construction, so every page the pager later queries uses the profile of the
        /// request that built the source.
        /// </summary>
        private UInt64 profileId=0;

        public BTypeListSource(string connectionString, UInt64 Profileid)
            : base(connectionString)
        {
            this.profileId = Profileid;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            BTypeQueryHelper helper = new BTypeQueryHelper(dbHelper);
            return helper.QueryPTypes(this.queryParams, profileId);
        }

    }

}
