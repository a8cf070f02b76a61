/*
 * Initialize sets AppUtils.IsTest to true and then calls AppUtils.CheckError with EShopPublish and
 * an error message.
 */
using Carpa.Web.Script;

namespace Narnia.EShop
{
    public class TaobaoLogin : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            AppUtils.IsTest = true;
            AppUtils.CheckError(AppUtils.EShopPublish, "错误调用！");
        }
    }
}
