/*
 * Produces a per-department money summary for a date range in the current profile. DoQuery lists
 * leaf departments, appends a catch-all row with id "0" and zero-fills every amount. It then runs
 * one query per figure: sales, ledger income and fees, purchases, payables, receivables and their
 * settlements. Each query is grouped by department id, and its values are copied into the row
 * whose id string equals the query's deptid. Some columns are derived from earlier ones, so the
 * steps must stay in order: profit needs the sales and ledger figures first. The cost and profit
 * columns are passed through FormatCostPrice before the table is returned.
 */
using System;
using System.Data;
using System.Web;

using Carpa.Web.UI.WebControls;
using Carpa.Web.Script;
using Carpa.Web;
using Carpa.Data;

namespace Narnia.Report
{
    /// <summary>
    /// Only begindate and enddate of queryParams are set; every query also filters by the current
    /// profile id.
    /// </summary>
    [Serializable]
    public class DepartmentSalePagerSource : DbPagerDataSource<DepartmentSaleParams>
    {
        public DepartmentSalePagerSource(string begin, string end)
            :
            base(AppUtils.ConnectionString)
        {
            queryParams.begindate = begin;
            queryParams.enddate = end;
        }

        /// <summary>
        /// The base summary items are kept, and nine amount columns are added. Their names must
        /// match the decimal columns created in DoQuery.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            base.AddSummaryItems(items);
            items.Add("buytotal");
            items.Add("buynopaytotal");
            items.Add("saletotal");
            items.Add("salecost");
            items.Add("saleearntotal");
            items.Add("othertotal");
            items.Add("salenopaytotal");
            items.Add("earntotal");
            items.Add("cashtotal");
        }

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            string sql = "";
            DataRow row;
            DataTable result = new DataTable();
            result.Columns.Add("id");
            result.Columns.Add("usercode");
            result.Columns.Add("fullname");
            result.Columns.Add("saletotal", typeof(decimal));
            result.Columns.Add("salecost", typeof(decimal));
            result.Columns.Add("cashtotal", typeof(decimal));
            result.Columns.Add("saleearntotal", typeof(decimal));
            result.Columns.Add("othertotal", typeof(decimal));
            result.Columns.Add("earntotal", typeof(decimal));
            result.Columns.Add("buytotal", typeof(decimal));
            result.Columns.Add("buynopaytotal", typeof(decimal));
            result.Columns.Add("salenopaytotal", typeof(decimal));

            // Only departments with deleted=0, sonnum=0 and typeid other than '00000' get a row.
            // The profile id is written into the SQL text here.
            sql = " select id,fullname,usercode from department where deleted=0 and sonnum=0 and typeid<>'00000' and profileid = " + AppUtils.GetProfileId().ToString();
            DataTable deptTable = dbHelper.ExecuteSQL(sql);
            for (int i = 0; i <= deptTable.Rows.Count - 1; i++)
            {
                // Twelve slots, one per result column. Rows are added in the same order as
                // deptTable, so result row i belongs to department row i.
                result.Rows.Add(new object[12]);
                row = deptTable.Rows[i];
                result.Rows[i]["id"] = row["id"].ToString();
                result.Rows[i]["fullname"] = row["fullname"].ToString();
                result.Rows[i]["usercode"] = row["usercode"].ToString();
                result.Rows[i]["buytotal"] = 0.0;
                result.Rows[i]["buynopaytotal"] = 0.0;
                result.Rows[i]["saletotal"] = 0.0;
                result.Rows[i]["salecost"] = 0.0;
                result.Rows[i]["saleearntotal"] = 0.0;
                result.Rows[i]["salenopaytotal"] = 0.0;
                result.Rows[i]["othertotal"] = 0.0;
                result.Rows[i]["cashtotal"] = 0.0;
                result.Rows[i]["earntotal"] = 0.0;
            }


