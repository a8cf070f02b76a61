/*
 * Declares a page class marked NeedLogin whose initialization only runs the base page setup.
 */
using Carpa.Web.Script;
namespace Narnia.EShop
{
    [NeedLogin]
    public class TaoBaoItemSelector : Carpa.Web.Script.Page
    {

        public override void Initialize()
        {
            base.Initialize();


        }

    }
}
