/*
 * Page for spending a VIP card's points. On load it records whether the user may modify or delete
 * point records and whether the card has a stored image. Its web method applies a deduction inside
 * one transaction.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class UseIntegral : DbPage
    {
        public override void Initialize()
        {
            Context["ModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.VIPIntegralManage, LimitAction.ModifyOrDelete);
            base.Initialize();
            Context["cardid"] = Request["cardid"];
            IHashObject img;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPManageEditHelper helper = new VIPManageEditHelper(dbHelper);
                img = helper.GetImg(Request["cardid"]);
            }
            if (img != null && img["glyph"] != null)
                Context["imgvisible"] = true;
            else
                Context["imgvisible"] = false;
        }

        [WebMethod]
        public HashObject DealIntegral(HashObject data,string pagerId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    UseIntegralHelper helper = new UseIntegralHelper(dbHelper);
                    HashObject result= helper.DealIntegral(data);
                    // The helper has already updated usedintegral and notusedqty in data, so the
                    // cached pager row keyed by cardid shows the new balances without a requery.
                    // An exception from any step rolls back the transaction and is rethrown to the
                    // caller.
                    ModifyRowInPagerDataSourceCache(pagerId, "cardid",data);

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

    }
}
