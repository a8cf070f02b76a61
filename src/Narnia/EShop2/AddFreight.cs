/*
 * Supplies the freight page with the selectable freight business units (btype rows flagged
 * isfreight) of the current profile, loading them once in Initialize and placing them in
 * Context["list"].
 */
using System.Data;
using System.Data.SqlClient;
using Narnia;
using Narnia.EShop;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Security.Cryptography;
using System.Web.Configuration;
using Carpa.Web.Extensions;
using System.Net.Security;

namespace Narnia.EShop2
{
    public class AddFreight : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["list"] = GetAllFreightBtype();
        }

        private IHashObjectList GetAllFreightBtype()
        {
            // Keeps only entries that are not stopped, not deleted, have no children (sonnum = 0)
            // and are not at level 0, and renames the columns to freightbtypeid and
            // freightfullname for the page.
            string sql = @"select id as freightbtypeid,fullname as freightfullname from btype where isfreight = 1 and isstop = 0 and sonnum = 0 and leveal<>0 
                        and deleted = 0 and profileid=@profileid";
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return DbHelper.Select(sql);
        }
    }
}
