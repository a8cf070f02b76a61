/*
 * Places the product name, product sub-name and a power_IniPeriodManage flag set to true into the
 * page context after the base page initializes.
 */
using Carpa.Web.Script;

namespace Narnia.Other.NavigatorNewUser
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
