/*
 * Serves a VIP card management page. Initialize checks the login user's right to view, places the
 * insert, modify and print rights in Context, and binds a pager data source whose rows come from
 * VIPManageHelper.DoQuery. Each web method opens its own DbHelper, checks that the profile can be
 * modified wherever it changes data, and hands the work to a helper. SetState and Delete also
 * patch the pager's cached rows by cardid, so the grid reflects the change without querying again.
 */
using System;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class VIPManage : DbPage
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardManage, LimitAction.ViewOrExecute);
            // These three flags are stored in Context next to the data source for the page to
            // read. Each holds the current user's right for one action on VIP cards.
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardManage, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardManage, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardManage, LimitAction.Print);
            base.Initialize();
            using (AppUtils.CreateDbHelper())
            {
                Context["datasource"] = new VIPManagePagerSource(AppUtils.ConnectionString);
            }
        }

        [WebMethod]
        public HashObject SetState(string pagerId, HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                AppUtils.CheckProfileCanModify(dbHelper);
                VIPManageHelper helper = new VIPManageHelper(dbHelper);
                HashObject result = helper.SetState(data);
                // The cached row keyed by cardid is updated with the submitted data only after
                // helper.SetState returns. No transaction wraps these calls, unlike Clear and
                // Delete.
                ModifyRowInPagerDataSourceCache(pagerId, "cardid", data);
                return result;
            }
        }

        [WebMethod]
        public HashObject Clear(HashObject data)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The profile check and the clear run in one transaction. Any exception rolls it
                // back and is rethrown to the caller.
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    VIPManageHelper helper = new VIPManageHelper(dbHelper);
                    HashObject result = helper.Clear(data);
                    dbHelper.CommitTransaction();
                    return result;
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public void Delete(string pagerId, ulong cardid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    AppUtils.CheckProfileCanModify(dbHelper);
                    VIPManageHelper helper = new VIPManageHelper(dbHelper);
                    helper.Delete(cardid);
                    // The cached pager row is removed inside the same try, after the database
                    // delete and before the commit. A failure in helper.Delete therefore leaves
                    // the cache untouched.
                    DeleteRowInPagerDataSourceCache(pagerId, "cardid", cardid);
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public void CheckCardType()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPManageEditHelper helper = new VIPManageEditHelper(dbHelper);
                helper.CheckCardType();
            }
        }
    }

    [Serializable]
    public class VIPManagePagerSource : DbPagerDataSource
    {
        public VIPManagePagerSource(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// The pager base calls this with its DbHelper. The sort order chosen on the grid is passed
        /// through as an order clause.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            VIPManageHelper helper = new VIPManageHelper(dbHelper);
            string orderClause = this.GetOrderClause();
            return helper.DoQuery(orderClause);
        }
    }
}
