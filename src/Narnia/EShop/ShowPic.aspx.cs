/*
 * Passes the FileName request value to the page context for a logged-in user.
 */
using System.Web;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    [NeedLogin]
    public class ShowPic : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["filename"] = Request["FileName"];
        }
    }
}
