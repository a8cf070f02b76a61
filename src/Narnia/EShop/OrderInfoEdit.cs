/*
 * Login-gated page whose initialization adds nothing beyond the base page setup.
 */
using Narnia.TaoBaoApis;
using Carpa.Web.Script;
using Carpa.Logging;

namespace Narnia.EShop
{
    [NeedLogin]
    public class OrderInfoEdit : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
