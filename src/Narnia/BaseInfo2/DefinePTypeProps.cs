/*
 * Login-gated page that reads a property id and a product type id from the request and shows that
 * property's title. It then lists the property's stored values for the current profile through a
 * helper class that runs its query on the page's DbHelper.
 */
using Carpa.Web.Script;
using Narnia;
using Narnia.Bill;
using System.Linq;
using System.Data;

namespace Narnia.BaseInfo2
{
    [NeedLogin]
    public class DefinePTypeProps : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            ulong pPropId = DbHelper.ParseCuid(Request["PropId"]);
            ulong pPTypeId = DbHelper.ParseCuid(Request["PTypeId"]);
            Context["propTitle"] = AppUtils.PTypePropInfos.GetPropTitle(pPropId);

            DefinePTypePropsHelper helper = new DefinePTypePropsHelper(DbHelper);
            Context["list"] = helper.QueryPropValueList(pPTypeId, pPropId);
        }
    }

    public class DefinePTypePropsHelper
    {
        private DbHelper DbHelper = null;
        public DefinePTypePropsHelper(DbHelper dbHelper)
        {
            DbHelper = dbHelper;
        }

        /// <summary>
        /// Queues both parameters on the shared DbHelper and then runs Select, returning every
        /// ptype_propvalue column for the matching rows.
        /// </summary>
        public IHashObjectList QueryPropValueList(ulong ptypeId, ulong propId)
        {
            string sSQL = @"select v.* from ptype_propvalue v 
                           where v.propid=@propid and v.profileid=@profileid";
            DbHelper.AddParameter("@propid", propId);
            DbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            return DbHelper.Select(sSQL);
        }
    }
}
