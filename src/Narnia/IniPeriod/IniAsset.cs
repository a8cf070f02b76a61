/*
 * Opening-balance asset and debt report page. Initialize checks the view permission, records the
 * print permission and puts a pager data source into the context. The source's DoQuery builds an
 * IniAssetPageHelper on the pager's DbHelper. The helper first runs the CalculateAtype steps, then
 * selects account rows whose totals are rolled up from their leaf accounts.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.BaseInfo;
using Narnia;
using System.Data;
using System.Data.SqlClient;

namespace Narnia.IniPeriod
{
    [NeedLogin]
    public class IniAsset : Page
    {
        public override void Initialize()
        {
            // This check runs before base.Initialize and before any context value is set.
            UserLimitPower.CheckLoginUserPower(LimitName.IniAssetsDebtReport, LimitAction.ViewOrExecute);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.IniAssetsDebtReport, LimitAction.Print);
            Context["datasource"] = new IniAssetPagerSource(AppUtils.ConnectionString);
            base.Initialize();
        }
    }

    [Serializable]
    public class IniAssetPagerSource : DbPagerDataSource<int>
    {
        public IniAssetPagerSource(string connectionString) : base(connectionString) { }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            IniAssetPageHelper pageHelper = new IniAssetPageHelper(dbHelper);
            return pageHelper.IniAssetQuery();
        }
    }

    public class IniAssetPageHelper
    {
        private DbHelper dbHelper;

        public IniAssetPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public DataTable IniAssetQuery()
        {
            // CalByIni and then updateProfit run before the select below, which reads
            // atype.total00.
            CalculateAtype ca = new CalculateAtype(dbHelper);
            ca.CalByIni();
            ca.updateProfit();
           
            //查询条件
            string typeSql = "typeid like '00001%' or typeId like '00002%' or typeId like '00005%'";

            // Each account under the 00001, 00002 or 00005 branches is paired with every undeleted
            // leaf whose typeid starts with its own, and total00 is summed over those leaves; a
            // leaf matches itself. The name is indented 5 spaces per level below the first, e.g.
            // leveal 3 gives 10 spaces.
            string selectSql =
                " Select a.id,a.typeId, a.usercode, CONCAT(SPACE(a.leveal*5-5),a.fullname) fullname, a.leveal, a.sonnum,sum(b.total00) as total00 " +
                    "From " +
                        " (Select * From Atype Where deleted<>1 and profileid = @profileid and (" + typeSql + ")) a, " +
                        "(Select typeid,total00 From atype Where deleted<>1 and sonnum=0 and profileid =@profileid ) b " +
                "Where b.typeid like CONCAT(a.typeid,'%') and a.profileid =@profileid" +
                " group by a.typeId, a.usercode, a.fullname, a.leveal, a.sonnum";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dt = dbHelper.ExecuteSQL(selectSql);

            return dt;
        }
    }
}
