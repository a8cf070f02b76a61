/*
 * Batch deduction page; Initialize only runs the base page setup.
 */
using Carpa.Web.Script;
using Carpa.Web.UI;
using Carpa.Web.Ajax;

namespace Narnia.Report
{
    /// <summary>
    /// 批量抵扣
    /// </summary>
   public class BatchPayList : Page
    {
        public override void Initialize()
        {
            base.Initialize();

        }
        
    }
}
