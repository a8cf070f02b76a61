/*
 * Lists the product suites of the current profile and deletes one on request. Initialize first
 * requires view permission. It then tells the template whether the user may insert, modify or
 * print, and sets a pager data source whose DoQuery pulls every ptype_suite row of the profile
 * through PtypeSuiteListHelper. DeleteSuite checks modify permission before handing the id to the
 * helper, which works in its own connection and transaction.
 */
using System;
using System.Linq;
using Carpa.Web.Script;
using System.Data;
using Carpa.Web.Ajax;

namespace Narnia.EShop
{
    [NeedLogin]
    public class PtypeSuiteList : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            // View permission is checked first; the three flags below only decide which actions
            // the template offers.
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeSuite, LimitAction.ViewOrExecute);

            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeSuite, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeSuite, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeSuite, LimitAction.Print);

            Context["dataSource"] = new PtypeSuiteListPagerSource(AppUtils.ConnectionString);
        }

        [WebMethod]
        public void DeleteSuite(ulong suiteid)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeSuite, LimitAction.ModifyOrDelete,"您没有修改权限!");
            PtypeSuiteListHelper ptypeSuiteListHelper = new PtypeSuiteListHelper();
            ptypeSuiteListHelper.DeleteSuite(suiteid);
        }
    }

    /// <summary>
    /// Carries no filters, so the list is not narrowed beyond the profile.
    /// </summary>
    [Serializable]
    public class PtypeSuiteListParams
    {
    }

    [Serializable]
    public class PtypeSuiteListPagerSource : DbPagerDataSource<PtypeSuiteListParams>
    {
        public PtypeSuiteListPagerSource(string connectionString)
            : base(connectionString)
        {
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            PtypeSuiteListHelper sotrehelper = new PtypeSuiteListHelper();

            return sotrehelper.QueryPTypeSuiteList(queryParams);
        }
    }

    public class PtypeSuiteListHelper
    {
        public DataTable QueryPTypeSuiteList(PtypeSuiteListParams queryParams)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string sqlstr = "select * from ptype_suite where profileid = @profileid";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

                return dbHelper.ExecuteSQL(sqlstr);
            }
        }

        /// <summary>
        /// Deletes a suite and its detail rows inside one transaction. It refuses with an exception
        /// when any ptype_relation row still refers to the suite.
        /// </summary>
        public void DeleteSuite(ulong suiteid)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                try
                {
                    dbHelper.BeginTransaction();

                    string sqlcheckrelation = "select 1 from ptype_relation where suiteid = @suiteid and profileid = @profileid";
                    dbHelper.AddParameter("@suiteid", suiteid);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    IHashObject row = dbHelper.SelectFirstRow(sqlcheckrelation);
                    // Any matching row aborts the delete; the catch below rolls back and rethrows,
                    // so the message reaches the caller.
                    if (row != null) throw new Exception("套餐已经被使用，不能删除！");

                    string sqlcheckowner = "select 1 from ptype_suite where id = @suiteid and profileid = @profileid";
                    // Parameters are added again for this second query rather than reused from the
                    // first.
                    dbHelper.AddParameter("@suiteid", suiteid);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    // A suite of another profile (or one already deleted) is left alone, as in the
                    // EShop2 list; nothing is deleted.
                    if (dbHelper.SelectFirstRow(sqlcheckowner) == null)
                    {
                        dbHelper.RollbackTransaction();
                        return;
                    }

                    // Header and detail rows go together; a failure in either leaves both in place
                    // through the rollback.
                    dbHelper.Delete("ptype_suite", "id", suiteid);
                    dbHelper.Delete("ptype_suitedetail", "suiteid", suiteid);

                    dbHelper.CommitTransaction();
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
