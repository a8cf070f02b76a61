/*
 * Serves a login-only stock report that switches on the request's type value. Type "1" checks and
 * reads the consign stock query powers, and any other value uses the commission stock query
 * powers. The context gets a CommissionStockDataSource carrying that type. Its DoQuery hands the
 * parma fields to IniCommissionHelper.QueryInitGoods, and qty, costtotal and taxtotal are summary
 * items.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;

namespace Narnia.Report
{
    [NeedLogin]
    public class CommissionStock : Carpa.Web.Script.Page
    {
        public override void Initialize()
        {
            base.Initialize();
            this.Context["canDetails"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            string type = Request["type"].ToString();
            this.Context["list"] = new CommissionStockDataSource(type);
            this.Context["initype"] = type;

            if (type == "1")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.ConsignStockQuery, LimitAction.View);
                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignStockQuery, LimitAction.Print);
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.CommissionStockQuery, LimitAction.View);
                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionStockQuery, LimitAction.Print);
            }
            // isconsign is true only for type "1". It picks one of the two titles and sets
            // isCommission, so isCommission is true exactly on the consign branch.
            bool isconsign = type == "1";
            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute); 
            this.Context["title"] = isconsign ? "委托库存查询" : "受托库存查询";
            this.Context["isCommission"] = isconsign;
            this.Context["propEnabled"] = AppUtils.PTypePropInfos.GetPropEnabled();
        }

        /// <summary>
        /// Re-runs the detail report view check for client calls. This is separate from the
        /// canDetails flag that was read at page load.
        /// </summary>
        [WebMethod]
        public void CheckUserPower()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }
    }

    #region 分析方式参数
    [Serializable]
    public class parma
    {
        public string btypeid;
        /// <summary>
        /// parid "0" makes the helper start from the ptype root. showtype "0" keeps every row,
        /// while "1" and "2" drop rows by qty.
        /// </summary>
        public string parid ="0";
        public string initype;
        public string showtype = "0";
    }
    #endregion

    #region 分页的数据源定义
    [Serializable]
    public class CommissionStockDataSource : DbPagerDataSource<parma>
    {
        public CommissionStockDataSource(string type)
            : base(AppUtils.ConnectionString)
        {
            this.queryParams.initype = type;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("qty");
            items.Add("costtotal");
            items.Add("taxtotal");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            IniCommissionHelper helper = new IniCommissionHelper(dbHelper);
            return helper.QueryInitGoods(queryParams);
        }
    }
    #endregion //分页的数据源定义
}
