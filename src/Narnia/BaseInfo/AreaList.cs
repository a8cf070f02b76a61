/*
 * Backs the area list page. Initialize publishes permission flags and a pager source for the
 * children of the root area. The web methods delete an area, save a new row order, or pre-check
 * whether an area can be deleted. DeleteType and SaveOrders each run inside a transaction, refresh
 * the pager cache only after committing, and roll back and rethrow on any error. All database work
 * goes through AreaListHelper.
 */
using System;
using System.Data;
using System.Data.Common;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class AreaList : BaseInfoList
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.AreaBaseInfo, LimitAction.ViewOrExecute);
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.AreaBaseInfo, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.AreaBaseInfo, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.AreaBaseInfo, LimitAction.Print);
            // The starting parent values are set before base.Initialize is called.
            initParId = 0;
            initParTypeId = "00000";

            AreaListParams currParams = new AreaListParams();
            // AreaListHelper.DoQuery resolves a parid of 0 to the root area's id on the first
            // query.
            currParams.parid = 0;
            Context["dataSource"] = new AreaListPagerSource(AppUtils.ConnectionString, currParams);
            base.Initialize();
        }

        [WebMethod]
        public void DeleteType(string pagerId, ulong id, string typeId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    AreaListHelper helper = new AreaListHelper(dbHelper);
                    helper.Delete(id, typeId);
                    dbHelper.CommitTransaction();
                    // Only the deleted row is removed from the cached page, keyed by its id
                    // column.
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
                    AreaListHelper helper = new AreaListHelper(dbHelper);
                    helper.SaveOrders(startRowIndex, ids);
                    dbHelper.CommitTransaction();
                    // Reordering changes the row indexes of many rows, so the whole cache for this
                    // pager is invalidated instead of a single row.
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
            // Runs the same child and reference checks as a delete, without a transaction and
            // without changing anything.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                AreaListHelper helper = new AreaListHelper(dbHelper);
                helper.CheckCanBeClassed(id);
            }
        }
    }

    [Serializable]
    public class AreaListParams
    {
        /// <summary>
        /// Id of the parent area whose children are listed; 0 stands for the root.
        /// </summary>
        public ulong parid;
    }

    [Serializable]
    public class AreaListPagerSource : DbPagerDataSource<AreaListParams>
    {
        public AreaListPagerSource(string connectionString, AreaListParams currParams)
            : base(connectionString)
        {
            this.queryParams = currParams;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            AreaListHelper helper = new AreaListHelper(dbHelper);
            return helper.DoQuery(queryParams);
        }
    }
}
