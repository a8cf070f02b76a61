/*
 * A page with no setup of its own beyond the base Page initialization.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.Common;

namespace Narnia.EShop
{
    public class ModifyStockInfo:Page
    {
        public override void   Initialize()
        {
            base.Initialize();
            
        }
    }
}
