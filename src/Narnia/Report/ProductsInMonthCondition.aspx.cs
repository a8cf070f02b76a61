/*
 * Condition page that needs the GoodsBuyQuery power before the base page initializes.
 */
using Carpa.Web.Script;
using Narnia.Bill;
namespace Narnia.Report
{
	public class ProductsInMonthCondition : Page
	{
		public override void Initialize()
		{
            AppUtils.CheckLoginUserPower(UserPowers.GoodsBuyQuery);
			base.Initialize();
        }
    }
}
