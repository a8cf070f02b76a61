/*
 * Produces a per-product table of opening, period and closing quantities and amounts for the
 * current profile, filtered by the values the constructor stores in queryParams. DoQuery first
 * fetches the product list and adds one zeroed row per product. It then runs grouped SQL queries
 * in a fixed order and writes each result into the matching row by product id, so later stages
 * read values that earlier stages set. Closing figures are derived last, rows are filtered by
 * showtype, and AddSummaryItems names the columns the pager totals.
 */
using System;
using System.Linq;
using Carpa.Web;
using Carpa.Data;
using ComLib;
using Carpa.Web.Query;
using System.Data;
using Carpa.Web.Script;
using Narnia.Cake;
using Carpa.Data.Linq;

namespace Narnia.Report
{
    [Serializable]
    public class CommissionBalanceListParamDataSource : DbPagerDataSource<CommissionBalanceListParam>
    {
        /// <summary>
        /// The constructor only stores the filters; nothing is queried until DoQuery runs. An empty
        /// btypeid means no btypeid filter, and partypeid is used only when listtype is "1".
        /// </summary>
        public CommissionBalanceListParamDataSource(string btypeid,string begindate,string enddate,string listtype,string partypeid)
            : base(AppUtils.ConnectionString)
        {
            this.queryParams.btypeid = btypeid;
            this.queryParams.begindate = begindate;
            this.queryParams.enddate = enddate;
            this.queryParams.listtype = listtype;
            this.queryParams.partypeid = partypeid;
        }

        public override void AddSummaryItems(Carpa.Web.Script.SummaryItemCollection items)
        {
            // Only quantity and amount columns are totalled; the two average columns, avgprice and
            // avgbalancetotal, are left out of the summary.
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
            //构建表
            DataTable dt = new DataTable();
            // The numeric columns are typed decimal, so the string "0" placeholders written later
            // are converted on assignment and the Convert.ToDecimal calls further down read
            // numbers.
            dt.Columns.Add("id");
            dt.Columns.Add("usercode");
            dt.Columns.Add("fullname");
            dt.Columns.Add("standard");
            dt.Columns.Add("type");
            dt.Columns.Add("typeid");
            dt.Columns.Add("ptypeunit");
            dt.Columns.Add("preqty", typeof(decimal));
            dt.Columns.Add("pretotal", typeof(decimal));
            dt.Columns.Add("inqty", typeof(decimal));
            dt.Columns.Add("avgprice", typeof(decimal));
            dt.Columns.Add("total", typeof(decimal));
            dt.Columns.Add("backqty", typeof(decimal));
            dt.Columns.Add("backtotal", typeof(decimal));
            dt.Columns.Add("balanceqty", typeof(decimal));
            dt.Columns.Add("avgbalancetotal", typeof(decimal));
            dt.Columns.Add("balancetotal", typeof(decimal));
            dt.Columns.Add("nowqty", typeof(decimal));
            dt.Columns.Add("nowtotal", typeof(decimal));
            dt.Columns.Add("sonnum");
           
           
          
            //先查出所有的商品
            DataTable pdt = new DataTable();
            string strBTypeId = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.btypeid))
            {
              strBTypeId = " and  btypeid=@btypeid ";
              dbHelper.AddParameter("@btypeid",queryParams.btypeid);
            }
            string strParTypeId = string.Empty;
            // When listtype is "1", the product query keeps only products whose partypeid starts
            // with the given value, through LIKE with a trailing %.
            if (queryParams.listtype == "1")
            {
              strParTypeId = " and  ptype.partypeid like @partypeid ";
              dbHelper.AddParameter("@partypeid", queryParams.partypeid + "%");
            }

