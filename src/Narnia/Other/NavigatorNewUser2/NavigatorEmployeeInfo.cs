/*
 * Declares a page whose initialization only calls the base setup, with no fields, data or ajax
 * methods of its own.
 */
using System.Web;
using Carpa.Web.Script;
using System.Web.WebPages;
using Top4Net.Api;
using Top4Net.Api.Entity;
using Carpa.Web.Extensions.Script;
using Narnia.EShop;

namespace Narnia.Other.NavigatorNewUser2
{
	public class NavigatorEmployeeInfo : Page
    {
        public override void Initialize()
        {
            base.Initialize();

        }

    }
}
