/*
 * Login-only page with no setup beyond the base Initialize.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.EShop
{
    [NeedLogin]
    public class PTypeSelector : Page
    {

         public override void Initialize()
        {
            base.Initialize();
        }
    }
}
