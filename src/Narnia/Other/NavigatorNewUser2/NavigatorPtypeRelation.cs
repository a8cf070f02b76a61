/*
 * A page class whose Initialize only runs the base Page initialization and adds nothing of its
 * own.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Web.Export;

namespace Narnia.Other.NavigatorNewUser2
{
    /// <summary>
    /// 关联商品
    /// </summary>
    public class NavigatorPtypeRelation : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
