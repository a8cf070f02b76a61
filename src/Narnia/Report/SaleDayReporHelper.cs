/*
 * Produces the day report for one date: one row per non-draft voucher, with collection, payment,
 * expense, sales, cost and gain figures. GetAtypeIds first gathers two comma-joined account id
 * lists. Query combines these with optional unit, employee, warehouse and shop filters in one SQL
 * statement. It then drops rows where all five amounts are zero and sets the view's sort order.
 */
namespace Narnia.Report
{
    using Carpa.Web.Script;
    using System.Data;
    using System.Text;
    public class SaleDayReporHelper
    {
        private DbHelper dbHelper;

        public SaleDayReporHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// pk 1 collects leaf accounts under 0000100003 or 0000100004 into the bank list, and pk 2
        /// collects leaf accounts under 0000400003 into the money list. For example, ids 7 and 9
        /// build ",7,9" and end as "7,9".
        /// </summary>
        public IHashObject GetAtypeIds(ulong profileid)
        {
            IHashObject hashCondition = new HashObject();
            StringBuilder bank = new StringBuilder();
            StringBuilder money = new StringBuilder();
            string sql = @"select 1 as pk ,id from atype where profileid=@profileid and (typeid like '0000100003%' or typeid like '0000100004%') and sonnum=0
                              union all
                              select 2 as pk,id from atype where profileid=@profileid and typeid like '0000400003%' and sonnum=0";
            dbHelper.AddParameter("@profileid", profileid);
            DataTable dt = dbHelper.ExecuteSQL(sql);
            foreach (DataRow dr in dt.Rows)
            {
                if (System.Convert.ToInt16(dr["pk"]) == 1)
                    bank.Append("," + dr["id"].ToString());
                if (System.Convert.ToInt16(dr["pk"]) == 2)
                    money.Append("," + dr["id"].ToString());
            }
            // Drops the leading comma; an empty group has none and becomes NULL, which matches no
            // account.
            bank = bank.Length > 0 ? bank.Remove(0, 1) : bank.Append("NULL");
            money = money.Length > 0 ? money.Remove(0, 1) : money.Append("NULL");
            // The values are stored as StringBuilder objects, which Query turns into text with
            // ToString.
            hashCondition["bankcondition"] = bank;
            hashCondition["moneycondition"] = money;
            return hashCondition;
        }

