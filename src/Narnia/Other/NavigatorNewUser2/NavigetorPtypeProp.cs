/*
 * A page whose initialization does nothing beyond the base Initialize and puts nothing into
 * Context.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Orm;
using Carpa.Utils;
using Narnia.BaseInfo;
using Narnia.Printing;

namespace Narnia.Other.NavigatorNewUser2
{
    public class NavigetorPtypeProp : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
