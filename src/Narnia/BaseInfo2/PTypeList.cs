/*
 * Serves the product list page and its AJAX calls. Initialize checks the login user's view right,
 * publishes permission and product-edition flags to the page context, and installs a
 * PTypeListPagerSource as the data source. It then calls the base initializer and reads the
 * feature captions. Most web methods work through a PTypeListHelper built with the current profile
 * id. The delete, reorder and property methods run in a transaction and change the pager cache
 * only after commit. DeleteType, SaveOrders, ModifyStatus, ModifyBatchStatus and CheckCanBeClassed
 * open their own DbHelper, while the other methods use the page's DbHelper.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa;
using Narnia.Top;


namespace Narnia.BaseInfo2
{
    [NeedLogin]
    public class PTypeList : Narnia.BaseInfo.BaseInfoList
    {
        public override void Initialize()
        {
            // The view check runs before any flag or data source is set up.
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ViewOrExecute);
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.Print);
            // These inherited fields are set before base.Initialize() is called, so the list
            // starts from parent id 0 and type id "00000".
            baseInfoCaption = "商品信息";
            initParId = 0;
            initParTypeId = "00000";
            Context["dataSource"] = new PTypeListPagerSource(AppUtils.ConnectionString);
            Context["propEnabled"] = AppUtils.PTypePropInfos.GetPropEnabled();
            // True when the product does not support multiple units.
            Context["isG3Version"] = ProductController.SupportOp(ProductOp.MultUnits) == false;
            Context["isNotT5"] = !(ProductController.Product == Product.T5);

            // Set only for Product.G5, and only when AppUtils.ProductExisted() returns false.
            Context["isShowPropTip"] = (ProductController.Product == Product.G5 && !AppUtils.ProductExisted());
            base.Initialize();
            GetFeatureCaption();
        }

        private void GetFeatureCaption()
        {
            Context["customfeature1"] = AppUtils.GetSysData("customfeature1", "颜色");
            Context["customfeature2"] = AppUtils.GetSysData("customfeature2", "尺码");
        }




        [WebMethod]
        public void DeleteType(string pagerId, ulong id, string typeId)
        {
            // Uses its own DbHelper, which the using block disposes, rather than the page's. The
            // cached pager row is removed only after the commit succeeds. On any failure the
            // transaction is rolled back and the exception is rethrown with its original stack, so
            // the cache stays as it was.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                    helper.DeletePType(id, typeId);
                    dbHelper.CommitTransaction();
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
                    PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                    helper.SaveOrders(startRowIndex, ids);
                    dbHelper.CommitTransaction();
                    // The whole pager cache is invalidated because a reorder can change more than
                    // one row.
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
        public HashObject ModifyStatus(string pagerId, HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                // No transaction is opened here. Afterwards, the cached row whose "id" matches
                // data's is updated from data, and the helper's result is returned.
                HashObject result = helper.ModifyStatus(data);
                ModifyRowInPagerDataSourceCache(pagerId, "id", data);
                return result;
            }
        }

        [WebMethod]
        public HashObject ModifyBatchStatus(string pagerId, HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
                // Works like ModifyStatus, but the helper's batch method does the change; the
                // cache is patched with the same single data object, keyed by "id".
                HashObject result = helper.ModifyBatchStatus(data);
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
                // Nothing is returned to the caller; the outcome is whatever the helper does for
                // this id.
                helper.CheckCanBeClassed(id);
            }
        }



        [WebMethod]
        public IHashObject GetPType(ulong ptypeid)
        {
            // Runs on the page's own DbHelper and attaches the unit prices to the product under
            // "units".
            PTypeEditHelper helper = new PTypeEditHelper(DbHelper);
            IHashObject result = helper.GetPtype(ptypeid, false);
            result["units"] = helper.ReadUnitPrices(ptypeid, "class");
            return result;
        }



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




        [WebMethod]
        public string EnableProp(string pagerId, ulong ptypeid, ulong propid, ulong valueid)
        {
            // EnableProp and DisableProp use the page's DbHelper for their transaction. The whole
            // pager cache is invalidated only after commit, and any failure rolls back and
            // rethrows.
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


    [Serializable]
    public class PTypeListParams
    {
        /// <summary>
        /// The parent id for the list query; the class is serializable like the pager source that
        /// is typed on it.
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

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            PTypeListHelper helper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
            // Called by the DbPagerDataSource base with a DbHelper; queryParams carries this
            // pager's PTypeListParams.
            return helper.QueryPTypeList(queryParams);
        }
    }
}
