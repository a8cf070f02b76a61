/*
 * Page that adds nothing to the base page initialization.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Other.NavigatorNewUser
{
    public class NavigatorInitInfo : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
        
    }
    
}
