/*
 * Defines a script page whose setup only runs the base page initialization, with no state or web
 * methods of its own.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

using Top4Net;

namespace Narnia.EShop
{
    public class AppraiseEdit : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();

        }
    }
}
