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
    /// <summary>
    /// Lists and deletes the current profile's published account statements.
    /// </summary>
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
                // Deletes by id only, with no profile condition in this call.
                dbHelper.Delete("currentaccountpub", "id", DbHelper.ParseCuid(data["id"]));
            }
        }
    }

    [Serializable]
    public class CurrentAccountAdminWebPubDataSource : SqlPagerDataSource
    {
        public CurrentAccountAdminWebPubDataSource()
            : base(AppUtils.ConnectionString)
        {
        }
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            dbHelper.AddParameter("@id", AppUtils.GetProfileId());
            pagerParams.SelectClause = "select * from currentaccountpub where profileid=@id";
        }
    }

}
