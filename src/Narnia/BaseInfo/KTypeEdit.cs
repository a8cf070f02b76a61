/*
 * Adds and updates K-type base-info records from a login-protected page whose web methods run
 * their database work inside a transaction. Initialize checks view permission and picks the mode,
 * which defaults to Add. In Add mode it stores the parsed parent id and the parent type id in page
 * state, and InsertKType later reads them back from there. As a result, InsertKType depends on the
 * page having been initialized in Add mode. Each web method first checks its own permission, then
 * hands the work to KTypeEditHelper.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class KTypeEdit:Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.ViewOrExecute);
            base.Initialize();
            // A missing or empty Mode query value is treated as Add.
            string mode = Request.QueryString["Mode"];
            if (string.IsNullOrEmpty(mode))
                mode = "Add";

            if (mode == "Add")
            {
                // These page-state values exist only in Add mode; the casts in InsertKType expect
                // them to be present and of these types.
                this["ParId"] = DbHelper.ParseCuid(Request.QueryString["ParId"]);
                this["ParTypeId"] = Request.QueryString["ParTypeId"];
            }
            Context["mode"] = mode;
            Context["op_isT5"] = ProductController.SupportOp(ProductOp.EShopOp);
        }

        [WebMethod]
        public string InsertKType(HashObject KType, string selectedTypeId)
        {
            bool hasPower = UserLimitPower.GetLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.InsertOrCopy);
            if (!hasPower) throw new Exception("您没有新增的权限！");
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // On success the helper's changes are committed together. Any exception rolls back
                // every write and is rethrown to the caller.
                dbHelper.BeginTransaction();
                try
                {
                    KTypeEditHelper ktypeEditHelper = new KTypeEditHelper(dbHelper);
                    // Returns the code produced by the helper for the new record, placed under the
                    // parent taken from page state.
                    string kcode = ktypeEditHelper.InsertKType(KType, selectedTypeId, (ulong)this["ParId"], (string)this["ParTypeId"]);
                    dbHelper.CommitTransaction();
                    return kcode;
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public void UpdateKType(HashObject KType)
        {
            bool hasPower = UserLimitPower.GetLoginUserPower(LimitName.KTypeBaseInfo, LimitAction.ModifyOrDelete);
            if (!hasPower) throw new Exception("您没有修改的权限！");
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    KTypeEditHelper ktypeEditHelper = new KTypeEditHelper(dbHelper);
                    ktypeEditHelper.UpdateKType(KType);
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
