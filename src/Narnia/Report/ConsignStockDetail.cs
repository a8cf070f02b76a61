/*
 * Builds the consignment stock detail ledger page and the paged data source behind it. Initialize
 * reads showtype from the request and, for values "1" to "4", sets column show/hide flags, a title
 * and header labels in Context. It then stores a ConsignStockDetailDataSource, built from the same
 * request values, under "list". DoQuery runs one UNION ALL query over voucher detail tables and
 * copies the rows into a fixed table. It then adds running quantity, money and cost balances,
 * seeded with opening figures from ConsignStockDetailsHelper, which depend on the rows being
 * ordered by date and then voucher code.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Top4Net;

namespace Narnia.Report
{
    [NeedLogin]
    public class ConsignStockDetail : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // The view right on the detail report is checked first; the print and cost-price
            // rights are only read and handed to the template as flags.
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.Print);
            //新增查看成本价权限
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            // Only "1" to "4" are handled; any other value sets no column flags, title or preqty,
            // though daterange and list are still set below.
            string showtype = Request["showtype"].ToString();
            if (showtype == "1")
            {
                // Each key is a show/hide flag named after a column that DoQuery puts in its
                // table. Type 1 shows goods, partner and voucher columns plus all three running
                // balances, and hides warehouse, date, summary and money in/out.
                Context["kfullname"] = false;
                Context["bfullname"] = true;
                Context["number"] = true;
                Context["summary"] = false;
                Context["usercode"] = true;
                Context["pfullname"] = true;
                Context["standard"] = true;
                Context["vchcode"] = true;
                Context["vchtypeid"] = true;
                Context["type"] = true;
                Context["ptypeunit"] = true;
                Context["nowqty"] = true;
                Context["endqty"] = true;
                Context["total"] = true;
                Context["endtotal"] = true;
                Context["date"] = false;
                Context["addmoney"] = false;
                Context["submoney"] = false;
                Context["stotal"] = false;
                Context["costtotal"] = true;
                Context["endcosttotal"] = true;
                Context["title"] = "委托发货库存明细账本";
                Context["ptypefullname"] = "商   品:" + Request["ptypename"].ToString();
                Context["preqty"] = "";
            }
            else if (showtype == "2")
            {
                // Type 2 matches type 1 except that it shows the warehouse column and hides the
                // three running balances.
                Context["kfullname"] = true;
                Context["bfullname"] = true;
                Context["number"] = true;
                Context["summary"] = false;
                Context["usercode"] = true;
                Context["pfullname"] = true;
                Context["standard"] = true;
                Context["vchcode"] = true;
                Context["vchtypeid"] = true;
                Context["type"] = true;
                Context["ptypeunit"] = true;
                Context["nowqty"] = true;
                Context["endqty"] = false;
                Context["total"] = true;
                Context["endtotal"] = false;
                Context["date"] = false;
                Context["addmoney"] = false;
                Context["submoney"] = false;
                Context["stotal"] = false;
                Context["costtotal"] = true;
                Context["endcosttotal"] = false;
                Context["title"] = "委托结算明细账本";
                Context["ptypefullname"] = "商   品:" + Request["ptypename"].ToString();
                Context["preqty"] = "";
            }
            else if (showtype == "3")
            {
                // Type 3 is a money view: goods columns are hidden, while date, summary, money in,
                // money out and the remaining balance stotal are shown.
                Context["kfullname"] = false;
                Context["bfullname"] = false;
                Context["number"] = true;
                Context["summary"] = true;
                Context["usercode"] = false;
                Context["pfullname"] = false;
                Context["standard"] = false;
                Context["vchcode"] = false;
                Context["vchtypeid"] = false;
                Context["type"] = false;
                Context["ptypeunit"] = false;
                Context["nowqty"] = false;
                Context["endqty"] = false;
                Context["total"] = false;
                Context["endtotal"] = false;
                Context["date"] = true;
                Context["addmoney"] = true;
                Context["submoney"] = true;
                Context["stotal"] = true;
                Context["costtotal"] = false;
                Context["endcosttotal"] = false;
                Context["title"] = "委托查询明细账本";
                // A separate DbHelper, disposed at the end of the block, is opened only to compute
                // the opening balance shown in the header.
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    string ptypeid = Request["ptypeid"].ToString();
                    // The format "###0.####" prints no group separators and at most four decimals,
                    // dropping trailing zeros: 1234.5 prints as "1234.5" and 0 as "0".
                    Context["preqty"] = "此前余额: " + new ConsignStockDetailsHelper(dbHelper).QueryPreMoney(Request["beginDate"].ToString(), ptypeid).ToString("###0.####");
                }
                Context["ptypefullname"] = "往来单位:" + Request["ptypename"].ToString();
            }
            else if (showtype == "4")
            {
                Context["kfullname"] = false;
                Context["bfullname"] = false;
                Context["number"] = true;
                Context["summary"] = false;
                Context["usercode"] = true;
                Context["pfullname"] = true;
                Context["standard"] = true;
                Context["vchcode"] = false;
                Context["vchtypeid"] = false;
                Context["type"] = true;
                Context["ptypeunit"] = true;
                Context["nowqty"] = true;
                Context["endqty"] = false;
                Context["total"] = true;
                Context["endtotal"] = false;
                Context["date"] = false;
                Context["addmoney"] = false;
                Context["submoney"] = false;
                Context["stotal"] = false;
                Context["costtotal"] = true;
                Context["endcosttotal"] = false;
                Context["title"] = "委托客户商品明细账本";
                Context["ptypefullname"] = "往来单位:" + Request["ptypename"].ToString();
                Context["preqty"] = "";
            }
            Context["daterange"] = "查询时间: " + Request["beginDate"].ToString() + " 至 " + Request["endDate"].ToString();
            // Argument order is ptypeid, begin date, end date, showtype, typeid; the constructor
            // stores showtype in queryParams.showreport, which DoQuery's filter branches test.
            ConsignStockDetailDataSource datasource = new ConsignStockDetailDataSource(Request["ptypeid"].ToString(), Request["beginDate"].ToString(), Request["endDate"].ToString(), showtype, Request["typeid"].ToString());
            // btypeid is optional: a missing value becomes an empty string, which DoQuery treats
            // like "0", meaning no partner filter. The other request values are called with
            // ToString directly, so they must be present.
            datasource.SetBtypeid = Request["btypeid"] == null ? "" : Request["btypeid"].ToString();

            Context["list"] = datasource;
        }
    }
    #region 数据源
    /// <summary>
    /// Paged data source for the ledger; its filter state lives in the base class's queryParams,
    /// set by the constructor and SetBtypeid and read by DoQuery.
    /// </summary>
    [Serializable]
    public class ConsignStockDetailDataSource : DbPagerDataSource<CommissionStockDetailParam>
    {
        public ConsignStockDetailDataSource(string ptypeid, string begindate, string enddate, string showreport, string typeid)
            : base(AppUtils.ConnectionString)
        {
            queryParams.begindate = begindate;
            queryParams.enddate = enddate;
            queryParams.ptypeid = ptypeid;
            queryParams.showreport = showreport;
            queryParams.typeid = typeid;
        }

        /// <summary>
        /// Write-only so the optional partner id can be assigned after construction; Initialize
        /// always assigns it.
        /// </summary>
        public string SetBtypeid
        {
            set
            {
                queryParams.btypeid = value;
            }
        }

        /// <summary>
        /// Registers the per-row movement columns as summary items; the running-balance columns
        /// endqty, endtotal, endcosttotal and stotal are not registered.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("addmoney");
            items.Add("submoney");
            items.Add("nowqty");
            items.Add("total");
            items.Add("costtotal");

        }
        /// <summary>
        /// Works in three steps: build WHERE fragments and parameters, run one UNION ALL query
        /// sorted by date and voucher code, then copy rows and compute running balances from
        /// opening figures. The opening-figure helpers run on the same dbHelper after the main
        /// query.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            #region //返回的表结构
            // The schema is the same for every layout; the page flags decide which columns appear.
            // Typed columns convert the values assigned in the copy loop.
            DataTable data = new DataTable();
            data.Columns.Add("kfullname");
            data.Columns.Add("number");
            data.Columns.Add("bfullname");
            data.Columns.Add("usercode");
            data.Columns.Add("pfullname");
            data.Columns.Add("standard");
            data.Columns.Add("date", typeof(DateTime));
            data.Columns.Add("summary");
            data.Columns.Add("addmoney", typeof(decimal));
            data.Columns.Add("submoney", typeof(decimal));
            data.Columns.Add("vchcode");
            data.Columns.Add("vchtypeid");
            data.Columns.Add("type");
            data.Columns.Add("btypeid");
            data.Columns.Add("redold", typeof(bool));
            data.Columns.Add("ptypeunit");
            data.Columns.Add("nowqty", typeof(decimal));
            data.Columns.Add("endqty", typeof(decimal));
            data.Columns.Add("total", typeof(decimal));
            data.Columns.Add("endtotal", typeof(decimal));
            data.Columns.Add("costtotal", typeof(decimal));   // 成本价金额
            data.Columns.Add("endcosttotal", typeof(decimal));
            data.Columns.Add("stotal", typeof(decimal));    //剩余
            #endregion

            DataTable dt = new DataTable();
            string sql_ware = string.Empty;
            string sql_sale = string.Empty;
            // Filters apply only when ptypeid is non-empty; otherwise both fragments stay empty
            // and every consignment row in the date range is returned. The category filters use
            // typeid, and ptypeid is matched exactly only in type 4.
            if (!string.IsNullOrEmpty(queryParams.ptypeid))
            {
                dbHelper.AddParameter("@typeid", queryParams.typeid);
                if (queryParams.showreport == "1" || queryParams.showreport == "2")
                {
                    // LIKE with concat(@typeid,'%') is a prefix match on the goods category code,
                    // so a typeid of "0001" also takes in "000101".
                    sql_ware = " and dlyother.ptypeid in (select id from ptype where typeid like concat(@typeid,'%') )";
                    sql_sale = " and dlysale.ptypeid in (select id from ptype where typeid like concat(@typeid,'%') )";
                    // Both "" and "0" mean no partner filter; any other value limits both halves
                    // to that partner.
                    if (queryParams.btypeid != "" && queryParams.btypeid != "0")
                    {
                        sql_ware += " and dlyother.btypeid =@btypeid";
                        sql_sale += " and dlysale.btypeid =@btypeid";
                        dbHelper.AddParameter("@btypeid", queryParams.btypeid);
                    }
                }
                else if (queryParams.showreport == "3")
                {
                    sql_ware = " and dlyother.btypeid in(select id from btype where typeid like concat(@typeid,'%'))";
                    sql_sale = " and dlysale.btypeid in(select id from btype where typeid like concat(@typeid,'%'))";
                }
                else if (queryParams.showreport == "4")
                {
                    // Type 4 combines the partner category prefix with one exact goods id.
                    sql_ware = " and dlyother.btypeid in(select id from btype where typeid like concat(@typeid,'%'))";
                    sql_sale = " and dlysale.btypeid in(select id from btype where typeid like concat(@typeid,'%'))";
                    sql_ware += " and dlyother.ptypeid =@ptypeid";
                    sql_sale += " and dlysale.ptypeid =@ptypeid";
                    dbHelper.AddParameter("@ptypeid", queryParams.ptypeid);
                }
            }
            if (queryParams.showtype == "1")
            {
                sql_ware += " and dlyndx.redold!=1 ";
                sql_sale += " and dlyndx.redold!=1 ";
            }


            // @profileid confines every table to the current profile; BETWEEN makes @begin and
            // @end both inclusive.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", queryParams.begindate);
            dbHelper.AddParameter("@end", queryParams.enddate);

 

            // Three branches: dlyother rows of voucher types 26 and 50 at ktypeid '2' (quantity
            // negated, or 0 for type 50; amounts as stored); dlyother rows of types 25 and 30 at
            // any other ktypeid (quantity, total and cost negated); dlysale rows of types 25, 26,
            // 30 and 50 at ktypeid '2', signs as stored. {0} gets the dlyother fragment, {1} the
            // dlysale one. Since WHERE tests ptype.profileid and btype.profileid, rows without a
            // matching goods or partner row are dropped despite the left joins.
            string sql = string.Format(@"select * from ( 
                                                      select dlyndx.Number,dlyndx.redold,ptype.FullName pfullname,ptype.UserCode,ptype.Standard,ptype.Type,ptype.Unit1 ,
                                                       if(dlyndx.vchtype=50,0,-dlyother.Qty) qty ,dlyother.total,btype.fullname bfullname,dlyndx.vchcode,dlyndx.vchtype vchtypeid,
                                                        ifnull(stock.fullname,'委托库') kfullname,dlyother.costtotal,dlyndx.summary,dlyndx.date,dlyother.btypeid
                                                         from dlyother  
                                                        left join dlyndx on dlyndx.Vchcode = dlyother.Vchcode
                                                        left join ptype on dlyother.PtypeId=ptype.id
                                                        left join btype on dlyother.btypeid=btype.id
                                                        left join stock on dlyother.ktypeid=stock.id
                                                         where dlyndx.profileid=@profileid and dlyother.profileid=@profileid and ptype.profileid=@profileid and btype.profileid=@profileid
                                                         and dlyndx.vchtype in(26,50) and dlyndx.date between @begin and @end and dlyother.ktypeid='2' {0}  
                                                       
                                                          union all
                         
                                                             select dlyndx.Number,dlyndx.redold,ptype.FullName pfullname,ptype.UserCode,ptype.Standard,ptype.Type,ptype.Unit1 ,
                                                        -dlyother.Qty,-dlyother.total,btype.fullname bfullname,dlyndx.vchcode,dlyndx.vchtype vchtypeid,
                                                        ifnull(stock.fullname,'委托库') kfullname,-dlyother.costtotal,dlyndx.summary,dlyndx.date,dlyother.btypeid
                                                         from dlyother  
                                                        left join dlyndx on dlyndx.Vchcode = dlyother.Vchcode
                                                        left join ptype on dlyother.PtypeId=ptype.id
                                                        left join btype on dlyother.btypeid=btype.id
                                                        left join stock on dlyother.ktypeid=stock.id
                                                         where dlyndx.profileid=@profileid and dlyother.profileid=@profileid and ptype.profileid=@profileid and btype.profileid=@profileid
                                                         and dlyndx.vchtype in(25,30) and dlyndx.date between @begin and @end and dlyother.ktypeid!='2' {0}  

                                                            union all

                                                        select dlyndx.Number,dlyndx.redold,ptype.FullName pfullname,ptype.UserCode,ptype.Standard,ptype.Type,ptype.Unit1 ,
                                                       dlysale.Qty,(dlysale.total) total,btype.fullname bfullname,dlyndx.vchcode,dlyndx.vchtype vchtypeid,
                                                        ifnull(stock.fullname,'委托库') kfullname,dlysale.costtotal,dlyndx.summary,dlyndx.date,dlysale.btypeid
                                                         from dlysale  
                                                        left join dlyndx on dlyndx.Vchcode = dlysale.Vchcode
                                                        left join ptype on dlysale.PtypeId=ptype.id
                                                        left join btype on dlysale.btypeid=btype.id
                                                        left join stock on dlysale.ktypeid=stock.id
                                                         where dlyndx.profileid=@profileid and dlysale.profileid=@profileid and ptype.profileid=@profileid and btype.profileid=@profileid
                                                         and dlyndx.vchtype in(25,26,30,50) and dlyndx.date between @begin and @end and dlysale.ktypeid='2'  {1} ) k                               
                                                   ", sql_ware, sql_sale);

            // The running balances follow this order, so changing it changes every end value.
            dt = dbHelper.ExecuteSQL(sql + " order by k.date  ,k.vchcode ");

            // DataRow lookups by name ignore case when the name is unique, so "Number" and
            // "usercode" resolve to the number and UserCode columns.
            foreach (DataRow row in dt.Rows)
            {
                DataRow dr = data.NewRow();
                #region //明细
                dr["kfullname"] = row["kfullname"];
                dr["bfullname"] = row["bfullname"];
                dr["usercode"] = row["usercode"];
                dr["pfullname"] = row["pfullname"];
                dr["standard"] = row["standard"];
                dr["Number"] = row["Number"];
                dr["type"] = row["type"];
                dr["btypeid"] = row["btypeid"];
                dr["date"] = row["date"];
                dr["summary"] = row["summary"];
                dr["addmoney"] = 0;
                dr["submoney"] = 0;
                dr["redold"] = row["redold"];
                dr["ptypeunit"] = row["Unit1"];
                dr["vchcode"] = row["vchcode"];
                dr["vchtypeid"] = row["vchtypeid"];
                dr["costtotal"] = row["costtotal"];
                // End columns start as copies of the row's own movement so the balance loop can
                // build on them.
                dr["endcosttotal"] = row["costtotal"];
                dr["nowqty"] = row["qty"];
                dr["total"] = row["total"];
                dr["endqty"] = row["qty"];
                dr["endtotal"] = row["total"];
                data.Rows.Add(dr);
                #endregion

            }
            //期初值

            decimal premoney = new ConsignStockDetailsHelper(dbHelper).QueryPreMoney(queryParams.begindate, queryParams.ptypeid);
            decimal preproductcostmoney = new ConsignStockDetailsHelper(dbHelper).QueryPreProductCostMoney(queryParams.begindate, queryParams.ptypeid, queryParams.btypeid); // 此前成本价总额 
            if (data.Rows.Count > 0)
            {
                // Row 0's endqty held its own quantity; replacing it with the opening quantity
                // makes the row-0 step below add nowqty once, not twice.
                data.Rows[0]["endqty"] = new ConsignStockDetailsHelper(dbHelper).QueryPreQty(queryParams.begindate, queryParams.ptypeid, queryParams.btypeid);
                if (queryParams.showreport == "1")
                {
                    // For type 1 the opening money comes from QueryPreProductMoney, limited to one
                    // goods id and partner, replacing the QueryPreMoney value.
                    premoney = new ConsignStockDetailsHelper(dbHelper).QueryPreProductMoney(queryParams.begindate, queryParams.ptypeid, queryParams.btypeid);
                }
            }

            // Each row adds its movement to the previous row's balance. Example: opening quantity
            // 10 and money 100, rows with nowqty 3 and -5 and total 20 and -30 give endqty 13 then
            // 8 and endtotal 120 then 90.
            for (int i = 0; i < data.Rows.Count; i++)
            {
                if (i != 0)
                {
                    data.Rows[i]["endqty"] = Convert.ToDecimal(data.Rows[i - 1]["endqty"])
                     + Convert.ToDecimal(data.Rows[i]["nowqty"]);
                    data.Rows[i]["endtotal"] = Convert.ToDecimal(data.Rows[i - 1]["endtotal"])
                        + Convert.ToDecimal(data.Rows[i]["total"]);
                    data.Rows[i]["endcosttotal"] = Convert.ToDecimal(data.Rows[i - 1]["endcosttotal"])
                       + Convert.ToDecimal(data.Rows[i]["costtotal"]);
                }
                else
                {
                    // Row 0 has no previous row: endqty is opening quantity plus nowqty, and
                    // endtotal and endcosttotal, already holding the row's own amounts, get
                    // premoney and preproductcostmoney added.
                    data.Rows[i]["endqty"] = Convert.ToDecimal(data.Rows[i]["endqty"])
                                       + Convert.ToDecimal(data.Rows[i]["nowqty"]);
                    data.Rows[i]["endtotal"] = Convert.ToDecimal(data.Rows[i]["endtotal"])
                                       + premoney;
                    data.Rows[i]["endcosttotal"] = Convert.ToDecimal(data.Rows[i]["endcosttotal"])
                                      + preproductcostmoney; // 成本价金额总额  
                }

                // Zero or more goes to addmoney; a negative total goes to submoney as a positive
                // number, so -30 gives submoney 30 and leaves addmoney 0.
                if (Convert.ToDecimal(data.Rows[i]["total"]) >= 0)
                    data.Rows[i]["addmoney"] = data.Rows[i]["total"];
                else
                    data.Rows[i]["submoney"] = -Convert.ToDecimal(data.Rows[i]["total"]);

                data.Rows[i]["stotal"] = data.Rows[i]["endtotal"];


            }
            // Both branches pass the table through AppUtils.FormatCostPrice; only the else branch
            // also names endcosttotal.
            if (queryParams.showtype == "4")
                return AppUtils.FormatCostPrice(data, "costtotal");
            else
                return AppUtils.FormatCostPrice(data, "costtotal", "endcosttotal");

        }
    }
    #endregion
}
