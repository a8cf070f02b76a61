/*
 * Lists warehouses for the new-user guide, starting at the top level with parent id 0, and deletes
 * a single warehouse in its own transaction.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Orm;
using Carpa.Utils;
using Narnia.BaseInfo;

namespace Narnia.Other.NavigatorNewUser
{
    public class NavigatorNewUserKTypeInfo : BaseInfoList
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public override void Initialize()
        {
            this.baseInfoCaption = "存货仓库";
            this.initParId = 0;
            this.initParTypeId = "00000";
            //初始化全局变量数据源
            KTypeListParams parameters = new KTypeListParams();
            // Parent id 0 selects the top level, the same as initParId above.
            parameters.parid = 0;

            KTypeListPagerSource kTypeListPagerSource = new KTypeListPagerSource(AppUtils.ConnectionString, parameters);
            Context["dataSource"] = kTypeListPagerSource;
            base.Initialize();
            Context["show"] = true;
        }

        /// <summary>
        /// 删除一个存货仓库的记录
        /// </summary>
        /// <param name="id"></param>
        [WebMethod]
        public void DeleteType(string pagerId, ulong id, string typeId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    KTypeListHelper helper = new KTypeListHelper(dbHelper, AppUtils.GetProfileId());
                    // Deletion goes through KTypeListHelper bound to the current profile; any
                    // exception from it rolls the transaction back and is rethrown.
                    helper.DeleteKType(id, typeId);
                    dbHelper.CommitTransaction();

                    // The cached pager row is removed only after the commit, so a failed delete
                    // leaves both the database and the grid cache unchanged.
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
