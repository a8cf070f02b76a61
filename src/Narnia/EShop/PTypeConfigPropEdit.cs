/*
 * Page whose initialization adds nothing beyond the base page setup.
 */
using Carpa.Web.Script;

namespace Narnia.EShop
{
    public class PTypeConfigPropEdit : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
