/*
 * Condition page for the product sales comparison. It requires the GoodsSaleQuery power, then puts
 * the fullname parameter and the isnullflag parameter, converted to int, into Context.
 */
using System;
using System.Web;

using Carpa.Web.Script;
using Narnia;
using Narnia.SystemProfile;
using Narnia.Sale;
using Carpa.Utils;
using Narnia.BaseInfo;


namespace Narnia.Report
{
    [NeedLogin]
    public class ProductsSaleCompareCondition : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            AppUtils.CheckLoginUserPower(UserPowers.GoodsSaleQuery);
            base.Initialize();
            Context["productName"] = pageParams["fullname"];
            // Convert.ToInt32 gives 0 when the parameter is null.
            Context["IsNullFlag"] = Convert.ToInt32(pageParams["isnullflag"]);
        }
    }


}
