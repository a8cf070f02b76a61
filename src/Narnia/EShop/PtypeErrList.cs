/*
 * Login-only page that adds nothing beyond its base setup.
 */
using Carpa.Web.Script;

namespace Narnia.EShop
{
    [NeedLogin]
    public class PtypeErrList : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
