/*
 * Month picker page. Its data source is the closed periods stored in monthproc for the current
 * profile, plus one fixed row with period 0 labelled as the current month.
 */
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Data;

namespace Narnia.Report
{
    public class MonthChoose : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["datasource"] = GetBalanceMonths(); 
        }

        /// <summary>
        /// 获取已经月结的月份
        /// </summary>
        /// <returns></returns>
        private DataTable GetBalanceMonths()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // UNION appends the period-0 row and also drops duplicate rows. The DbHelper is
                // disposed when the using block ends.
                string sql = @"
                    SELECT * FROM
                    (    
	                    SELECT 
		                    period,MONTHNAME 
	                    FROM 
		                    `monthproc` 
	                    WHERE 
		                    `profileid` = @profileId  
	                    ORDER BY period 
                    ) t
                    UNION
                    SELECT 0 AS period, '本月' AS 'monthname' FROM DUAL
                ";
                dbHelper.AddParameter("@profileId", AppUtils.GetProfileId()); 
                return dbHelper.ExecuteSQL(sql);
            }
        }
    }
}
