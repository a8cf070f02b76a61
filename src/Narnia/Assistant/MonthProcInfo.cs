/*
 * Shows the profile's month-end periods. It first requires the view right on the MonthProcInfo
 * limit, then loads the period list through MonthProcInfoHelper on a DbHelper that is disposed
 * right after the query, and finally tells the page whether the user may print.
 */
using Carpa.Web.Script;
using Narnia.Pages;

namespace Narnia.Assistant
{
    [NeedLogin]
    public class MonthProcInfo : Page
    {
        /// <summary>
        /// 初始页面
        /// </summary>
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.MonthProcInfo, LimitAction.ViewOrExecute);

            base.Initialize();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                MonthProcInfoHelper opHelper = new MonthProcInfoHelper(dbHelper);
                this.Context["list"] = opHelper.QueryMonthProcInfoList();
            }
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.MonthProcInfo, LimitAction.Print);
        }

        
    }
}
