/*
 * Sets up several report pages and builds a sales and purchase summary table with one row per
 * btype class under a chosen parent. BTypeSale reads begindate and enddate from the query string
 * and hands them to a BTypeSalePagerSource. Its DoQuery lists the child rows, then runs six fill
 * steps in a fixed order. Each fill runs its own SQL over the date range and profile and adds the
 * results into rows whose typeid matches as a prefix. The earnings step reads columns written by
 * the sale-bill and other-income steps, so the order matters. The other two pages only set context
 * values: a ranking caption, or user powers, dates and a separate data source.
 */
using Carpa.Web.Script;
using System;
using Narnia.Common;
using System.Data;

namespace Narnia.Report
{
    /// <summary>
    /// Chooses the caption the chart selector page gets in Context["itemname"].
    /// </summary>
    [NeedLoginAttribute()]
    public class XTypeSaleTopChartSelector : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            // The first caption is used only when type is "PType" and at least one of bprop1 to
            // bprop3 is present and true. Any other type, or flags that are all absent or false,
            // fall through to the second caption.
            if (pageParams["type"].ToString() == "PType")
            {
                bool prop1, prop2, prop3;
                prop3 = prop2 = prop1 = false;

                // Each flag stays false when its key is absent. A present key must hold a boxed
                // bool, since the cast unboxes it.
                if (pageParams.ContainsKey("bprop1"))
                    prop1 = (bool)pageParams["bprop1"];
                if (pageParams.ContainsKey("bprop2"))
                    prop2 = (bool)pageParams["bprop2"];
                if (pageParams.ContainsKey("bprop3"))
                    prop3 = (bool)pageParams["bprop3"];

                if (prop1 || prop2 || prop3)
                {
                    Context["itemname"] = "按金额排行";

                    // Returning here keeps the final assignment from overwriting the first
                    // caption.
                    return;
                }
            }

