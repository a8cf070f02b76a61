/*
 * Loads a given user's permission list into the page context for display and saves edited
 * permissions through an Ajax-callable method; each path builds its own UserPowerListPageHelper
 * for the user id.
 */
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Narnia.Business;
using Narnia.Util;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.BaseInfo
{
    /// <summary>
    /// 用户的权限列表
    /// </summary>
    [NeedLogin]
    public class UserPowerList : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            this.Context["userid"] = this.Request.Params["userid"];
            // Both the userid and fullname request parameters are required here, since a missing
            // one makes ToString throw.
            string userId = this.Context["userid"].ToString();
            this.Context["pagecaption"] = string.Format("用户【{0}】的权限设置", this.Request.Params["fullname"].ToString());
            this.Context["datasource"] = new UserPowerListPageHelper(userId).GetPowerList();
        }

        [WebMethod]
        public void SavePowerList(string userId, IList<UserPower> userPowers)
        {
            // Uses the userId passed by the caller, not the one stored in the request context.
            new UserPowerListPageHelper(userId).SavePowerList(userPowers);
        }
    }
}
