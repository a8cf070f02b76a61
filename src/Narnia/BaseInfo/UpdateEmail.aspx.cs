/*
 * Shows and changes the email of the company that the current login profile belongs to. Initialize
 * and DoUpdate each open a master DbHelper, build an UpdateEmailHelper on it and dispose of it
 * after that single call. The helper's constructor looks up the company id from the profile first,
 * so every later query reads or writes only that company's row.
 */
using System.Linq;
using System.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.BaseInfo
{
    public class UpdateEmail : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                UpdateEmailHelper instance = new UpdateEmailHelper(dbHelper);
                // The current email goes into the page context for display before any change is
                // made.
                Context["oldemail"] = instance.GetOldEmail();
            }
        }


        [WebMethod]
        public void DoUpdate(IHashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateMasterDbHelper())
            {
                UpdateEmailHelper instance = new UpdateEmailHelper(dbHelper);
                instance.DoUpdate(data);
            }
        }
    }

    public class UpdateEmailHelper
    {
        DbHelper dbHelper;
        ulong companyid;

        public UpdateEmailHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
            // Must run before DoUpdate or GetOldEmail, since both filter on companyid; ulong.Parse
            // throws if the scalar's text is not a non-negative integer.
            GetCompanyid();
        }
        
        private void GetCompanyid()
        {
            string sql = "select companyid from profile where id=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            companyid = ulong.Parse(dbHelper.ExecuteScalerSQL(sql).ToString());
        }


        public void DoUpdate(IHashObject data)
        {
            string sql = "update company set email=@email where id=@id";
            dbHelper.AddParameter("@id", companyid);
            // The new address is read from the "email" key of the posted data and bound as its
            // ToString value.
            dbHelper.AddParameter("@email", data["email"].ToString());
            dbHelper.ExecuteNonQuerySQL(sql);
        }

        public string GetOldEmail()
        {
            string sql = "select email from company where id=@id";
            dbHelper.AddParameter("@id", companyid);
            object email = dbHelper.ExecuteScalerSQL(sql);

            // A null scalar result becomes an empty string, so the page gets a string rather than
            // null.
            if (email == null)
                return string.Empty;

            return email.ToString();
        }
    }
}
