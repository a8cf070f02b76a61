/*
 * Guide page that only runs the base initialization, adding nothing to its context.
 */
using System.Web;
using Carpa.Web.Script;

namespace Narnia.Other.NavigatorNewUser
{
    /// <summary>
    /// 配货单使用流程前往商品管理引导页面
    /// </summary>
    public class NavigetorPtypeProp : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
