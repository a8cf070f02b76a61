/*
 * Loads and saves the three outgoing mail settings of the current profile, which are stored as
 * name/value rows in sysdata. Initialize and Save each open a DbHelper, wrap it in
 * SetSmtpMailHelper and dispose it when done, so the helper only borrows the connection. Reading
 * fills Context["mail"], and saving inserts or updates the three rows.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class SetSmtpMail : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Context["mail"] holds a HashObject with the keys emailaccount, emailpassword and
                // emailsmtp.
                base.Context["mail"] = new SetSmtpMailHelper(dbHelper).getMail();
            }
        }
        [WebMethod]
        public void Save(HashObject o)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                SetSmtpMailHelper setHelper = new SetSmtpMailHelper(dbHelper);
                // No transaction is begun around the three writes.
                setHelper.SaveMailInfo(o);
            }
        }
    }
    public class SetSmtpMailHelper
    {
        /// <summary>
        /// The caller owns this helper and disposes it; this class never closes it.
        /// </summary>
        private DbHelper dbHelper = null;

        public SetSmtpMailHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        
        public IHashObject getMail()
        {
            HashObject hashObject = new HashObject();


            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Ordering by subname returns the rows as emailaccount, emailpassword, emailsmtp,
            // which the index-based reads below depend on.
            IHashObjectList maillist = dbHelper.Select("select * from sysdata where profileid=@profileid  and subname in('emailaccount','emailpassword','emailsmtp') order by subname");
            if (maillist.Count == 3)
            {
                hashObject.Add("emailaccount", maillist[0]["subvalue"]);
                hashObject.Add("emailpassword", maillist[1]["subvalue"]);
                hashObject.Add("emailsmtp", maillist[2]["subvalue"]);
            }
            else
            {
                // Any count other than 3, such as 0 or 2 saved rows, yields three empty strings
                // rather than partial values.
                hashObject.Add("emailaccount", "");
                hashObject.Add("emailpassword", "");
                hashObject.Add("emailsmtp", "");
            }
            return hashObject;
        }
        public void SaveMailInfo(HashObject o)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Unlike getMail, this query has no ordering, because only the row count decides
            // between insert and update.
            IHashObjectList maillist = dbHelper.Select("select * from sysdata where profileid=@profileid  and subname in('emailaccount','emailpassword','emailsmtp')");
            // Zero rows means nothing has been saved for this profile, so all three rows are
            // inserted.
            if (maillist.Count == 0)
            {
                dbHelper.AddParameter("@value", o["emailaccount"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL("insert into sysdata (subname,subvalue,profileid) value( 'emailaccount',@value,@profileid) ");
                dbHelper.AddParameter("@value", o["emailpassword"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL("insert into sysdata (subname,subvalue,profileid) value( 'emailpassword',@value,@profileid) ");
                dbHelper.AddParameter("@value", o["emailsmtp"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL("insert into sysdata (subname,subvalue,profileid) value( 'emailsmtp',@value,@profileid)");
            }
            else
            {
                // Any existing row selects this branch, and each UPDATE changes only a row that is
                // already present for its subname.
                dbHelper.AddParameter("@value", o["emailaccount"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL("update sysdata set subvalue=@value where profileid=@profileid and subname='emailaccount'");
                dbHelper.AddParameter("@value", o["emailpassword"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL("update sysdata set subvalue=@value where profileid=@profileid and subname='emailpassword'");
                dbHelper.AddParameter("@value", o["emailsmtp"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL("update sysdata set subvalue=@value where profileid=@profileid and subname='emailsmtp'");
            }
        }
    }
}
