/*
 * Builds per-employee sales and purchase statistics for a date range. It first creates one zeroed
 * row per employee matching the optional name and code filters, plus an extra id "0" row when only
 * that row's own name or no filter is given. It then runs separate grouped queries (sales, account
 * categories, rebates, purchases, unpaid purchases and unpaid sales) and copies each result into
 * the row whose id equals etypeid. Later steps read columns set by earlier ones: currentprofit
 * needs profit, otherincome and fee, and salenopaytotal needs bFreight and discount. The finished
 * table goes through AppUtils.FormatCostPrice and is sorted by orderstr.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using System.Web;
using Carpa;
using System.Web.Mail;

namespace Narnia.Report
{
    public class EmployeeSaleStatisticsHelper
    {
        private DbHelper dbHelper;
        public EmployeeSaleStatisticsHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }
        public DataTable Query(EmployeeSaleParams queryParams)
        {
            string sql = "";
            DataRow row;

            // Every amount column is decimal and starts at 0, so an employee with no matching data
            // shows zeros rather than DBNull.
            DataTable table = new DataTable();
            table.Columns.Add("id");
            table.Columns.Add("usercode");
            table.Columns.Add("fullname");
            table.Columns.Add("income", typeof(Decimal));
            table.Columns.Add("cost", typeof(Decimal));
            table.Columns.Add("profit", typeof(Decimal));
            table.Columns.Add("otherincome", typeof(Decimal));
            table.Columns.Add("fee", typeof(Decimal));
            table.Columns.Add("backtotal", typeof(Decimal));
            table.Columns.Add("currentprofit", typeof(Decimal));
            table.Columns.Add("buytotal", typeof(Decimal));
            table.Columns.Add("buynopaytotal", typeof(Decimal));
            table.Columns.Add("salegain", typeof(Decimal));
            table.Columns.Add("salenopaytotal", typeof(Decimal));
            table.Columns.Add("discount", typeof(Decimal));
            table.Columns.Add("bFreight", typeof(Decimal));

            sql = " select id,fullname,usercode from employee where deleted=0 and sonnum=0 and typeid<>'00000' and profileid = " + AppUtils.GetProfileId();
            // The name and code filters use LIKE with AppUtils.GetLikeStr; an empty string skips
            // that filter.
            if (queryParams.fullname != "")
            {
                sql += " and fullname like @fullname";
                dbHelper.AddParameter("@fullname", AppUtils.GetLikeStr(queryParams.fullname));
            }

            if (queryParams.usercode != "")
            {
                sql += " and usercode like @usercode";
                dbHelper.AddParameter("@usercode", AppUtils.GetLikeStr(queryParams.usercode));
            }
            DataTable dt_employee = dbHelper.ExecuteSQL(sql);

            for (int i = 0; i <= dt_employee.Rows.Count - 1; i++)
            {
                // Rows are appended in dt_employee order, so index i addresses the same employee
                // in both tables.
                table.Rows.Add();
                row = dt_employee.Rows[i];
                table.Rows[i]["id"] = row["id"].ToString();
                table.Rows[i]["fullname"] = row["fullname"].ToString();
                table.Rows[i]["usercode"] = row["usercode"].ToString();
                table.Rows[i]["income"] = 0M;
                table.Rows[i]["cost"] = 0M;
                table.Rows[i]["profit"] = 0M;
                table.Rows[i]["otherincome"] = 0M;
                table.Rows[i]["fee"] = 0M;
                table.Rows[i]["backtotal"] = 0M;
                table.Rows[i]["currentprofit"] = 0M;
                table.Rows[i]["buytotal"] = 0M;
                table.Rows[i]["buynopaytotal"] = 0M;
                table.Rows[i]["salegain"] = 0M;
                table.Rows[i]["salenopaytotal"] = 0M;
                table.Rows[i]["discount"] = 0M;
                table.Rows[i]["bFreight"] = 0M;


            }

            //其它
            if ((queryParams.fullname == "" || queryParams.fullname == "其它") && queryParams.usercode == "")
            {
                // The extra row sits at index dt_employee.Rows.Count, right after the last
                // employee (index 5 when five employees were found). Its id "0" collects amounts
                // whose etypeid is 0.
                table.Rows.Add();
                table.Rows[dt_employee.Rows.Count]["id"] = "0";
                table.Rows[dt_employee.Rows.Count]["fullname"] = "其它";
                table.Rows[dt_employee.Rows.Count]["usercode"] = "";
                table.Rows[dt_employee.Rows.Count]["income"] = 0M;
                table.Rows[dt_employee.Rows.Count]["cost"] = 0M;
                table.Rows[dt_employee.Rows.Count]["profit"] = 0M;
                table.Rows[dt_employee.Rows.Count]["otherincome"] = 0M;
                table.Rows[dt_employee.Rows.Count]["fee"] = 0M;
                table.Rows[dt_employee.Rows.Count]["backtotal"] = 0M;
                table.Rows[dt_employee.Rows.Count]["currentprofit"] = 0M;
                table.Rows[dt_employee.Rows.Count]["buytotal"] = 0M;
                table.Rows[dt_employee.Rows.Count]["buynopaytotal"] = 0M;
                table.Rows[dt_employee.Rows.Count]["salegain"] = 0M;
                table.Rows[dt_employee.Rows.Count]["salenopaytotal"] = 0M;
                table.Rows[dt_employee.Rows.Count]["discount"] = 0M;
                table.Rows[dt_employee.Rows.Count]["bFreight"] = 0M;
            }


            // Each sum is negated in SQL, so a stored sum of -1200 is reported as 1200.
            sql = " select etypeid,-sum(total) total,-sum(tptotal) pretotal, -sum(costtotal) costtotal  from dlysale where date between @begin and @end and profileid = @profileid "
                + " group by etypeid";

            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dt_sale = dbHelper.ExecuteSQL(sql);

            // Matching is a nested scan comparing ids as strings; an employee with no sales keeps
            // its zeros.
            for (int i = 0; i < table.Rows.Count; i++)
            {
                for (int j = 0; j <= dt_sale.Rows.Count - 1; j++)
                {
                    row = dt_sale.Rows[j];
                    if (table.Rows[i]["id"].ToString() == row["etypeid"].ToString())
                    {
                        decimal total;
                        decimal cost;
                        decimal pretotal;
                        total = decimal.Parse(row["total"].ToString());
                        cost = decimal.Parse(row["costtotal"].ToString());
                        pretotal = decimal.Parse(row["pretotal"].ToString());

                        table.Rows[i]["income"] = total;
                        table.Rows[i]["cost"] = cost;
                        // profit uses the negated tptotal sum rather than income, e.g. pretotal
                        // 1000 and cost 700 give 300.
                        table.Rows[i]["profit"] = pretotal - cost;

                    }
                }
            }

            #region 统计账务类别
            ulong profileId = AppUtils.GetProfileId();

            dbHelper.AddParameter("@profileid", profileId);
            // Each of the four lookups gathers atype ids into a comma-terminated list for the IN
            // clauses below.
            IHashObjectList list1 = dbHelper.Select("SELECT id FROM atype WHERE profileid=@profileid and typeId LIKE '0000300003%'");//其它收入
            StringBuilder atypes = new StringBuilder();
            foreach (HashObject item in list1)
            {
                atypes.Append(item.GetValue<string>("id") + ",");
            }
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList list2 = dbHelper.Select("SELECT id FROM atype WHERE profileid=@profileid and typeId LIKE '0000400003%'");//【收款】手续费支出
            StringBuilder atypes2 = new StringBuilder();
            foreach (HashObject item in list2)
            {
                atypes2.Append(item.GetValue<string>("id") + ",");
            }
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList list3 = dbHelper.Select(@"SELECT id FROM atype WHERE 
                    profileid=@profileid and typeId = '000040000300005'");//【收款】优惠支出
            StringBuilder atypes3 = new StringBuilder();
            foreach (HashObject item in list3)
            {
                atypes3.Append(item.GetValue<string>("id") + ",");
            }
            // With no matching account, 0 is used so that this IN list is not empty.
            if (list3.Count < 1)
            {
                atypes3.Append("0,");
            }
            dbHelper.AddParameter("@profileid", profileId);
            IHashObjectList list4 = dbHelper.Select(@"SELECT id FROM atype WHERE 
                    profileid=@profileid and typeId = '000030000300004'");//【付款】运费收入
            StringBuilder atypes4 = new StringBuilder();
            foreach (HashObject item in list4)
            {
                atypes4.Append(item.GetValue<string>("id") + ",");
            }
            if (list4.Count < 1)
            {
                atypes4.Append("0,");
            }
            // discount and bFreight count only rows with usedtype 0, while income and fee take
            // every usedtype.
            sql = @"SELECT a.etypeid,sum(if(a.atypeid in ({0}),a.total,0)) income,
                    sum(if(a.atypeid in ({1}),a.total,0)) fee,
                    sum(if(a.atypeid in ({2}) and a.usedtype = 0,a.total,0)) discount,
                    sum(if(a.atypeid in ({3}) and a.usedtype = 0,a.total,0)) bFreight
                    FROM dlya a WHERE a.profileid=@profileid and a.date BETWEEN @begin AND @end AND a.atypeid IN ({4}) group by a.etypeid";
            // Lists {0} to {3} drop their trailing comma. {4} concatenates all four lists and
            // trims only the final comma, e.g. "5," + "7," + "0," + "9," gives "5,7,0,9".
            sql = string.Format(sql, atypes.ToString().TrimEnd(','), atypes2.ToString().TrimEnd(','), atypes3.ToString().TrimEnd(','),
                atypes4.ToString().TrimEnd(','), atypes.ToString() + atypes2.ToString() + atypes3.ToString() + atypes4.ToString().TrimEnd(','));
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            dbHelper.AddParameter("@profileid", profileId);
            DataTable dtIncomeFee = dbHelper.ExecuteSQL(sql);
            for (int i = 0; i < table.Rows.Count; i++)
            {
                for (int j = 0; j <= dtIncomeFee.Rows.Count - 1; j++)
                {
                    row = dtIncomeFee.Rows[j];
                    if (table.Rows[i]["id"].ToString() == row["etypeid"].ToString())
                    {
                        // Only these four columns are set; employees without matching account rows
                        // keep 0.
                        table.Rows[i]["otherincome"] = row["income"];
                        table.Rows[i]["fee"] = row["fee"];
                        table.Rows[i]["discount"] = row["discount"];
                        table.Rows[i]["bFreight"] = row["bFreight"];
                    }
                }
            }
            #endregion



            //返利
            sql = "select d.etypeid,sum(d.total) total  from dlya d,atype a where d.atypeid = a.id and vchtype in (11, 45, 4, 89, 26, 142)  and (a.typeid like '0000100004%' or a.typeid like '0000100003%') " +//返利，清算政策
                 " and (d.usedtype = 0 or vchtype = 4)  and d.date between @begin and @end and d.profileid = @profileid and a.profileid=@profileid group by etypeid";
            // Counts usedtype 0 rows, or any row of vchtype 4, on accounts carrying the two bank
            // prefixes.
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable dtrebate = dbHelper.ExecuteSQL(sql);

            for (int i = 0; i < table.Rows.Count; i++)
            {
                for (int j = 0; j <= dtrebate.Rows.Count - 1; j++)
                {
                    row = dtrebate.Rows[j];
                    if (table.Rows[i]["id"].ToString() == row["etypeid"].ToString())
                    {
                        table.Rows[i]["backtotal"] = row["total"];
                    }
                }
                // Computed for every row, matched or not, and backtotal does not enter it. For
                // example, profit 300 + otherincome 50 - fee 20 = 330.
                table.Rows[i]["currentprofit"] = decimal.Parse(table.Rows[i]["profit"].ToString()) + decimal.Parse(table.Rows[i]["otherincome"].ToString()) - decimal.Parse(table.Rows[i]["fee"].ToString());
            }

            //采购
            sql = @"select etypeid,sum(total) total  from ( select etypeid,sum(total) total
                from dlybuy where date between @begin and @end and profileid = @profileid and ktypeid>1000
                group by etypeid
                
                union 
                 
              select etypeid,-sum(total) total
                from dlybuy where date between @begin and @end and profileid = @profileid and ktypeid=3
                group by etypeid
               ) k group by etypeid
             ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            // Purchases with ktypeid above 1000 count positive and those with ktypeid 3 negative;
            // the outer group sums both per employee, e.g. 2000 and 300 give 1700.
            DataTable dtbuy = dbHelper.ExecuteSQL(sql);

            for (int i = 0; i < table.Rows.Count; i++)
            {
                for (int j = 0; j < dtbuy.Rows.Count; j++)
                {
                    row = dtbuy.Rows[j];
                    if (table.Rows[i]["id"].ToString() == row["etypeid"].ToString())
                    {
                        table.Rows[i]["buytotal"] = row["total"];
                    }
                }
            }



            // Per employee, sums usedtype 0 amounts on the account with typeid 0000200001 for
            // those purchase voucher types, flipping the sign when dlyndx.ktypeid is 3.
            sql = @" select sum(if(dlyndx.ktypeid=3,-dlya.total,dlya.total)) total,dlyndx.etypeid 
                        from dlyndx 
                        left join dlya on dlyndx.vchcode = dlya.vchcode 
                        where dlyndx.date between @begin and @end  and dlyndx.profileid=@profileid and dlya.atypeid=@atypeid 
                        and dlya.profileid=@profileid  and dlya.usedtype=0  and dlyndx.VchType in(6,28,34,143) 
                        and (dlyndx.ktypeid>1000  or dlyndx.ktypeid=3)
                        group by dlyndx.etypeid   ";
            dbHelper.AddParameter("@atypeid", AppUtils.GetATypeId(dbHelper, "0000200001"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            // dtbuy is reused to hold this result.
            dtbuy.Clear(); dtbuy = dbHelper.ExecuteSQL(sql);
            string gatheringSql = @"
                SELECT SUM(IF(dlya.vchtype=28,(dlya.total),-dlya.total)) total,dlya.etypeid FROM 
                ( 
                    select dlyndx.* from dlyndx where profileid=@profileid and  date between @begin and @end and
                    vchcode in (
                                select gatheringVchcode from gatheringdly 
                         where  profileid=@profileid and type=2 and vchcode!=gatheringVchcode  )
                ) n 
                LEFT JOIN dlya ON n.vchcode=dlya.vchcode
                 WHERE dlya.atypeid IN ({0}) and dlya.usedtype = 1 GROUP BY dlya.etypeid";
            // Sums type-2 gathering vouchers (rows with vchcode equal to gatheringVchcode
            // excluded) on the bank-prefixed accounts with usedtype 1. vchtype 28 keeps its sign
            // and every other type is negated.
            sql = string.Format(gatheringSql, AppUtils.GetATypeIds(dbHelper, "0000100003", "0000100004"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            DataTable dtcash = dbHelper.ExecuteSQL(sql);
            for (int i = 0; i < table.Rows.Count; i++)
            {
                // The filter matches etypeid as text. Only a single match is used; with none or
                // several, the column keeps its previous value.
                DataRow[] rows = dtcash.Select(string.Format("etypeid='{0}'", table.Rows[i]["id"].ToString()));
                if (rows.Length == 1)
                {
                    table.Rows[i]["buynopaytotal"] = -Convert.ToDecimal(rows[0]["total"]);
                }
            }
            for (int i = 0; i < table.Rows.Count; i++)
            {
                DataRow[] rows = dtbuy.Select(string.Format("etypeid='{0}'", table.Rows[i]["id"].ToString()));
                if (rows.Length == 1)
                {
                    // buynopaytotal is the negated gathering total plus the account total, e.g.
                    // gathering 400 and account 1500 give -400 + 1500 = 1100.
                    table.Rows[i]["buynopaytotal"] = Convert.ToDecimal(table.Rows[i]["buynopaytotal"]) + Convert.ToDecimal(rows[0]["total"]);
                }
            }
            // Same pattern for sales: usedtype 0 amounts on the account with typeid 0000100005 for
            // those sales voucher types.
            sql = @"select sum(dlya.total) total,dlyndx.etypeid 
                        from dlyndx 
                        left join dlya on dlyndx.vchcode = dlya.vchcode 
                        where dlyndx.date between @begin and @end  and dlyndx.profileid=@profileid and dlya.atypeid=@atypeid 
                        and dlya.profileid=@profileid and dlya.usedtype = 0  and dlyndx.VchType in(11,26,45,142)
                        group by dlyndx.etypeid";
            dbHelper.AddParameter("@atypeid", AppUtils.GetATypeId(dbHelper, "0000100005"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            dtbuy.Clear(); dtbuy = dbHelper.ExecuteSQL(sql);
            gatheringSql = @"
                SELECT SUM(dlya.total) total,n.etypeid FROM 
                ( 
                     select dlyndx.* from dlyndx where profileid=@profileid and  (date between @begin and @end) and
                     vchcode in (
                     select gatheringVchcode from gatheringdly 
                     where  profileid=@profileid and type=1 and vchcode!=gatheringVchcode )                
                ) n 
                LEFT JOIN dlya ON n.vchcode=dlya.vchcode
                 WHERE dlya.atypeid IN ({0}) and dlya.usedtype = 1 GROUP BY n.etypeid
                ";
            // Type-1 gathering vouchers on the bank-prefixed accounts, grouped by the voucher's
            // own etypeid.
            sql = string.Format(gatheringSql, AppUtils.GetATypeIds(dbHelper, "0000100003", "0000100004"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.beginDate.ToShortDateString());
            dbHelper.AddParameter("@end", queryParams.endDate.ToShortDateString());
            dtcash = dbHelper.ExecuteSQL(sql);
            for (int i = 0; i < table.Rows.Count; i++)
            {
                DataRow[] rows = dtcash.Select(string.Format("etypeid='{0}'", table.Rows[i]["id"].ToString()));
                if (rows.Length == 1)
                {
                    table.Rows[i]["salenopaytotal"] = -Convert.ToDecimal(rows[0]["total"]);
                }
            }
            for (int i = 0; i < table.Rows.Count; i++)
            {
                DataRow[] rows = dtbuy.Select(string.Format("etypeid='{0}'", table.Rows[i]["id"].ToString()));
                if (rows.Length == 1)
                {
                    // bFreight and discount are applied only when an account row exists. For
                    // example, receipts 200, account 900, freight 30 and discount 10 give -200 +
                    // 900 + 30 - 10 = 720.
                    table.Rows[i]["salenopaytotal"] = Convert.ToDecimal(table.Rows[i]["salenopaytotal"]) +
                        Convert.ToDecimal(rows[0]["total"]) + Convert.ToDecimal(table.Rows[i]["bFreight"])
                        - Convert.ToDecimal(table.Rows[i]["discount"]);
                }
            }
            // The three cost-related columns are passed by name, and the returned table is the one
            // that is sorted and returned.
            DataTable result = AppUtils.FormatCostPrice(table, "cost", "profit", "currentprofit");
            // Only DefaultView is sorted; the underlying rows stay in employee order.
            result.DefaultView.Sort = queryParams.orderstr;
            return result;
        }
    }
}
