/*
 * Serves the department list page. Initialize checks the view/execute right and stores the user's
 * insert, modify and print rights in Context. It also builds a pager source that queries the rows
 * under parent id 0 through DepartmentListHelper. DeleteType and SaveOrders each open a DbHelper
 * transaction, check that the profile may be modified, delegate to the helper, commit, and then
 * update the pager cache named by pagerId. On any exception they roll back and rethrow.
 * CheckCanBeClassed passes its check to the helper without a transaction.
 */
using System;

using Carpa.Web.Script;
using Carpa.Web.UI.WebControls;
using Carpa.Web.UI;
using Carpa.Web.Ajax;
using System.Data;

using Carpa.Web.UI.WebControls.Extended;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class DepartmentList : BaseInfoList
    {
        public override void Initialize()
        {
            // This call checks the right before anything is built, unlike the Get calls below,
            // which only store each right in Context.
            UserLimitPower.CheckLoginUserPower(LimitName.DeparmentBaseInfo, LimitAction.ViewOrExecute);
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.DeparmentBaseInfo, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.DeparmentBaseInfo, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DeparmentBaseInfo, LimitAction.Print);

            // These are the root level ids and are set before base.Initialize runs.
            // queryParams.parid below uses the same 0, so the first query shows that level.
            initParId = 0;
            initParTypeId = "00000";

            DepartmentListParams queryParams = new DepartmentListParams();
            queryParams.parid = 0;


            Context["dataSource"] = new DepartmentListPagerSource(AppUtils.ConnectionString, queryParams);

            // This runs last, once dataSource and the root ids are in place.
            base.Initialize();
        }

        [WebMethod]
        public void DeleteType(string pagerId, ulong id, string typeId)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DeparmentBaseInfo, LimitAction.ModifyOrDelete);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The profile check, the delete and the cache update all happen inside this
                // transaction. Any exception rolls it back and reaches the caller.
                dbHelper.BeginTransaction();

                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    DepartmentListHelper helper = new DepartmentListHelper(dbHelper);

                    helper.Delete(id, typeId);

                    dbHelper.CommitTransaction();
                    // This runs only after commit, so a failed delete leaves the cached row in
                    // place. The row is matched on its "id" column.
                    DeleteRowInPagerDataSourceCache(pagerId, "id", id);

                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }


        [WebMethod]
        public void SaveOrders(string pagerId, int startRowIndex, ulong[] ids)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();

                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    DepartmentListHelper helper = new DepartmentListHelper(dbHelper);

                    helper.SaveOrders(startRowIndex, ids);

                    dbHelper.CommitTransaction();

                    // The whole cached pager data is dropped rather than one row, since the new
                    // order touches every id passed in.
                    InvalidatePagerDataSourceCache(pagerId);

                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
       
        [WebMethod]
        public void CheckCanBeClassed(ulong id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DepartmentListHelper helper = new DepartmentListHelper(dbHelper);

                // No transaction is opened here, unlike the two methods above.
                helper.CheckCanBeClassed(id);
            }
        }
        
    }

    /// <summary>
    /// This must be serializable because DepartmentListPagerSource is [Serializable] and holds an
    /// instance in queryParams.
    /// </summary>
    [Serializable]
    public class DepartmentListParams
    {
        public ulong parid;
    }

    [Serializable]
    public class DepartmentListPagerSource : DbPagerDataSource<DepartmentListParams>
    {
        public DepartmentListPagerSource(string connectionString, DepartmentListParams currParams)
            : base(connectionString)
        {
            this.queryParams = currParams;
        }

        /// <summary>
        /// Each query builds a fresh DepartmentListHelper on the DbHelper supplied by the base
        /// class and filters by the stored parid.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            DepartmentListHelper helper = new DepartmentListHelper(dbHelper);
            return helper.DoQuery(queryParams);
        }
    }
}
