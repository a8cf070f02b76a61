/*
 * Login-gated page that copies the part and typeid request values into the page context before
 * base initialization.
 */
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class CheckType : Page
    {
        public override void Initialize()
        {
            Context["part"] = Request["part"];
            Context["typeid"] = Request["typeid"];
            base.Initialize();
        }
    }
}
