/*
 * Serves a paged list of one branch of account types, picked by the ParTypeId request parameter.
 * Initialize maps that id's prefix to a permission area, checks view rights, stores the insert,
 * modify and print flags in Context, then looks up the parent row's numeric id and hands it to a
 * pager data source. The web methods delete a type inside a transaction and check whether a type
 * can be classed, both through ATypeListHelper scoped to the current profile.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.UI;
using Carpa.Web.UI.WebControls;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    public class ATypeList : BaseInfoList
    {
        public override void Initialize()
        {
            baseInfoCaption = Request.Params["Name"];      //类型名称
            // A missing parameter becomes an empty string so StartsWith cannot fail on null; an
            // empty id matches no prefix and ends in the exception below.
            initParTypeId = Request.Params["ParTypeId"] ?? "";

            if (initParTypeId.StartsWith("0000100004"))
            {
                // The view check comes first; the three flags only tell the page which actions to
                // offer.
                UserLimitPower.CheckLoginUserPower(LimitName.BankAccountBaseInfo, LimitAction.ViewOrExecute);
                Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.BankAccountBaseInfo, LimitAction.InsertOrCopy);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.BankAccountBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BankAccountBaseInfo, LimitAction.Print);
            }
            else if (initParTypeId.StartsWith("0000400003"))
            {
                UserLimitPower.CheckLoginUserPower(LimitName.FeeBaseInfo, LimitAction.ViewOrExecute);
                Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.FeeBaseInfo, LimitAction.InsertOrCopy);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.FeeBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.FeeBaseInfo, LimitAction.Print);
            }
            else if (initParTypeId.StartsWith("0000300003"))
            {
                UserLimitPower.CheckLoginUserPower(LimitName.OtherIncomeBaseInfo, LimitAction.ViewOrExecute);
                Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.OtherIncomeBaseInfo, LimitAction.InsertOrCopy);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.OtherIncomeBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.OtherIncomeBaseInfo, LimitAction.Print);
            }
            else if (initParTypeId.StartsWith("0000100002"))
            {
                UserLimitPower.CheckLoginUserPower(LimitName.FixedAssetsBaseInfo, LimitAction.ViewOrExecute);
                Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.FixedAssetsBaseInfo, LimitAction.InsertOrCopy);
                Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.FixedAssetsBaseInfo, LimitAction.ModifyOrDelete);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.FixedAssetsBaseInfo, LimitAction.Print);
            }
            else
            {
                // Any prefix outside the four known groups is rejected before the database is
                // touched.
                throw new UnauthorizedAccessException("Unknown account group.");
            }

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@typeid", initParTypeId);
                // The pager filters on the parent's numeric id, not its typeid string, so the
                // string is resolved within the current profile.
                initParId = (UInt64)dbHelper.ExecuteScalerSQL("select id from atype where profileid=@profileid and typeid=@typeid");
            }

            ATypeListParams sourceParams = new ATypeListParams();
            sourceParams.parid = initParId;
            ATypeListPagerSource dataSource = new ATypeListPagerSource(AppUtils.ConnectionString, sourceParams);
            Context["dataSource"] = dataSource;

            // Runs only after the permission flags and dataSource are already in Context.
            base.Initialize();
        }

        /// <summary>
        /// pagerId names the cached pager data source, and id is matched against its "id" column to
        /// drop the deleted row.
        /// </summary>
        [WebMethod]
        public void DeleteType(string pagerId, UInt64 id, string typeId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    ATypeListHelper helper = new ATypeListHelper(dbHelper, AppUtils.GetProfileId());
                    helper.DeleteAType(id, typeId);

                    dbHelper.CommitTransaction();
                    // The cached row is removed only after the commit, so a failed delete leaves
                    // the cached list as it was.
                    DeleteRowInPagerDataSourceCache(pagerId, "id", id);
                }
                catch
                {
                    // Rolling back and rethrowing undoes the helper's partial changes while still
                    // passing the error to the caller.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public void CheckCanBeClassed(UInt64 id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                ATypeListHelper helper = new ATypeListHelper(dbHelper, AppUtils.GetProfileId());
                // Nothing is returned, so any result reaches the caller only through the helper
                // call.
                helper.CheckCanBeClassed(id);
            }
        }
    }
}
