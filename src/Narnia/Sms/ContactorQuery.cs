/*
 * Searches the contactor table of the current profile. Initialize sets the modify/delete and print
 * flags and gives the client a ContactorQueryPagerSource holding the profile id. On each query,
 * its DoQuery passes the params to ContactorQueryHelper.QueryPTypes, which builds the SQL from
 * filtermode and filterstr.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;

namespace Narnia.Sms
{
    #region 查询参数
    [Serializable]
    public class ContactorQueryParams
    {
        public string filtermode;
        public string filterstr;
    } 
    #endregion

    [NeedLogin]
    public class ContactorQuery : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context[ "canModifyOrDelete" ] = UserLimitPower.GetLoginUserPower( LimitName.SmsContactor, LimitAction.ModifyOrDelete );
            Context[ "canPrint" ] = UserLimitPower.GetLoginUserPower( LimitName.SmsContactor, LimitAction.Print );
            Context["dataSource"] = new ContactorQueryPagerSource(AppUtils.ConnectionString, AppUtils.GetProfileId());
        }
    }

    #region ContactorQueryPagerSource
    [Serializable]
    public class ContactorQueryPagerSource : DbPagerDataSource<ContactorQueryParams>
    {
        /// <summary>
        /// Taken at page setup and serialized with the source, so every query uses that profile.
        /// </summary>
        private ulong profileId;
        public ContactorQueryPagerSource(string connectionString, ulong profileId)
            : base(connectionString)
        {
            this.profileId = profileId;
        }

        protected override DataTable DoQuery( DbHelper dbHelper )
        {
            ContactorQueryHelper helper = new ContactorQueryHelper( dbHelper );
            return helper.QueryPTypes( queryParams ,profileId);
        }
    } 
    #endregion

    #region FilterHelper
    public class ContactorQueryHelper
    {
        DbHelper dbHelper;
        public ContactorQueryHelper( DbHelper helper )
        {
            dbHelper = helper;
        }

        public DataTable QueryPTypes( ContactorQueryParams queryParams, ulong profileId )
        {
            // With no filter mode the result is an empty table with no columns, so nothing is
            // listed until the client sets a filter.
            if ( string.IsNullOrEmpty( queryParams.filtermode ) )
                return new DataTable();

            // The mode is checked before the else branch below formats it into the SQL as a column
            // name.
            AppUtils.CheckCommonFilterMode( queryParams.filtermode );

            string sql = string.Empty;

            // quickquery matches the text against both fullname and namepy. Any other mode
            // searches that single column.
            if ( queryParams.filtermode == "quickquery" )
            {
                sql = @"select * from contactor where (fullname like @filterstr or
                                   namepy like @filterstr) and profileid=@profileid";
            }
            else
            {
                sql = string.Format( @" select * from contactor where {0} like @filterstr and profileid=@profileid",
                    queryParams.filtermode );
            }

            dbHelper.AddParameter( "@filterstr", AppUtils.GetLikeStr( queryParams.filterstr ) );
            dbHelper.AddParameter( "@profileid", profileId );

            return dbHelper.ExecuteSQL( sql );
        }

    }
    #endregion
}
