/*
 * Login-required page that only runs the base initialization.
 */
using Carpa.Web.Script;

namespace Narnia.Selector
{
    [NeedLogin]
    public class Filter : Page
    {
        public override void Initialize()
        {
            base.Initialize();

        }
    }
}
