/*
 * Sets the page caption from the mode request value before base initialization: "Lend" gives 借出商品,
 * "Borrow" gives 借入商品, and any other value leaves the caption unset.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.IniPeriod
{
    [NeedLogin]
    public class IniLendEdit : Page
    {
        /// <summary>
        /// 页面初始化方法
        /// </summary>
        public override void Initialize()
        {
            String mode = Request["mode"];
            if (mode == "Lend")
            {
                Context["caption"] = "借出商品";
            }
            else if (mode == "Borrow")
            {
                Context["caption"] = "借入商品";
            }
            base.Initialize();
        }
    }
}