            Context["itemname"] = "按收入和利润排行";
        }
    }

    [NeedLoginAttribute()]
    public class BTypeSale : DbPage
    {
        public override void Initialize()
        {
            // The view power check comes before any context values or the data source are set up.
            // Print power is only read as a flag for the page.
            UserLimitPower.CheckLoginUserPower(LimitName.BTypeSale, LimitAction.View);

            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeSale, LimitAction.Print);
            // showNoPay is false only when the balanceMode setting is "1". A missing setting
            // defaults to "0" and makes it true.
            Context["showNoPay"] = AppUtils.GetSysData(this.DbHelper, "balanceMode", "0") == "1" ? false : true;
            base.Initialize();
            object objBeginDate = Request.QueryString["begindate"];
            object objEndDate = Request.QueryString["enddate"];

            // Both dates are passed on as raw strings. The data source binds them as @begin and
            // @end in every fill query.
            Context["beginDate"] = objBeginDate.ToString();
            Context["endDate"] = objEndDate.ToString();

            BTypeSalePagerSource dataSource = new BTypeSalePagerSource();
            dataSource.begindate = Request.QueryString["begindate"];
            dataSource.enddate = Request.QueryString["enddate"];
            Context["datasource"] = dataSource;
        }
    }

    /// <summary>
    /// Filter values for the child row list. An empty string means no filter for that field.
    /// </summary>
    [Serializable]
    public class BTypeQueryParams
    {
        public string fullname = "";
        public string name = "";
        public string usercode = "";
        public string bankandacount = "";
        public string telandaddress = "";
        public string person = "";
        public string area = "";
        public string comment = "";
        /// <summary>
        /// Must be numeric text, because DoQuery parses it with int.Parse. The value "0" means the
        /// top level.
        /// </summary>
        public string parid = "0";
        public string begindate = "";
        public string enddate = "";
        public string leveal = "0";
        public string strorder = string.Empty;
    }

    /// <summary>
    /// Pager data source whose query returns one row per child class with sale, purchase, income
    /// and unpaid totals for the date range.
    /// </summary>
    [Serializable]
    public class BTypeSalePagerSource : DbPagerDataSource<BTypeQueryParams>
    {
        /// <summary>
        /// Set by BTypeSale from the query string. Both ends are inclusive because every fill query
        /// filters with between.
        /// </summary>
        public string begindate;
        public string enddate;

        public BTypeSalePagerSource() : base(AppUtils.ConnectionString) { }

        /// <summary>
        /// Registers the nine money columns for summary totals. The names must match the columns
        /// DoQuery adds.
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

        /// <summary>
        /// Sums sales per btypeid from dlysale and rolls them into every result row whose typeid is
        /// a prefix of the sale row's typeid, so a parent class collects its children. Amounts are
        /// net of tax and negated in SQL: a group with total -118 and taxTotal -18 gives total 100.
        /// </summary>
        private void FillSaleBillData(DbHelper dbHelper, System.Data.DataTable btypeTable, System.Data.DataTable resultTable)
        {
            string sql = @" select b.typeid,ds.btypeid,-sum(ds.total-ds.taxTotal) total,-sum(ds.tptotal) pretotal,
                -sum(ds.costtotal) costtotal from dlysale as ds FORCE INDEX(IX_profileid_date) 
                LEFT JOIN btype AS b ON ds.btypeid = b.id
                where ds.profileid = @profileid and b.profileid = @profileid  and ds.date between @begin and @end  
                group by ds.btypeid
             ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", begindate);
            dbHelper.AddParameter("@end", enddate);
            System.Data.DataTable dt = dbHelper.ExecuteSQL(sql);
            DataRow row = null;
            // Row i of btypeTable and row i of resultTable describe the same class, because
            // DoQuery copies one into the other index for index. The loop bound comes from one
            // table and the indexing from the other.
            for (int i = 0; i <= btypeTable.Rows.Count - 1; i++)
            {
                decimal total = 0;
                decimal costtotal = 0;
                decimal pretotal = 0;
                for (int j = 0; j <= dt.Rows.Count - 1; j++)
                {
                    row = dt.Rows[j];
                    // IndexOf(...) == 0 is a prefix test. Class typeid 00001 matches sale rows
                    // with typeid 0000100002 but not 0000200001.
                    if (row["typeid"].ToString().IndexOf(resultTable.Rows[i]["typeid"].ToString()) == 0)
                    {
                        total += decimal.Parse(row["total"].ToString());
                        costtotal += decimal.Parse(row["costtotal"].ToString());
                        pretotal += decimal.Parse(row["pretotal"].ToString());
                    }
                }
                resultTable.Rows[i]["saletotal"] = total;
                resultTable.Rows[i]["salecost"] = costtotal;
                // Gross profit is the pretotal sum minus cost, not the net total minus cost. For
                // example, pretotal 150 and cost 90 give 60.
                resultTable.Rows[i]["saleearntotal"] = pretotal - costtotal;
            }

        }



        /// <summary>
        /// Sums dlya amounts per btypeid into two buckets by account typeId prefix. Accounts under
        /// 0000300003 go to income and those under 0000400003 go to fee; these are stored as
        /// othertotal and cashtotal.
        /// </summary>
        private void FillOtherData(DbHelper dbHelper, System.Data.DataTable btypeTable, System.Data.DataTable resultTable)
        {
            // Rows without a matching btype get typeId '00000' through ifnull, so they still match
            // a result row whose typeid is '00000'. The account id list from GetATypeIds is
            // written into the SQL text, while profile and dates are bound as parameters.
            string sql = @"
                        select ifnull(b.typeId,'00000') as typeId,dlya.btypeid,sum(if(a.typeId like '0000300003%',dlya.total,0)) income,sum(if(a.typeId like '0000400003%',dlya.total,0)) fee
                       from dlya left join (select id,typeid from atype where profileid=@profileid and (typeId like '0000300003%' or typeId like '0000400003%') )   a   on dlya.atypeid=a.id
                        LEFT JOIN btype AS b ON b.id = dlya.btypeid
                        where dlya.profileid=@profileid  
                              and dlya.atypeid in ( " + AppUtils.GetATypeIds(dbHelper, new string[] { "0000300003", "0000400003" }) + @")
                              and dlya.date  between @begin and @end 
                        group by dlya.btypeid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", begindate);
            dbHelper.AddParameter("@end", enddate);
            System.Data.DataTable dt = dbHelper.ExecuteSQL(sql);
            DataRow row = null;
            for (int i = 0; i <= btypeTable.Rows.Count - 1; i++)
            {
                decimal income = 0;
                decimal fee = 0;
                for (int j = 0; j <= dt.Rows.Count - 1; j++)
                {
                    row = dt.Rows[j];
                    if (row["typeId"].ToString().IndexOf(resultTable.Rows[i]["typeId"].ToString()) == 0)
                    {
                        income += decimal.Parse(row["income"].ToString());
                        fee += decimal.Parse(row["fee"].ToString());
                    }
                }

                // FillSaleBackData reads these two columns, so this method must run before it.
                resultTable.Rows[i]["othertotal"] = income;
                resultTable.Rows[i]["cashtotal"] = fee;
            }

        }

        /// <summary>
        /// Runs no query and computes earntotal from columns filled earlier, so it must follow
        /// FillSaleBillData and FillOtherData. For example, saleearntotal 100, othertotal 20 and
        /// cashtotal 5 give 115.
        /// </summary>
        private void FillSaleBackData(DbHelper dbHelper, System.Data.DataTable btypeTable, System.Data.DataTable resultTable)
        {
            for (int i = 0; i <= btypeTable.Rows.Count - 1; i++)
            {
                resultTable.Rows[i]["earntotal"] = decimal.Parse(resultTable.Rows[i]["saleearntotal"].ToString()) + decimal.Parse(resultTable.Rows[i]["othertotal"].ToString()) - decimal.Parse(resultTable.Rows[i]["cashtotal"].ToString());
            }
        }

        /// <summary>
        /// Nets purchase totals per btypeid. dlybuy rows with ktypeid above 1000 add and rows with
        /// ktypeid 3 subtract; the union is regrouped per btypeid before the prefix roll-up. For
        /// example, 800 in and 200 with ktypeid 3 give a buytotal of 600.
        /// </summary>
        private void FillStockInData(DbHelper dbHelper, System.Data.DataTable btypeTable, System.Data.DataTable resultTable)
        {
            string sql = @"select k.btypeid,sum(k.total) total,b.typeid  from ( select btypeid,sum(total) total
                from dlybuy where date between @begin and @end and profileid = @profileid and ktypeid>1000
                group by btypeid
                
                union all
                 
              select btypeid,-sum(total) total
                from dlybuy where date between @begin and @end and profileid = @profileid and ktypeid=3
                group by btypeid
               ) k LEFT JOIN btype AS b ON b.id = k.btypeid group by btypeid
             ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", begindate);
            dbHelper.AddParameter("@end", enddate);
            System.Data.DataTable dt = dbHelper.ExecuteSQL(sql);
            DataRow row = null;
            for (int i = 0; i < btypeTable.Rows.Count; i++)
            {
                decimal total = 0;
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    row = dt.Rows[j];
                    if (row["typeid"].ToString().IndexOf(resultTable.Rows[i]["typeid"].ToString()) == 0)
                    {
                        total += decimal.Parse(row["total"].ToString());
                    }
                }
                resultTable.Rows[i]["buytotal"] = total;
            }
        }

        /// <summary>
        /// Computes an unpaid purchase amount per btypeid in two queries. The first sums dlya
        /// entries with usedtype 0 on one account, for vouchers of the listed VchType values,
        /// negating rows whose ktypeid is 3. The second sums entries with usedtype 1 from vouchers
        /// linked through gatheringdly records of type 2.
        /// </summary>
        private void FillStockInNotPayData(DbHelper dbHelper, System.Data.DataTable btypeTable, System.Data.DataTable resultTable)
        {
            string sql = @" select b.typeId, sum(if(dlyndx.ktypeid=3,-dlya.total,dlya.total)) total,dlyndx.btypeid 
                        from dlyndx 
                        left join dlya on dlyndx.vchcode = dlya.vchcode LEFT JOIN btype AS b ON b.id = dlya.btypeid 
                        where dlyndx.date between @begin and @end  and dlyndx.profileid=@profileid and dlya.atypeid=@atypeid 
                        and dlya.profileid=@profileid   and dlyndx.VchType in(6,28,34,143)  and dlya.usedtype = 0 
                        and (dlyndx.ktypeid>1000  or dlyndx.ktypeid=3)
                        group by dlyndx.btypeid
                        ";
            // The account id is looked up by its typeid. The second query adds its own profile and
            // date parameters before it runs.
            dbHelper.AddParameter("@atypeid", AppUtils.GetATypeId(dbHelper, "0000200001"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", begindate);
            dbHelper.AddParameter("@end", enddate);
            System.Data.DataTable dt = dbHelper.ExecuteSQL(sql);
            // The account ids are formatted into the SQL text. gatheringdly rows with paymentType
            // 2, or whose vchcode equals gatheringVchcode, are left out, and the sum is negated.
            sql = string.Format(@"select sum(-dlya.total) total,n.btypeid from (
                        select dlyndx.* from dlyndx 
                            inner join (
                                     select gatheringVchcode from gatheringdly 
                                         where  profileid=@profileid and type=2 and paymentType<> 2 and vchcode!=gatheringVchcode   ) a
                            on dlyndx.vchcode=a.gatheringVchcode
                        where profileid=@profileid and  (dlyndx.date between @begin and @end) 
                        ) n
                        left join dlya on n.vchcode=dlya.vchcode
                        where dlya.atypeid in ({0}) and dlya.usedtype = 1 
                        group by n.btypeid", AppUtils.GetATypeIds(dbHelper, new string[] { "0000100003", "0000100004" }));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", begindate);
            dbHelper.AddParameter("@end", enddate);
            System.Data.DataTable gathering = dbHelper.ExecuteSQL(sql);
            DataRow row = null;
            for (int i = 0; i < btypeTable.Rows.Count; i++)
            {
                decimal total = 0;
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    row = dt.Rows[j];
                    if (row["typeId"].ToString().IndexOf(resultTable.Rows[i]["typeId"].ToString()) == 0)
                    {
                        // The matching gathering row is looked up by btypeid and subtracted only
                        // when exactly one is found. An unpaid total of 500 with a gathering total
                        // of 200 adds 300; with no gathering row the full 500 is added.
                        DataRow[] rows = gathering.Select(string.Format("btypeid='{0}'",row["btypeid"].ToString()));
                        if (rows.Length == 1)
                            total += Convert.ToDecimal(row["total"]) - Convert.ToDecimal(rows[0]["total"]);
                        else
                            total += decimal.Parse(row["total"].ToString());
                    }
                }
                resultTable.Rows[i]["buynopaytotal"] = total;
            }
        }

        /// <summary>
        /// Uses the same two-query scheme as FillStockInNotPayData, for sales vouchers of the
        /// listed VchType values and gatheringdly records of type 1. Here both the dlyndx and dlya
        /// dates must fall in the range.
        /// </summary>
        private void FillSaleNotPayData(DbHelper dbHelper, System.Data.DataTable btypeTable, System.Data.DataTable resultTable)
        {
            string sql = @"select b.typeId, sum(dlya.total) total,dlyndx.btypeid 
                        from dlyndx 
                        left join dlya on dlyndx.vchcode = dlya.vchcode 
                        LEFT JOIN btype AS b ON dlyndx.btypeid = b.id
                        where dlyndx.date between @begin and @end 
                        and dlyndx.profileid=@profileid
                        and dlya.atypeid=@atypeid 
                        and dlya.date between @begin and @end 
                        and dlya.profileid=@profileid   
                        and dlya.usedtype = 0 
                        and dlyndx.VchType in(11,26,45,142)
                        group by dlyndx.btypeid";
            dbHelper.AddParameter("@atypeid", AppUtils.GetATypeId(dbHelper, "0000100005"));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", begindate);
            dbHelper.AddParameter("@end", enddate);
            System.Data.DataTable dt = dbHelper.ExecuteSQL(sql);

            // Unlike the purchase side, this gathering sum is not negated, so a matched total is
            // subtracted exactly as the query returns it.
            sql = string.Format(@"select sum(dlya.total) total,n.btypeid from (
                        select dlyndx.* from dlyndx 
                        inner join (
                                       select gatheringVchcode from gatheringdly 
                                         where  profileid=@profileid and type=1 and vchcode!=gatheringVchcode   ) a
                        on dlyndx.vchcode= a.gatheringVchcode
                        where dlyndx.profileid=@profileid and  (dlyndx.date between @begin and @end) 
                        ) n
                        left join dlya on n.vchcode=dlya.vchcode
                        where dlya.atypeid in ({0}) and dlya.usedtype = 1 
                        group by n.btypeid", AppUtils.GetATypeIds(dbHelper, new string[] { "0000100003", "0000100004" }));
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begin", begindate);
            dbHelper.AddParameter("@end", enddate);
            System.Data.DataTable gathering = dbHelper.ExecuteSQL(sql);
            DataRow row = null;
            for (int i = 0; i < btypeTable.Rows.Count; i++)
            {
                decimal total = 0;
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    row = dt.Rows[j];
                    // This fill matches on the class prefix, or on the exact unit id for rows with
                    // no class. The values are added, so parent classes roll up their children.
                    if (row["typeId"].ToString().IndexOf(resultTable.Rows[i]["typeId"].ToString()) == 0 || resultTable.Rows[i]["id"].ToString() == row["btypeid"].ToString())
                    {
                        DataRow[] rows = gathering.Select(string.Format("btypeid='{0}'", row["btypeid"].ToString()));
                        if (rows.Length == 1)
                            total += Convert.ToDecimal(row["total"]) - Convert.ToDecimal(rows[0]["total"]);
                        else
                            total += decimal.Parse(row["total"].ToString());
                    }
                }
                resultTable.Rows[i]["salenopaytotal"] = total;
            }
        }

        /// <summary>
        /// Builds the result table and lists the child rows of the chosen parent. It then zeroes
        /// every money column and runs the fills, which all read rows by shared index.
        /// </summary>
        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            string sql = "";
            DataTable dtResult = new DataTable();
            dtResult.Columns.Add("id");
            dtResult.Columns.Add("usercode");
            dtResult.Columns.Add("fullname");
            dtResult.Columns.Add("sonnum");
            dtResult.Columns.Add("typeid");
            dtResult.Columns.Add("saletotal", typeof(decimal));
            dtResult.Columns.Add("salecost", typeof(decimal));
            dtResult.Columns.Add("cashtotal", typeof(decimal));
            dtResult.Columns.Add("saleearntotal", typeof(decimal));
            dtResult.Columns.Add("othertotal", typeof(decimal));
            dtResult.Columns.Add("earntotal", typeof(decimal));
            dtResult.Columns.Add("buytotal", typeof(decimal));
            dtResult.Columns.Add("buynopaytotal", typeof(decimal));
            dtResult.Columns.Add("salenopaytotal", typeof(decimal));
            // A parid that parses to 0 selects the top-level parent typeid "00000". Any other
            // number is used as its original text, so "007" stays "007". Non-numeric text throws.
            string id = "00000";
            if (int.Parse(this.queryParams.parid) != 0)
            {
                id = this.queryParams.parid;
            }
            dbHelper.AddParameter("@partypeid", id);
            // Lists only rows with deleted = 0 and isfreight = 0, under the chosen parent and in
            // the current profile. The profile id is written into the text; the parent id is bound
            // as a parameter.
            sql = " select id,fullname,usercode,typeid,sonnum from btype where deleted=0 and isfreight = 0 and partypeId=@partypeid and  profileid = " + AppUtils.GetProfileId().ToString();
            // Each clause and its LIKE parameter are appended only when the matching field is
            // non-empty. Note that telandaddress filters the phone column.
            sql = sql + TextUtils.AppendCondSql(dbHelper, !(string.IsNullOrEmpty(this.queryParams.fullname)), "  and fullname like @fullname ", new object[] { AppUtils.GetLikeStr(this.queryParams.fullname) });
            sql = sql + TextUtils.AppendCondSql(dbHelper, !(string.IsNullOrEmpty(this.queryParams.name)), "  and name like @name ", new object[] { AppUtils.GetLikeStr(this.queryParams.name) });
            sql = sql + TextUtils.AppendCondSql(dbHelper, !(string.IsNullOrEmpty(this.queryParams.area)), "  and area like @area ", new object[] { AppUtils.GetLikeStr(this.queryParams.area) });
            sql = sql + TextUtils.AppendCondSql(dbHelper, !(string.IsNullOrEmpty(this.queryParams.bankandacount)), "   and bankandacount like @bankandacount ", new object[] { AppUtils.GetLikeStr(this.queryParams.bankandacount) });
            sql = sql + TextUtils.AppendCondSql(dbHelper, !(string.IsNullOrEmpty(this.queryParams.comment)), " and comment like @comment ", new object[] { AppUtils.GetLikeStr(this.queryParams.comment) });
            sql = sql + TextUtils.AppendCondSql(dbHelper, !(string.IsNullOrEmpty(this.queryParams.person)), " and person like @person ", new object[] { AppUtils.GetLikeStr(this.queryParams.person) });
            sql = sql + TextUtils.AppendCondSql(dbHelper, !(string.IsNullOrEmpty(this.queryParams.telandaddress)), " and phone like @telandaddress ", new object[] { AppUtils.GetLikeStr(this.queryParams.telandaddress) });
            sql = sql + TextUtils.AppendCondSql(dbHelper, !(string.IsNullOrEmpty(this.queryParams.usercode)), " and usercode like @usercode ", new object[] { AppUtils.GetLikeStr(this.queryParams.usercode) });
            // The catch-all row with id 0 and typeid "00000" is added only when parid is "0". It
            // also requires one of these: usercode is "0", name or fullname contains the catch-all
            // text, or every filter field is empty.
            if (((this.queryParams.parid == "0") && ((this.queryParams.usercode == "0") || this.queryParams.name.Contains("其它") || this.queryParams.fullname.Contains("其它") || ((((((this.queryParams.area == "") && (this.queryParams.bankandacount == "")) && (this.queryParams.name == "")) && (this.queryParams.fullname == "")) && ((this.queryParams.comment == "") && (this.queryParams.person == ""))) && ((this.queryParams.telandaddress == "") && (this.queryParams.usercode == ""))))))
            {
                // The union row must supply five columns in the same order as the select above.
                // The column names come from the first select.
                sql = sql + "   union select 0 id,'其它单位' ,'' usercode ,'00000' typeid, 0  sonum ";
            }
            System.Data.DataTable dt = dbHelper.ExecuteSQL(sql);
            int i = 0;
            // Rows are copied index for index, which every fill relies on. Money columns start at
            // zero, so a row with no matches shows 0.
            while (i <= (dt.Rows.Count - 1))
            {
                dtResult.Rows.Add(new object[12]);
                DataRow row = dt.Rows[i];
                dtResult.Rows[i]["id"] = row["id"].ToString();
                dtResult.Rows[i]["fullname"] = row["fullname"].ToString();
                dtResult.Rows[i]["usercode"] = row["usercode"].ToString();
                dtResult.Rows[i]["sonnum"] = row["sonnum"].ToString();
                dtResult.Rows[i]["typeid"] = row["typeid"].ToString();
                dtResult.Rows[i]["buytotal"] = 0M;
                dtResult.Rows[i]["buynopaytotal"] = 0M;
                dtResult.Rows[i]["saletotal"] = 0M;
                dtResult.Rows[i]["salecost"] = 0M;
                dtResult.Rows[i]["saleearntotal"] = 0M;
                dtResult.Rows[i]["salenopaytotal"] = 0M;
                dtResult.Rows[i]["othertotal"] = 0M;
                dtResult.Rows[i]["cashtotal"] = 0M;
                dtResult.Rows[i]["earntotal"] = 0M;
                i++;
            }
            this.FillSaleBillData(dbHelper, dt, dtResult);
            this.FillOtherData(dbHelper, dt, dtResult);
            this.FillSaleBackData(dbHelper, dt, dtResult);
            this.FillStockInData(dbHelper, dt, dtResult);
            this.FillStockInNotPayData(dbHelper, dt, dtResult);
            this.FillSaleNotPayData(dbHelper, dt, dtResult);
            return AppUtils.FormatCostPrice(dtResult, new string[] { "salecost", "saleearntotal", "earntotal" });
        }
    }

   

    /// <summary>
    /// Sets up the page context: detail report view power, a view check, print power, the date
    /// range, the raw query string, and a BTypeBackCashPagerDataSource built from the two dates.
    /// </summary>
    [NeedLoginAttribute()]
    public class BTypeBackCashReport : Page
    {
        public override void Initialize()
        {
            // Unlike BTypeSale, base.Initialize runs here before the power checks.
            base.Initialize();
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            UserLimitPower.CheckLoginUserPower(LimitName.BTypeBackCashReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeBackCashReport, LimitAction.Print);
            object objBeginDate = Request.QueryString["begindate"];
            object objEndDate = Request.QueryString["enddate"];
            Context["beginDate"] = objBeginDate.ToString();
            Context["endDate"] = objEndDate.ToString();
            Context["masterQueryParams"] = Request.QueryString.ToString();
            BTypeBackCashPagerDataSource dataSource
                = new BTypeBackCashPagerDataSource(Request.QueryString["begindate"].ToString(), Request.QueryString["enddate"].ToString());
            Context["datasource"] = dataSource;
        }
    }
}
