/*
 * Adds the home-site address, taken from RalrarixHomeWebSite, and a login-user power query passed
 * on to UserPowerHelper.
 */
using System;

namespace Narnia
{
    /// <summary>
    /// 公共工具类：登录、导航用到的成员
    /// </summary>
    public static partial class AppUtils
    {
        /// <summary>
        /// 主页网站地址（与 RalrarixHomeWebSite 同一设置）
        /// </summary>
        public static string NarniaHomeWebSite
        {
            get { return RalrarixHomeWebSite; }
        }

        /// <summary>
        /// Only reports the result; CheckLoginUserPower is the form that throws.
        /// </summary>
        public static bool GetLoginUserPower(UserPowers power)
        {
            return UserPowerHelper.GetLoginUserPower(power);
        }
    }
}
