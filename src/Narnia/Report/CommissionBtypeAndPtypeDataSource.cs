/*
 * Builds report rows of stock per business unit (btype) and product (ptype) for the current
 * profile and a date range. The constructor copies the request values into queryParams. DoQuery
 * then runs a chain of SQL queries through one DbHelper: the first lists every unit/product pair,
 * and the later ones add period movements and opening balances to those pairs. The type value is
 * matched directly in SQL against commission.type. It is also tested for "5", which switches each
 * query to a second set of voucher type and ktypeid codes and turns on cost-price formatting of
 * the amounts.
 */
using System;
using Carpa.Web.Script;
using Carpa.Data;
using System.Data;
using Carpa.Web.UI.WebControls;


namespace Narnia.Report
{
    /// <summary>
    /// Query inputs are kept as raw strings. An empty btypeid or ptypeid means that key is not
    /// filtered on.
    /// </summary>
    [Serializable]
    public class CommissionBtypeAndPtypeParam
    {
        public string ptypeid;
        public string btypeid;
        public string begindate;
        public string enddate;
        public string type;
    }

    [Serializable]
    public class CommissionBtypeAndPtypeDataSource : DbPagerDataSource<CommissionBtypeAndPtypeParam>
    {
        /// <summary>
        /// The page passes btypeid before ptypeid, matching this parameter order. Swapping the
        /// arguments would filter on the wrong key without any error.
        /// </summary>
        public CommissionBtypeAndPtypeDataSource(string btypeid, string ptypeid,
            string begindate, string enddate, string type)
            :
            base(AppUtils.ConnectionString)
        {
            queryParams.btypeid = btypeid;
            queryParams.begindate = begindate;
            queryParams.enddate = enddate;
            queryParams.ptypeid = ptypeid;
            queryParams.type = type;
        }


        /// <summary>
        /// These must match the names of the decimal columns that DoQuery adds to result, or the
        /// summary row would not find them.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("nowqty");
            items.Add("nowtotal");
            items.Add("endqty");
            items.Add("endtotal");
        }

