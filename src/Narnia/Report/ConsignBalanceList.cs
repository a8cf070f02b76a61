/*
 * Builds a balance report per product (ptype row) for one btype or for all btypes within a date
 * range. Initialize copies request values into the context and creates
 * ConsignBalanceListDataSource. Its DoQuery first lists the products into an in-memory table keyed
 * by id. It then runs its queries in a fixed order on one DbHelper: figures before the begin date,
 * opening inicommission figures, and in-range rows of several voucher types. Each step writes or
 * adds its sums into the matching product row. Finally it derives the current quantity and total
 * per row, removes rows by showtype, and returns the table passed through
 * AppUtils.FormatCostPrice.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Carpa.Web.Script;
using System.Data;
namespace Narnia.Report
{
    [NeedLogin]
    public class ConsignBalanceList : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["canDetails"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignBalanceQuery, LimitAction.Print);
            // Each request value is read through ToString, so a missing beginDate, endDate,
            // btypename, btypeid, listtype or partypeid throws NullReferenceException, even though
            // partypeid is only used when listtype is "1".
            Context["daterange"] = "查询时间: " + Request["beginDate"].ToString() + " 至 " + Request["endDate"].ToString();
            Context["btypefullname"] = "往来单位:" + Request["btypename"].ToString();
            Context["btypeid"] = Request["btypeid"].ToString();
            Context["list"] = new ConsignBalanceListDataSource(Request["btypeid"].ToString(), Request["beginDate"].ToString(), Request["endDate"].ToString(), Request["listtype"].ToString(), Request["partypeid"].ToString());
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
        }
    }

    [Serializable]
    public class ConsignBalanceListDataSource : DbPagerDataSource<CommissionBalanceListParam>
    {
        /// <summary>
        /// Only these five values are stored; showtype, which DoQuery tests at the end, keeps the
        /// value the parameter class starts with.
        /// </summary>
        public ConsignBalanceListDataSource(string btypeid, string begindate, string enddate,string listtype,string partypeid)
            : base(AppUtils.ConnectionString)
        {
            queryParams.btypeid = btypeid;
            queryParams.begindate = begindate;
            queryParams.enddate = enddate;
            queryParams.listtype = listtype;
            queryParams.partypeid = partypeid;

        }

        /// <summary>
        /// Each name is a decimal column of the table DoQuery returns; avgprice, avgbalancetotal
        /// and nowcosttotal are decimal too but are not listed.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("preqty");
            items.Add("pretotal");
            items.Add("inqty");
            items.Add("total");
            items.Add("backqty");
            items.Add("backtotal");
            items.Add("balanceqty");
            items.Add("balancetotal");
            items.Add("nowqty");
            items.Add("nowtotal");
        }
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // The result holds one row per product id; every later step looks rows up by id, so a
            // product absent from this table gets no figures at all.
            DataTable newtable = new DataTable();
            newtable.Columns.Add("id");
            newtable.Columns.Add("usercode");
            newtable.Columns.Add("fullname");
            newtable.Columns.Add("standard");
            newtable.Columns.Add("type");
            newtable.Columns.Add("typeid");
            newtable.Columns.Add("ptypeunit");
            newtable.Columns.Add("preqty", typeof(decimal));
            newtable.Columns.Add("pretotal", typeof(decimal));
            newtable.Columns.Add("inqty", typeof(decimal));
            newtable.Columns.Add("avgprice", typeof(decimal));
            newtable.Columns.Add("total", typeof(decimal));
            newtable.Columns.Add("backqty", typeof(decimal));
            newtable.Columns.Add("backtotal", typeof(decimal));
            newtable.Columns.Add("balanceqty", typeof(decimal));
            newtable.Columns.Add("avgbalancetotal", typeof(decimal));
            newtable.Columns.Add("balancetotal", typeof(decimal));
            newtable.Columns.Add("nowqty", typeof(decimal));
            newtable.Columns.Add("nowtotal", typeof(decimal));
            newtable.Columns.Add("nowcosttotal", typeof(decimal));
            newtable.Columns.Add("sonnum");

            DataTable tabl = new DataTable();
            string fil = string.Empty;
            // With an empty btypeid, rows of every btype are included; otherwise both branches of
            // the union below are limited to that btypeid.
            if (!string.IsNullOrEmpty(queryParams.btypeid))
            {
                fil = " and  btypeid=@btypeid ";
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            }
            string fil1 = string.Empty;
            if (queryParams.listtype == "1")
            {
                // The prefix match comes from LIKE with "%" appended, so any partypeid starting
                // with the given value matches, and a "%" or "_" inside the value also acts as a
                // wildcard.
                fil1 = " and  ptype.partypeid like @partypeid ";
                dbHelper.AddParameter("@partypeid", queryParams.partypeid + "%");
            }
            // Products are taken from commission rows of TYPE 1 and from dlyother rows with
            // ktypeid 2. UNION merges identical rows, so a product found in both sources yields
            // one row.
            string sql = string.Format(@"select distinct * from 
                                                            (
                                                            select ptype.id,ptype.UserCode,ptype.FullName,ptype.Standard,ptype.Type,ptype.Area,ptype.Unit1,ptype.typeid,ptype.sonnum
                                                                 from commission left join 
                                                                ptype on commission.PTYPEID=ptype.id
                                                                where commission.profileid=@profileid and commission.TYPE=1 and ptype.profileid=@profileid  {0} {1} 
                                                                group by commission.ptypeid
                                                            union 
                                                            select distinct ptype.id,ptype.UserCode,ptype.FullName,ptype.Standard,ptype.Type,ptype.Area,ptype.Unit1,ptype.typeid,ptype.sonnum
                                                                 from dlyother left join 
                                                                ptype on dlyother.PTYPEID=ptype.id
                                                                where dlyother.profileid=@profileid and ptype.profileid=@profileid and dlyother.ktypeid=2  {0} {1} 
                                                                group by dlyother.ptypeid
                                                            ) k", fil, fil1);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            tabl = dbHelper.ExecuteSQL(sql);

            DataRow dr1;
            foreach (DataRow dr in tabl.Rows)
            {
                dr1 = newtable.NewRow();
                dr1["usercode"] = dr["usercode"];
                dr1["fullname"] = dr["fullname"];
                dr1["standard"] = dr["standard"];
                dr1["type"] = dr["type"];
                dr1["typeid"] = dr["typeid"];
                dr1["ptypeunit"] = dr["Unit1"];
                dr1["id"] = dr["id"];
                dr1["sonnum"] = dr["sonnum"];
                // The numeric columns are seeded with "0", which the decimal columns store as 0,
                // so the later Convert.ToDecimal additions start from zero and products with no
                // movement still show zeros.
                dr1["preqty"] = "0";
                dr1["pretotal"] = "0";
                dr1["inqty"] = "0";
                dr1["avgprice"] = "0";
                dr1["total"] = "0";
                dr1["backqty"] = "0";
                dr1["backtotal"] = "0";
                dr1["balanceqty"] = "0";
                dr1["avgbalancetotal"] = "0";
                dr1["balancetotal"] = "0";
                dr1["nowqty"] = "0";
                dr1["nowtotal"] = "0";
                dr1["nowcosttotal"] = "0";
                newtable.Rows.Add(dr1);
            }
            // From here on the ptype prefix filter fil1 is dropped and only the btypeid filter is
            // rebuilt; rows for products outside newtable are skipped because Select finds no
            // match.
            fil = "";
            if (!string.IsNullOrEmpty(queryParams.btypeid))
            {
                fil = " and btypeid=@btypeid ";
            }
            // Figures strictly before @begin. Subquery a sums dlyother rows with ktypeid '2' per
            // product, counting quantity as 0 for vchtype 50 but still adding those rows' totals
            // and costs; b sums dlysale the same way. The left join starts from a, so a product
            // with dlysale rows but no dlyother rows before @begin gets nothing here.
            sql = string.Format(@"select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.costtotal,0)+ifnull(b.costtotal,0)) costtotal,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid from 
                            (select sum(if (vchtype=50,0, qty)) qty,ptypeid,sum(total) total,sum(costtotal) costtotal from  dlyother where profileid=@profileid and date <@begin  and ktypeid='2' {0} group by ptypeid) a
                            left join (select sum(qty) qty,ptypeid,sum(total) total ,sum(costtotal) costtotal from dlysale where profileid=@profileid and date <@begin  and ktypeid='2' {0} group by ptypeid)b
                            on a.ptypeid=b.ptypeid", fil);
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            tabl = dbHelper.ExecuteSQL(sql);

            DataRow[] drs;
            foreach (DataRow dr in tabl.Rows)
            {
                // Each result row scans newtable with Select; the figures are applied only when
                // exactly one row has that id.
                drs = newtable.Select("id=" + dr["ptypeid"].ToString());
                if (drs.Length == 1)
                {
                    // preqty and pretotal are assigned here, replacing the seeds, so this step has
                    // to run before the inicommission step, which adds onto them.
                    drs[0]["preqty"] = dr["qty"];
                    drs[0]["pretotal"] = dr["total"];
                    drs[0]["nowcosttotal"] = Convert.ToDecimal(drs[0]["nowcosttotal"]) + Convert.ToDecimal(dr["costtotal"]);
                }
            }

            // The opening consignment figures are added to preqty, pretotal and the cost from
            // the previous step.
            sql = string.Format(@"select inicommission.ptypeid,inicommission.btypeid,sum(inicommission.qty) qty,inicommission.type,sum(inicommission.taxtotal) taxtotal
                          ,sum(inicommission.costtotal) costtotal,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id 
                         where inicommission.profileid=@profileid and ptype.profileid=@profileid
                               and inicommission.type =1 {0}  group by inicommission.ptypeid", fil);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            tabl = dbHelper.ExecuteSQL(sql);

            foreach (DataRow dr in tabl.Rows)
            {
                drs = newtable.Select("id=" + dr["ptypeid"].ToString());
                if (drs.Length == 1)
                {
                    // pretotal grows by taxtotal, not total: preqty 5 and pretotal 50 from the
                    // previous step plus qty 2 and taxtotal 30 here give 7 and 80.
                    drs[0]["preqty"] = Convert.ToDecimal(drs[0]["preqty"]) + Convert.ToDecimal(dr["qty"]);
                    drs[0]["pretotal"] = Convert.ToDecimal(drs[0]["pretotal"]) + Convert.ToDecimal(dr["taxtotal"]);
                    drs[0]["nowcosttotal"] = Convert.ToDecimal(drs[0]["nowcosttotal"]) + Convert.ToDecimal(dr["costtotal"]);
                }
            }

            // Rows of vchtype 25 in the range, grouped per product; avgprice is computed in SQL as
            // sum(total)/sum(qty). @begin and @end are the request date strings, passed unchanged.
            sql = string.Format(@"select sum(qty) qty,ptypeid,(sum(total)/sum(qty)) avgprice,sum(total) total,sum(dlyother.costtotal) costtotal from dlyother  
                                                where profileid=@profileid and date between @begin and @end and vchtype=25  
                                               and ktypeid='2' {0} group by ptypeid", fil);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            tabl = dbHelper.ExecuteSQL(sql);
            foreach (DataRow dr in tabl.Rows)
            {
                drs = newtable.Select("id=" + dr["ptypeid"].ToString());
                if (drs.Length == 1)
                {
                    // These assignments replace the seeds; the vchtype 50 step below adds to total
                    // and recomputes avgprice, so it must come after this one.
                    drs[0]["inqty"] = dr["qty"];
                    drs[0]["avgprice"] = dr["avgprice"];
                    drs[0]["total"] = dr["total"];
                    drs[0]["nowcosttotal"] = Convert.ToDecimal(drs[0]["nowcosttotal"]) + Convert.ToDecimal(dr["costtotal"]);
                }
            }

            sql = string.Format(@"select sum(qty) qty,ptypeid,(sum(total)/sum(qty)) avgprice,sum(total) total,sum(dlyother.costtotal) costtotal from dlyother  
                                                where profileid=@profileid and date between @begin and @end and vchtype=50  
                                               and ktypeid='2' {0} group by ptypeid", fil);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            tabl = dbHelper.ExecuteSQL(sql);
            foreach (DataRow dr in tabl.Rows)
            {
                drs = newtable.Select("id=" + dr["ptypeid"].ToString());
                if (drs.Length == 1)
                {
                    // vchtype 50 adds to total but not to inqty, and avgprice is then recomputed
                    // from the new total: inqty 10 and total 100 from vchtype 25 plus total 20
                    // here give total 120 and avgprice 12. With no vchtype 25 rows, inqty stays 0
                    // and avgprice keeps its seed.
                    drs[0]["total"] = Convert.ToDecimal(drs[0]["total"]) + Convert.ToDecimal(dr["total"]);
                    drs[0]["nowcosttotal"] = Convert.ToDecimal(drs[0]["nowcosttotal"]) + Convert.ToDecimal(dr["costtotal"]);
                    // The value is tested, so a zero of any scale, such as "0.00", skips the
                    // division.
                    if (Convert.ToDecimal(drs[0]["inqty"]) != 0)
                        drs[0]["avgprice"] = Convert.ToDecimal(drs[0]["total"]) / Convert.ToDecimal(drs[0]["inqty"]);
                }
            }

            // Rows of vchtype 30: qty and total come back negated, so backqty and backtotal hold
            // the negated sums, while costtotal is added with its stored sign.
            sql = string.Format(@"select -sum(qty) qty,ptypeid,-sum(total) total,sum(dlyother.costtotal) costtotal  from dlyother  where profileid=@profileid and date between @begin and @end and vchtype=30  and ktypeid='2' {0} group by ptypeid", fil);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            tabl = dbHelper.ExecuteSQL(sql);
            foreach (DataRow dr in tabl.Rows)
            {
                drs = newtable.Select("id=" + dr["ptypeid"].ToString());
                if (drs.Length == 1)
                {
                    drs[0]["backqty"] = dr["qty"];
                    drs[0]["backtotal"] = dr["total"];
                    drs[0]["nowcosttotal"] = Convert.ToDecimal(drs[0]["nowcosttotal"]) + Convert.ToDecimal(dr["costtotal"]);
                }
            }

            // qty and total are negated but avgprice is not; since both parts of the ratio change
            // sign, sums of -4 and -80 give balanceqty 4, balancetotal 80 and avgbalancetotal 20.
            sql = string.Format(@"select -sum(qty) qty,ptypeid,(sum(total)/sum(qty)) avgprice,-sum(total) total ,sum(dlysale.costtotal ) costtotal  from dlysale  where profileid=@profileid and date between @begin and @end and vchtype=26  and ktypeid='2' {0} group by ptypeid", fil);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            tabl = dbHelper.ExecuteSQL(sql);
            foreach (DataRow dr in tabl.Rows)
            {
                drs = newtable.Select("id=" + dr["ptypeid"].ToString());
                if (drs.Length == 1)
                {
                    drs[0]["balanceqty"] = dr["qty"];
                    drs[0]["balancetotal"] = dr["total"];
                    drs[0]["avgbalancetotal"] = dr["avgprice"];
                    // nowcosttotal has now collected costtotal from all six figure queries, each
                    // added with the sign its query returns.
                    drs[0]["nowcosttotal"] = Convert.ToDecimal(drs[0]["nowcosttotal"]) + Convert.ToDecimal(dr["costtotal"]);
                }
            }

            //去0
            for (int i = newtable.Rows.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so that RemoveAt does not shift rows not yet visited.
                // nowqty is inqty - backqty - balanceqty + preqty, for example 10 - 2 - 3 + 5 =
                // 10, and nowtotal combines the matching totals the same way.
                newtable.Rows[i]["nowqty"] = Convert.ToDecimal(newtable.Rows[i]["inqty"]) - Convert.ToDecimal(newtable.Rows[i]["backqty"])
                                           - Convert.ToDecimal(newtable.Rows[i]["balanceqty"]) + Convert.ToDecimal(newtable.Rows[i]["preqty"]);
                // showtype "1" drops rows whose nowqty is zero and "2" drops rows whose nowqty is
                // nonzero; any other value keeps every row. Unlike a RowFilter, this removes the
                // rows from the table itself.
                newtable.Rows[i]["nowtotal"] = Convert.ToDecimal(newtable.Rows[i]["total"]) - Convert.ToDecimal(newtable.Rows[i]["backtotal"])
                    - Convert.ToDecimal(newtable.Rows[i]["balancetotal"]) + Convert.ToDecimal(newtable.Rows[i]["pretotal"]);
                // The zero test compares the value, so a decimal printed as "0.0000" counts as
                // zero here.
                if (queryParams.showtype == "1" && Convert.ToDecimal(newtable.Rows[i]["nowqty"]) == 0)
                    newtable.Rows.RemoveAt(i);
                else if (queryParams.showtype == "2" && Convert.ToDecimal(newtable.Rows[i]["nowqty"]) != 0)
                    newtable.Rows.RemoveAt(i);
            }

            // Only nowtotal and nowcosttotal are named for AppUtils.FormatCostPrice, and its
            // returned table is the query result.
            return AppUtils.FormatCostPrice(newtable, new string[] { "nowtotal", "nowcosttotal" });
        }
    }
}
