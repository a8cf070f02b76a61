/*
 * Builds the parameters for a promotion bill detail page from the incoming page parameters.
 * Initialize first checks the view permission and records whether the user may print. It then cuts
 * the start and end dates to whole days and copies the filter ids into a hash for display, using a
 * fixed "all" caption when an id is absent. Finally it creates a pager data source that runs on
 * the same ids, status and dates.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Assistant.Promotion
{
    [NeedLogin]
    public class PromotionBillDetail : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.PromotionBillDetailQuery, LimitAction.ViewOrExecute);

            // The print right is only looked up here, not enforced, and is stored as a flag for
            // the page to use.
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PromotionBillDetailQuery, LimitAction.Print);
            base.Initialize();
            // Date drops the time of day, so a value of 15:30 on a given day becomes midnight of
            // that day; the data source gets these truncated values.
            DateTime startDate = Convert.ToDateTime(pageParams["promoStartDate"]).Date;
            DateTime endDate = Convert.ToDateTime(pageParams["promoEndDate"]).Date;
            var controlParams = new HashObject();
            // The display copy holds the dates as yyyy-MM-dd strings, while the data source below
            // gets DateTime values.
            controlParams.Add("promoStartDate", startDate.ToString("yyyy-MM-dd"));
            controlParams.Add("promoEndDate", endDate.ToString("yyyy-MM-dd"));
            controlParams.Add("promostatus", pageParams["promostatus"]);
            controlParams.Add("bTypeid", pageParams["bTypeid"]);
            controlParams.Add("kTypeid", pageParams["kTypeid"]);
            controlParams.Add("pTypeid", pageParams["pTypeid"]);
            // With no unit id, the label is the fixed "all units" caption and any passed bfullname
            // is ignored; the warehouse and product checks below follow the same rule.
            if (pageParams["bTypeid"] == null)
                controlParams.Add("bfullname", "全部单位");
            else
                controlParams.Add("bfullname", pageParams["bfullname"]);
            if (pageParams["kTypeid"] == null)
                controlParams.Add("kfullname", "全部仓库");
            else
                controlParams.Add("kfullname", pageParams["kfullname"]);
            if (pageParams["pTypeid"] == null)
                controlParams.Add("pfullname", "全部商品");
            else
                controlParams.Add("pfullname", pageParams["pfullname"]);
            this.Context["params"] = controlParams;
            // The cast to int means promostatus must be present and hold an int value.
            this.Context["datasource"] = new PromotionBillDetailPagerSource(AppUtils.ConnectionString,
                                        pageParams["bTypeid"], pageParams["pTypeid"], pageParams["kTypeid"],
                                         (int)pageParams["promostatus"], startDate, endDate);
        }
    }
    /// <summary>
    /// Serializable holder for the same filter fields, plus an ordering string.
    /// </summary>
    [Serializable]
    public class PromotionBillDetailParams
    {
        public object bTypeid;
        public object pTypeid;
        public object kTypeid;
        public int promoStatus;
        public DateTime promoStartDate;
        public DateTime promoEndDate;
        public string orderStr;
    }
}
