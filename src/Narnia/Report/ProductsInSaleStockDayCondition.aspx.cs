/*
 * Login-only condition page whose form starts with today as both start and end date, filter 0 and
 * cbdate true. It also offers a web method that tells the page whether the login user is forbidden
 * to use warehouse base information.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.BaseInfo;
namespace Narnia.Report
{
    [NeedLoginAttribute]
    public class ProductsInSaleStockDayCondition : Page
    {
        public override void Initialize()
        {
            base.Initialize();
                var dataSource = new HashObject();
                dataSource.Add("startdate", DateTime.Today);
                dataSource.Add("enddate", DateTime.Today);
                dataSource.Add("filter", 0);
                dataSource.Add("cbdate", true);
                Context["params"] = dataSource;
        }

        /// <summary>
        /// 检查用户操作是否被禁用
        /// </summary>
        /// <returns>被禁用true，否则false</returns>
        [WebMethod]
        public bool JudgeStockIsForbid()
        {
            // True when the user's base-info limits forbid the Stock type.
            return new BaseInfoLimitPower().HaveLimitForbidden(Narnia.BaseInfo.BaseInfoType.Stock);
        }
        
    }
}
