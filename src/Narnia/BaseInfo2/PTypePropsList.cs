/*
 * Loads the enabled properties of the current profile, as id and title ordered by id, into Context
 * under source when the page initializes; the DbHelper is disposed after that single query.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Orm;
using Carpa.Utils;
using Carpa.Data.Objects;

namespace Narnia.BaseInfo2
{
    public class PTypePropsList : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypePropsListHelper helper = new PTypePropsListHelper(dbHelper);
                Context["source"] = helper.GetProps();                
            }
        }
    }
    public class PTypePropsListHelper
    {
        private DbHelper dbHelper;

        public PTypePropsListHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 获得普通存货启用的属性
        /// </summary>
        /// <returns></returns>
        public IHashObjectList GetProps()
        {
            // Rows whose enabled is not true are left out, and ids come back in ascending order,
            // so the list order is stable.
            return dbHelper.Select(string.Format("select id,title from ptype_prop where profileid={0} and enabled = true order by id ", AppUtils.GetProfileId()));
        }
    }
}
