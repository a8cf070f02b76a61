/*
 * Login-required page that stores the absolute URL AppUtils builds from an empty path as loginUrl.
 */
using Carpa.Web.Script;

namespace Narnia.Other
{
    /// <summary>
    /// 用户登录地址页面
    /// </summary>
    [NeedLogin]
    public class UserLoginUrl : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["loginUrl"] = AppUtils.ConvertToAbsoluteUrl("");
        }

    }
}
