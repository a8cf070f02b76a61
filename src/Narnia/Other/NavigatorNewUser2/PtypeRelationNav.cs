/*
 * Page with no setup beyond its base class.
 */
using Carpa.Web.Script;

namespace Narnia.Other.NavigatorNewUser2
{
    public class PtypeRelationNav : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
