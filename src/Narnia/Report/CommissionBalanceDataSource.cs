/*
 * Builds a paged quantity-and-amount balance report for the ptype nodes under one parent. DoQuery
 * first creates one zeroed result row for each listed ptype child of queryParams.parid. It then
 * runs SQL queries for opening, in-period, return and settlement figures, limited to ktypeid '3'
 * and optionally to one btypeid. Each query row is added into every result row whose typeid is a
 * prefix of its own, so a node carries the figures of all items under its code. Closing figures
 * are derived last, rows are dropped according to showtype, and the cost-price columns are
 * formatted.
 */
using System;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [Serializable()]
    public class CommissionBalanceDataSource : DbPagerDataSource<param>
    {
       
        /// <summary>
        /// The constructor sets btypeid, begindate and enddate on queryParams, and the dates stay
        /// strings that are passed unchanged as SQL parameters. DoQuery also reads
        /// queryParams.parid and queryParams.showtype.
        /// </summary>
        public CommissionBalanceDataSource(string btypeid, string begindate, string enddate)
            : base(AppUtils.ConnectionString)
        {
            this.queryParams.btypeid = btypeid;
            this.queryParams.begindate = begindate;
            this.queryParams.enddate = enddate;

        }

        /// <summary>
        /// Only quantity and amount columns are summed. avgprice and avgbalancetotal are left out,
        /// because a sum of averages is not an average.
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




        /// <summary>
        /// Every query below reuses dbHelper and adds the parameters it needs just before it
        /// executes.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // Descriptive columns are untyped strings and the figure columns are decimal. The
            // string "0" written into the figure columns below is converted to decimal 0 on
            // assignment.
            DataTable dtResult = new DataTable();

            dtResult.Columns.Add("id");
            dtResult.Columns.Add("usercode");
            dtResult.Columns.Add("fullname");
            dtResult.Columns.Add("standard");
            dtResult.Columns.Add("type");
            dtResult.Columns.Add("typeid");
            dtResult.Columns.Add("ptypeunit");
            dtResult.Columns.Add("preqty", typeof(decimal));
            dtResult.Columns.Add("pretotal", typeof(decimal));
            dtResult.Columns.Add("inqty", typeof(decimal));
            dtResult.Columns.Add("avgprice", typeof(decimal));
            dtResult.Columns.Add("total", typeof(decimal));
            dtResult.Columns.Add("backqty", typeof(decimal));
            dtResult.Columns.Add("backtotal", typeof(decimal));
            dtResult.Columns.Add("balanceqty", typeof(decimal));
            dtResult.Columns.Add("avgbalancetotal", typeof(decimal));
            dtResult.Columns.Add("balancetotal", typeof(decimal));
            dtResult.Columns.Add("nowqty", typeof(decimal));
            dtResult.Columns.Add("nowtotal", typeof(decimal));
            dtResult.Columns.Add("sonnum");

            DataTable dt = new DataTable();   //ptype表
            UInt64 parid;
            // A parid of "0", null or empty starts at the ptype root from
            // AppUtils.GetBaseInfoRootId. Any other value must parse as UInt64, or
            // Convert.ToUInt64 throws.
            if (queryParams.parid == "0" || string.IsNullOrEmpty(queryParams.parid))
                parid = AppUtils.GetBaseInfoRootId(dbHelper, "ptype");
            else parid = Convert.ToUInt64(queryParams.parid);

            dbHelper.AddParameter("@parid", parid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            // Only the direct children of parid are listed, excluding deleted rows and rows with
            // leveal 0.
            string sql = @"select a.* from ptype a where a.leveal<>0 and a.deleted=0 and a.parid =@parid  and a.profileid=@profileid  
                            group by a.id,a.usercode,a.fullname,a.type,a.area,a.unit1,a.sonnum";
            dt = dbHelper.ExecuteSQL(sql);
            // Every child gets one row with all figures set to zero, so the later loops can add to
            // them directly.
            foreach (DataRow item in dt.Rows)
            {
                DataRow newRow = dtResult.NewRow();
                newRow["usercode"] = item["usercode"];
                newRow["fullname"] = item["fullname"];
                newRow["standard"] = item["standard"];
                newRow["type"] = item["type"];
                newRow["typeid"] = item["typeid"];
                newRow["ptypeunit"] = item["Unit1"];
                newRow["id"] = item["id"];
                newRow["sonnum"] = item["sonnum"];
                newRow["preqty"] = "0";
                newRow["pretotal"] = "0";
                newRow["inqty"] = "0";
                newRow["avgprice"] = "0";
                newRow["total"] = "0";
                newRow["backqty"] = "0";
                newRow["backtotal"] = "0";
                newRow["balanceqty"] = "0";
                newRow["avgbalancetotal"] = "0";
                newRow["balancetotal"] = "0";
                newRow["nowqty"] = "0";
                newRow["nowtotal"] = "0";

                dtResult.Rows.Add(newRow);
            }


            //取期初数
            string btypeid = "";
            // The btypeid filter is spliced into each query through {0}, and @btypeid is added
            // only when that filter is present.
            bool hasBtypeid = !string.IsNullOrEmpty(queryParams.btypeid);
            if (hasBtypeid)
            {
                btypeid = " and btypeid=@btypeid";
            }
            // Opening figures come from rows dated before @begin. dlyother sums total for every
            // vchtype but counts qty as 0 for vchtype 51. dlybuy sums are joined in only for
            // ptypeids that also appear in the dlyother part, and ifnull turns a missing side into
            // 0.
            sql = string.Format(@"select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid,ptype.typeid from 
                            (select sum(if (vchtype=51,0, qty))  qty,ptypeid,sum(total) total from  dlyother where profileid=@profileid and date <@begin  and ktypeid='3' {0} group by ptypeid) a
                            left join (select sum(qty) qty,ptypeid,sum(total) total from dlybuy where profileid=@profileid and date <@begin  and ktypeid='3' {0} group by ptypeid)b
                            on a.ptypeid=b.ptypeid left join ptype on ptype.id=a.ptypeid and ptype.profileid=@profileid", btypeid);

            dbHelper.AddParameter("@begin", queryParams.begindate); 
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            if (hasBtypeid) dbHelper.AddParameter("@btypeid", queryParams.btypeid);

            dt = dbHelper.ExecuteSQL(sql);
            // Prefix matching rolls each query row into every result row whose typeid starts that
            // row's typeid. For example, a result row with typeid 00001 takes query rows 00001 and
            // 0000100002 but not 00002.
            foreach (DataRow item in dtResult.Rows)
            {
                DataRow[] matchedRows = dt.Select("typeid like '" + item["typeid"].ToString() + "%'");
                foreach (DataRow row in matchedRows)
                {
                    item["pretotal"] = Convert.ToDecimal(item["pretotal"]) + Convert.ToDecimal(row["total"]);
                    item["preqty"] = Convert.ToDecimal(item["preqty"]) + Convert.ToDecimal(row["qty"]);
                }
            }

            // Opening figures also take inicommission rows of type 5, with no date limit, adding
            // taxtotal to pretotal and qty to preqty.
            sql = string.Format(@"select inicommission.ptypeid,inicommission.btypeid,sum(inicommission.qty) qty,inicommission.type,sum(inicommission.taxtotal) taxtotal,ptype.typeid 
                                             from inicommission left join ptype on inicommission.ptypeid=ptype.id 
                         where inicommission.profileid=@profileid and ptype.profileid=@profileid
                               and inicommission.type =5 {0}  group by inicommission.ptypeid", btypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            if (hasBtypeid) dbHelper.AddParameter("@btypeid", queryParams.btypeid);

            dt = dbHelper.ExecuteSQL(sql);
            foreach (DataRow item in dtResult.Rows)
            {
                DataRow[] matchedRows = dt.Select("typeid like '" + item["typeid"].ToString() + "%'");
                foreach (DataRow row in matchedRows)
                {
                    item["pretotal"] = Convert.ToDecimal(item["pretotal"]) + Convert.ToDecimal(row["taxtotal"]);
                    item["preqty"] = Convert.ToDecimal(item["preqty"]) + Convert.ToDecimal(row["qty"]);
                }
            }


            //查入库数
            sql = string.Format(@"select sum(qty) qty,ptypeid,0.0 avgprice,sum(total) total ,ptype.typeid 
                                               from dlyother left join ptype on ptype.id=dlyother.ptypeid  where dlyother.profileid=@profileid and ptype.profileid=@profileid and date between @begin and @end 
                                                   and vchtype=27  and ktypeid='3' {0} group by ptypeid ", btypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            if (hasBtypeid) dbHelper.AddParameter("@btypeid", queryParams.btypeid);

            // vchtype 27 rows between @begin and @end give inqty and total. avgprice is then total
            // divided by inqty, so 200 over 40 gives 5, and it is 0 when inqty is 0.
            dt = dbHelper.ExecuteSQL(sql);
            foreach (DataRow item in dtResult.Rows)
            {
                DataRow[] matchedRows = dt.Select("typeid like '" + item["typeid"].ToString() + "%'");
                foreach (DataRow row in matchedRows)
                {
                    item["total"] = Convert.ToDecimal(item["total"]) + Convert.ToDecimal(row["total"]);
                    item["inqty"] = Convert.ToDecimal(item["inqty"]) + Convert.ToDecimal(row["qty"]);
                }
                if (Convert.ToDecimal(item["inqty"]) != 0)
                    item["avgprice"] = Convert.ToDecimal(item["total"]) / Convert.ToDecimal(item["inqty"]);
                else
                    item["avgprice"] = 0;
            }

            // vchtype 51 rows in the period add only to total, not to inqty, and then avgprice is
            // recomputed. Continuing the example, a further 20 gives 220 over 40, or 5.5.
            sql = string.Format(@"select sum(qty) qty,ptypeid,0.0 avgprice,sum(total) total ,ptype.typeid 
                                               from dlyother left join ptype on ptype.id=dlyother.ptypeid  where dlyother.profileid=@profileid and ptype.profileid=@profileid and date between @begin and @end 
                                                   and vchtype=51  and ktypeid='3' {0} group by ptypeid ", btypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            if (hasBtypeid) dbHelper.AddParameter("@btypeid", queryParams.btypeid);

            dt = dbHelper.ExecuteSQL(sql);
            foreach (DataRow item in dtResult.Rows)
            {
                DataRow[] matchedRows = dt.Select("typeid like '" + item["typeid"].ToString() + "%'");
                foreach (DataRow row in matchedRows)
                {
                    item["total"] = Convert.ToDecimal(item["total"]) + Convert.ToDecimal(row["total"]);
                }
                if (Convert.ToDecimal(item["inqty"]) != 0)
                    item["avgprice"] = Convert.ToDecimal(item["total"]) / Convert.ToDecimal(item["inqty"]);
                else
                    item["avgprice"] = 0;
            }

            //取退货数
            sql = string.Format(@"select -sum(qty) qty,ptypeid,-sum(total) total,ptype.typeid from dlyother   left join ptype on ptype.id=dlyother.ptypeid 
                                                  where ptype.profileid=@profileid and dlyother.profileid=@profileid and date between @begin and @end and vchtype=31
                                                       and ktypeid='3' {0} group by ptypeid ", btypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            if (hasBtypeid) dbHelper.AddParameter("@btypeid", queryParams.btypeid);

            // Return figures use vchtype 31 and select negated sums, so backqty and backtotal hold
            // minus the stored sums.
            dt = dbHelper.ExecuteSQL(sql);
            foreach (DataRow item in dtResult.Rows)
            {
                DataRow[] matchedRows = dt.Select("typeid like '" + item["typeid"].ToString() + "%'");
                foreach (DataRow row in matchedRows)
                {
                    item["backtotal"] = Convert.ToDecimal(item["backtotal"]) + Convert.ToDecimal(row["total"]);
                    item["backqty"] = Convert.ToDecimal(item["backqty"]) + Convert.ToDecimal(row["qty"]);
                }
            }


            //取结算数
            sql = string.Format(@"select -sum(qty) qty,ptypeid,ifnull((sum(price)/count(*)),0) avgprice,-sum(total) total,ptype.typeid  
                                               from dlybuy left join ptype on ptype.id=dlybuy.ptypeid where ptype.profileid=@profileid and dlybuy.profileid=@profileid and date between @begin and @end and vchtype=28 
                                                   and ktypeid='3' {0} group by ptypeid", btypeid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            if (hasBtypeid) dbHelper.AddParameter("@btypeid", queryParams.btypeid);

            // Settlement figures use vchtype 28 and are also negated, going into balanceqty and
            // balancetotal.
            dt = dbHelper.ExecuteSQL(sql);
            foreach (DataRow item in dtResult.Rows)
            {
                DataRow[] matchedRows = dt.Select("typeid like '" + item["typeid"].ToString() + "%'");
                foreach (DataRow row in matchedRows)
                {
                    item["balancetotal"] = Convert.ToDecimal(item["balancetotal"]) + Convert.ToDecimal(row["total"]);
                    item["balanceqty"] = Convert.ToDecimal(item["balanceqty"]) + Convert.ToDecimal(row["qty"]);
                }
                // The average settled amount is taken only when the settled quantity is non-zero.
                // The quantity is compared as a decimal, because a decimal column can print zero
                // with any scale.
                if (Convert.ToDecimal(item["balanceqty"]) != 0)
                    item["avgbalancetotal"] = Convert.ToDecimal(item["balancetotal"]) / Convert.ToDecimal(item["balanceqty"]);
                else
                    item["avgbalancetotal"] = 0;
            }

            // The loop runs from the last row down, so RemoveAt(i) never shifts a row that has yet
            // to be visited.
            for (int i = dtResult.Rows.Count - 1; i >= 0; i--)
            {
                // Closing figures are opening plus in minus return minus settlement. Because the
                // return and settlement columns hold negated sums, subtracting them adds the
                // stored sums back. For example, preqty 5, inqty 10, backqty -2 and balanceqty 17
                // give 10 + 2 - 17 + 5 = 0.
                dtResult.Rows[i]["nowqty"] = Convert.ToDecimal(dtResult.Rows[i]["inqty"]) - Convert.ToDecimal(dtResult.Rows[i]["backqty"]) - Convert.ToDecimal(dtResult.Rows[i]["balanceqty"]) + Convert.ToDecimal(dtResult.Rows[i]["preqty"]);
                dtResult.Rows[i]["nowtotal"] = Convert.ToDecimal(dtResult.Rows[i]["total"]) - Convert.ToDecimal(dtResult.Rows[i]["backtotal"]) - Convert.ToDecimal(dtResult.Rows[i]["balancetotal"]) + Convert.ToDecimal(dtResult.Rows[i]["pretotal"]);

                // nowqty is read back through its string form as a double for the showtype tests.
                double nowqty = Convert.ToDouble(dtResult.Rows[i]["nowqty"].ToString());
                // showtype "1" drops rows whose closing quantity is zero. showtype "2" drops rows
                // with a non-zero closing quantity, and also rows whose preqty and inqty are both
                // zero. Any other value keeps every row. The example above is dropped under "1"
                // and kept under "2".
                if (queryParams.showtype == "1" && nowqty == 0)
                    dtResult.Rows.RemoveAt(i);
                else if ((queryParams.showtype == "2" && nowqty != 0) || ((queryParams.showtype == "2" && Convert.ToDecimal(dtResult.Rows[i]["preqty"]) == 0 && Convert.ToDecimal(dtResult.Rows[i]["inqty"]) == 0)))
                    dtResult.Rows.RemoveAt(i);
            }


            // The amount and price columns are passed to AppUtils.FormatCostPrice, and its
            // returned table is the result. The quantity columns are not in that list.
            return AppUtils.FormatCostPrice(dtResult, new string[] { "pretotal", "avgprice", "total", "backtotal", "avgbalancetotal", "balancetotal", "nowtotal" });
        }

    }
}
