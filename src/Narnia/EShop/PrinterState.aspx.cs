/*
 * Code-behind for a page that adds nothing to the base script page; Initialize only runs the base
 * setup.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Narnia.EShop
{
	public class PrinterState : Carpa.Web.Script.Page
	{
		public override void Initialize()
		{
			base.Initialize();
		}
	}
}
