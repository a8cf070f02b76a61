/*
 * Page whose initialization only runs the base Page initialization.
 */
using Carpa.Web.Script;

namespace Narnia.EShop2
{
	public class AuditOrderErrors: Page
	{
		public override void Initialize ()
		{
			base.Initialize ();
		}
	}
}
