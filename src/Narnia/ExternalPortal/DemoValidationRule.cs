/*
 * A validation rule that requires the verifycode item to be non-empty; the constructor registers
 * NotEmptyAttribute for it through AddChild.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Validation.Validators;
using Carpa.Web.Validation;
using Carpa.Web.Script;

namespace Narnia.ExternalPortal
{
    /// <summary>
    /// 扩展验证规则，验证验证码不能为空
    /// </summary>
    public class DemoValidationRule : ValidationRule
    {
        public DemoValidationRule()
        {
            //指定该验证规则必须验证的项目
            this.AddChild("verifycode", new NotEmptyAttribute());
        }
    }
}
