/*
 * Gives the new-user guide's initialization page the product name and subtitle, placed into
 * Context after the base page has initialized.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Orm;
using Carpa.Utils;
using Narnia.Printing;

namespace Narnia.Other.NavigatorNewUser2
{
    public class NavigatorDoInit : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            Context["ProductName"] = ProductController.GetProductName();
            Context["ProductSubName"] = ProductController.GetProductSubName();

        }
    }
}
