/*
 * A page class that adds nothing beyond the base Page initialization.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.Export;

namespace Narnia.EShop
{
    public class BackEShopOrderExplain : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
