/*
 * Server side of the product base-info list. Initialize checks the view right and puts permission
 * flags, edition flags and a pager data source into Context. The web methods delete products, save
 * row order, change the share status and enable or disable price properties. Each change goes
 * through a PTypeListHelper bound to the current profile. After success, the matching pager cache
 * row is patched or the whole cache is invalidated so the grid shows new data. Multi-row writes
 * run in a transaction that is rolled back and rethrown on any exception, and the cache is touched
 * only after commit.
 */
using System;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    /// <summary>
    /// 统一格式：在当前类进行所有的代码编写，不分到逻辑层和cpage类
    /// </summary>
    [NeedLogin]
    public class PTypeList : BaseInfoList
    {
        public override void Initialize()
        {
            // The view check runs before anything is put in Context; the three calls after it only
            // store true/false rights for insert, modify and print.
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ViewOrExecute);
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.Print);
            // Caption and root position (parent id 0, type id "00000") are set as fields before
            // base.Initialize is called at the end of this method.
            baseInfoCaption = "商品信息";
            initParId = 0;
            initParTypeId = "00000";
            // The grid's rows come from PTypeListPagerSource.DoQuery, which opens its own DbHelper
            // from this connection string.
            Context["dataSource"] = new PTypeListPagerSource(AppUtils.ConnectionString);
            if (ProductController.SupportOp(ProductOp.EShopOp))
            {
                Context["isShowEshop"] = true;
            }
            else
                Context["isShowEshop"] = false;

            // isG3Version is true exactly when the product does not support multiple units.
            Context["isG3Version"] = !ProductController.SupportOp(ProductOp.MultUnits);

            base.Initialize();
        }

        #region 删除

        /// <summary>
        /// 删除商品主类与商品时对应的操作
        /// </summary>
        /// <param name="id">所删除商品的id(类id)</param>
        /// <param name="typeId">所删除商品的typeid</param>
        [WebMethod]
        public void DeleteType(string pagerId, ulong id, string typeId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                    helper.DeletePType(id, typeId);
                    dbHelper.CommitTransaction();
                    // The cached row with this id is removed only after the commit succeeds, so a
                    // failed delete leaves the grid as it was.
                    DeleteRowInPagerDataSourceCache(pagerId, "id", id);
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }
        #endregion
        /// <summary>
        /// 保存排序
        /// </summary>
        /// <param name="ids"></param>
        /// <param name="startRowIndex">开始行</param>
        [WebMethod]
        public void SaveOrders(string pagerId, int startRowIndex, ulong[] ids)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                    // startRowIndex lets the helper place the ids of one grid page at the right
                    // absolute order positions.
                    helper.SaveOrders(startRowIndex, ids);
                    dbHelper.CommitTransaction();
                    // The whole cache is invalidated rather than patched, since a reorder can
                    // change the position of many rows.
                    InvalidatePagerDataSourceCache(pagerId);
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// 修改商品是否在云共享。
        /// </summary>
        /// <param name="pagerId">所修改商品的pagerid</param>
        /// <param name="data">所修改商品的id, 所要修改的商品是否在云共享的值</param>
        /// <returns>修改商品是否在云共享是的结果信息</returns>
        [WebMethod]
        public HashObject ModifyStatus(string pagerId, HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());

                // This runs without a transaction; the cached row is then patched with the
                // incoming data matched on its "id" key, not with values read back from the
                // database.
                HashObject result = helper.ModifyStatus(data);
                ModifyRowInPagerDataSourceCache(pagerId, "id", data);

                return result;
            }
        }

        /// <summary>
        /// 方便修改商品是否在云共享，批量含服勾选
        /// </summary>
        /// <param name="pagerId"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        [WebMethod]
        public HashObject ModifyBatchStatus(string pagerId, HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());

                HashObject result = helper.ModifyBatchStatus(data);
                // The same patch by "id" is applied to the cache, using the batch request data as
                // sent.
                ModifyRowInPagerDataSourceCache(pagerId, "id", data);

                return result;
            }
        }
        [WebMethod]
        public void CheckCanBeClassed(ulong id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                // The method returns nothing, so a product that cannot be classed can only be
                // reported by an exception from the helper.
                helper.CheckCanBeClassed(id);
            }
        }
        [WebMethod]
        public IHashObject GetPType(ulong ptypeid)
        {
            // Uses the page's DbHelper property instead of a new using block; the unit price list
            // read with "class" is added under "units".
            PTypeEditHelper helper = new PTypeEditHelper(DbHelper);
            IHashObject result = helper.GetPtype(ptypeid, false);
            result["units"] = helper.ReadUnitPrices(ptypeid, "class");
            return result;
        }

        /// <summary>
        /// 获取可加价格属性，最大支持两条，对应返回0，1，2条enable设置
        /// </summary>
        /// <param name="ptypeid"></param>
        /// <returns></returns>
        [WebMethod]
        public IHashObject GetCanEnableProps(ulong ptypeid)
        {
            PTypeListHelper helper = new PTypeListHelper(DbHelper, AppUtils.GetProfileId());
            return helper.GetCanEnableProps(ptypeid);
        }

        [WebMethod]
        public IHashObjectList GetCanDisableProps(ulong ptypeid)
        {
            PTypeListHelper helper = new PTypeListHelper(DbHelper, AppUtils.GetProfileId());

            return helper.GetCanDisableProps(ptypeid);
        }

        /// <returns>返回的是根据 ptypeid,propid,  valueid ,创造的编号。如 带颜色的商品， 商品编号是1 ， 颜色id是3，颜色是红色， 则编号是1-1003 </returns>
        [WebMethod]
        public string EnableProp(string pagerId, ulong ptypeid, ulong propid, ulong valueid)
        {
            // Enable and disable share the page-level DbHelper for their transaction and
            // invalidate the whole pager cache after commit, because the product's row set
            // changes.
            DbHelper.BeginTransaction();
            try
            {
                PTypeListHelper helper = new PTypeListHelper(DbHelper, AppUtils.GetProfileId());
                string result = helper.EnableProp(ptypeid, propid, valueid);
                DbHelper.CommitTransaction();
                InvalidatePagerDataSourceCache(pagerId);
                return result;
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }

        [WebMethod]
        public string DisableProp(string pagerId, ulong ptypeid, ulong propid)
        {
            DbHelper.BeginTransaction();
            try
            {
                PTypeListHelper helper = new PTypeListHelper(DbHelper, AppUtils.GetProfileId());
                string result = helper.DisableProp(ptypeid, propid);
                DbHelper.CommitTransaction();
                InvalidatePagerDataSourceCache(pagerId);
                return result;
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }
    }

    /// <summary>
    /// 商品列表查询数据
    /// </summary>
    [Serializable]
    public class PTypeListParams
    {
        /// <summary>
        /// The only filter passed to QueryPTypeList by the pager source.
        /// </summary>
        public ulong parid;
    }
    [Serializable]
    public class PTypeListPagerSource : DbPagerDataSource<PTypeListParams>
    {
        public PTypeListPagerSource(string connectionString)
            : base(connectionString)
        {

        }

        /// <summary>
        /// The profile id is read at query time, so each page or refresh queries the current
        /// login's profile.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
            return helper.QueryPTypeList(queryParams);
        }
    }
}
