/*
 * Builds a paged detail ledger of quantity and money movements over a date range, filtered by
 * product or business-unit classes. Initialize checks the view right and reads the showtype
 * request value (1 to 4). That value chooses the visible grid columns, the title and an
 * opening-quantity or opening-balance header line, and Initialize then hands the query values to a
 * CommissionStockDetailDataSource. DoQuery narrows voucher lines by the same value passed as
 * showreport and unions three line sources ordered by date and voucher code. It then walks the
 * rows to build running balances seeded from CommissionStockDetailsHelper.
 */
using System;
using System.Data;
using System.Linq;
using Carpa.Web.Script;

namespace Narnia.Report
{
    [NeedLogin]
    public class CommissionStockDetail: Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // Only the view right is enforced here. The print and cost-price rights are just
            // placed in Context.
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.Print);
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute); 

            // Any showtype other than 1 to 4 sets no column flags, title or preqty, and only
            // daterange and list are filled.
            string showType = Request["showtype"].ToString();

            if (showType == "1")
            {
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
                Context["costtotal"] = false;
                Context["title"] = "受托收货库存明细账本";
                // This helper connection exists only to read the opening quantity and is disposed
                // right away.
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    var ptypeid = Request["ptypeid"].ToString();
                    var btypeid = Request["btypeid"].ToString();
                    // The opening quantity uses the format ###0.####, with no thousands separator.
                    // For example, 12.5 shows as 12.5, 3 as 3 and 1234.56789 as 1234.5679.
                    Context["preqty"] = "此前余量: " + new CommissionStockDetailsHelper(dbHelper).QueryPreQty(Request["beginDate"].ToString(),ptypeid,btypeid).ToString("###0.####");
                }
                Context["ptypefullname"] = "商   品:" + Request["ptypename"].ToString();
            }
            else if (showType == "2")
            {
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
                Context["costtotal"] = false;
                Context["title"] = "受托结算明细账本";
                // Layouts 2 and 4 show no opening line, so preqty is set to an empty string.
                Context["preqty"] = "";
                Context["ptypefullname"] = "商   品:" + Request["ptypename"].ToString();
            }
            else if (showType == "3")
            {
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
                Context["title"] = "受托查询明细账本";
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    var ptypeid = Request["ptypeid"].ToString();
                    // Layout 3 shows an opening money balance from QueryPreMoney instead of a
                    // quantity, using the same format. Its caption is a business-unit label, but
                    // the text still comes from ptypename.
                    Context["preqty"] = "此前余额: " + new CommissionStockDetailsHelper(dbHelper).QueryPreMoney(Request["beginDate"].ToString(), ptypeid).ToString("###0.####");
                }
                Context["ptypefullname"] = "往来单位:" + Request["ptypename"].ToString();
            }


                else if (showType == "4")
                {
                    // Layout 4 is the only layout that shows costtotal.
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
                    Context["title"] = "受托供应商商品明细账本";
                    Context["preqty"] = "";
                    Context["ptypefullname"] = "往来单位:" + Request["ptypename"].ToString();
                }
            //1,受托收货明细账本 2，受托结算明细账本 3,受托查询明细账本
            
            Context["daterange"] = "查询时间: " + Request["beginDate"].ToString() + " 至 " + Request["endDate"].ToString();


            // showType travels as showreport, and DoQuery uses it to choose the filter. typeid is
            // the class prefix for the LIKE filters.
            CommissionStockDetailDataSource dataSource = new CommissionStockDetailDataSource(Request["ptypeid"].ToString(),
                Request["beginDate"].ToString(), Request["endDate"].ToString(),showType,Request["typeid"].ToString());
            // A missing btypeid becomes an empty string, which DoQuery treats like "0", so no
            // business-unit filter is added.
            dataSource.setBtypeid =Request["btypeid"]==null?"":Request["btypeid"].ToString();
            Context["list"] = dataSource;
        }
    }

    /// <summary>
    /// Holds the query values that DoQuery reads.
    /// </summary>
    [Serializable]
    public class CommissionStockDetailParam
    {
        public String ptypeid;

        public String begindate;

        public String enddate;

        public string showreport;

        /// <summary>
        /// Defaults to "0", and the constructor never sets it. Only the value "1" adds the
        /// redold!=1 filter in DoQuery.
        /// </summary>
        public string showtype="0";

        public string typeid;

        /// <summary>
        /// Both an empty string and "0" mean that no business-unit filter is applied in layouts 1
        /// and 2.
        /// </summary>
        public string btypeid;
    }


    /// <summary>
    /// The base class receives the connection string, and DoQuery builds the whole ledger table
    /// from queryParams.
    /// </summary>
    [Serializable]
    public class CommissionStockDetailDataSource : DbPagerDataSource<CommissionStockDetailParam>
    {
        public CommissionStockDetailDataSource(String ptypeid, String begindate, String enddate, String showreport,string typeid)
            : base(AppUtils.ConnectionString)
        {
            queryParams.begindate = begindate;
            queryParams.enddate = enddate;
            queryParams.ptypeid = ptypeid;
            queryParams.showreport = showreport;
            queryParams.typeid = typeid;
        }

        /// <summary>
        /// Write-only, so the page can supply the optional btypeid after construction. Initialize
        /// always sets it.
        /// </summary>
        public string setBtypeid
        {
            set
            {
                queryParams.btypeid = value;
            }
        }

        /// <summary>
        /// These are the columns the pager totals. addmoney and submoney come from DoQuery's
        /// balance loop, not from the SQL.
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
        /// Column names match the Context flags set in Initialize. redold, date and the quantity
        /// and money columns are typed, while the rest hold text.
        /// </summary>
        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            System.Data.DataTable table = new System.Data.DataTable();
            table.Columns.Add("kfullname");
            table.Columns.Add("number");
            table.Columns.Add("bfullname");
            table.Columns.Add("usercode");
            table.Columns.Add("pfullname");
            table.Columns.Add("standard");
            table.Columns.Add("date",typeof(DateTime));
            table.Columns.Add("summary");
            table.Columns.Add("addmoney",typeof(decimal));
            table.Columns.Add("submoney",typeof(decimal));
            table.Columns.Add("vchcode");
            table.Columns.Add("vchtypeid");
            table.Columns.Add("type");
            table.Columns.Add("redold", typeof(bool));
            table.Columns.Add("ptypeunit");
            table.Columns.Add("nowqty", typeof(decimal));
            table.Columns.Add("endqty", typeof(decimal));
            table.Columns.Add("total", typeof(decimal));
            table.Columns.Add("endtotal", typeof(decimal));
            table.Columns.Add("costtotal", typeof(decimal));
            table.Columns.Add("stotal", typeof(decimal));//余额

            //商品进销存的情况
            System.Data.DataTable dlyTable = new System.Data.DataTable();

            // Filters are appended as text. {0} receives dlyotherFilter in both dlyother branches
            // and {1} receives dlybuyFilter in the dlybuy branch. When ptypeid is empty, no class
            // filter is added for any layout.
            String dlyotherFilter = String.Empty;
            String dlybuyFilter = String.Empty;
            if (!String.IsNullOrEmpty(queryParams.ptypeid))
            {
                // Layouts 1 and 2 match products by class prefix: typeid 00001 becomes the pattern
                // 00001%, which matches both 00001 and 0000100002. A btypeid other than an empty
                // string or "0" narrows the rows to one business unit.
                if(queryParams.showreport == "1" || queryParams.showreport == "2")
                {
                    dlyotherFilter = " and dlyother.ptypeid in (select id from ptype where typeid like @typeid )";
                    dlybuyFilter = " and dlybuy.ptypeid in (select id from ptype where typeid like @typeid )";
                    dbHelper.AddParameter("@typeid", queryParams.typeid + "%");
                    if (queryParams.btypeid != "" && queryParams.btypeid != "0")
                    {
                        dlyotherFilter = dlyotherFilter + " and dlyother.btypeid =@btypeid";
                        dlybuyFilter = dlybuyFilter + " and dlybuy.btypeid =@btypeid";
                        dbHelper.AddParameter("@btypeid", queryParams.btypeid);
                    }
                }
                else if(queryParams.showreport == "3")
                {
                    // Layout 3 matches the business unit's class prefix and does not filter on the
                    // product id.
                    dlyotherFilter = " and dlyother.btypeid in(select id from btype where typeid like @typeid)";
                    dlybuyFilter = " and dlybuy.btypeid in(select id from btype where typeid like @typeid)";
                    dbHelper.AddParameter("@typeid", queryParams.typeid + "%");
                }
                else if (queryParams.showreport == "4")
                {
                    // Layout 4 combines the business-unit class prefix with one exact product id.
                    dlyotherFilter = " and dlyother.btypeid in(select id from btype where typeid like @typeid)";
                    dlybuyFilter = " and dlybuy.btypeid in(select id from btype where typeid like @typeid)";
                    dbHelper.AddParameter("@typeid", queryParams.typeid + "%");
                    dlyotherFilter = dlyotherFilter + " and dlyother.ptypeid =@ptypeid";
                    dlybuyFilter = dlybuyFilter + " and dlybuy.ptypeid =@ptypeid";
                    dbHelper.AddParameter("@ptypeid", queryParams.ptypeid);
                }
            }
            //显示含红单已审核和只显示已审核
            if (queryParams.showtype == "1")
            {
                dlyotherFilter += " and dlyndx.redold!=1 ";
                dlybuyFilter += " and dlyndx.redold!=1 ";
            }

            // @begin and @end are the request's date strings, and BETWEEN includes both ends.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@begin", queryParams.begindate); 
                dbHelper.AddParameter("@end", queryParams.enddate);
                /*--------增加农产收货手工批发dlyndx.vchtype in(28,31)-----------------*/
                String dlyQueryString = String.Format(
                    @"select * from ( select dlyndx.Number,dlyndx.redold,ptype.FullName pfullname,ptype.UserCode,ptype.Standard,ptype.Type,ptype.Unit1 ,
                                                        if(dlyndx.vchtype=51,0,dlyother.Qty) qty,dlyother.total,btype.fullname bfullname,dlyndx.vchcode,dlyndx.vchtype vchtypeid,
                                                        ifnull(stock.fullname,'受托库') kfullname,dlyother.costtotal,dlyndx.summary,dlyndx.date
                                                         from dlyother  
                                                        left join dlyndx on dlyndx.Vchcode = dlyother.Vchcode
                                                        left join ptype on dlyother.PtypeId=ptype.id
                                                        left join btype on dlyother.btypeid=btype.id
                                                        left join stock on dlyother.ktypeid=stock.id
                                                         where dlyndx.profileid=@profileid and dlyother.profileid=@profileid and ptype.profileid=@profileid and btype.profileid=@profileid
                                                         and dlyndx.vchtype in(28,51) and dlyndx.date between @begin and @end and dlyother.ktypeid='3' {0}  
                                                          
                                                          union all
                                                           
                                                          select dlyndx.Number,dlyndx.redold,ptype.FullName pfullname,ptype.UserCode,ptype.Standard,ptype.Type,ptype.Unit1 ,
                                                        if(dlyndx.vchtype=51,0,dlyother.Qty) qty,dlyother.total total,btype.fullname bfullname,dlyndx.vchcode,dlyndx.vchtype vchtypeid,
                                                        ifnull(stock.fullname,'受托库') kfullname,dlyother.costtotal,dlyndx.summary,dlyndx.date
                                                         from dlyother  
                                                        left join dlyndx on dlyndx.Vchcode = dlyother.Vchcode
                                                        left join ptype on dlyother.PtypeId=ptype.id
                                                        left join btype on dlyother.btypeid=btype.id
                                                        left join stock on dlyother.ktypeid=stock.id
                                                         where dlyndx.profileid=@profileid and dlyother.profileid=@profileid and ptype.profileid=@profileid and btype.profileid=@profileid
                                                         and dlyndx.vchtype in(27,31) and dlyndx.date between @begin and @end and dlyother.ktypeid!='3' {0} 

                                                          union all
                                                    
                                                        select dlyndx.Number,dlyndx.redold,ptype.FullName pfullname,ptype.UserCode,ptype.Standard,ptype.Type,ptype.Unit1 ,
                                                        dlybuy.Qty,dlybuy.total,btype.fullname bfullname,dlyndx.vchcode,dlyndx.vchtype vchtypeid,
                                                        ifnull(stock.fullname,'受托库') kfullname,dlybuy.costtotal,dlyndx.summary,dlyndx.date
                                                         from  dlybuy  
                                                        left join dlyndx on dlyndx.Vchcode = dlybuy.Vchcode
                                                        left join ptype on dlybuy.PtypeId=ptype.id
                                                        left join btype on dlyndx.btypeid=btype.id
                                                        left join stock on dlyndx.ktypeid=stock.id
                                                         where dlyndx.profileid=@profileid and dlybuy.profileid=@profileid and ptype.profileid=@profileid and btype.profileid=@profileid
                                                         and dlyndx.vchtype in(27,28,31,51) and dlyndx.date between @begin and @end and dlybuy.ktypeid='3' {1} ) k 
                                        ", dlyotherFilter,dlybuyFilter);
                // The first branch takes dlyother lines of vchtype 28 or 51 with ktypeid '3', and
                // vchtype 51 lines contribute qty 0. The second takes dlyother lines of vchtype 27
                // or 31 with any other ktypeid. The third takes dlybuy lines of vchtype 27, 28, 31
                // or 51 with ktypeid '3', taking btype and stock from the header. The profileid
                // tests on ptype and btype drop lines with no joined match, while a missing stock
                // only gives the fallback name. Sorting by date and then vchcode sets the order
                // that the running balances follow.
                dlyTable = dbHelper.ExecuteSQL(dlyQueryString + " order by k.date  ,k.vchcode ");



            // Each result row is copied into the typed table. addmoney and submoney start at 0,
            // and endqty and endtotal start as the row's own qty and total. The Number field fills
            // the number column because DataTable column lookup falls back to a case-insensitive
            // match.
            foreach (DataRow dlyRow in dlyTable.Rows)
            {
                    DataRow row = table.NewRow();
                    row["kfullname"] = dlyRow["kfullname"];
                    row["bfullname"] = dlyRow["bfullname"];
                    row["usercode"] = dlyRow["usercode"];
                    row["pfullname"] = dlyRow["pfullname"];
                    row["standard"] = dlyRow["standard"];
                    row["Number"] = dlyRow["Number"];
                    row["type"] = dlyRow["type"];
                    row["date"] = dlyRow["date"];
                    row["summary"] = dlyRow["summary"];
                    row["addmoney"] = 0;
                    row["submoney"] = 0;
                    row["redold"] = dlyRow["redold"];
                    row["ptypeunit"] = dlyRow["Unit1"];
                    row["vchcode"] = dlyRow["vchcode"];
                    row["vchtypeid"] = dlyRow["vchtypeid"];
                    row["costtotal"] = dlyRow["costtotal"];
                    row["nowqty"] = dlyRow["qty"];
                    row["total"] = dlyRow["total"];
                    row["endqty"] = dlyRow["qty"];
                    row["endtotal"] = dlyRow["total"];
                    table.Rows.Add(row);
            }

            //查询进价计算的时间节点余额
            /*--20130417增加生产类型余额取值--*/
            decimal lastmoney = new CommissionStockDetailsHelper(dbHelper).QueryPreMoney(queryParams.begindate, queryParams.ptypeid);
            // The opening money defaults to QueryPreMoney for the product. Only when rows exist
            // does row 0 receive the opening quantity, and layout 1 then swaps in
            // QueryPreProductMoney, which also takes btypeid. With no rows nothing is seeded and
            // the loop below does nothing.
            if (table.Rows.Count > 0)
            {
                table.Rows[0]["endqty"] = new CommissionStockDetailsHelper(dbHelper).QueryPreQty(queryParams.begindate, queryParams.ptypeid,queryParams.btypeid);
                if (queryParams.showreport == "1")
                {
                    lastmoney = new CommissionStockDetailsHelper(dbHelper).QueryPreProductMoney(queryParams.begindate, queryParams.ptypeid,queryParams.btypeid); 
                }
            }
            
            
            // Row 0 adds its nowqty to the opening quantity and its total to lastmoney, and each
            // later row adds its values to the previous row's balances. For example, an opening of
            // 10 units and 100 money followed by rows of 5/50 and -3/-30 gives endqty 15 then 12
            // and endtotal 150 then 120.
            for (int i = 0; i < table.Rows.Count; i++)
            {
                if (i != 0)
                {
                    table.Rows[i]["endqty"] = Convert.ToDecimal(table.Rows[i-1]["endqty"]) + Convert.ToDecimal(table.Rows[i]["nowqty"]);
                    table.Rows[i]["endtotal"] = Convert.ToDecimal(table.Rows[i-1]["endtotal"]) + Convert.ToDecimal(table.Rows[i]["total"]);

                }
                else
                {
                    table.Rows[i]["endqty"] = Convert.ToDecimal(table.Rows[i]["endqty"]) +Convert.ToDecimal(table.Rows[i]["nowqty"]);
                    table.Rows[i]["endtotal"] = Convert.ToDecimal(table.Rows[i]["endtotal"]) + lastmoney;
                }
                // A total of zero or more counts as money in. A negative total counts as money out
                // and is shown as a positive amount: -30 puts 30 in submoney and leaves addmoney
                // at 0. stotal repeats endtotal for the balance column.
                if (Convert.ToDecimal(table.Rows[i]["total"]) >= 0)
                    table.Rows[i]["addmoney"] = table.Rows[i]["total"];
                else
                    table.Rows[i]["submoney"] =- Convert.ToDecimal(table.Rows[i]["total"]);
                table.Rows[i]["stotal"] = table.Rows[i]["endtotal"];
            }
            // The pager receives the table returned by AppUtils.FormatCostPrice, which is given
            // the six money columns.
            return AppUtils.FormatCostPrice(table, "total", "addmoney", "submoney","costtotal", "endtotal","stotal");
        }
    }
}
