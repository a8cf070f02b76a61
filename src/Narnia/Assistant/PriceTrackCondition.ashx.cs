/*
 * Serves the page for price tracking conditions, which requires login and adds no setup of its
 * own.
 */
using System.Data.SqlClient;

using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Utility;

namespace Narnia.Assistant
{
    /// <summary>
    /// Summary description for PriceTrackCondition
    /// </summary>
    [NeedLogin()]
    public class PriceTrackCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
