/*
 * Copies the artotal00 and aptotal00 request values into the page context before base.Initialize
 * runs.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.IniPeriod
{
    [NeedLogin]
    public class ModifyAccountReceivable : Page
    {
        public override void Initialize()
        {
            base.Context["artotal00"] = base.Request["artotal00"];
            base.Context["aptotal00"] = base.Request["aptotal00"];
            base.Initialize();
        }
    }
}
