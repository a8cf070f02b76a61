/*
 * Serves the VIP card auto-discount list page, which requires login and the VIPCardAutoDiscount
 * right to view. Initialize reads the user's insert, modify and print rights into Context and
 * binds a pager source for the list. The Delete, Check and CheckCardType web methods each open
 * their own database helper and dispose it when the call ends.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System;
using System.Data;

namespace Narnia.Assistant.VIPCard
{
    [NeedLogin]
    public class VIPAutoDiscount : Page
    {
        public override void Initialize()
        {
            // The view right is checked before base.Initialize runs, so a user without it is
            // stopped before any page setup or query happens.
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardAutoDiscount, LimitAction.ViewOrExecute);
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardAutoDiscount, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardAutoDiscount, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardAutoDiscount, LimitAction.Print);
            base.Initialize();
            // The pager source only receives the connection string; it runs its query later, when
            // the grid asks for a page.
            Context["datasource"] = new VIPAutoDiscountPagerSource(AppUtils.ConnectionString);
        }

        [WebMethod]
        public void Delete(ulong id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // The right and the profile checks run inside the using block because
                // CheckProfileCanModify needs the open helper; if either throws, nothing is
                // deleted.
                UserLimitPower.CheckLoginUserPower(LimitName.VIPCardAutoDiscount, LimitAction.ModifyOrDelete);
                AppUtils.CheckProfileCanModify(dbHelper);

                dbHelper.AddParameter("@autoid", id);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // Matching on profileid as well as autoid means a row from another profile is
                // never removed; an id that matches nothing deletes no rows and raises no error.
                dbHelper.ExecuteNonQuerySQL("delete from vipcardautodiscounts where autoid=@autoid and profileid=@profileid");
            }
        }
        [WebMethod]
        public IHashObject Check()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPAutoDiscountHelper helper = new VIPAutoDiscountHelper(dbHelper);
                return helper.Check();
            }
        }
        [WebMethod]
        public void CheckCardType()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPAutoDiscountEditHelper helper = new VIPAutoDiscountEditHelper(dbHelper);
                DataTable dt=helper.DoQuery();    
                // With no rows from the edit helper's query, this throws so the client can tell
                // the user to set up card types before adding a discount rule.
                if (dt.Rows.Count == 0) throw new System.Exception("请先维护好卡的类型！");
            }
        }

    }
}
