/*
 * Prepares a login-only page by reading the user's MustInputEType setting through the database
 * helper and handing it to the page script as mustInputEType.
 */
using Carpa.Web.Script;
using System.Web;
using Carpa.Web.Base;
using Carpa.Text;
using Carpa.Web.Validation;
using Carpa;
using Carpa.Utility;

namespace Narnia.EShop
{
    [NeedLogin]
    public class FreightFeeSettleInput:DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["mustInputEType"] = AppUtils.GetUserConfig(DbHelper, UserConfigTypes.MustInputEType);
        }

    }
}
