/*
 * Sets up a page for choosing an employee: admins get an empty fullname and etypeid, other users
 * get their session login name and id, and allownull carries the MustInputEType user config.
 */
namespace Narnia.EShop
{
    using Carpa.Web.Script;
    using Narnia.Common;

    [NeedLogin]
    public partial class SelectEtype : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                this.Context["fullname"] = AppUtils.LoginUserIsAdmin()? "" : this.Session["LoginUserName"].ToString();
                this.Context["etypeid"] = AppUtils.LoginUserIsAdmin()? "" : this.Session["LoginUserId"].ToString();
                this.Context["allownull"] = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.MustInputEType);
            }
        }
    }
}
