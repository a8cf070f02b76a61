/*
 * Login-only page for filtering posted bills; it adds nothing to the base page's initialization.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant
{
    /// <summary>
    /// 系统->数据维护->筛选过账单据
    /// </summary>
    [NeedLogin]
    public class BusinessHistoryFilter : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
