/*
 * Page whose initialization adds nothing beyond the base page setup.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Other.NavigatorNewUser
{
    public class NavigatorEmployeeInfo : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
