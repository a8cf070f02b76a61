/*
 * Login-gated page that adds nothing beyond the base page's initialization.
 */
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class ImportDefeat : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
