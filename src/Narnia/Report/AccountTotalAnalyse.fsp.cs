/*
 * Page marked NeedLogin whose Initialize only calls the base implementation and adds no state of
 * its own.
 */
namespace Narnia.Report {
    using Carpa.Web.Script;
    using Carpa.Web.Ajax;
    
    
    [NeedLogin()]
    public class AccountTotalAnalyse : Page {
        
        public override void Initialize() {
            base.Initialize();
        }
    }
}
