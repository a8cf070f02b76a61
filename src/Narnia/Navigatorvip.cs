/*
 * Sets layout values for a navigator page and answers permission checks from client script.
 * Initialize derives a vertical blank height from the clientHeight context value and sets fixed
 * width and style. CheckPower maps a fixed set of permission keys to the login user's powers or
 * admin status and returns false for any other key.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia
{
    public class Navigatorvip: Page
    {
        public override void Initialize()
        {
            base.Initialize();

            // A missing clientHeight converts to 0. Above 460, the blank is half of the height
            // minus 566 in integer division, e.g. 700 gives 67 stored as an int; otherwise it is
            // the string "0".
            int clientHeight = Convert.ToInt32(Context["clientHeight"]);
            if (clientHeight > 460)
                Context["blankHeight"] = (clientHeight - 566) / 2;
            else
                Context["blankHeight"] = "0";
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                Context["width"] = "100%";
                Context["mainstyle"] = "Movecenter";
            }
        }

        /// <summary>
        /// The type string must match a case exactly, including the power_ prefix and letter case,
        /// or the answer is false.
        /// </summary>
        [WebMethod]
        public bool CheckPower(string type)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                switch (type)
                {
                    case "power_InputBill":
                        return AppUtils.GetLoginUserPower(UserPowers.InputBill);
                    case "power_StockState":
                        return AppUtils.GetLoginUserPower(UserPowers.StockState);
                    case "isAdmin":
                        // isAdmin is the only key that checks admin status instead of a UserPowers
                        // entry.
                        return AppUtils.LoginUserIsAdmin();
                    case "power_GoodsBuyQuery":
                        return AppUtils.GetLoginUserPower(UserPowers.GoodsBuyQuery);
                    case "power_BTypeAnalyse":
                        return AppUtils.GetLoginUserPower(UserPowers.BTypeAnalyse);
                    case "power_BusinessStatQuery":
                        return AppUtils.GetLoginUserPower(UserPowers.BusinessStatQuery);
                    case "power_GoodsSaleQuery":
                        return AppUtils.GetLoginUserPower(UserPowers.GoodsSaleQuery);
                    case "power_GoodsStockWarm":
                        return AppUtils.GetLoginUserPower(UserPowers.GoodsStockWarm);
                    case "power_AutoCheckStockQty":
                        return AppUtils.GetLoginUserPower(UserPowers.AutoCheckStockQty);
                    case "power_AccountQuery_Money":
                        return AppUtils.GetLoginUserPower(UserPowers.AccountQuery_Money);
                    case "power_AccountReceivableQuery":
                        return AppUtils.GetLoginUserPower(UserPowers.AccountReceivableQuery);
                    case "power_AccountQuery_Fee":
                        return AppUtils.GetLoginUserPower(UserPowers.AccountQuery_Fee);
                    case "power_AccountQuery_OtherIncome":
                        return AppUtils.GetLoginUserPower(UserPowers.AccountQuery_OtherIncome);
                    case "power_AccountReport":
                        return AppUtils.GetLoginUserPower(UserPowers.AccountReport);
                    default:
                        return false;
                }
            }
        }
    }
}
