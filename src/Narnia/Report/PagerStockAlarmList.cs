/*
 * Lists the profile's stock alarm rules in a pager and lets the page delete a rule or switch it on
 * and off through web methods. StockAlarmPageSouce asks StockAlarmPageHelper for the SELECT clause
 * during preparation. The helper builds display columns for warehouse, state and the upper and
 * lower limits. Both web methods first check that the rule belongs to the current profile. They
 * return an empty string on success and a message text otherwise.
 */
using System;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;

namespace Narnia.Report
{
    /// <summary>
    /// 库存预警列表
    /// </summary>
    public class StockAlarmList : Page
    {
        /// <summary>
        /// 页面初始化方法
        /// </summary>
        public override void Initialize()
        {

            base.Initialize();
            Context["datasource"]=
                    new StockAlarmPageSouce(AppUtils.ConnectionString, new StockAlarmParams());
           
        }

        /// <summary>
        /// 删除规则
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [WebMethod]
        public string DelData(string id)
        {
            using (DbHelper dbHelper = new DbHelper(AppUtils.ConnectionString))
            { 
                try
                {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@id", id);
                    // The lookup is limited to the current profile, so an id from another profile
                    // is reported as missing and is not deleted.
                    if (dbHelper.Select("SELECT id FROM stockalarm WHERE profileid =@profileid AND id=@id").Count == 0)
                    {
                        return "预警规则不存在！";
                    }
                    // The delete itself uses only the id; the profile check above is what confines
                    // it to this profile.
                    dbHelper.Delete("stockalarm", "id", id);
                }
                catch (Exception e)
                {
                    // Database errors are not thrown to the caller; their message becomes the
                    // return value.
                    return e.Message;
                }
                return string.Empty;
            }
        }

        [WebMethod]
        public string StopStart(string id, int flag)
        {
            // hs carries the key and the new enabled value; flag is written as given, and only the
            // value 1 triggers the single-rule check.
            IHashObject hs = new HashObject();
            hs.Add("id", id);
            hs.Add("enabled", flag);

            using (DbHelper dbHelper = new DbHelper(AppUtils.ConnectionString))
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@id", id);
                if (dbHelper.Select("SELECT id FROM stockalarm WHERE profileid =@profileid AND id=@id").Count == 0)
                {
                    return "预警规则不存在！";
                }

                // When enabling, any other enabled rule in the profile blocks the change. Changes
                // made here therefore keep at most one rule on at a time. Disabling is never
                // blocked.
                if (flag == 1)
                {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@id", id);
                    if (dbHelper.Select("SELECT `name` FROM stockalarm WHERE profileid =@profileid AND enabled=1 AND id<>@id").Count > 0)//只能启用一个
                    {
                        return "每次只能启用一个预警规则！";
                    }
                }

                try
                {
                    // Updates the row whose id matches hs["id"], writing its enabled value.
                    dbHelper.Update("stockalarm", "id", hs);
                }
                catch (Exception e)
                {
                    return e.Message;
                }

                return string.Empty;
            }
        }
    }

    /// <summary>
    /// 库存预警查询参数
    /// </summary>
    [Serializable]
    public class StockAlarmParams
    {
    }

    /// <summary>
    /// 库存预警分页数据源
    /// </summary>
    [Serializable]
    public class StockAlarmPageSouce : SqlPagerDataSource<StockAlarmParams>
    {
        public StockAlarmPageSouce(string connectionString, StockAlarmParams param)
            : base(connectionString)
        {
            queryParams = param;
        }

        /// <summary>
        /// Sets the pager's SELECT clause to the SQL text built by the helper.
        /// </summary>
        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            StockAlarmPageHelper helper = new StockAlarmPageHelper(dbHelper);
            pagerParams.SelectClause = helper.GetQueryString(queryParams, pagerParams);
        }
    }

    public class StockAlarmPageHelper
    {
        private DbHelper dbHelper;

        public StockAlarmPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public string GetQueryString(StockAlarmParams queryParams, SqlPagerParams pagerParams)
        {
            // Rule type 0 shows the stored fixed limits A_maxqty and A_minqty. Any other type
            // shows the day count with a label: R_Maxtype or R_mintype 0 means daily average
            // sales, and other values mean total sales. For example, R_MaxDay 7 with R_Maxtype 0
            // gives 7天的日均销量. The left join keeps rules whose warehouse id matches no stock row and
            // labels them 全部仓库. The profile id is appended as a number rather than bound as a
            // parameter.
            string sql = @"
                        SELECT a.id,a.KtypeId,IFNULL(k.fullname,'全部仓库') as kfullname,a.enabled,a.name,a.memo,
                            CASE a.enabled WHEN 1 THEN '启用' ELSE '停用' END AS state,
                            CASE a.Ruletype 
                               WHEN 0
                                THEN cast(a.A_maxqty as char)
                               ELSE 
                                CASE a.R_Maxtype 
                                  WHEN 0 THEN CONCAT(cast(a.R_MaxDay as char),'天的日均销量') 
                                  ELSE CONCAT(cast(a.R_MaxDay as char),'天的总销量') 
                                END 
                                END AS maxqty,
                            CASE a.Ruletype 
                               WHEN 0
                                THEN cast(a.A_minqty as char)
                               ELSE 
                                CASE a.R_mintype 
                                  WHEN 0 THEN CONCAT(cast(a.R_minDay as char),'天的日均销量') 
                                  ELSE CONCAT(cast(a.R_minDay as char),'天的总销量') 
                                END 
                            END AS minqty
                        FROM StockAlarm a 
                        LEFT JOIN stock k ON a.KtypeId=k.id
                        Where a.profileid=" + AppUtils.GetProfileId().ToString();
            return sql;
        }
    }
}
