/*
 * Login-only navigation page that passes the product name and subname to the script and sets the
 * opening-period management permission flag to true unconditionally.
 */
using Carpa.Web.Script;

namespace Narnia.Other.NavigatorNewUser2
{
    [NeedLogin]
    public class IniOverNav : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["ProductName"] = ProductController.GetProductName();
            Context["ProductSubName"] = ProductController.GetProductSubName();
            Context["power_IniPeriodManage"] = true;
        }
    }
}
