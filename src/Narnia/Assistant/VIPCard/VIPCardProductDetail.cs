/*
 * Builds a login-only page that shows the purchases of one product on one VIP card over a date
 * range, and defines a serializable holder for those query parameters. Initialize checks the view
 * right and records the print right, then copies begin, end and fullname from the request into the
 * page context. It passes card, product and both dates to a pager data source.
 */
using System;
using System.Web;
using Carpa;
using Carpa.Utility;
using Carpa.Web.Script;

namespace Narnia.Assistant.VIPCard
{
    #region 生成页面
    [NeedLogin()]
    public class VIPCardProductDetail : Page
    {
        public override void Initialize()
        {
            // The view right is checked before the base setup runs and before any request value is
            // read.
            UserLimitPower.CheckLoginUserPower(LimitName.VIPCardConsumeAnalyse, LimitAction.ViewOrExecute);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPCardConsumeAnalyse, LimitAction.Print);

            base.Initialize();

            Context["startTime"] = pageParams["begin"];
            Context["endTime"] = pageParams["end"];
            Context["fullname"] = pageParams["fullname"];

            // The pager receives the raw request values; begin and end are the same values that
            // are exposed as startTime and endTime.
            Context["datasource"] = new VIPCardProductDetailPagerSource(AppUtils.ConnectionString, pageParams["cardid"], pageParams["ptypeid"], pageParams["begin"],
                pageParams["end"]);
        }
    }
    #endregion

    #region 查询参数
    /// <summary>
    /// Every field except orderStr is typed object, so request values can be stored without
    /// converting them.
    /// </summary>
    [Serializable]
    public class VIPCardProductDetailParam
    {
        /// <summary>
        /// 会员卡
        /// </summary>
        public object cardid;
        /// <summary>
        /// 产品
        /// </summary>
        public object ptypeid;

        /// <summary>
        /// 起始日期
        /// </summary>
        public object begindate;

        /// <summary>
        /// 结束日期
        /// </summary>
        public object enddate;
        /// <summary>
        /// 排序：1 数量降序 2 金额降序 3 次数降序
        /// </summary>
        public string orderStr;
    }
    #endregion
}
