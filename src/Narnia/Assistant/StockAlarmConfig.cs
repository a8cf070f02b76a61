/*
 * Lists leaf products with their total stock and lets the user set an upper and a lower stock
 * alarm limit for each one. Initialize checks view power, exposes print power and installs the
 * pager data source. SetWarn checks view power again and hands the update to
 * StockAlarmConfigPageHelper. It then patches the cached pager row keyed by ptypeid with the
 * returned object, so the grid shows the new limits without running the query again. The pager
 * query totals goodsstocks quantity per product and shows 0 where no stock row exists.
 */
using System;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Common;
using System.Data;
namespace Narnia.Assistant
{
    [NeedLogin]
    public class StockAlarmConfig : DbPage<PTypeBaseInfoQueryParams>
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.StockAlarmConfig, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockAlarmConfig, LimitAction.Print);
            Context["datasource"] = new StockAlarmConfigPagerSource(this.pageParams);
        }

        [WebMethod]
        public object SetWarn(HashObject warn)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.StockAlarmConfig, LimitAction.View);
            // The helper returns the posted object itself, so the value merged into the cache
            // below holds the submitted warnup, warndown, ptypeid and pagerId.
            object obj = StockAlarmConfigPageHelper.SetWarn(warn);
            
            this.ModifyRowInPagerDataSourceCache(warn["pagerId"].ToString(), "ptypeid", obj as HashObject);
            return obj;
        }
    }
    public class StockAlarmConfigPageHelper
    {
         
        public static object SetWarn(HashObject warn)
        {
            Object up = warn["warnup"];
            Object down = warn["warndown"];
            Object id = warn["ptypeid"];
            using (DbHelper dbHelper = AppUtils.CreateDbHelper ())
            {
                // The profile check and the usage check both run before any parameter is added, so
                // a check that throws leaves the product row unchanged.
                AppUtils.CheckProfileCanModify(dbHelper);
                BaseInfoUseChecker ctl = new BaseInfoUseChecker(dbHelper);

                ctl.PTypeCheckUsed(warn.GetValue<ulong>("ptypeid", 0), "不能设置上下限报警");
                dbHelper.AddParameter ("@warnup",up);
                dbHelper.AddParameter("@warndown", down);
                dbHelper.AddParameter("@ptypeid", id);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // Filtering on profileid as well as id means a ptypeid from another profile
                // matches no rows and changes nothing.
                dbHelper.ExecuteNonQuerySQL("update ptype set warnup=@warnup,warndown=@warndown where id=@ptypeid and profileid=@profileid");
            }
            return warn;
        }

    }

    [Serializable]
   public class  StockAlarmConfigPagerSource : DbPagerDataSource<PTypeBaseInfoQueryParams>
    {
        public StockAlarmConfigPagerSource(PTypeBaseInfoQueryParams pageParams)
            : base(AppUtils.ConnectionString)
        {
            // The same params object is kept, so DoQuery always uses the filters the page was
            // built with.
            this.queryParams = pageParams;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            string queryCondition = PTypeBaseInfoQueryParams.GetQueryCondition (dbHelper, this.queryParams );

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // The innermost select keeps only products with leveal above 0, sonnum 0 and deleted
            // 0, plus the extra condition spliced in as {0}. The left join with group by turns a
            // product with no goodsstocks rows into qty 0 through ifnull. The outer join back to
            // ptype adds the code, name and limits.
            string sql = string.Format(@"select b.usercode,a.id ptypeid,b.fullname, b.warndown, b.warnup, a.qty from
                (
                select a.id,ifnull(sum(b.Qty),0) qty from 
                (select a.id from ptype a where a.leveal>0 and a.sonnum=0 and a.deleted=0 and a.profileid=@profileid {0}) a 
                left join goodsstocks b on a.id=b.ptypeid and b.profileid=@profileid 
                group by a.id
                ) a left join ptype b on a.id = b.id", queryCondition);
            return dbHelper.ExecuteSQL(sql);
        }
    }
}
