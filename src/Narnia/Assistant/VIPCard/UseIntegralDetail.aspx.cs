/// 使用积分明细
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Web.Services;

namespace Narnia.Assistant.VIPCard {
    [NeedLogin]
    public class UseIntegralDetail : Page {
        public override void Initialize() {
            UserLimitPower.CheckLoginUserPower(LimitName.VIPIntegralManage, LimitAction.ViewOrExecute);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPIntegralManage, LimitAction.Print);
            base.Initialize();
            // The card id is passed along unchanged as an object; the card number goes into the
            // context for display and takes no part in the query.
            object cardid = Request["cardid"];
            Context["cardno"] = Request["cardno"];
            Context["datasource"] = new UseIntegralDetailPagerSource(AppUtils.ConnectionString, cardid);
        }
    }

    #region 参数实体类
    [Serializable]
    public class UseIntegralDetailParams {
        public object cardid;
        public string orderStr;
    }
    #endregion

    #region 数据源
    [Serializable]
    public class UseIntegralDetailPagerSource : DbPagerDataSource<UseIntegralDetailParams> {
        public UseIntegralDetailPagerSource(string connectionString, object cardid) : base(connectionString) {
            queryParams = new UseIntegralDetailParams();
            queryParams.cardid = cardid;
        }

        /// <summary>
        /// Adds a total over the dealintegral column to the pager's summary row.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items) {
            items.Add("dealintegral");
        }

        /// <summary>
        /// Runs on each page request; the pager's current sort clause is stored on the params just
        /// before the helper builds its SQL, so the chosen ordering reaches the query.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper) {
            UseIntegralDetailHelper helper = new UseIntegralDetailHelper(dbHelper);
            queryParams.orderStr = GetOrderClause();
            return helper.DoQuery(queryParams);
        }

    }
    #endregion

    #region 使用积分明细帮助类
    public class UseIntegralDetailHelper {
        DbHelper dbHelper;
        public UseIntegralDetailHelper(DbHelper dbHelper) {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Returns the integral deals of one card within the current profile, each with the name of
        /// the employee who entered it; the LEFT JOIN keeps deals whose employee is not found,
        /// leaving FullName null.
        /// </summary>
        internal DataTable DoQuery(UseIntegralDetailParams queryparam) {
            string sql = @"SELECT  a.DealIntegral, a.DealDate, e.FullName, a.DealWhat 
                               FROM T_DealIntegral a LEFT JOIN Employee e ON a.InputNO = e.id and e.profileid=@profileid
                               WHERE a.CardID = @CardID and a.profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", queryparam.cardid);
            return dbHelper.ExecuteSQL(sql + queryparam.orderStr);
        }
    }
    #endregion
}
