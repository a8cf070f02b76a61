/*
 * Lists the current profile's wrapper records in a paged grid and deletes one record by id.
 * WrapperListPagerSource hands each query to WrapperListHelper. The helper selects id, name,
 * weight and remark for that profile.
 */
using System;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class WrapperList : Page
    {
       public override void  Initialize()
        {
            base.Initialize(); 
    
            this.Context["dataSource"] = new WrapperListPagerSource(AppUtils.ConnectionString);
        }

       [WebMethod]
       public void DeleteWrapper(UInt64 wrapperid)
       {
           using (DbHelper dbhelper = AppUtils.CreateDbHelper())
           {
               // The delete also matches profileid, so an id that belongs to another profile
               // deletes nothing.
               AppUtils.CheckProfileCanModify(dbhelper);
               dbhelper.AddParameter("@id", wrapperid);
               dbhelper.AddParameter("@profileid", AppUtils.GetProfileId());
               dbhelper.ExecuteSQL("delete from wrapper where id = @id and profileid = @profileid");
           }
       }
    }

    [Serializable]
    public class WrapperListPagerSource : DbPagerDataSource
    {
        public WrapperListPagerSource(string connectionString)
            :base(connectionString)
        { }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // The profile id is read again on every query rather than stored in the source.
            WrapperListHelper helper = new WrapperListHelper(dbHelper, AppUtils.GetProfileId());
            return helper.QueryWrapperList(); 
           
        }
    }
    public class WrapperListHelper
    {
        private DbHelper dbHelper;
        private UInt64 profileId;
        public WrapperListHelper(DbHelper dbHelper, UInt64 profileId)
        {
            this.dbHelper = dbHelper;
            this.profileId = profileId;
        }

        public DataTable QueryWrapperList()
        {
            // Binds @profileid on the caller's dbHelper immediately before the SELECT runs.
            dbHelper.AddParameter("@profileid", profileId);
            string sql="select id,name,weight,remark from wrapper where profileid = @profileid";
            return dbHelper.ExecuteSQL(sql);
        }

    }
}
