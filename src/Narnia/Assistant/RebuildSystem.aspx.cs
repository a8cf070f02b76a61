/*
 * Serves an admin-only page. Initialize rejects non-admin users and exposes three product flags
 * through Context. The Rebuild web method hands the client's parameters to
 * RebuildSystemPageHelper.
 */
using System.Web;
using Carpa.Web.Script;
using Narnia;
using Carpa.Web.Ajax;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class RebuildSystem : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // The admin check runs after base initialization, before any page flag is set.
            AppUtils.CheckLoginUserIsAdmin();
            Context["isXcodeRelationMode"] = AppUtils.IsXcodeRelationMode;
            Context["isEshop"] = ProductController.SupportOp(ProductOp.EShopOp);
            Context["isVersionG5"] = (ProductController.Product == Product.G5);
        }

        [WebMethod]
        public void Rebuild(HashObject paramInfo)
        {
            RebuildSystemPageHelper pageHelper = new RebuildSystemPageHelper();
            pageHelper.Rebuild(paramInfo);
        }
    }
}
