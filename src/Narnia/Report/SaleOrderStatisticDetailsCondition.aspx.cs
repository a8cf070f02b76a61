/*
 * Copies the caller's start and end dates, completion flag, type and typeid from the page
 * parameters into one params object for the client, and passes the full name separately as
 * typeName.
 */
using System;
using System.Web;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class SaleOrderStatisticDetailsCondition : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            AppUtils.CheckLoginUserPower(UserPowers.GoodsBuyQuery);
            base.Initialize();
            IHashObject hashValue = new HashObject();
            // Dates are normalized to yyyy-MM-dd. An empty value converts to DateTime.MinValue
            // rather than failing.
            hashValue.Add("startdate", Convert.ToDateTime(pageParams["startDate"]).ToString("yyyy-MM-dd"));
            hashValue.Add("enddate", Convert.ToDateTime(pageParams["endDate"]).ToString("yyyy-MM-dd"));
            // A missing isCompleteFlag converts to 0.
            hashValue.Add("isCompleteFlag", Convert.ToInt16(pageParams["isCompleteFlag"]));
            // Unlike the dates and the flag, type and typeid are passed through unchanged, with no
            // conversion.
            hashValue.Add("type", pageParams["type"]);
            hashValue.Add("typeid", pageParams["typeid"]);
            Context["params"] = hashValue;

            Context["typeName"] = pageParams["fullname"];
          
        }
    }
}