            // The catch-all row sits at index deptTable.Rows.Count, which is why every later loop
            // runs while i <= deptTable.Rows.Count. When there are no departments, it is the only
            // row. The dlya queries map a NULL deptid to 0 through ifnull, so those amounts land
            // on this row.
            result.Rows.Add(new object[12]);
            result.Rows[deptTable.Rows.Count]["id"] = "0";
            result.Rows[deptTable.Rows.Count]["fullname"] = "其它部门";
            result.Rows[deptTable.Rows.Count]["usercode"] = "";
            result.Rows[deptTable.Rows.Count]["buytotal"] = 0.0;
            result.Rows[deptTable.Rows.Count]["buynopaytotal"] = 0.0;
            result.Rows[deptTable.Rows.Count]["saletotal"] = 0.0;
            result.Rows[deptTable.Rows.Count]["salecost"] = 0.0;
            result.Rows[deptTable.Rows.Count]["saleearntotal"] = 0.0;
            result.Rows[deptTable.Rows.Count]["salenopaytotal"] = 0.0;
            result.Rows[deptTable.Rows.Count]["othertotal"] = 0.0;
            result.Rows[deptTable.Rows.Count]["cashtotal"] = 0.0;
            result.Rows[deptTable.Rows.Count]["earntotal"] = 0.0;

            // Sums are negated and profit is pretotal minus costtotal. For example, raw tptotal
            // -100 and costtotal -60 give pretotal 100, salecost 60 and saleearntotal 40.
            sql = @" select deptid,-sum(total) total,-sum(tptotal) pretotal,
                -sum(costtotal) costtotal 
                from dlysale where date between @begin and @end and profileid = @profileid 
                group by deptid
             ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            DataTable table = dbHelper.ExecuteSQL(sql);
            for (int i = 0; i <= deptTable.Rows.Count; i++)
            {
                for (int t = 0; t <= table.Rows.Count - 1; t++)
                {
                    row = table.Rows[t];
                    // The query is grouped by deptid, so at most one row matches. Departments with
                    // no sales keep the zeros set above.
                    if (result.Rows[i]["id"].ToString() == row["deptid"].ToString())
                    {
                        decimal total = decimal.Parse(row["total"].ToString());
                        decimal costtotal = decimal.Parse(row["costtotal"].ToString());
                        decimal pretotal = decimal.Parse(row["pretotal"].ToString());
                        result.Rows[i]["saletotal"] = total;
                        result.Rows[i]["salecost"] = costtotal;
                        result.Rows[i]["saleearntotal"] = pretotal - costtotal;
                    }
                }
            }


            // Each department gets one row with two sums over dlya: income from accounts whose
            // typeId starts with '0000300003', and fee from those starting with '0000400003'.
            sql = @"select ifnull(dlya.deptid,0) deptid,sum(if(atype.typeId like '0000300003%',dlya.total,0)) income,sum(if(atype.typeId like '0000400003%',dlya.total,0)) fee
                       from dlya left join atype 
                        on dlya.atypeid=atype.id
                        where dlya.profileid=@profileid and atype.profileid=@profileid and dlya.date  between @begin and @end
                        group by dlya.deptid";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            DataTable table2 = dbHelper.ExecuteSQL(sql);
            for (int i = 0; i <= deptTable.Rows.Count; i++)
            {
                for (int t = 0; t <= table2.Rows.Count - 1; t++)
                {
                    row = table2.Rows[t];
                    if (result.Rows[i]["id"].ToString() == row["deptid"].ToString())
                    {
                        result.Rows[i]["othertotal"] = row["income"];
                        result.Rows[i]["cashtotal"] = row["fee"];
                    }
                }
            }

