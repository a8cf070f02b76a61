/*
 * Builds a UserLimitPower for the given user and returns its limit table for the requested limit
 * type and limit class.
 */
using System.Data;

namespace Narnia.BaseInfo
{
    public class G3UserLimitHelper
    {
        /// <summary>
        /// 得到某用户单据权限列表
        /// </summary>
        public static DataTable QueryBillLimitTable(ulong userid, int limitClass, LimitType type)
        {
            UserLimitPower ulp = new UserLimitPower(userid);
            return ulp.GetLimitTable(type, limitClass);
        }
    }
}
