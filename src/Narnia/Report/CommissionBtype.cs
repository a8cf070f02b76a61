/*
 * Prepares the consignment partner query page. The request's "type" value decides which permission
 * is checked for viewing and printing, and which title is shown. That same type string is passed
 * to a CommissionBtypeDataSource placed in Context, along with detail-report and cost-price
 * visibility flags.
 */
#region

using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

#endregion

namespace Narnia.Report
{
    /// <summary>
    /// 委托客户和受托供货商
    /// </summary>
    [NeedLogin]
    public class CommissionBtype : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["canDetails"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            // Only the exact string "1" selects the ConsignBTypeQuery rights and its title. Any
            // other value, including "0", falls through to CommissionBTypeQuery.
            string Type = base.Request["type"].ToString();
            if (Type == "1")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.ConsignBTypeQuery, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignBTypeQuery, LimitAction.Print);
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.CommissionBTypeQuery, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionBTypeQuery, LimitAction.Print);
            }

            Context["initype"] = Type;
            Context["title"] = Type == "1" ? "委托客户查询" : "受托供货商查询";
            // The data source later uses this type string as @type when summing commission rows.
            Context["list"] = new CommissionBtypeDataSource(Type);
            // This is an empty string when the user may see cost price and the mask "***"
            // otherwise. lookCostPrice holds the same check as a boolean.
            Context["strCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute) ? "" : "***";//权限控制成本
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
        }

        #region "检查权限"

        /// <summary>
        /// 检查明细报表查看权限
        /// </summary>
        [WebMethod]
        public void CheckUserPower()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            return;
        }
        #endregion

    }
}
