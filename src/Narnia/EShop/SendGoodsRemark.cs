/*
 * Page whose initialization only runs the base page setup, adding nothing.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.EShop
{
    public class SendGoodsRemark : Page
    {
        public override void Initialize()
        {
            base.Initialize();            
        }
    }
}
