/*
 * Sets up a purchase analysis report page that requires login and view permission. It places two
 * pager sources on the context, one for the analysis and one for purchase history, along with
 * layout heights and the print permission.
 */
using System;
using Carpa.Web;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Assistant;
using Narnia.Core;
using NarniaUtils.Value;

namespace Narnia.Report
{
    [NeedLogin]
    public class BuyerInfoAnalyse : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.BuyerInfoAnalyse, LimitAction.View);
            //采购信息分析
            Context["datasource"] = new BuyerInfoReportPagerSource(AppUtils.ConnectionString,
                new BuyerInfoReportQueryParams());
            //历史采购
            Context["saleHistory"] = new BuyerHistoryPagerSource(AppUtils.ConnectionString,
                new BuyerHistoryQueryParams());

            // Two grids share the client height minus 190. Example: a height of 555 gives 365, so
            // each grid gets 182 and the comment area gets 277 - 185 = 92. The comment area is
            // clamped to at least 1.
            int clientHeight = Context.GetClientHeight(555);
            int gridHeight = clientHeight - 190;
            Context["gridHeight"] = (gridHeight/2);
            Context["gridHistoryHeight"] = gridHeight/2;
            int commentHeight = (clientHeight/2) - 185;
            Context["commentHeight"] = commentHeight < 0 ? 1 : commentHeight;

            Context["canPrint"] = UserLimitPower.GetLoginUserPower(
                LimitName.BuyerInfoAnalyse, LimitAction.Print);
        }
    }

    [Serializable]
    public class BuyerInfoReportQueryParams
    {
        public string sortClause;
        public string condition = string.Empty;
        public DateTime enddate = DateTime.Now;
        /// <summary>
        /// The default range runs from the first day of the current month at midnight to the moment
        /// the object is created.
        /// </summary>
        public DateTime startdate = DateTime.Parse(string.Format("{0}-{1}-1 00:00:00",
            DateTime.Today.Year, DateTime.Today.Month));
    }
}