        /// <summary>
        /// 年月日报表查询
        /// </summary>
        public DataTable Query(SaleDayReportQueryParams queryParams)
        {
            IHashObject hasht = GetAtypeIds(AppUtils.GetProfileId());
            string condition = string.Empty;
            string generalCondition = string.Empty;
            // Each supplied filter adds an id subquery to condition. That same text is appended to
            // the dlyndx, dlya and dlySale subqueries, so all three are filtered alike.
            if (queryParams.bTypeId != null)
            {
                dbHelper.AddParameter("@btypeid", AppUtils.GetLeftLikeStr(queryParams.bTypeId.ToString()));
                condition += " and btypeid in ( select id from btype where profileid=@profileid and typeid like @btypeid)  ";
            }
            if (queryParams.eTypeId != null)
            {
                dbHelper.AddParameter("@etypeid", AppUtils.GetLeftLikeStr(queryParams.eTypeId.ToString()));
                condition += " and etypeid in ( select id from employee where profileid=@profileid and typeid like @etypeid) ";
            }
            if (queryParams.kTypeId != null)
            {
                dbHelper.AddParameter("@ktypeid", AppUtils.GetLeftLikeStr(queryParams.kTypeId.ToString()));
                condition += " and ktypeid in ( select id from stock where profileid=@profileid and typeid like @ktypeid) ";
            }
            // The shop filter goes only into generalCondition, which is added to the dlySale
            // subquery alone.
            if (queryParams.eshopid != null)
            {
                dbHelper.AddParameter("@eshopid", queryParams.eshopid);
                generalCondition += " and eshopid in ( select id from eshop where profileid=@profileid and id=@eshopid) ";
            }
            condition += " and profileid=@profileid ";
            // The date is passed as its short date string and compared with date in all three
            // subqueries.
            dbHelper.AddParameter("@date", queryParams.date.Date.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // {0} takes the bank list and {1} the money list. FKTotal and HKTotal sum bank-account
            // entries for two different sets of VchType, and FYTotal sums money-account entries.
            // XS and CB come from the negated dlySale sums, and FKTotal is negated again for
            // display. GainTotal is XS minus CB: for example, XS 200 and CB 150 give 50 and a
            // GainRate of 25. IFNULL turns a missing join or NULL result into 0.
            string sql = string.Format(@"SELECT distinct a.vchcode, a.number ,round(IFNULL(HKTotal, 0),4) AS HKTotal,round( IFNULL(XSTotal, 0),4) 
                              AS XSTotal, round(IFNULL(CBTotal, 0),4) AS CBTotal, round(IFNULL(FYTotal, 0),4) AS FYTotal, 
                              round(IFNULL(-FKTotal, 0),4) AS FKTotal,round(IFNULL(XSTotal-CBTotal, 0),4) AS GainTotal,round(IFNULL((XSTotal-CBTotal)/XSTotal*100, 0),2) AS GainRate  
                              FROM 
                               (select
		                        d.VchCode,
		                        d.Number
	                              from dlyndx d
	                              where 
		                          d.draft = 0 
		                          and d.date =@date  and d.redold =0" + condition + @") a
                              left JOIN 
                              ( 
                              SELECT VchCode,
                              IFNULL(SUM(case when da.atypeid in({0}) AND da.VchType IN (34, 6, 66, 73, 28,143)
                              then da.total else 0 end), 0) AS FKTotal,
				              IFNULL(SUM(case when da.atypeid in ({1}) 
                              then da.total else 0 end), 0) AS FYTotal	,
				              IFNULL(SUM(case when da.atypeid in ({0}) AND da.VchType IN (11, 45, 4, 89, 26,142)
                              then da.total else 0 end), 0) AS HKTotal 
                              FROM dlya da 
                              WHERE date=@date 
                              and vchtype in (34, 6, 66, 73, 28,143, 11, 45, 4, 89, 26, 142, 35, 36) and atypeid in ({0},{1}) " + condition + "GROUP BY  VchCode) FK ON a.VchCode = FK.VchCode " +
                          @"
                              LEFT OUTER JOIN
                              (SELECT  VchCode, - SUM(IFNULL(da.CostTotal, 0)) AS CBTotal, 
                              - SUM(IFNULL(da.tpTotal,0)) AS XSTotal
                              FROM dlySale da 
                              WHERE da.VchType IN (11, 45, 89, 26,142,143) and date =@date " + condition + generalCondition + @"GROUP BY  VchCode) CB ON a.VchCode = CB.VchCode ",
                         hasht["bankcondition"].ToString(), hasht["moneycondition"].ToString());
            DataTable dt = dbHelper.ExecuteSQL(sql);
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // A voucher that matched the date but has no amount in any of the five columns is
                // dropped.
                if (System.Convert.ToDouble(dt.Rows[i]["HKTotal"]) == 0 &&
                    System.Convert.ToDouble(dt.Rows[i]["XSTotal"]) == 0 &&
                    System.Convert.ToDouble(dt.Rows[i]["CBTotal"]) == 0 &&
                    System.Convert.ToDouble(dt.Rows[i]["FYTotal"]) == 0 &&
                    System.Convert.ToDouble(dt.Rows[i]["FKTotal"]) == 0)
                {
                    dt.Rows.RemoveAt(i);
                    // Stepping back keeps i on the row that RemoveAt shifted into this slot, so
                    // consecutive zero rows are each checked.
                    i--;
                }
            }
            dt = AppUtils.FormatCostPrice(dt, "cbtotal", "gaintotal", "gainrate");
            // Only DefaultView is sorted; the rows of dt stay in query order.
            dt.DefaultView.Sort = queryParams.orderClause;
            return dt;
        }
    }
}
