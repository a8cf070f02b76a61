/*
 * Builds a stock detail for one product under a commission arrangement, with one row per property
 * combination, optionally narrowed to one business unit. Initialize reads the page parameters and
 * passes them to QueryStock. QueryStock opens one DbHelper and hands it first to GetGoodsProperty,
 * which returns the property combinations, and then to Query. Query turns that list into a zeroed
 * result table. It then runs the receipt, return and settlement passes through SetNowQty,
 * SetNowQtyMoveBack and SetNowQtyMoveBalance, and each pass adds its sums to nowqty or subtracts
 * them. SetEndQty then adds the opening quantities and totals. Every pass matches rows on the
 * prop1/prop2/prop3 triple, so the combination list fixes which rows the report can show.
 */
using System;
using System.Linq;
using Carpa.Web.Script;
using System.Data;
using Narnia.Core;

namespace Narnia.Report
{
    [NeedLogin]
    public class CommissionBtypeAndPtypeGoodsDetails : Page
    {
        /// <summary>
        /// Fills the page Context with four things: the title built from usercode and pfullname,
        /// the table from QueryStock, column captions chosen by type, and property info for the
        /// product. The ptypeid parameter must parse as an unsigned integer, because ulong.Parse
        /// throws otherwise, and that parse happens only after the query has already run.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            string ptypeid = AppUtils.FetchValue<string>(pageParams, "ptypeid");
            string btypeid = AppUtils.FetchValue<string>(pageParams, "btypeid");
            string type = AppUtils.FetchValue<string>(pageParams, "type");
            string begindate = AppUtils.FetchValue<string>(pageParams, "begindate");
            string enddate = AppUtils.FetchValue<string>(pageParams, "enddate");
            Context["title"] = "商品明细 - [编号:" + AppUtils.FetchValue<string>(pageParams, "usercode") + " 名称:" + AppUtils.FetchValue<string>(pageParams, "pfullname") + "]";
            Context["datasource"] = QueryStock(ptypeid, btypeid, type, begindate, enddate);
            // Only type "1" gets the first caption pair; every other value, "5" included, gets the
            // second pair.
            if (type == "1")
            {
                Context["nowqty"] = "本期委托库存数";
                Context["endqty"] = "期末委托库存数";
            }
            else
            {
                Context["nowqty"] = "本期受托库存数";
                Context["endqty"] = "期末受托库存数";
            }
            AppUtils.PreparePTypePropInfosContext(Context, ulong.Parse(ptypeid));
        }

