/*
 * Sets up the password change page, which requires login. It registers PasswordValidationRule on
 * the context and sets pagecaption from the fullname request value.
 */
using System;
using Carpa.Web;
using Carpa.Client;
using Carpa.Web.Script;
using Carpa.Web.NModel;
using Carpa.Web.Ajax;
using Carpa.Utility;
using Narnia.Web;
using Narnia.Assistant;
using Carpa.Data;
using Narnia.Web.Validation;
using Top4Net;

namespace Narnia.BaseInfo
{
    /// <summary>
    /// 用户密码修改页面的后台代码类
    /// </summary>
	[NeedLogin]
    public class PasswordEdit : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            Context.AddValidationRule(new PasswordValidationRule());
            //获取到用户全名和页面标题模板
            string fullname = Request.Params["fullname"];
            // A captiontemplate parameter, when present, replaces the default caption and receives
            // fullname as {0}.
            string captionTemplate = Request["captiontemplate"];
            if(String.IsNullOrEmpty(captionTemplate))
                Context["pagecaption"] = string.Format("修改用户密码【{0}】", fullname);
            else
                Context["pagecaption"] = string.Format(captionTemplate, fullname);
        }
    }
}
