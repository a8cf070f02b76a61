/*
 * Page that puts the product name and subname into the page context.
 */
using Carpa.Web.Script;

namespace Narnia.Other.NavigatorNewUser
{
	public class NavigatorDoInit : Page
	{
		public override void Initialize()
		{
			base.Initialize();
			Context["ProductName"] = ProductController.GetProductName();
			Context["ProductSubName"] = ProductController.GetProductSubName();
		}
	}
}
