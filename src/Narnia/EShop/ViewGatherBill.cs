/*
 * Reads the boolean "state" request value and puts it into the page context, together with a
 * status message chosen by that value, for the view to show.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Script;

namespace Narnia.EShop
{
    [NeedLogin]
    public class ViewGatherBill : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            bool state = Convert.ToBoolean(Request["state"]);
            Context["state"] = state;

            if (state)
                Context["info"] = "生成收款单完成！";
            else
                Context["info"] = "当前为按单结算状态，但部份收款单中找不到相对应的结算单据，需要手动过帐！";
        }
    }
}
