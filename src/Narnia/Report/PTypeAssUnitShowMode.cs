/*
 * Pages that need a login: PTypeAssUnitShowMode passes the requested SelectedMode to the view,
 * defaulting to "unitx" when it is missing or empty, while BtypeCond only runs base
 * initialization.
 */
using Carpa.Web.Script;

namespace Narnia.Report
{
	[NeedLogin]
    public class PTypeAssUnitShowMode : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            string mode = Request["SelectedMode"];
            if (string.IsNullOrEmpty(mode))
                mode = "unitx";
            Context["mode"] = mode;
        }
    }

    [NeedLogin]
    public class BtypeCond : Page
    {
        public override void Initialize()
        {
            base.Initialize();
        }
    }
}
