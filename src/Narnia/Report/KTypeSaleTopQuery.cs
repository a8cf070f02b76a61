/*
 * Login-only page that adds nothing to the base page's initialization.
 */
using Carpa;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    [NeedLogin]
    public class KTypeSaleTopQuery : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
