/*
 * Builds a two-sided balance sheet. It first rewrites the stored total of account 0000500002 from
 * the income and expense accounts. It then reads the 00001, 00002 and 00005 account trees with
 * each account's rolled-up total. Finally it lays those accounts out side by side: 00001 accounts
 * in the left column and all others in the right, each side filled from the top independently.
 */
namespace Narnia.Report
{
    using Carpa.Web.Script;
    using System.Data;

    /// <summary>
    /// 资产负债辅助类
    /// </summary>
    public class BalanceSheetPageHelper
    {
        DbHelper dbHelper;

        public BalanceSheetPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable BalanceSheetQuery()
        {
            // Runs before the read, so the 0000500002 row, which falls under the 00005 prefix,
            // carries a current total in the sheet.
            updateProfit();
            string typeids="typeid like '00001%' or typeId like '00002%' or typeid like '00005%'";
            // Each account in a is paired with every leaf in b whose typeid starts with a's
            // typeid, so a parent totals all its descendant leaves and a leaf totals only itself.
            // Names are indented five spaces per level below level 1, and ordering by typeid keeps
            // each parent above its children.
            string sql = " Select a.id,a.typeId,a.sonnum, a.usercode, CONCAT(SPACE(a.leveal*5-5),a.fullname) fullname, a.leveal, a.sonnum,round(sum(b.total),2) as total From  (Select * From Atype Where deleted<>1 and profileid=@profileid  and (" + typeids + ")) a, (Select typeid,total From atype Where deleted<>1 and sonnum=0 and profileid =@profileid) b Where b.typeid like CONCAT(a.typeid,'%') and a.profileid =@profileid group by a.typeId, a.usercode, a.fullname, a.leveal, a.sonnum order by a.typeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId()); 
            DataTable atypeTable = dbHelper.ExecuteSQL(sql);

            DataTable dtBalanceSheet = new DataTable();
            // The zc columns hold the 00001 side and the fz columns hold the 00002 and 00005 side;
            // the *totals columns repeat only leaf amounts.
            dtBalanceSheet.Columns.Add("zcfullname");
            dtBalanceSheet.Columns.Add("zctotal");
            dtBalanceSheet.Columns.Add("fzfullname");
            dtBalanceSheet.Columns.Add("fztotal");
            dtBalanceSheet.Columns.Add("zctotals");
            dtBalanceSheet.Columns.Add("fztotals");

            DataRow dr;
            int i = 0;
            int j = 0;
            for (int n = 0; n <= atypeTable.Rows.Count - 1; n++)
            {
                // i and j are separate row indexes for the two sides, so a new row is appended
                // whenever either side's next index has no row yet.
                if (dtBalanceSheet.Rows.Count <= i||dtBalanceSheet.Rows.Count<=j)
                {
                    dtBalanceSheet.Rows.Add(new object[4]);
                }
                dr = atypeTable.Rows[n];

                // The query only returns typeids with one of the three five-character prefixes, so
                // Substring(0, 5) always has enough characters.
                if (dr["typeid"].ToString().Substring(0, 5) == "00001")
                {
                    dtBalanceSheet.Rows[i]["zcfullname"] = dr["fullname"].ToString();
                    dtBalanceSheet.Rows[i]["zctotal"] = dr["total"].ToString();
                    // A parent stores "0" here so that summing zctotals counts each leaf once. For
                    // example, leaves of 30 and 70 under a parent of 100 add up to 100, not 200.
                    if (int.Parse(dr["sonnum"].ToString()) == 0)
                    {
                        dtBalanceSheet.Rows[i]["zctotals"] = dr["total"].ToString();
                    }
                    else
                    {
                        dtBalanceSheet.Rows[i]["zctotals"] = "0";
                    }

                    i++;
                }
                else
                {
                    // Every row that is not 00001 comes from 00002 or 00005 and lands in the right
                    // column at its own index j.
                    dtBalanceSheet.Rows[j]["fzfullname"] = dr["fullname"].ToString();
                    dtBalanceSheet.Rows[j]["fztotal"] = dr["total"].ToString();
                    if (int.Parse(dr["sonnum"].ToString()) == 0)
                    {
                        dtBalanceSheet.Rows[j]["fztotals"] = dr["total"].ToString();
                    }
                    else
                    {
                        dtBalanceSheet.Rows[j]["fztotals"] = "0";
                    }
                    j++;
                }
            }

            return dtBalanceSheet;
        } 

        /// <summary>
        /// Sets 0000500002 to the leaf 00003 totals minus the leaf 00004 totals, rounded to 2
        /// places; for example, 500 and 200 give 300. This writes to the database on each balance
        /// sheet query.
        /// </summary>
        private void updateProfit()
        {
            string sql = "update atype a,(select round(sum(case when typeid like '00003%' then total when typeid like '00004%' then -total else 0 end),2) total from atype where (typeid like '00003%' or typeId like '00004%') and deleted=0 and sonnum=0 and profileid=" + AppUtils.GetProfileId() + ") b " +
                         " set a.total = b.total " +
                         " where typeid = '0000500002' and profileid =" + AppUtils.GetProfileId();
            dbHelper.ExecuteNonQuerySQL(sql);
        } 
 
    }
}
