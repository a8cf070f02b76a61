/*
 * Number-entry dialog page that copies its caption, input caption and starting value from the
 * query string into the page context.
 */
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class NumberEdit : Page
    {
        /// <summary>
        /// 初始页面
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            this.Context["pagecaption"] = Request.QueryString["caption"];
            this.Context["inputcaption"] = Request.QueryString["inputcaption"];
            string defaultValue = Request.QueryString["defaultvalue"];
            // An absent or empty defaultvalue falls back to "0"; any non-empty value is passed
            // through as given, without a numeric check.
            if (!string.IsNullOrEmpty(defaultValue))
            {
                this.Context["number"] = defaultValue;
            }
            else
            {
                this.Context["number"] = "0";
            }
        }
    }
}
