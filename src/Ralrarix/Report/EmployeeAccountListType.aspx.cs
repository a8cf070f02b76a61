using Carpa.Web.Script;
using Ralrarix;
using RalrarixWeb.UI.Controls.ReportGrid;
using Ralrarix.UI.Controls;
namespace Ralrarix.Report
{
    /// <summary>
    /// Employee account list type page; it only runs base initialization behind the login check.
    /// </summary>
    [NeedLogin]
    public class EmployeeAccountListType : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
           
        }
    }
}
