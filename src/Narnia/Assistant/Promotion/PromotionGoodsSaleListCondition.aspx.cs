/*
 * Copies the pfullname page parameter into Context as productName for this login-only promotion
 * condition page.
 */
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant.Promotion
{
    [NeedLogin]
    public class PromotionGoodsSaleListCondition:Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["productName"] = pageParams["pfullname"];
        }
    }
}
