/*
 * Serves a login-only page whose initialization only runs the base page setup.
 */
using Carpa.Web.Script;
using Narnia;
using RalrarixWeb.UI.Controls.ReportGrid;
using Narnia.UI.Controls;
namespace Narnia.Report
{
    [NeedLogin]
    public class EmployeeAccountListType : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
           
        }
    }
}
