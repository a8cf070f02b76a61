/*
 * Page open only to logged-in users that passes the "caption" query-string value into its context
 * unchanged.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class GoodsAlarmEdit : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            Context["caption"] = Request.QueryString["caption"];
        }
    }
}
