using System.Web;
using System.Web.SessionState;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Data.Sql;
using Narnia.Common;

namespace Narnia.EShop
{
    /// <summary>
    /// Only logged-in users reach this page, and it adds nothing beyond the base page setup.
    /// </summary>
    [NeedLogin]
    public class ErrList : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
