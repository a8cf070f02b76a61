/*
 * When the page initializes, it loads the current profile's wrapper rows (id, name, weight,
 * remark) into the context as the page's data source.
 */
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.EShop
{
    [NeedLogin]
    public class WrapperCalcu : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            Context["dataSource"] = QueryWrapperList();
        }

        private DataTable QueryWrapperList()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Rows are limited to the logged-in user's profile, whose id is bound as a
                // parameter rather than written into the SQL.
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                string sql = "select id,name,weight,remark from wrapper where profileid = @profileid";
                return dbHelper.ExecuteSQL(sql);
            }
        }
    }
}
