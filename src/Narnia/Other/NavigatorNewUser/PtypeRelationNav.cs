/*
 * A page with no setup of its own beyond calling the base Initialize.
 */
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Script;
namespace Narnia.Other.NavigatorNewUser
{
    public class PtypeRelationNav : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
