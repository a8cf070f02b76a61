/*
 * Serves a login-only back-order analysis page. Initialize checks the user's view permission for
 * LimitName.BackOrderAnalysis, sets a default date range, and then InitPage fills the context with
 * grid and chart sizes, the list from GetETypeList and empty chart data sources. The two web
 * methods each open a database helper, hand the request to BackOrderAnalysisHelper and dispose the
 * connection as the result is returned.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    /// <summary>
    /// BackOrderAnalysis的摘要说明。
    /// </summary>
    [NeedLogin]
    public class BackOrderAnalysis : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            //权限检测。
            UserLimitPower.CheckLoginUserPower(LimitName.BackOrderAnalysis, LimitAction.View);

            //初始化界面中的控件数据。。
            Context["startdate"] = DateTime.Now.Date.AddDays(-7).ToString("yyyy-MM-dd");
            // Both dates use yyyy-MM-dd with the time part dropped, so the default range starts
            // seven days before today and ends today.
            Context["enddate"] = DateTime.Now.Date.ToString("yyyy-MM-dd");
            this.InitPage();
        }
        public void InitPage()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BackOrderAnalysisHelper helper = new BackOrderAnalysisHelper(dbHelper);
                // If GetClientHeight returns 555 and GetClientWidth returns 984, gridheight is 555
                // / 2 - 40 = 237 and width is (984 - 100) / 2 - 70 = 372, both by integer
                // division.
                int clientHeight = Context.GetClientHeight(555);
                Context["gridheight"] = clientHeight / 2 - 40;
                int clientWidth = Context.GetClientWidth(984);
                Context["width"] = (clientWidth - 100) / 2 - 70;
                Context["etypelist"] = helper.GetETypeList();
                Context["maxrowcount"] = 0;
                Context["chartdatasource"] = new BackOrderChartDatasource();
                Context["piedatasource"] = new BackOrderChartPieDatasource();
            }
        }

        /// <summary>
        /// 获取缺货订单记录表
        /// </summary>
        /// <returns></returns>
        [WebMethod]
        public IHashObjectList GetEShopOrderBackLog(IHashObject Parameter)
        {
            // The helper is built and its list returned inside the using block, so the connection
            // is disposed even when GetLog throws.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BackOrderAnalysisHelper helper = new BackOrderAnalysisHelper(dbHelper);
                IHashObjectList table = helper.GetLog(Parameter);
                return table;
            }
        }

        [WebMethod]
        public IHashObjectList GetReasonETypeCount(int reason, ulong[] id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BackOrderAnalysisHelper helper = new BackOrderAnalysisHelper(dbHelper);
                return helper.GetReasonETypeCount(reason, id);
            }
        }
    }
    /// <summary>
    /// 记录vchcodes，backType和reason
    /// </summary>
    [Serializable()]
    public class vchcode
    {
        public ulong[] vchcodes;
        public int backType; //取消原因 1.缺货 2.店员席位少
        public int reason;  //0：直接取消 1：缺货删除 2：其他
    }
}
