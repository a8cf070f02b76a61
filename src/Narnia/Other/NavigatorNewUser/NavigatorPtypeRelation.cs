/*
 * A page with no setup of its own beyond the base Initialize.
 */
using Carpa.Web.Script;

namespace Narnia.Other.NavigatorNewUser
{
    public class NavigatorPtypeRelation : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
