/*
 * Serves the VIP card points page. Initialize checks the view permission, publishes the modify,
 * print and detail-report permission flags, and gives the grid a pager source whose DoQuery builds
 * a per-card points table through VIPIntegralManageHelper. The GetDetail web method only checks
 * that a card has at least one points exchange record, and throws when it has none. Each helper
 * works on the caller's DbHelper and adds the profile parameter itself, so every query is limited
 * to the current profile.
 */
using System;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Carpa.Data.Orm;
using Carpa.Utils;
using Carpa.Data.Objects;
using Carpa.Logging;
using Narnia.Common;

namespace Narnia.Assistant.VIPCard
{
    // 积分管理
    [NeedLogin]
    public class VIPIntegralManage : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.VIPIntegralManage, LimitAction.ViewOrExecute);
            Context["ModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.VIPIntegralManage, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.VIPIntegralManage, LimitAction.Print);
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            base.Initialize();
            // The pager source gets only the connection string; DoQuery later receives a DbHelper
            // and the sort clause for each query it runs.
            Context["datasource"] = new VIPIntegralManagePagerSource(AppUtils.ConnectionString);
        }

        /// <summary>
        /// 获取积分管理详情
        /// </summary>
        [WebMethod]
        public void GetDetail(ulong cardid)
        {
            // GetDetail returns nothing, so the caller learns the outcome only from whether an
            // exception is raised; the DbHelper is disposed when the check ends.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                VIPIntegralManageHelper VIPIM_Helper = new VIPIntegralManageHelper(dbHelper);
                VIPIM_Helper.GetDetail(cardid);
            }
        }
    }

    [Serializable]
    public class VIPIntegralManagePagerSource : DbPagerDataSource
    {
        public VIPIntegralManagePagerSource(string connectionString)
            : base(connectionString)
        { }
        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            VIPIntegralManageHelper VIPIM_Helper = new VIPIntegralManageHelper(dbHelper);
            // The order clause from the pager is appended unchanged after the WHERE condition, so
            // it must be a complete ORDER BY fragment or empty.
            string orderStr = GetOrderClause();
            return VIPIM_Helper.DoQuery(orderStr);
        }

    }

    public class VIPIntegralManageHelper
    {
        private DbHelper dbHelper;

        public VIPIntegralManageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 查詢
        /// </summary>
        public DataTable DoQuery(string orderStr)
        {
            // Points come in whole units: the balance is floored, divided by PerTotal, multiplied
            // by IntegralQTY and floored again. With PerTotal 100 and IntegralQTY 2, NowTotal
            // 300.5 gives floor(300)/100*2 = 6, and -300.5 gives -6 because negatives are computed
            // on the absolute value. notusedqty subtracts UsedIntegral from that figure, and qty00
            // applies the rule to IniTotal without the sign branch. The inner join keeps only card
            // types with Integral = 1; the left join keeps cards that have no matching btype.
            string sql = @"SELECT a.CardID,c.cardtypeid, a.CardNo, a.HolderName, a.HolderID, a.HolderTel, a.NowTotal, b.FullName AS BFullName,
	                          c.CardTypeName, c.IntegralAworke,  a.UsedIntegral,
	                           (CASE c.integral WHEN 1 THEN( CASE WHEN a.nowtotal>0 
                                THEN FLOOR( FLOOR(a.NowTotal) / c.PerTotal * c.IntegralQTY)
                                ELSE -FLOOR( FLOOR(-a.NowTotal) / c.PerTotal * c.IntegralQTY) END ) ELSE 0 END) AS nowqty,
	                           floor( floor(a.IniTotal) / c.PerTotal * c.IntegralQTY) as qty00,
                              (CASE c.integral WHEN 1 THEN( CASE WHEN a.nowtotal>0 
                               THEN FLOOR( FLOOR(a.NowTotal) / c.PerTotal * c.IntegralQTY)
                                ELSE -FLOOR( FLOOR(-a.NowTotal) / c.PerTotal * c.IntegralQTY) END ) ELSE 0 END) -UsedIntegral as notusedqty
                               FROM VIPCards a 
                               left JOIN (select * from btype where profileid=@profileid) b ON a.BtypeID = b.id
                               inner JOIN (select * from VIPCardTypes where profileid=@profileid and Integral = 1) c ON a.CardTypeID = c.CardTypeID
                               WHERE a.profileid=@profileid ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.ExecuteSQL(sql + orderStr);
        }

        /// <summary>
        /// 查看兑换记录
        /// </summary>
        public void GetDetail(ulong cardid)
        {
            // Selects a constant, so the only thing that matters is whether any exchange record
            // exists for this card in the profile.
            string sql = "select 1 from t_dealintegral where profileid=@profileid and cardid=@cardid";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@cardid", cardid);
            IHashObject result = dbHelper.SelectFirstRow(sql);

            if (result == null)
                throw new Exception("数据库中没有符合要求的数据！");

        }
    }
}
