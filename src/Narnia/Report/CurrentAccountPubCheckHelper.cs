/*
 * Two single-row lookups on a caller-owned DbHelper: a currentaccountpub row by id, and the
 * corpabbreviation value from sysdata for one profile.
 */
using Carpa.Web.Script;
using Top4Net;

namespace Narnia.Report
{
    public class CurrentAccountPubCheckHelper
    {
        private DbHelper dbHelper;

        public CurrentAccountPubCheckHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public IHashObject QueryBill(string id)
        {
            dbHelper.AddParameter("@id", id);

            return dbHelper.SelectFirstRow("select * from currentaccountpub where id=@id");
        }

        /// <summary>
        /// The id argument is used as the profile id.
        /// </summary>
        public IHashObject QueryCompany(string id)
        {
            string sql = "select subvalue from sysdata where subname ='corpabbreviation' and profileid =@profileid";
            dbHelper.AddParameter("@profileid", id);
            return dbHelper.SelectFirstRow(sql);
        }
    }
}
