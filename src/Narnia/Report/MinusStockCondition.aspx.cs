/*
 * Report condition page whose Initialize only runs the base initialization.
 */
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class MinusStockCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
