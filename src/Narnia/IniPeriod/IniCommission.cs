/*
 * Opening-balance page for consignment goods, serving two modes chosen by the type request value.
 * A type of "1" uses the IniConsign limits and the taxtotal price column; any other value uses the
 * IniCommission limits and the tax column. The page checks view rights for the chosen limit, sets
 * the print, modify and cost-price flags, and binds a paged IniCommissionDataSource filtered by
 * the same type.
 */
using System;
using Carpa.Web.Script;
using Carpa.Controls;
using Carpa.Web.Ajax;
using Narnia.Pages;

namespace Narnia.IniPeriod
{
    [NeedLogin]
    public class IniCommission : Page
    {

        public override void Initialize()
        {
            base.Initialize();
            // Request["type"] must be present; a missing value makes ToString throw before any
            // permission check runs.
            string initype = Request["type"].ToString();

            Context["list"] = new IniCommissionDataSource(initype);

            Context["initype"] = initype;
            Context["priceField"] = initype == "1" ? "taxtotal" : "tax";

            if (initype == "1")
            {
                //检查管理权限,只有有管理权限的人才能进入期初初始化
                UserLimitPower.CheckLoginUserPower(LimitName.IniConsign, LimitAction.ViewOrExecute);

                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.IniConsign, LimitAction.Print);
                // Editing is allowed only while opening-period setup is not finished (Iniover is
                // false) and the user holds modify rights.
                Context["canmodify"] = !AppUtils.Iniover() && UserLimitPower.GetLoginUserPower(LimitName.IniConsign, LimitAction.ModifyOrDelete);
                Context["priceTitle"] = "金额";
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.IniCommission, LimitAction.ViewOrExecute);

                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.IniCommission, LimitAction.Print);
                Context["canmodify"] = !AppUtils.Iniover() && UserLimitPower.GetLoginUserPower(LimitName.IniCommission, LimitAction.ModifyOrDelete);
                Context["priceTitle"] = "受托单价";
            }
            Context["lookprice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute); //是否有查看成本价权限

            Context["title"] = initype == "1" ? "期初委托商品" : "期初受托商品";
        }

        /// <summary>
        /// 检查是否有成本价权限
        /// </summary>
        [WebMethod]
        public void checkLookCostPrice()
        {
            if (!UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute))
                throw new Exception("无权限执行此操作！");
        }
    }
}
