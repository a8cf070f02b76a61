/*
 * A page whose initialization only runs the base page setup, adding nothing of its own.
 */
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Script;
using System.Net.Mail;
using Top4Net;
using Narnia;
namespace Narnia.EShop
{
    public class TaobaoLoginGateway : Page
    {
        private const string invalidMsg = "非法访问！";
        public override void Initialize()
        {
            base.Initialize();
        }
    }  
}
