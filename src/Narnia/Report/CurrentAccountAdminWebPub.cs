/*
 * Lists and deletes the current profile's rows in currentaccountpub. Initialize binds a
 * CurrentAccountAdminWebPubDataSource whose DoPrepare supplies the profile-filtered select, and
 * Delete removes one row by the id in the posted hash.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Common;
using Carpa.Utility;

namespace Narnia.Report
{
    [NeedLogin]
    public class CurrentAccountAdminWebPub : DbPage
    {

        public override void Initialize()
        {
            base.Initialize();
            this.Context["list"] = new CurrentAccountAdminWebPubDataSource();
        }
        [WebMethod]
        public void Delete(string pagerid,HashObject data)
        {
            using (DbHelper dbHelper=AppUtils.CreateDbHelper())
            {
                // Deletes by id, limited to the current profile's statements.
                dbHelper.AddParameter("@id", DbHelper.ParseCuid(data["id"]));
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // An id belonging to another profile matches no row and deletes nothing.
                dbHelper.ExecuteNonQuerySQL("delete from currentaccountpub where id=@id and profileid=@profileid");
            }
        }
    }

    [Serializable]
    public class CurrentAccountAdminWebPubDataSource : SqlPagerDataSource
    {
        /// <summary>
        /// Holds no query state; the profile id is read each time a query is prepared.
        /// </summary>
        public CurrentAccountAdminWebPubDataSource()
            : base(AppUtils.ConnectionString)
        {
        }
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            // The parameter named @id carries the profile id, not a row id.
            dbHelper.AddParameter("@id", AppUtils.GetProfileId());
            pagerParams.SelectClause = "select * from currentaccountpub where profileid=@id";
        }
    }

}
