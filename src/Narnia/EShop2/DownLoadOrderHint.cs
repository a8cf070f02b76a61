/*
 * Page with no setup of its own beyond the base Page initialization.
 */
using System.Web;
using System.Web.Security;
using Carpa.Web.Script;

namespace Narnia.EShop2
{
    /// <summary>
    /// 网上商城版本提示
    /// </summary>
    public class DownLoadOrderHint : Page
    {

        public override void Initialize()
        {
            base.Initialize();

        }


    }
}
