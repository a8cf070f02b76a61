/*
 * Loads a btype row's email and phone into the page context for the requested id, and saves edits
 * to both fields back. Reads and writes both filter by the current profile id, and the helper
 * borrows a DbHelper that the page opens and disposes.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class BtypeSetMail : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            base.Context["bid"] = base.Request["id"];
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                base.Context["mail"] = new BtypeSetMailHelper(dbHelper).QueryMail(base.Request["id"].ToString());
            }
        }
        [WebMethod]
        public void Save(HashObject data)
        {
               // The permission check runs before any database connection is opened.
               UserLimitPower.CheckLoginUserPower(LimitName.BTypeBaseInfo, LimitAction.ModifyOrDelete);
               using (DbHelper dbHelper = AppUtils.CreateDbHelper())
               {
                   dbHelper.AddParameter("@mail", data["mail"]);
                   dbHelper.AddParameter("@phone",data["phone"]);
                   dbHelper.AddParameter("@id", data["id"]);
                   dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                   // An id belonging to another profile matches no row, so nothing is updated.
                   dbHelper.ExecuteNonQuerySQL("update btype set email=@mail,TelAndAddress=@phone where id=@id and profileid=@profileid");                     
               }
        }
    }
    public class BtypeSetMailHelper
    {
        private DbHelper dbHelper = null;

        public BtypeSetMailHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public IHashObject QueryMail(string id)
        {
            dbHelper.AddParameter("@id", id);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Columns are aliased to mail and phone, the same keys Save reads from its data.
            return dbHelper.SelectSingleRow("select id,email as mail,TelAndAddress phone from btype where id=@id and profileid=@profileid");
        }
    }
}
