/*
 * Login-only page that stores whether the running product is G3, then runs the base
 * initialization.
 */
using Carpa.Web.Script;
namespace Narnia.Report
{
    [NeedLogin]
    public class PriceMode : Page
    {
        public override void Initialize()
        {
            Context["Op_IsG3Verion"] = (ProductController.Product == Product.G3);
            base.Initialize();
            
        }
    }
}
