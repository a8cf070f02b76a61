/*
 * Turns page parameters into the query parameters for the order statistics details page. Both
 * dates are normalized to yyyy-MM-dd, the completion flag becomes Int16, and type, typeid and the
 * display name pass through unchanged.
 */
using System;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class OrderStatisticDetailsCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            
            HashObject param = new HashObject();
            
            param.Add("startdate", Convert.ToDateTime(pageParams["startDate"]).ToString("yyyy-MM-dd"));
            param.Add("enddate", Convert.ToDateTime(pageParams["endDate"]).ToString("yyyy-MM-dd"));
            param.Add("isCompleteFlag", Convert.ToInt16(pageParams["isCompleteFlag"]));
            param.Add("type", pageParams["type"]);
            param.Add("typeid", pageParams["typeid"]);
            Context["params"] = param;

            Context["typeName"] = pageParams["fullname"];
        }
    }
}