            //商品
            string sql = string.Format(@"select distinct * from 
                                        (
                                        select ptype.id,ptype.UserCode,ptype.FullName,ptype.Standard,ptype.Type,ptype.Area,ptype.Unit1,ptype.typeid,ptype.sonnum
                                             from commission left join 
                                            ptype on commission.PTYPEID=ptype.id
                                            where commission.profileid=@profileid and commission.TYPE=5 and ptype.profileid=@profileid  {0} {1} 
                                            group by commission.ptypeid
                                        union 
                                        select distinct ptype.id,ptype.UserCode,ptype.FullName,ptype.Standard,ptype.Type,ptype.Area,ptype.Unit1,ptype.typeid,ptype.sonnum
                                             from dlyother left join 
                                            ptype on dlyother.PTYPEID=ptype.id
                                            where dlyother.profileid=@profileid and ptype.profileid=@profileid and dlyother.ktypeid=3  {0} {1} 
                                            group by dlyother.ptypeid
                                        ) k", strBTypeId, strParTypeId);

            // The union merges a product found in both commission (TYPE 5) and dlyother (ktypeid
            // 3) into one row, because both halves select the same ptype columns. The partypeid
            // filter applies only to this list, and later stages match by id, so their results for
            // products outside the list are dropped.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            pdt = dbHelper.ExecuteSQL(sql);

            foreach (DataRow dr in pdt.Rows)
            {
               //先把商品往dt放
              DataRow row = dt.NewRow();
              row["usercode"] = dr["usercode"];
              row["fullname"] = dr["fullname"];
              row["standard"] = dr["standard"];
              row["type"] = dr["type"];
              row["typeid"] = dr["typeid"];
              row["ptypeunit"] = dr["Unit1"];
              row["id"] = dr["id"];
              row["sonnum"] = dr["sonnum"];
        

              // Every numeric cell starts at zero, so the additive stages and the closing
              // arithmetic find a number even for a product with no movements.
              row["preqty"] = "0";
              row["pretotal"] = "0";
              row["inqty"] = "0";
              row["avgprice"] = "0";
              row["total"] = "0";
              row["backqty"] = "0";
              row["backtotal"] = "0";
              row["balanceqty"] = "0";
              row["avgbalancetotal"] = "0";
              row["balancetotal"] = "0";
              row["nowqty"] = "0";
              row["nowtotal"] = "0";
              dt.Rows.Add(row);
            }

            //期初
            strBTypeId = "";
            if (!string.IsNullOrEmpty(queryParams.btypeid))
            {
              strBTypeId = " and btypeid=@btypeid ";
            }

            sql = string.Format(@"select (ifnull(a.qty,0)+ifnull(b.qty,0)) qty,(ifnull(a.total,0)+ifnull(b.total,0)) total,a.ptypeid from 
                            (select sum(if (vchtype=51,0, qty)) qty,ptypeid,sum(total) total from  dlyother where profileid=@profileid and date <@begin  and ktypeid='3' {0} group by ptypeid) a
                            left join (select sum(qty) qty,ptypeid,sum(total) total from dlybuy where profileid=@profileid and date <@begin  and ktypeid='3' {0} group by ptypeid)b
                            on a.ptypeid=b.ptypeid", strBTypeId);
            
            // The opening query sums dlyother and dlybuy rows dated before begindate. Rows with
            // vchtype 51 count towards total but not qty. dlyother is the left side of the join,
            // so a product with only dlybuy rows before the start gets nothing from this query.
            // Example: dlyother qty 10 total 100 plus dlybuy qty 2 total 30 give preqty 12 and
            // pretotal 130.
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            pdt = dbHelper.ExecuteSQL(sql);
            foreach (DataRow dr in pdt.Rows)
            {
                // Each result is matched by product id against the list built above; a result
                // whose id matches no row, or more than one row, is ignored.
                DataRow[] matchedRows = dt.Select("id=" + dr["ptypeid"].ToString());
                if (matchedRows.Length == 1)
                {
                    // This stage assigns rather than adds, so it must run before the inicommission
                    // stage, which adds onto preqty and pretotal.
                    matchedRows[0]["preqty"] = dr["qty"];
                    matchedRows[0]["pretotal"] = dr["total"];
                }
            }

            //把期初的数据加进来
            sql = string.Format(@"select inicommission.ptypeid,inicommission.btypeid,sum(inicommission.qty) qty,inicommission.type,sum(inicommission.taxtotal) taxtotal,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id 
                         where inicommission.profileid=@profileid and ptype.profileid=@profileid
                               and inicommission.type =5 {0}  group by inicommission.ptypeid", strBTypeId);
            // Type 5 inicommission rows are added to the opening figures, using taxtotal for the
            // amount. For example, preqty 12 plus an inicommission qty of 3 gives 15.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            pdt = dbHelper.ExecuteSQL(sql);
            foreach (DataRow dr in pdt.Rows)
            {
                DataRow[] matchedRows = dt.Select("id=" + dr["ptypeid"].ToString());
                if (matchedRows.Length == 1)
                {
                    matchedRows[0]["preqty"] = Convert.ToDecimal(matchedRows[0]["preqty"]) + Convert.ToDecimal(dr["qty"]);
                    matchedRows[0]["pretotal"] = Convert.ToDecimal(matchedRows[0]["pretotal"]) + Convert.ToDecimal(dr["taxtotal"]);
                }
            }


            //佣金结算
            sql = string.Format(@"select sum(qty) qty,ptypeid,(sum(total)/sum(qty)) avgprice,sum(total) total from dlyother  where profileid=@profileid and date between @begin and @end and vchtype=27  and ktypeid='3' {0} group by ptypeid",strBTypeId);
            // Rows with vchtype 27 in the period set inqty and total, with avgprice computed in
            // SQL as the summed total divided by the summed qty.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            pdt=dbHelper.ExecuteSQL(sql);
            foreach (DataRow dr in pdt.Rows)
            {
              DataRow[] matchedRows=dt.Select("id="+dr["ptypeid"].ToString());
              if (matchedRows.Length == 1)
              {
                matchedRows[0]["inqty"] = dr["qty"];
                 matchedRows[0]["avgprice"]=dr["avgprice"];
                 matchedRows[0]["total"]=dr["total"];
              }
            }

           //其他入库
            sql = string.Format(@"select sum(qty) qty,ptypeid,sum(total) total from dlyother  where profileid=@profileid and date between @begin and @end and vchtype=51  and ktypeid='3' {0} group by ptypeid", strBTypeId);
           // Rows with vchtype 51 add only their amount to total; inqty is untouched and avgprice
           // is recomputed from the new total. Example: inqty 10 and total 100, plus 20 here, give
           // total 120 and avgprice 12. This needs the vchtype 27 stage to have run first.
           dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
           dbHelper.AddParameter("@begin", queryParams.begindate);
           dbHelper.AddParameter("@end", queryParams.enddate);
           if (!string.IsNullOrEmpty(queryParams.btypeid))
               dbHelper.AddParameter("@btypeid", queryParams.btypeid);
           pdt = dbHelper.ExecuteSQL(sql);
           foreach (DataRow dr in pdt.Rows)
            {
              DataRow[] matchedRows = dt.Select("id=" + dr["ptypeid"].ToString());
              if (matchedRows.Length == 1)
              {
                  matchedRows[0]["total"] = Convert.ToDecimal(matchedRows[0]["total"]) + Convert.ToDecimal(dr["total"]);
                  // The average is skipped when the intake quantity is zero, which avoids a
                  // division by zero. Zero is matched by value, whatever its scale.
                  if (Convert.ToDecimal(matchedRows[0]["inqty"]) != 0)
                      matchedRows[0]["avgprice"] = Convert.ToDecimal(matchedRows[0]["total"])/Convert.ToDecimal(matchedRows[0]["inqty"]);
              }
            }

            //佣金退回
           sql = string.Format(@"select -sum(qty) qty,ptypeid,-sum(total) total from dlyother  where profileid=@profileid and date between @begin and @end and vchtype=31  and ktypeid='3' {0} group by ptypeid", strBTypeId);
           // The SQL negates the vchtype 31 sums, so a stored qty sum of -3 becomes backqty 3,
           // which the closing formula then subtracts.
           dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
           dbHelper.AddParameter("@begin", queryParams.begindate);
           dbHelper.AddParameter("@end", queryParams.enddate);
           if (!string.IsNullOrEmpty(queryParams.btypeid))
               dbHelper.AddParameter("@btypeid", queryParams.btypeid);
           pdt = dbHelper.ExecuteSQL(sql);
           foreach (DataRow dr in pdt.Rows)
            {
              DataRow[] matchedRows = dt.Select("id=" + dr["ptypeid"].ToString());
              if (matchedRows.Length == 1)
              {
                matchedRows[0]["backqty"] = dr["qty"];
                matchedRows[0]["backtotal"] = dr["total"];
              }
            }


           //发票结算
            sql = string.Format(@"select -sum(qty) qty,ptypeid,(sum(total)/sum(qty)) avgprice,-sum(total) total from dlybuy  where profileid=@profileid and date between @begin and @end and vchtype=28  and ktypeid='3' {0} group by ptypeid", strBTypeId);
            // Rows with vchtype 28 from dlybuy are negated the same way into balanceqty and
            // balancetotal. avgprice is not negated, but it equals the ratio of the negated total
            // to the negated qty, because both sums change sign together.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            pdt = dbHelper.ExecuteSQL(sql);
            foreach (DataRow dr in pdt.Rows)
            {
              DataRow[] matchedRows = dt.Select("id=" + dr["ptypeid"].ToString());
              if (matchedRows.Length == 1)
              {
                matchedRows[0]["balanceqty"] = dr["qty"];
                matchedRows[0]["balancetotal"] = dr["total"];
                matchedRows[0]["avgbalancetotal"] = dr["avgprice"];
              }
            }

            // The loop runs from the last row down, so RemoveAt never shifts a row that is still
            // to be visited. Closing qty is preqty + inqty - backqty - balanceqty; for example 15
            // + 10 - 3 - 4 gives nowqty 18. nowtotal is formed the same way from the amount
            // columns.
            for (int i= dt.Rows.Count-1 ; i>=0; i--)
            {
              dt.Rows[i]["nowqty"]=Convert.ToDecimal(dt.Rows[i]["inqty"]) -Convert.ToDecimal(dt.Rows[i]["backqty"]) -Convert.ToDecimal(dt.Rows[i]["balanceqty"]) +Convert.ToDecimal(dt.Rows[i]["preqty"]);
              dt.Rows[i]["nowtotal"] = Convert.ToDecimal(dt.Rows[i]["total"]) - Convert.ToDecimal(dt.Rows[i]["backtotal"]) - Convert.ToDecimal(dt.Rows[i]["balancetotal"]) + Convert.ToDecimal(dt.Rows[i]["pretotal"]);
              // showtype "1" drops rows whose closing quantity is exactly zero and "2" keeps only
              // those rows. The check compares the value, so a zero written as "0.0000" counts
              // as zero here.
              if (queryParams.showtype == "1" && (Convert.ToDecimal(dt.Rows[i]["nowqty"])==0 ))
              {
                  dt.Rows.RemoveAt(i);
              }
              else if (queryParams.showtype == "2" && Convert.ToDecimal(dt.Rows[i]["nowqty"]) != 0)
              {
                  dt.Rows.RemoveAt(i);
              }
            }
           // Only the amount and average columns are passed to FormatCostPrice; the quantity
           // columns are not in its list.
           return AppUtils.FormatCostPrice(dt, new string[] { "pretotal", "total", "backtotal", "balancetotal", "nowtotal", "avgprice", "avgbalancetotal" });
        }
    }
}
