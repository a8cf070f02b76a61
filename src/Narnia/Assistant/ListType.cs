/*
 * Sets the page's partlist caption to 部份列表[...], filled with the pfullname request value, or empty
 * brackets when it is absent.
 */
using System.Web;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class ListType : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            if (Request["pfullname"] != null)  Context["partlist"] = "部份列表[" + Request["pfullname"].ToString() + "]";
            else Context["partlist"] = "部份列表[]";
        }
    }
}
