/*
 * Declares a login-required page whose Initialize does only the base page's initialisation.
 */
using Carpa.Web;
using Carpa.Web.Script;

using NarniaUtils;

using Narnia.EShop;

namespace Narnia.EShop
{
    [NeedLogin]
    public class BatchPrintExpressSet : Page
    {
        public override void Initialize()
        {
            base.Initialize();           
        }
    }
}
