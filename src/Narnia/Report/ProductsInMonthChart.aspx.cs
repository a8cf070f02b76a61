/*
 * Serves a login-only chart condition page whose initialization only runs the base page setup.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Chart;

namespace Narnia.Report
{
    [NeedLogin]
    public class ProductsInMonthChartViewCondition : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize(); 
        }
    }    
}//Narnia.Report