            sql = @"select ifnull(d.deptid,0) deptid,sum(d.total) total  from dlya d,atype a where d.atypeid = a.id and d.usedtype=0 and vchtype in (11, 45, 4, 89, 26, 142)  and (a.typeid like '0000100004%' or a.typeid like '0000100003%')  and d.usedtype = 0 and d.date between @begin and @end and d.profileid = @profileid and a.profileid=@profileid group by deptid";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            DataTable table3 = dbHelper.ExecuteSQL(sql);
            // Profit is sale profit plus other income minus fees. For example, 40 + 10 - 5 gives
            // 45. This must run after the dlysale and dlya loops. Rows without matches still
            // parse, because they kept their initial zeros.
            for (int i = 0; i <= deptTable.Rows.Count; i++)
            {
                result.Rows[i]["earntotal"] = decimal.Parse(result.Rows[i]["saleearntotal"].ToString()) + decimal.Parse(result.Rows[i]["othertotal"].ToString()) - decimal.Parse(result.Rows[i]["cashtotal"].ToString());
            }

            // The purchase total is the dlybuy sum with ktypeid > 1000 minus the sum with ktypeid
            // 3, combined per department by the outer group. For example, 800 and 100 give 700.
            sql = @"select deptid,sum(total) total  from ( select deptid,sum(total) total
                from dlybuy where date between @begin and @end and profileid = @profileid and ktypeid>1000
                group by deptid
                
                union 
                 
