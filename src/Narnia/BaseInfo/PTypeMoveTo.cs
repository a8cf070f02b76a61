/*
 * Serves the product-type move actions behind a login requirement: page initialization requires
 * view-or-execute power on product base info and exposes whether the user may also modify or
 * delete. Each web method re-checks modify-or-delete power, then runs one PTypeMoveToHelper call
 * inside its own database transaction, committing and returning the helper's result on success or
 * rolling back and rethrowing on any exception.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Common;

using Narnia.Assistant;

namespace Narnia.BaseInfo
{
	[NeedLogin]
    public class PTypeMoveTo : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ViewOrExecute);

            // Only read here and not enforced; the web methods below enforce the same power
            // themselves.
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);

            base.Initialize();
        }

        [WebMethod]
        public IHashObject MoveTotarget(ulong id, ulong parId,string parTypeId)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();

                try
                {
                    PTypeMoveToHelper helper = new PTypeMoveToHelper(dbHelper);
                    IHashObject returnObj = helper.MoveTotarget(id,parId,parTypeId);

                    dbHelper.CommitTransaction();

                    return returnObj;
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public IHashObject MoveToTop(ulong id)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.ModifyOrDelete);

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();

                try
                {
                    PTypeMoveToHelper helper = new PTypeMoveToHelper(dbHelper);
                    IHashObject returnObj = helper.MoveToTop(id);

                    dbHelper.CommitTransaction();

                    return returnObj;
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
