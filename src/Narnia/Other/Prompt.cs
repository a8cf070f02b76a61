/*
 * Fills the title, hint text and starting value of an input-prompt page from the query string.
 * Title and hint fall back to defaults when missing or empty, while Value is passed through as is
 * and may be null.
 */
using Carpa.Web.Script;

namespace Narnia.Other
{
    /// <summary>
    /// 输入提示
    /// </summary>
    [NeedLogin]
    public class Prompt : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            string title = base.Request.QueryString["Title"];
            string hintText = base.Request.QueryString["HintText"];
            string value = base.Request.QueryString["Value"];
            if (string.IsNullOrEmpty(title))
                title = "输入";
            if (string.IsNullOrEmpty(hintText))
                hintText = "请输入：";
            this.Context["title"] = title;
            this.Context["hintText"] = hintText;
            this.Context["value"] = value;
        }
    }
}
