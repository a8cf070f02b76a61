/*
 * For logged-in users, prefills the sales order filter with the last seven days up to today and
 * passes isBtypeEnable through from the request.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    [NeedLogin]
    public class SaleOrderCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            Context["beginDate"] = DateTime.Now.AddDays(-7).ToShortDateString();
            Context["endDate"] = DateTime.Now.ToShortDateString();
            Context["isBtypeEnable"] = Request["isBtypeEnable"];
        }
    }
}
