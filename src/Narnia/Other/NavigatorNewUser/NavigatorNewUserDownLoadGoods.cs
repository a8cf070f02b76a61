/*
 * A page with no server-side setup beyond base initialization.
 */
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia;

namespace Narnia.Other.NavigatorNewUser
{
    public class NavigatorNewUserDownLoadGoods : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            
        }   
}
}
