/*
 * Serves an edit page for atype records and gates each action on the login user's rights, picked
 * by the prefix of a type id. Initialize reads Mode, ParId and ParTypeId from the request, keeps
 * them in page state, and checks view rights for the class that the ParTypeId prefix selects.
 * InsertAType checks insert rights against the stored ParTypeId, then passes the record to
 * ATypeEditHelper inside a transaction. UpdateAType instead reads the record's own typeid from the
 * database, checks modify rights for that, then updates through the helper in a transaction.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class ATypeEdit : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // Mode falls back to "Add" when the query string lacks it or leaves it empty; the
            // result is handed on through Context.
            string mode = this.Request.QueryString["Mode"];
            if (string.IsNullOrEmpty(mode))
            {
                mode = "Add";
            }
            // ParId and ParTypeId are kept in page state because InsertAType reads them back later
            // and casts them to ulong and string.
            this["ParId"] = DbHelper.ParseCuid(this.Request.QueryString["ParId"]);
            this["ParTypeId"] = Request["ParTypeId"];
            // The four prefix checks are independent. A ParTypeId that matches none of the
            // prefixes passes with no rights check at all.
            if (this["ParTypeId"].ToString().StartsWith("0000100004"))
                UserLimitPower.CheckLoginUserPower(LimitName.BankAccountBaseInfo, LimitAction.ViewOrExecute);
            if (this["ParTypeId"].ToString().StartsWith("0000400003"))
                UserLimitPower.CheckLoginUserPower(LimitName.FeeBaseInfo, LimitAction.ViewOrExecute);
            if (this["ParTypeId"].ToString().StartsWith("0000300003"))
                UserLimitPower.CheckLoginUserPower(LimitName.OtherIncomeBaseInfo, LimitAction.ViewOrExecute);
            if (this["ParTypeId"].ToString().StartsWith("0000100002"))
                UserLimitPower.CheckLoginUserPower(LimitName.FixedAssetsBaseInfo, LimitAction.ViewOrExecute);

            Context["mode"] = mode;
        }

        /// <summary>
        /// 添加科目信息
        /// </summary>
        /// <param name="dataFields">填写的科目详细信息</param>
        /// <returns>新增的科目编号</returns>
        [WebMethod]
        public string InsertAType(HashObject AType, String selectedTypeId)
        {
            bool b;
            // All four checks share this message. GetLoginUserPower returns a bool, so each denial
            // is turned into an exception here.
            string msg = "您没有新增权限！";
            if (this["ParTypeId"].ToString().StartsWith("0000100004"))
            {
                b = UserLimitPower.GetLoginUserPower(LimitName.BankAccountBaseInfo, LimitAction.InsertOrCopy);
                if (!b)
                    throw new Exception(msg);
            }
            if (this["ParTypeId"].ToString().StartsWith("0000400003"))
            {
                b = UserLimitPower.GetLoginUserPower(LimitName.FeeBaseInfo, LimitAction.InsertOrCopy);
                if (!b)
                    throw new Exception(msg);
            }
            if (this["ParTypeId"].ToString().StartsWith("0000300003"))
            {
                b = UserLimitPower.GetLoginUserPower(LimitName.OtherIncomeBaseInfo, LimitAction.InsertOrCopy);
                if (!b)
                    throw new Exception(msg);
            }
            if (this["ParTypeId"].ToString().StartsWith("0000100002"))
            {
                b = UserLimitPower.GetLoginUserPower(LimitName.FixedAssetsBaseInfo, LimitAction.InsertOrCopy);
                if (!b)
                    throw new Exception(msg);
            }

            // The helper is built on this same dbHelper, so all its writes fall inside one
            // transaction. Commit runs only after the helper returns, and any exception rolls back
            // and is rethrown unchanged.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    ATypeEditHelper edit = new ATypeEditHelper(dbHelper);
                    // The helper's returned string is passed back to the caller, and only after
                    // the commit succeeds.
                    string res = edit.InsertAType(AType, selectedTypeId, (ulong)this["ParId"], (string)this["ParTypeId"]);
                    dbHelper.CommitTransaction();
                    return res;
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// 修改科目信息
        /// </summary>
        /// <param name="dataFields">科目的新数据</param>
        [WebMethod]
        public void UpdateAType(HashObject AType)
        {
            bool b;
            string msg = "您没有修改权限！";
            // The rights follow the class of the record being changed, not the page's ParTypeId.
            string typeId;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@id", AType["id"]);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // The query filters on the current profile and deleted=0, so a record from another
                // profile or a deleted record yields null, just like a missing id.
                typeId = (string)dbHelper.ExecuteScalerSQL("select typeid from atype where id=@id and profileid=@profileid and deleted=0");
            }
            // This stops the call while typeId is null, before StartsWith below would be called on
            // it.
            AppUtils.CheckError(typeId == null, "操作失败，当前记录已经被删除，请刷新数据后再操作！");
            if (typeId.StartsWith("0000100004"))
            {
                b = UserLimitPower.GetLoginUserPower(LimitName.BankAccountBaseInfo, LimitAction.ModifyOrDelete);
                if (!b)
                    throw new Exception(msg);
            }
            if (typeId.StartsWith("0000400003"))
            {
                b = UserLimitPower.GetLoginUserPower( LimitName.FeeBaseInfo, LimitAction.ModifyOrDelete);
                if (!b)
                    throw new Exception(msg);
            }
            if (typeId.StartsWith("0000300003"))
            {
                b = UserLimitPower.GetLoginUserPower(LimitName.OtherIncomeBaseInfo, LimitAction.ModifyOrDelete);
                if (!b)
                    throw new Exception(msg);
            }
            if (typeId.StartsWith("0000100002"))
            {
                b = UserLimitPower.GetLoginUserPower( LimitName.FixedAssetsBaseInfo, LimitAction.ModifyOrDelete);
                if (!b)
                    throw new Exception(msg);
            }

            // A second connection is opened for the write, so the typeid lookup above runs outside
            // this transaction.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    ATypeEditHelper edit = new ATypeEditHelper(dbHelper);
                    edit.UpdateAType(AType);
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
