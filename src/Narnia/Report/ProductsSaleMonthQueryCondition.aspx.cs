/*
 * Condition page whose Initialize does nothing beyond the base page setup.
 */
using Carpa.Web.Script;
using Narnia.Bill;
namespace Narnia.Report
{
    public class ProductsSaleMonthQueryCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            
        }
       
    }
}
