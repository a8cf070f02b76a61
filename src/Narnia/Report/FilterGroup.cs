/*
 * Login-only page whose setup is entirely the base Page initialization.
 */
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLoginAttribute]
    public class FilterGroup : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
