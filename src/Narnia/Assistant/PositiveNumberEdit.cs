/*
 * Fills the page context from the query string: captions for the page and the input, and a
 * starting number taken from defaultvalue, or "0" when that is missing or empty.
 */
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class PositiveNumberEdit : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["pagecaption"] = Request.QueryString["caption"];
            Context["inputcaption"] = Request.QueryString["inputcaption"];
            string number = Request.QueryString["defaultvalue"];
            if (!string.IsNullOrEmpty(number))
            {
                Context["number"] = number;
            }
            else
            {
                Context["number"] = "0";
            }
        }
    }
}
