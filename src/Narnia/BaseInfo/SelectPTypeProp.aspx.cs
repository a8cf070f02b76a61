/*
 * Copies the Caption and Op request values into the page context after the base initialization.
 */
using Top4Net;

namespace Narnia.BaseInfo
{
    public class SelectPTypeProp : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            this.Context["caption"] = this.Request["Caption"];
            this.Context["op"] = this.Request["Op"];
        }
    }
}
