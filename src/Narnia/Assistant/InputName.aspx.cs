/*
 * Copies the PageCaption request parameter into the page context as pageCaption, after base setup,
 * for a page that requires login.
 */
using RalrarixWeb.UI;
using RalrarixWeb.UI.Controls;
using Narnia.Report;
using Carpa.Web.Script;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class InputName : Carpa.Web.Script.Page
    {       
        public override void Initialize()
        {
            base.Initialize();
            Context["pageCaption"] = RequestParams["PageCaption"];
                      
        }    

    }//Page;InputName    
}
