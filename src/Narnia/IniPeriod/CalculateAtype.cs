/*
 * Writes opening balances for the current profile's accounting items from initialization data.
 * CalByIni sums initial stock value, lend and borrow totals, receivables and payables of business
 * units, and two commission totals, and writes them into seven fixed account rows. It then
 * recomputes one balancing account from accounts under two prefixes. updateProfit does the same
 * prefix-based balancing for a second pair of prefixes into another account, using the total
 * column instead of total00.
 */
using System;
using System.Data;
using System.Web;

using Carpa.Web.Script;
using Narnia.Assistant;

namespace Narnia.IniPeriod
{
    /// <summary>
    /// 用于计算初使化会计项目余额
    /// </summary>
    public class CalculateAtype
    {
        /// <summary>
        /// Supplied by the caller; this class never opens, commits or disposes it, so any
        /// transaction belongs to the caller.
        /// </summary>
        private DbHelper dbHelper;

        public CalculateAtype(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 根据初始化的条件得到各个会计项目的值
        /// </summary>
        public void CalByIni()
        {
            DataTable dt;

            //计算商品-现金
            decimal totalCash = 0;

            #region 计算商品 库存的商品数量乘库存的商品库存金额
            // The WHERE filter on s.profileid drops products with no stock row, so the LEFT JOIN
            // behaves like an inner join; ifnull keeps the sum at 0 when nothing matches.
            string sql = @"SELECT ifnull(SUM(total),0) total FROM (
                SELECT s.Total FROM ptype p
                LEFT JOIN inigoodsstocks s ON p.id=s.ptypeid
                WHERE p.profileid=@profileid AND s.profileid=@profileid AND p.deleted=0
                ) a";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            totalCash = decimal.Parse(dbHelper.ExecuteFirstRowSQL(sql)["total"].ToString());
            #endregion

            #region 计算初使化时的对外借款 的金额
            sql = "select sum(total) total00 from lendborrow00\r\n                                     where profileid = @profileid and ktypeid = 9999999998";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dt = dbHelper.ExecuteSQL(sql);

            decimal lendInitialTotal = 0;
            // SUM over no rows yields NULL, which ToString turns into an empty string, so the
            // total stays 0 instead of reaching decimal.Parse.
            if (dt.Rows.Count > 0 && !dt.Rows[0]["total00"].ToString().Equals(""))
                lendInitialTotal = decimal.Parse(dt.Rows[0]["total00"].ToString());
            #endregion

            #region 计算初使化时的借款 的金额
            sql = "select sum(total) total00 from lendborrow00\r\n                                     where profileid = @profileid and ktypeid = 9999999999";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dt = dbHelper.ExecuteSQL(sql);

            decimal borrowInitialTotal = 0;
            if (dt.Rows.Count > 0 && !dt.Rows[0]["total00"].ToString().Equals(""))
                borrowInitialTotal = decimal.Parse(dt.Rows[0]["total00"].ToString());
            #endregion

            #region 计算初使化时的往来单位的金额
            // ifnull makes both sums 0 on an empty result, so the two decimal.Parse calls below
            // never see DBNull.
            sql = "select ifnull(sum(aptotal00),0) aptotal00,ifnull(sum(artotal00),0) artotal00  from btype\r\n                                  where profileid=@profileid and deleted = 0 and sonnum=0";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataRow dr = dbHelper.ExecuteFirstRowSQL(sql);

            //应收
            decimal initialAr = decimal.Parse(dr["artotal00"].ToString());

            //应付
            decimal initialAp = decimal.Parse(dr["aptotal00"].ToString());
            #endregion

            #region 与省拥金上缴和开拓费用有关
            //取的值为，税额总和
            sql = "select ifnull(sum(taxtotal), 0) total00 from inicommission where profileid=@profileid and type=5";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Type 5 rows contribute their tax totals and type 1 rows their cost totals, each read
            // as a single scalar.
            decimal taxtotal = Convert.ToDecimal(dbHelper.ExecuteScalerSQL(sql));

            //取的值为，费用总和
            sql = "select ifnull(sum(costtotal), 0) total00 from inicommission where profileid=@profileid and type=1";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            decimal costtotal = Convert.ToDecimal(dbHelper.ExecuteScalerSQL(sql));

            #endregion

			sql = @"update atype set total00 = {0}
                     where typeid = '0000100001' and profileid={7};
                       update atype set total00 = {1}
                     where typeid = '0000200002' and profileid={7};
                       update atype set total00 = {2}
                     where typeid = '0000100006' and profileid={7};
                       update atype set total00 = {3}
                     where typeid = '0000200001' and profileid={7};
                       update atype set total00 = {4}
                     where typeid = '0000100005' and profileid={7};
                       update atype set total00 = {5}
                     where typeid = '0000200003' and profileid={7};
                       update atype set total00 = {6}
                     where typeid = '0000100008' and profileid={7};";
			// Placeholders follow argument order, so {3} receives payables and {4} receivables
			// even though receivables is computed first; {7} is the profile id in every statement.
			sql = string.Format(sql, 
				totalCash, lendInitialTotal, borrowInitialTotal, initialAp, initialAr, taxtotal, costtotal, AppUtils.GetProfileId());
			dbHelper.ExecuteNonQuerySQL(sql);

			// Must run after the batch above so the seven new balances are included. Undeleted
			// rows with sonnum=0 under prefix 00001 add and under 00002 subtract: 500 and 300
			// under 00001 and 200 under 00002 give 600 in 0000500001.
			sql = "update atype a," + 
			"(select sum(case when typeid like '00001%' then total00 " + 
			"                  when typeid like '00002%' then -total00 else 0 end) " + 
			"       total00 from atype where (typeid like '00001%' or typeId like '00002%') and deleted=0 and sonnum=0 and profileid=" + AppUtils.GetProfileId() + ") b " + 
			"  set a.total00 = b.total00 " + 
			"  where typeid = '0000500001' and profileid =" +  AppUtils.GetProfileId();
			dbHelper.ExecuteNonQuerySQL(sql);
        }

        /// <summary>
        /// 根据初使化会计项目余额求得损益的余额
        /// </summary>
        public void updateProfit()
        {
			// Same balancing as the end of CalByIni but on the total column: 00003 rows of 1000
			// and a 00004 row of 400 leave 600 in 0000500002; it reads whatever totals atype holds
			// when called.
			string sql = 
				"update atype a," +
				"(select sum(case when typeid like '00003%' then total " + 
				"                  when typeid like '00004%' then -total else 0 end) " +
				"       total from atype where (typeid like '00003%' or typeId like '00004%') and deleted=0 and sonnum=0 and profileid=" + AppUtils.GetProfileId() + ") b " + 
				"  set a.total = b.total " +
				"  where typeid = '0000500002' and profileid =" +  AppUtils.GetProfileId();
			dbHelper.ExecuteNonQuerySQL(sql);
        }
    }
}