        /// <summary>
        /// GetGoodsProperty and Query share one DbHelper, and it is disposed when Query returns, so
        /// the DataTable is fully built before the helper is released.
        /// </summary>
        public DataTable QueryStock(string ptypeid, string btypeid, string type, string begindate, string enddate)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                DataTable allgoods = GetGoodsProperty(ptypeid, btypeid, type, dbHelper);
                return Query(dbHelper, ptypeid, btypeid, type, begindate, enddate, allgoods);
            }
        }

        private static void AddBtypeParameter(DbHelper dbHelper, string btypeid)
        {
            if (btypeid != "0")
                dbHelper.AddParameter("@btypeid", btypeid);
        }

        /// <summary>
        /// Builds the result in a fixed order. Zeroed rows come first, then receipts are added to
        /// nowqty and returns and settlements are subtracted from it, then opening values go into
        /// endqty and endtotal. Only after all of that does the last loop read the finished nowqty.
        /// </summary>
        private DataTable Query(DbHelper dbHelper, string ptypeid, string btypeid, string type, string begindate, string enddate, DataTable allgoods)
        {
            string tempsql = string.Empty;
            DataTable dt = CreateResultTable(allgoods);

            // Shared dlyother template: {0} is a sign prefix for the summed quantity, {1} the
            // vchtype, {2} the ktypeid and {3} the optional btype filter. Each SetNowQty variant
            // fills these in and adds @profileid, @begin, @end and @ptypeid just before it runs
            // the query.
            tempsql = @"select {0}sum(dlyother_detail.qty) qty,ptypeid,
                        prop1,prop2,prop3 from dlyother 
                        join dlyother_detail on dlyother.dlyorder = dlyother_detail.dlyorder
                        left join btype on btype.id=dlyother.btypeid  
                        where btype.profileid=@profileid and dlyother.profileid=@profileid 
                        and date between @begin and @end and vchtype={1} and ktypeid='{2}'  and ptypeid = @ptypeid {3} 
                        group by prop1,prop2,prop3";
            //收货
            string btypeFilter = string.Empty;
            // Like AddBtypeParameter, this treats "0" as no unit, so the filter text and its
            // parameter appear together or not at all.
            if (btypeid != "0")
                btypeFilter = " and btypeid=@btypeid";
            // Each of the three period queries gets its own AddBtypeParameter call right before it
            // runs, in the same way that each helper adds its other parameters again.
            AddBtypeParameter(dbHelper, btypeid);
            SetNowQty(dbHelper, ptypeid, type, begindate, enddate, dt, tempsql, btypeFilter);
            //退货 
            AddBtypeParameter(dbHelper, btypeid);
            SetNowQtyMoveBack(dbHelper, ptypeid, type, begindate, enddate, dt, tempsql, btypeFilter);
            string tempsql1 = "";
            //结售
            if (type == "5")
            { 
                // Type "5" reads settlements from dlybuy and every other type reads them from
                // dlysale. Both templates share the same placeholders, so SetNowQtyMoveBalance can
                // format either one.
                tempsql1 = @"select {0}sum(dlybuy_detail.qty) qty,ptypeid,
                        prop1,prop2,prop3 from dlybuy 
                        join dlybuy_detail on dlybuy.dlyorder = dlybuy_detail.dlyorder
                        left join btype on btype.id=dlybuy.btypeid  
                        where btype.profileid=@profileid and dlybuy.profileid=@profileid 
                        and date between @begin and @end and vchtype={1} and ktypeid='{2}'  and ptypeid = @ptypeid {3} 
                        group by prop1,prop2,prop3";
            }
            else
            {
                tempsql1 = @"select {0}sum(dlysale_detail.qty) qty,ptypeid,
                        prop1,prop2,prop3 from dlysale 
                        join dlysale_detail on dlysale.dlyorder = dlysale_detail.dlyorder
                        left join btype on btype.id=dlysale.btypeid  
                        where btype.profileid=@profileid and dlysale.profileid=@profileid 
                        and date between @begin and @end and vchtype={1} and ktypeid='{2}'  and ptypeid = @ptypeid {3} 
                        group by prop1,prop2,prop3";
            }
            AddBtypeParameter(dbHelper, btypeid);
            SetNowQtyMoveBalance(dbHelper, ptypeid, type, begindate, enddate, dt, tempsql1, btypeFilter);
            //期末
            //期末= 本期（增加值-减少值）+期初
            SetEndQty(dbHelper, ptypeid, btypeid, type, dt, ref btypeFilter);

            // Worked example: if the period passes leave nowqty at 6 and the opening records added
            // 5 to endqty, the row ends with endqty 11. endtotal is not touched here, so it keeps
            // only the opening value from SetEndQty.
            for (int i = dt.Rows.Count - 1; i >= 0; i--)
            {
                dt.Rows[i]["endqty"] = Convert.ToDecimal(dt.Rows[i]["nowqty"]) + Convert.ToDecimal(dt.Rows[i]["endqty"]);
            }
            // Only type "5" passes its totals through FormatCostPrice; other types get the table
            // as built.
            if (type == "5")
                return AppUtils.FormatCostPrice(dt, new string[] { "nowtotal", "endtotal" });
            else
                return dt;
        }

        /// <summary>
        /// Adds the opening commission quantities and values into endqty and endtotal. Both joined
        /// tables carry btypeid, so the filter needs the a. alias. taxtotal prices each detail row
        /// at its header's average: a header total of 100 for qty 10 with a detail qty of 3 gives 3
        /// * (100/10) = 30. Type "5" reads records of type 5; every other value reads type 1.
        /// </summary>
        private static void SetEndQty(DbHelper dbHelper, string ptypeid, string btypeid, string type, DataTable dt, ref string btypeFilter)
        {
            string tempsql = string.Empty;
            if (btypeid != "0")
                btypeFilter = " and a.btypeid=@btypeid";
            if (type == "5")
            {
                tempsql = string.Format(@"select a.qty,prop1,prop2,prop3,a.qty * (b.total/b.qty) as taxtotal 
                            from inicommission_detail a join inicommission b 
                            on a.ptypeid = b.ptypeid and a.btypeid = b.btypeid and a.type=b.type
                            where a.profileid = b.profileid and a.profileid=@profileid and a.type =5 and a.ptypeid = @ptypeid {0}  ", btypeFilter);
            }
            else
            {
                tempsql = string.Format(@"select a.qty,prop1,prop2,prop3,a.qty * (b.total/b.qty) as taxtotal 
                            from inicommission_detail a join inicommission b 
                            on a.ptypeid = b.ptypeid and a.btypeid = b.btypeid and a.type=b.type
                            where a.profileid = b.profileid and a.profileid=@profileid and a.type =1 and a.ptypeid = @ptypeid {0}  ", btypeFilter);
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            AddBtypeParameter(dbHelper, btypeid);
            DataTable tempdt = dbHelper.ExecuteSQL(tempsql);
           
            foreach (DataRow row in dt.Rows)
            {
                // A combination with no opening record keeps endqty and endtotal at 0. Several
                // opening rows for the same triple all accumulate.
                DataRow[] rows = tempdt.Select("prop1 = " + row["prop1"].ToString() + " and prop2 = " + row["prop2"].ToString() + " and prop3 = " + row["prop3"].ToString());
                foreach (DataRow row1 in rows)
                {
                    // Opening rows that share one property combination are added together.
                    row["endqty"] = Convert.ToDecimal(row["endqty"]) + Convert.ToDecimal(row1["qty"]);
                    row["endtotal"] = Convert.ToDecimal(row["endtotal"]) + Convert.ToDecimal(row1["taxtotal"]);
                }
            }
        }
        /// <summary>
        /// Subtracts settlement quantities from nowqty. With the "-" prefix the SQL returns the
        /// negated sum, and the loop subtracts that. So a stored sum of -4 comes back as 4 and
        /// lowers nowqty by 4, while a stored sum of 4 raises nowqty by 4.
        /// </summary>
        private static void SetNowQtyMoveBalance(DbHelper dbHelper, string ptypeid, string type, string begindate, string enddate, DataTable dt, string tempsql, string btypeFilter)
        {
            string nowqtysql = string.Empty;
            if (type == "5")
                nowqtysql = string.Format(tempsql, "-", "28", "3", btypeFilter);
            else
                nowqtysql = string.Format(tempsql, "-", "26", "2", btypeFilter);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", begindate);
            dbHelper.AddParameter("@end", enddate);
            dbHelper.AddParameter("@ptypeid", ptypeid);
            DataTable tempdt = dbHelper.ExecuteSQL(nowqtysql);
            foreach (DataRow row in dt.Rows)
            {
                DataRow[] rows = tempdt.Select("prop1 = " + row["prop1"].ToString() + " and prop2 = " + row["prop2"].ToString() + " and prop3 = " + row["prop3"].ToString());
                foreach (DataRow row1 in rows)
                {
                    row["nowqty"] = Convert.ToDecimal(row["nowqty"]) - Convert.ToDecimal(row1["qty"]);
                }
            }
        }

        /// <summary>
        /// Same shape as SetNowQtyMoveBalance, but it runs the return query against dlyother: the
        /// SQL negates the sum and the loop subtracts it. A combination with no matching return
        /// keeps its nowqty.
        /// </summary>
        private static void SetNowQtyMoveBack(DbHelper dbHelper, string ptypeid, string type, string begindate, string enddate, DataTable dt, string tempsql, string btypeFilter)
        {
            string nowqtysql = string.Empty;
            if (type == "5")
                nowqtysql = string.Format(tempsql, "-", "31", "3", btypeFilter);
            else
                nowqtysql = string.Format(tempsql, "-", "30", "2", btypeFilter);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", begindate);
            dbHelper.AddParameter("@end", enddate);
            dbHelper.AddParameter("@ptypeid", ptypeid);
            DataTable tempdt = dbHelper.ExecuteSQL(nowqtysql);
            foreach (DataRow row in dt.Rows)
            {
                DataRow[] rows = tempdt.Select("prop1 = " + row["prop1"].ToString() + " and prop2 = " + row["prop2"].ToString() + " and prop3 = " + row["prop3"].ToString());
                foreach (DataRow row1 in rows)
                {
                    row["nowqty"] = Convert.ToDecimal(row["nowqty"]) - Convert.ToDecimal(row1["qty"]);
                }
            }
        }

        /// <summary>
        /// The only period pass with an empty sign prefix, so the summed quantity is added as it
        /// stands. For example, receipts of 5 and 3 for one combination come back as one grouped
        /// row of 8, and nowqty rises by 8.
        /// </summary>
        private static void SetNowQty(DbHelper dbHelper, string ptypeid, string type, string begindate, string enddate, DataTable dt, string tempsql, string btypeFilter)
        {
            string nowqtysql = string.Empty;
            if (type == "5")
                nowqtysql = string.Format(tempsql, "", "27", "3", btypeFilter);
            else
                nowqtysql = string.Format(tempsql, "", "25", "2", btypeFilter);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", begindate);
            dbHelper.AddParameter("@end", enddate);
            dbHelper.AddParameter("@ptypeid", ptypeid);
            DataTable tempdt = dbHelper.ExecuteSQL(nowqtysql);
            foreach (DataRow row in dt.Rows)
            {
                // The query groups by the property triple, so at most one row matches each
                // combination here.
                DataRow[] rows = tempdt.Select("prop1 = " + row["prop1"].ToString() + " and prop2 = " + row["prop2"].ToString() + " and prop3 = " + row["prop3"].ToString());
                foreach (DataRow row1 in rows)
                {
                    row["nowqty"] = Convert.ToDecimal(row["nowqty"]) + Convert.ToDecimal(row1["qty"]);
                }
            }
        }

        /// <summary>
        /// Returns the property combinations that define the report rows. If the product has none
        /// of its three properties enabled, a single 0/0/0 row stands for it. Otherwise each
        /// commission_detail record gives one row, with names from left joins and ifnull turning a
        /// missing id into 0 so later matching still works. If no commission record matches, the
        /// table and the report are empty.
        /// </summary>
        private DataTable GetGoodsProperty(string ptypeid, string btypeid, string type, DbHelper dbHelper)
        {
            string tempsql = string.Empty;
            IHashObject ptypeConfig = GetPropertysEnable(ptypeid, dbHelper);
            // The casts expect the ptype row to be found and its three flag columns to come back
            // as bool.
            bool ispropused = (bool)ptypeConfig["prop1_enabled"] || (bool)ptypeConfig["prop2_enabled"] || (bool)ptypeConfig["prop3_enabled"];
            if (!ispropused)
            {
                // distinct keeps a single 0/0/0 row even when several commission records match.
                tempsql = @"select distinct '' as prop1name, 0 as prop1,'' as prop2name, 0 as prop2,'' as prop3name, 0 as prop3 
                    from commission s where s.ptypeid =@ptypeid and s.type = @type and s.profileid = @profileid {0}";
            }
            else
            {
                // Rows are not deduplicated here, so two detail records with the same triple give
                // two result rows, and every later pass adds into both.
                tempsql = @" select v1.name prop1name,ifnull(v1.id,0) prop1,v2.name prop2name,ifnull(v2.id,0) prop2,v3.name prop3name,ifnull(v3.id,0) prop3 from commission_detail s
                            left join ptype_propvalue v1 on s.prop1=v1.id
                            left join ptype_propvalue v2 on s.prop2=v2.id
                            left join ptype_propvalue v3 on s.prop3=v3.id
                            where s.ptypeid=@ptypeid and type = @type {0} and s.profileid=@profileid";
            }
            // The {0} placeholder is filled on both branches, so the final SQL is left with no
            // format braces.
            if (btypeid != "0")
            {
                tempsql = string.Format(tempsql, " and s.btypeid=@btypeid ");
                dbHelper.AddParameter("@btypeid", btypeid);
            }
            else
            {
                tempsql = string.Format(tempsql, "");
            }
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@type", type);
            return dbHelper.ExecuteSQL(tempsql);
        }

        /// <summary>
        /// Reads the product's three property enable flags for the current profile and returns the
        /// first row as SelectFirstRow gives it.
        /// </summary>
        private IHashObject GetPropertysEnable(string ptypeid, DbHelper dbHelper)
        {
            string propsql = "select prop1_enabled ,prop2_enabled,prop3_enabled from ptype where profileid = @profileid and id = @ptypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@ptypeid", ptypeid);
            return dbHelper.SelectFirstRow(propsql);
        }

        /// <summary>
        /// The prop columns are untyped, while the quantity and total columns are decimal, so the
        /// "0" strings are stored as decimal zero. One row is made per input combination, and the
        /// input order is kept.
        /// </summary>
        private DataTable CreateResultTable(DataTable allgoods)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("prop1name");
            dt.Columns.Add("prop2name");
            dt.Columns.Add("prop3name");
            dt.Columns.Add("prop1");
            dt.Columns.Add("prop2");
            dt.Columns.Add("prop3");
            dt.Columns.Add("nowqty", typeof(decimal));
            dt.Columns.Add("nowtotal", typeof(decimal));
            dt.Columns.Add("endqty", typeof(decimal));
            dt.Columns.Add("endtotal", typeof(decimal));
            foreach (DataRow row in allgoods.Rows)
            {
                DataRow newrow = dt.NewRow();
                newrow["prop1name"] = row["prop1name"];
                newrow["prop2name"] = row["prop2name"];
                newrow["prop3name"] = row["prop3name"];
                newrow["prop1"] = row["prop1"];
                newrow["prop2"] = row["prop2"];
                newrow["prop3"] = row["prop3"];
                newrow["nowqty"] = "0";
                newrow["nowtotal"] = "0";
                newrow["endqty"] = "0";
                newrow["endtotal"] = "0";
                dt.Rows.Add(newrow);
            }
            return dt;
        }
    }
}
