using Carpa.Web.Validation;

namespace Narnia.BaseInfo
{
    /// <summary>
    /// 密码验证规则
    /// </summary>
    public class PasswordValidationRule : ValidationRule
    {
        /// <summary>
        /// 密码验证规则实例
        /// </summary>
        public PasswordValidationRule()
        {
        }
    }
}
