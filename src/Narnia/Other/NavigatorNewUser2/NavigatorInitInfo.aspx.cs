/*
 * A page that runs only the base Carpa page initialization and adds no behaviour of its own.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Common;


namespace Narnia.Other.NavigatorNewUser2
{
    public class NavigatorInitInfo : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();

        }
    }
}
