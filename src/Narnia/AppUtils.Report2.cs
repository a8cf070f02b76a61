using System;

namespace Narnia
{
    public static partial class AppUtils
    {
        /// <summary>Refuses the login user a function his powers lack.</summary>
        public static void CheckLoginUserPower(UserPowers userPower)
        {
            if (!UserPowerHelper.GetLoginUserPower(userPower))
                throw new Exception("对不起，您没有使用此项功能的权限！");
        }
    }
}
