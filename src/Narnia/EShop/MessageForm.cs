/*
 * Declares a page type whose initialization only runs the base page setup and adds no state or
 * behavior of its own.
 */
using System.Web;
using Carpa.Web.Script;
using System.Web.WebPages;
using Top4Net.Api;
using Top4Net.Api.Entity;
using Carpa.Web.Extensions.Script;
using Narnia.EShop;
using Narnia.BaseInfo.Basic;
using Narnia.BaseInfo;

namespace Narnia.EShop
{
	public class MessageForm : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }

       


    }
}