        private void AddFilterParameters(DbHelper dbHelper)
        {
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);
            if (!string.IsNullOrEmpty(queryParams.ptypeid))
                dbHelper.AddParameter("@ptypeid", queryParams.ptypeid);
        }

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            // Text columns hold the pair's identity and labels. The decimal columns hold the sums
            // that later steps accumulate.
            DataTable result = new DataTable();
            result.Columns.Add("id");
            result.Columns.Add("busercode");
            result.Columns.Add("bfullname");
            result.Columns.Add("phone");
            result.Columns.Add("pusercode");
            result.Columns.Add("pfullname");
            result.Columns.Add("standard");
            result.Columns.Add("type");
            result.Columns.Add("typeid");
            result.Columns.Add("btypeid");
            result.Columns.Add("ptypeunit");
            result.Columns.Add("nowqty", typeof(decimal));
            result.Columns.Add("nowtotal", typeof(decimal));
            result.Columns.Add("endqty", typeof(decimal));
            result.Columns.Add("endtotal", typeof(decimal));
            result.Columns.Add("preqty", typeof(decimal));
            result.Columns.Add("pretotal", typeof(decimal));

            DataTable table = new DataTable();

            // The same two filters are written twice, once qualified by commission and once by
            // dlyother, because each half of the union reads a different table.
            string where = string.Empty;
            string where2 = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.btypeid))
            {
                where = " and commission.btypeid=@btypeid";
                where2 = " and dlyother.btypeid=@btypeid";
            }
            if (!string.IsNullOrEmpty(queryParams.ptypeid))
            {
                where += " and commission.ptypeid=@ptypeid";
                where2 += " and dlyother.ptypeid=@ptypeid";
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            AddFilterParameters(dbHelper);
            dbHelper.AddParameter("@type", queryParams.type);
            // The first query fixes the row set: commission rows of the requested type, unioned
            // with dlyother rows whose ktypeid is {1} ("3" for type "5", else "2"). The outer
            // group by id,btypeid gives one row per product/unit pair, even when both halves
            // contain that pair. Its qty and total are not copied, so every pair starts at zero.
            string sql = string.Format(@" select distinct busercode,bfullname,phone,pusercode,pfullname,id,
                                                  btypeid,typeid,Standard,Type,Unit1,sum(qty) qty,sum(total) total from (
                                           select btype.UserCode busercode,btype.FullName bfullname,btype.phone
                                        , ptype.UserCode pusercode ,ptype.FullName pfullname,ptype.id,commission.btypeid ,btype.typeid,
                                        ptype.Standard,ptype.Type ,ptype.Unit1 ,commission.qty,commission.taxtotal total
                                        from commission 
                                        left join ptype on commission.PTYPEID=ptype.id 
                                        left join btype on commission.BTYPEID=btype.id 
                                        where commission.type=@type and commission.profileid=@profileid 
                                        and ptype.profileid=@profileid  and btype.profileid=@profileid 
                                         {0}  group by commission.ptypeid ,commission.BTYPEID
                                          union

                                    select distinct btype.UserCode busercode,btype.FullName bfullname,btype.phone
                                    , ptype.UserCode pusercode ,ptype.FullName pfullname,ptype.id,dlyother.btypeid ,btype.typeid,
                                    ptype.Standard,ptype.Type ,ptype.Unit1 ,0.0 qty,0.0 total
                                    from dlyother 
                                    left join ptype on dlyother.PTYPEID=ptype.id 
                                    left join btype on dlyother.BTYPEID=btype.id 
                                    where dlyother.ktypeid={1} and dlyother.profileid=@profileid 
                                    and ptype.profileid=@profileid   and btype.profileid=@profileid {2}
                                    group by dlyother.ptypeid,dlyother.btypeid ) k group by id,btypeid", where, queryParams.type == "5" ? "3" : "2", where2);

            // The table variable is reused for every later query; only result carries state
            // between steps.
            table = dbHelper.ExecuteSQL(sql);

            foreach (DataRow row in table.Rows)
            {
                DataRow _row = result.NewRow();

                _row["busercode"] = row["busercode"];
                _row["bfullname"] = row["bfullname"];
                _row["pusercode"] = row["pusercode"];
                _row["pfullname"] = row["pfullname"];
                _row["phone"] = row["phone"];
                _row["standard"] = row["standard"];
                _row["type"] = row["type"];
                _row["typeid"] = row["typeid"];
                _row["ptypeunit"] = row["Unit1"];
                _row["id"] = row["id"];
                _row["btypeid"] = row["btypeid"];

                // The string "0" is stored as decimal zero by the typed column. Because every pair
                // is zeroed here, the Convert.ToDecimal reads in later loops start from a number.
                _row["nowqty"] = "0";
                _row["nowtotal"] = "0";
                _row["endqty"] = "0";
                _row["endtotal"] = "0";
                result.Rows.Add(_row);
            }

            //本期库存
            string where3 = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.btypeid))
                where3 = " and btypeid=@btypeid";
            if (!string.IsNullOrEmpty(queryParams.ptypeid))
                where3 += " and ptypeid=@ptypeid";

            // Period movements are summed from dlyother rows inside the date range, using vchtype
            // 27 and ktypeid '3' for type "5" and vchtype 25 and ktypeid '2' otherwise. The sums
            // are added to nowqty and nowtotal.
            if (queryParams.type == "5")
                sql = string.Format(@"select sum(qty) qty,ptypeid,sum(total) total,btype.typeid,btype.id btypeid from dlyother left join btype on btype.id=dlyother.btypeid  where btype.profileid=@profileid and dlyother.profileid=@profileid and date between @begin and @end and vchtype=27  and ktypeid='3' {0} group by  id,btypeid,ptypeid", where3);
            else
                sql = string.Format(@"select sum(qty) qty,ptypeid,sum(total) total,btype.typeid,btype.id btypeid from dlyother left join btype on btype.id=dlyother.btypeid  where btype.profileid=@profileid and dlyother.profileid=@profileid and date between @begin and @end and vchtype=25  and ktypeid='2' {0} group by  id,btypeid,ptypeid", where3);



            // Each query is preceded by the parameters it references, added again even when an
            // earlier query used the same name.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            AddFilterParameters(dbHelper);
            table = dbHelper.ExecuteSQL(sql);

            foreach (DataRow row in result.Rows)
            {
                // A query row matches a result row when its btypeid and ptypeid equal the result's
                // btypeid and id; result's id column holds the product id. Both are compared as
                // strings inside quoted Select literals.
                DataRow[] _rows = table.Select("btypeid = '" + row["btypeid"].ToString() + "' and ptypeid='" + row["id"].ToString() + "'");
                foreach (DataRow _row in _rows)
                {
                    row["nowqty"] = Convert.ToDecimal(row["nowqty"]) + Convert.ToDecimal(_row["qty"]);
                    row["nowtotal"] = Convert.ToDecimal(row["nowtotal"]) + Convert.ToDecimal(_row["total"]);
                }
            }


            //查询期初库存数据
            if (queryParams.type == "5")
                sql = string.Format(@"select inicommission.*,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id 
                         where inicommission.profileid=@profileid and ptype.profileid=@profileid
                               and inicommission.type =5 {0}  ", where3);
            else
                sql = string.Format(@"select inicommission.*,ptype.typeid from inicommission left join ptype on inicommission.ptypeid=ptype.id 
                         where inicommission.profileid=@profileid and ptype.profileid=@profileid
                               and inicommission.type =1 {0}  ", where3);


            // Opening balances are read from inicommission, using type 5 for report type "5" and
            // type 1 otherwise, and filtered by where3.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            AddFilterParameters(dbHelper);
            table = dbHelper.ExecuteSQL(sql);

            foreach (DataRow row in result.Rows)
            {
                DataRow[] _rows = table.Select("btypeid = '" + row["btypeid"].ToString() + "' and ptypeid='" + row["id"].ToString() + "'");
                foreach (DataRow _row in _rows)
                {
                    // The opening amount and quantity are assigned, not added, from taxtotal and
                    // qty, so the last matching row wins. Until the final loop, endqty and
                    // endtotal hold only the opening values.
                    row["endtotal"] = Convert.ToDecimal(_row["taxtotal"]);
                    row["endqty"] = Convert.ToDecimal(_row["qty"]);
                }
            }

            // These queries return negated sums (vchtype 31 or 30), and the loop below subtracts
            // them, so the raw sum is added. For example, a raw qty of 10 comes back as -10, and
            // nowqty - (-10) adds 10.
            if (queryParams.type == "5")
                sql = string.Format(@"select -sum(qty) qty,ptypeid,-sum(total) total,btype.typeid,btype.id btypeid from dlyother left join btype on btype.id=dlyother.btypeid  where dlyother.profileid=@profileid and btype.profileid=@profileid and date between @begin and @end and vchtype=31  and ktypeid='3' {0} group by dlyother.btypeid,ptypeid", where3);
            else
                sql = string.Format(@"select -sum(qty) qty,ptypeid,-sum(total) total,btype.typeid,btype.id btypeid from dlyother left join btype on btype.id=dlyother.btypeid  where dlyother.profileid=@profileid and btype.profileid=@profileid and date between @begin and @end and vchtype=30  and ktypeid='2' {0} group by dlyother.btypeid,ptypeid", where3);



            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            AddFilterParameters(dbHelper);
            table = dbHelper.ExecuteSQL(sql);

            foreach (DataRow row in result.Rows)
            {
                DataRow[] _rows = table.Select("btypeid = '" + row["btypeid"].ToString() + "' and ptypeid='" + row["id"].ToString() + "'");
                foreach (DataRow _row in _rows)
                {
                    row["nowqty"] = Convert.ToDecimal(row["nowqty"]) - Convert.ToDecimal(_row["qty"]);
                    row["nowtotal"] = Convert.ToDecimal(row["nowtotal"]) - Convert.ToDecimal(_row["total"]);
                }
            }


            // Only an amount is selected (vchtype 51 or 50). It is added to nowtotal while nowqty
            // stays as it was, so the value changes without any change in quantity.
            if (queryParams.type == "5")
                sql = string.Format(@"select ptypeid,sum(total) total,btype.typeid,btype.id btypeid from dlyother left join btype on btype.id=dlyother.btypeid  where dlyother.profileid=@profileid and btype.profileid=@profileid and date between @begin and @end and vchtype=51  and ktypeid='3' {0} group by dlyother.btypeid,ptypeid", where3);
            else
                sql = string.Format(@"select ptypeid,sum(total) total,btype.typeid,btype.id btypeid from dlyother left join btype on btype.id=dlyother.btypeid  where dlyother.profileid=@profileid and btype.profileid=@profileid and date between @begin and @end and vchtype=50  and ktypeid='2' {0} group by dlyother.btypeid,ptypeid", where3);



            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            AddFilterParameters(dbHelper);
            table = dbHelper.ExecuteSQL(sql);


            foreach (DataRow row in result.Rows)
            {
                DataRow[] _rows = table.Select("btypeid = '" + row["btypeid"].ToString() + "' and ptypeid='" + row["id"].ToString() + "'");
                foreach (DataRow _row in _rows)
                {
                    row["nowtotal"] = Convert.ToDecimal(row["nowtotal"]) + Convert.ToDecimal(_row["total"]);
                }
            }

            // The source table depends on type: dlybuy with vchtype 28 and ktypeid '3' for "5",
            // otherwise dlysale with vchtype 26 and ktypeid '2'. As above, the sums are negated
            // here and subtracted below, so the raw sums are added to the period figures.
            if (queryParams.type == "5")
                sql = string.Format(@"select -sum(qty) qty,ptypeid,(sum(total)/sum(qty)) avgprice,-sum(total) total,btype.typeid,btype.id btypeid from dlybuy left join btype on btype.id=dlybuy.btypeid  where dlybuy.profileid=@profileid and btype.profileid=@profileid and date between @begin and @end and vchtype=28  and ktypeid='3' {0} group by dlybuy.btypeid,ptypeid", where3);
            else
                sql = string.Format(@"select -sum(qty) qty,ptypeid,(sum(total)/sum(qty)) avgprice,-sum(total) total,btype.typeid,btype.id btypeid from dlysale left join btype on btype.id=dlysale.btypeid  where dlysale.profileid=@profileid and btype.profileid=@profileid and date between @begin and @end and vchtype=26  and ktypeid='2' {0} group by dlysale.btypeid,ptypeid", where3);



            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);
            AddFilterParameters(dbHelper);
            table = dbHelper.ExecuteSQL(sql);


            foreach (DataRow row in result.Rows)
            {
                DataRow[] _rows = table.Select("btypeid = '" + row["btypeid"].ToString() + "' and ptypeid='" + row["id"].ToString() + "'");
                foreach (DataRow _row in _rows)
                {
                    row["nowqty"] = Convert.ToDecimal(row["nowqty"]) - Convert.ToDecimal(_row["qty"]);
                    row["nowtotal"] = Convert.ToDecimal(row["nowtotal"]) - Convert.ToDecimal(_row["total"]);
                }
            }
            //合计
            for (int i = result.Rows.Count - 1; i >= 0; i--)
            {
                // Closing equals opening plus the period net. For example, an opening endqty of 5
                // and a nowqty of 3 give 8, and amounts are handled the same way. This must run
                // after every movement loop, since nowqty and nowtotal are final only then.
                result.Rows[i]["endqty"] = Convert.ToDecimal(result.Rows[i]["nowqty"]) + Convert.ToDecimal(result.Rows[i]["endqty"]);
                result.Rows[i]["endtotal"] = Convert.ToDecimal(result.Rows[i]["nowtotal"]) + Convert.ToDecimal(result.Rows[i]["endtotal"]);
            }

            // Only type "5" passes nowtotal and endtotal through FormatCostPrice; other types
            // return the decimals unchanged.
            if (queryParams.type == "5")
            {
                return AppUtils.FormatCostPrice(result, "nowtotal", "endtotal");
            }
            else
                return result;
        }



    }
}
