/*
 * A page that requires login; its server side only runs base initialization.
 */
using Carpa.Web.Script;
using Narnia;


namespace Narnia.EShop
{
    [Carpa.Web.Script.NeedLogin]
    public class SelectShippingCompany : Page
    {

        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
