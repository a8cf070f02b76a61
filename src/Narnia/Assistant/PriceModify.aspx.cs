/*
 * Reads whether the login user may see cost prices and passes the page that flag plus a mask text:
 * "***" when the right is missing, an empty string otherwise.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class PriceModify : Page
    {

        public override void Initialize()
        {
            base.Initialize();

            string replaceText = string.Empty;
            bool costPriceEnabled = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            if (!costPriceEnabled)
                replaceText = "***";

            Context["costPriceReplaceText"] = replaceText;
            Context["costPriceEnabled"] = costPriceEnabled;
        }
    }
}
