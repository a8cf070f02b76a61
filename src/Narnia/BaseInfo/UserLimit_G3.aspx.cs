/*
 * Page for editing one user's power settings. Initialize puts the request's userid and a caption
 * with the user's fullname into Context, then loads that user's power list as the page data
 * source. The SavePowerList web method writes an edited list back through the same helper.
 */
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    [NeedLogin]
    public class UserLimit_G3 : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            // Both userid and fullname must be in the request, because ToString is called on each
            // value and a missing one leaves nothing to convert.
            Context["userid"] = Request.Params["userid"];
            string userId = Context["userid"].ToString();
            Context["pagecaption"] = string.Format("用户【{0}】的权限设置",Request.Params["fullname"].ToString());

            Context["datasource"] = new UserPowerListPageHelper(userId).GetPowerList();
        }

        [Carpa.Web.Ajax.WebMethod]
        public void SavePowerList(string userId, IList<UserPower> userPowers)
        {
            new UserPowerListPageHelper(userId).SavePowerList(userPowers);
        }
    }
}
