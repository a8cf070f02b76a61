/*
 * Page that passes today's date, at midnight, to the template as "today" after base setup.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.IniPeriod
{
    public class IniOverDate : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["today"] = DateTime.Today;
        }
    }
}
