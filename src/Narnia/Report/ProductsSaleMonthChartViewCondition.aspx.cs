/*
 * Login-only condition page that adds nothing beyond the base page initialization.
 */
using Carpa.Web.Script;
namespace Narnia.Report
{
    [NeedLoginAttribute]
    public class ProductsSaleMonthChartViewCondition : Page
    {

        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
