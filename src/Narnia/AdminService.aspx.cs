/*
 * Exposes one AJAX web method that returns the current and peak online user counts as a Chinese
 * status string.
 */
using System.Web.Security;
using System.Web.UI;
using Carpa.Web.Ajax;
using Carpa.Web.Common;

namespace Narnia
{
    [WebService]
    public class AdminService : Carpa.Web.Ajax.WebService
    {
        [WebMethod]
        public string GetServerStatus()
        {
            return "在线 " + OnlineUserManager.OnlineUser + "，最高 " + OnlineUserManager.MaxOnlineUser;
        }
    }
}
