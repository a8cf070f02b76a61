/*
 * Query-condition page for the sale profit detail report. Initialize presets the begin and end
 * dates, either from saved system data when the auto-save flag is on, or to the last seven days.
 * saveStatus stores the page's choice through the same DateSysDataHelper. JudgeStockIsForbid
 * reports whether stock access is restricted for the user.
 */
namespace Narnia.Report
{
    using System;
    using Carpa.Web.Script;
    using Carpa.Web.Ajax;
    using Narnia.BaseInfo;
    using Narnia.Assistant;

    /// <summary>
    /// 销售利润明细表查询页面类
    /// </summary>
    [NeedLogin]
    public class ProductsSaleCostCondition : Page
    {

        #region override
        public override void Initialize()
        {
            base.Initialize();

            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {

                DateSysDataHelper sysDataObj = new DateSysDataHelper(dbHelper);
                // The stored flag decides where the default dates come from, and it is also passed
                // to the page.
                Context["checked"] = sysDataObj.ifAutoSaveDate();

                //创建一个哈系对象
                IHashObject systemData = new HashObject();

                if ((bool)Context["checked"])
                {
                    // Uses the saved begin and end dates, parsed and reformatted as short dates.
                    Context["begin"] = (DateTime.Parse(sysDataObj.getBeginDate())).ToShortDateString();
                    Context["end"] = (DateTime.Parse(sysDataObj.getEndDate())).ToShortDateString();
                }
                else
                {
                    // The default range is seven days ending today, because today minus 6 is the
                    // first day.
                    Context["begin"] = (DateTime.Now).AddDays(-6).ToShortDateString();
                    Context["end"] = (DateTime.Now).ToShortDateString();
                }
            }
        }
        #endregion
        //保存“只保留当前日期”是否被选中的状态值

        [WebMethod]
        public void saveStatus(HashObject hashValue)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DateSysDataHelper sysDataObj = new DateSysDataHelper(dbHelper);
                // Passes the page's values straight to DateSysDataHelper.saveStatus.
                sysDataObj.saveStatus(hashValue);
            }
        }

        [WebMethod]
        public bool JudgeStockIsForbid()
        {
            // True when the stock type has a forbidden limit for the current user.
            return new BaseInfoLimitPower().HaveLimitForbidden(BaseInfoType.Stock);
        }
    }
}
