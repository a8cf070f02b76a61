/*
 * Shows the top-level ktype list (parid 0) inside the shared BaseInfoList page for the new-user
 * guide, and lets the guide delete entries. Deletion runs in a transaction and removes the row
 * from the cached grid only after commit.
 */
using Carpa.Web.Script;
using Narnia.BaseInfo;
using Carpa.Web.Mvc;
using Carpa.Web.Mvc.Controls;
using Carpa.Web.Ajax;

namespace Narnia.Other.NavigatorNewUser2
{
    public class NavigatorNewUserKTypeInfo : BaseInfoList
    {
        public override void Initialize()
        {
            baseInfoCaption = "存货仓库";

            initParId = 0;
            initParTypeId = "00000";

            KTypeListParams queryCondition = new KTypeListParams();
            queryCondition.parid = 0;

            KTypeListPagerSource source = new KTypeListPagerSource(AppUtils.ConnectionString, queryCondition);

            Context["dataSource"] = source;

            // The caption, initial parent ids and data source are set before base.Initialize runs;
            // show is set after it.
            base.Initialize();
            Context["show"] = true;
        }

        [WebMethod]
        public void DeleteType(string pagerId, ulong id, string typeId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    KTypeListHelper helper = new KTypeListHelper(dbHelper, AppUtils.GetProfileId());
                    helper.DeleteKType(id, typeId);

                    dbHelper.CommitTransaction();

                    // The cached grid row is removed only after the commit, so a failed delete
                    // leaves the grid unchanged.
                    DeleteRowInPagerDataSourceCache(pagerId, "id", id);
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }

        }
    }
}
