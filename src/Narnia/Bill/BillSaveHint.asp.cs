/*
 * Reads the Draft query value as a boolean, false when it is absent, and passes it to the page as
 * draft.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Bill
{
    [NeedLogin]
    public class BillSaveHint : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            bool draft=Convert.ToBoolean(base.Request.QueryString["Draft"]);

            base.Context["draft"] = draft;
        }
       
    }
}