              select deptid,-sum(total) total
                from dlybuy where date between @begin and @end and profileid = @profileid and ktypeid=3
                group by deptid
               ) k group by deptid
             ";

            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            DataTable table4 = dbHelper.ExecuteSQL(sql);
            for (int i = 0; i <= deptTable.Rows.Count; i++)
            {
                for (int j = 0; j < table4.Rows.Count; j++)
                {
                    row = table4.Rows[j];
                    if (result.Rows[i]["id"].ToString() == row["deptid"].ToString())
                    {
                        result.Rows[i]["buytotal"] = row["total"];
                    }
                }
            }

            // The payable figure sums dlya rows on one account for voucher types 6, 28, 34 and 143
            // with ktypeid > 1000 or 3. The sign is flipped for ktypeid 3.
            sql = @" select sum(if(dlyndx.ktypeid=3,-dlya.total,dlya.total)) total,dlyndx.deptid 
                        from dlyndx 
                        left join dlya on dlyndx.vchcode = dlya.vchcode 
                        where dlyndx.date between @begin and @end and dlya.usedtype = 0 and dlyndx.profileid=@profileid and dlya.atypeid=@atypeid 
                        and dlya.profileid=@profileid   and dlyndx.VchType in(6,28,34,143) and dlya.usedtype = 0
                        and (dlyndx.ktypeid>1000  or dlyndx.ktypeid=3)
                        group by dlyndx.deptid
                        ";


            // The account id is looked up through the same dbHelper before the query runs, then
            // bound as @atypeid.
            dbHelper.AddParameter("@atypeid", AppUtils.GetATypeId(dbHelper, "0000200001"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            table2.Clear();
            table2 = dbHelper.ExecuteSQL(sql);

            // Settled amount: vouchers in the range whose vchcode appears as the gatheringVchcode
            // of a gatheringdly row of type 2 with paymentType not 2 and a different vchcode.
            // Their dlya usedtype 1 rows are summed, counted positive for vchtype 28 and negative
            // otherwise.
            sql = @"select sum(if(n.vchtype=28,dlya.total,-(dlya.total))) total,n.deptid from (
                        select dlyndx.* from dlyndx where profileid=@profileid and  (date between @begin and @end) and  
                             vchcode in (
                                      select gatheringVchcode from gatheringdly 
                                         where  profileid=@profileid and type=2 and paymentType <> 2 and vchcode!=gatheringVchcode  )
                        ) n
                        left join dlya on n.vchcode=dlya.vchcode
                        where dlya.atypeid in ({0}) and dlya.usedtype = 1 and dlya.usedtype = 1 
                        group by n.deptid";
            // The ids returned by GetATypeIds are written into the IN list through string.Format,
            // not bound as parameters.
            sql = string.Format(sql, AppUtils.GetATypeIds(dbHelper, "0000100003", "0000100004"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            DataTable table5 = dbHelper.ExecuteSQL(sql);

            // Unpaid purchases are the payable minus the settled amount when exactly one settled
            // row exists for the department; otherwise the payable is copied unchanged. For
            // example, 500 payable and 200 settled give 300.
            for (int i = 0; i <= deptTable.Rows.Count; i++)
            {
                for (int j = 0; j < table2.Rows.Count; j++)
                {
                    row = table2.Rows[j];
                    if (result.Rows[i]["id"].ToString() == row["deptid"].ToString())
                    {
                        DataRow[] _rows = table5.Select(string.Format("deptid='{0}'", row["deptid"].ToString()));
                        if (_rows.Length == 1)
                            result.Rows[i]["buynopaytotal"] = Convert.ToDecimal(row["total"]) - Convert.ToDecimal(_rows[0]["total"]);
                        else
                            result.Rows[i]["buynopaytotal"] = row["total"];
                    }
                }
            }


            // The receivable figure sums dlya rows on one account for voucher types 11, 26, 45 and
            // 142. Unlike the payable query, it has no ktypeid filter and no sign switch.
            sql = @"select sum(dlya.total) total,dlyndx.deptid 
                        from dlyndx 
                        left join dlya on dlyndx.vchcode = dlya.vchcode 
                        where dlyndx.date between @begin and @end  and dlyndx.profileid=@profileid and dlya.atypeid=@atypeid 
                        and dlya.profileid=@profileid   and dlyndx.VchType in(11,26,45,142) and dlya.usedtype = 0 
                        group by dlyndx.deptid";

            dbHelper.AddParameter("@atypeid", AppUtils.GetATypeId(dbHelper, "0000100005"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            table.Clear();
            table = dbHelper.ExecuteSQL(sql);

            // As in the payable version, the settlement vouchers here are limited to the date
            // range.
            sql = @"select sum(dlya.total) total,n.deptid from (
                        select dlyndx.* from dlyndx where profileid=@profileid and  (date between @begin and @end) and  
                             vchcode in (
                                     select gatheringVchcode from gatheringdly 
                                         where  profileid=@profileid and type=1 and paymentType <> 2 and vchcode!=gatheringVchcode )
                        ) n
                        left join dlya on n.vchcode=dlya.vchcode
                        where dlya.atypeid  in ({0}) and dlya.usedtype = 1 
                        group by n.deptid";

            // Same shape as the payable settlement query, but using gatheringdly type 1 and
            // summing totals without a sign switch by voucher type.
            sql = string.Format(sql, AppUtils.GetATypeIds(dbHelper, "0000100003", "0000100004"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            table5 = dbHelper.ExecuteSQL(sql);
            // Unpaid sales follow the payable rule: the receivable minus the settled amount when
            // exactly one settled row matches the department, otherwise the receivable as is.
            for (int i = 0; i <= deptTable.Rows.Count; i++)
            {
                for (int j = 0; j < table.Rows.Count; j++)
                {
                    row = table.Rows[j];
                    if (result.Rows[i]["id"].ToString() == row["deptid"].ToString())
                    {
                        DataRow[] _rows = table5.Select(string.Format("deptid='{0}'", row["deptid"].ToString()));
                        if (_rows.Length == 1)
                            result.Rows[i]["salenopaytotal"] = Convert.ToDecimal(row["total"]) - Convert.ToDecimal(_rows[0]["total"]);
                        else
                            result.Rows[i]["salenopaytotal"] = row["total"];
                    }
                }
            }

            // Only the cost and the two profit columns are formatted; every other amount is
            // returned as computed.
            return AppUtils.FormatCostPrice(result, "salecost", "saleearntotal", "earntotal");
        }
    }
}
