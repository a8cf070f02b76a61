/*
 * Serves a paged grid that sums arTotal and apTotal of btype records over their leaf descendants,
 * and lets the user set the R_WarnUP and P_WarnUP limits. Initialize checks view rights, puts
 * print and account-query rights and two atype ids into the page context, and registers a
 * BtypeAnalysePagerSource. The source runs BtypeAnalysePageHelper.BtypeAnalyseQuery with a
 * BtypeAnalyseParameter; when fromall is false it first narrows the query to the ids of the
 * previously cached result. getcodition builds the WHERE text shared by the query and the limit
 * update, and registers each SQL parameter on the same DbHelper as it goes, so the SQL and its
 * parameters must be built on one helper before that helper executes.
 */
namespace Narnia.Report {
    using System;
    using System.Text;
    using Carpa.Web.Script;
    using Carpa.Web.Ajax;
    using Carpa.DataSource;
    using Carpa.Utility;
    using System.Data;
    using System.Data.SqlClient;
    
    
    [NeedLogin()]
    public class BtypeAnalyse : DbPage {

        /// <summary>
        /// View rights are checked first, so a user without them stops before any database work;
        /// the print and current-account flags are only read into the context.
        /// </summary>
        public override void Initialize() {
            UserLimitPower.CheckLoginUserPower(LimitName.BtypeAnalyse, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BtypeAnalyse, LimitAction.Print);
            Context["canCurrentAccount"] = UserLimitPower.GetLoginUserPower(LimitName.CurrentAccountQuery, LimitAction.View);
            // This helper is disposed at the end of the block; the pager source gets only the
            // connection string and opens its own connection when it queries later.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                ulong recid, payid;
                BtypeAnalysePageHelper btypeHelpher = new BtypeAnalysePageHelper(dbHelper);
                // Looks up the two atype ids by their typeid codes in the current profile and
                // hands them to the page as recAtypeid and payAtypeid.
                btypeHelpher.GetRecivePayment(out recid, out payid);
                Context["recAtypeid"] = recid;
                Context["payAtypeid"] = payid;              

                Context["datasource"] = new BtypeAnalysePagerSource(AppUtils.ConnectionString);
            }
            base.Initialize();
        }

        /// <summary>
        /// An id of 0 means the limits go to every record matching queryParams instead of one
        /// record. Only view rights are checked here; the helper also calls
        /// AppUtils.CheckProfileCanModify before writing.
        /// </summary>
        [WebMethod()]
        public void SetWarnUP(ulong id, decimal R_WarnUP, decimal P_WarnUP, BtypeAnalyseParameter queryParams)
        {
            UserLimitPower.CheckLoginUserPower(LimitName.BtypeAnalyse, LimitAction.View);
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BtypeAnalysePageHelper pageHelper = new BtypeAnalysePageHelper(dbHelper);
                pageHelper.SetWarnUP(id, R_WarnUP, P_WarnUP, queryParams);
            }
        }
    }

    /// <summary>
    /// Filter sent from the page. Empty string filters are skipped by getcodition, and the default
    /// ranges of roughly plus or minus 10^12 let every total pass unless the user narrows them.
    /// </summary>
    [Serializable()]
    public class BtypeAnalyseParameter
    {
        /// <summary>
        /// Used only when relation is not -1, as the date range of the dlyndx exists check.
        /// </summary>
        public DateTime begin;
        public DateTime end;
        /// <summary>
        /// 0 selects rows whose partypeid is '00000'; any other value selects rows with that parid.
        /// </summary>
        public ulong parid = 0;
        public int leveal = 0;
        public string fullname = string.Empty;
        public string name = string.Empty;
        public string usercode = string.Empty;
        public string bankandacount = string.Empty;
        public string telandaddress = string.Empty;
        public string person = string.Empty;
        public string area = string.Empty;
        public string comment = string.Empty;
        /// <summary>
        /// When false, DoQuery limits the query to ids from the previous cached result, so a new
        /// filter searches within the last result.
        /// </summary>
        public bool fromall = true;
        /// <summary>
        /// Values 1 to 4 add dlybuy/dlysale filters in getcodition; any other value adds none.
        /// </summary>
        public int showtype = 0;
        public Decimal recbegin = -999999999999m;
        public Decimal recend = 999999999999m;
        public Decimal paybegin = -999999999999m;
        public Decimal payend = 999999999999m;
        public bool showzero = true;
        public int relation = -1; //0,不存在 1存在 -1 无关联
        /// <summary>
        /// Each of these three flags adds a fixed pair of vchtype codes to the relation check; with
        /// all three false no vchtype filter is added.
        /// </summary>
        public bool gathering = true;
        public bool salebill = true;
        public bool buybill = true;

        /// <summary>
        /// DoQuery overwrites both before each query: orderstr from the grid sort, and filterid
        /// from the cached ids.
        /// </summary>
        public string orderstr = string.Empty;
        public string filterid = string.Empty;
    }

    [Serializable()]
    public class BtypeAnalysePagerSource : DbPagerDataSource<BtypeAnalyseParameter>
    { 
        /// <summary>
        /// NonSerialized, so the cached table lives only between SetQueryParams and DoQuery on the
        /// same instance.
        /// </summary>
        [NonSerialized()]
        private DataTable dataTable;

        public BtypeAnalysePagerSource(string connectionString)
            : base(connectionString)
        {
        }

        public override void SetQueryParams(IHashObject queryParams)
        {
            // The previous query's cached result must be captured before the base class applies
            // the new parameters, so that DoQuery can filter against the old rows.
            this.dataTable = this.QueryCache;
            base.SetQueryParams(queryParams);
        }

        protected override System.Data.DataTable DoQuery(Carpa.Web.Script.DbHelper dbHelper)
        {            
            if (dataTable != null && !this.queryParams.fromall)
            {
                // The list always starts with "0", so an empty cache still gives valid SQL; for
                // example, cached ids 5 and 9 give "0,5,9".
                StringBuilder filterId = new StringBuilder("0");
                for (int i = 0; i <= dataTable.Rows.Count - 1; i++)
                {
                    filterId.Append(string.Concat(",", dataTable.Rows[i]["id"].ToString()));
                }
                queryParams.filterid = filterId.ToString();
            }
            BtypeAnalysePageHelper btypeHeler = new BtypeAnalysePageHelper(dbHelper);
            // The grid sort is applied to the DataTable's DefaultView, not as an SQL ORDER BY.
            queryParams.orderstr = base.GetDataViewSort();
            return btypeHeler.BtypeAnalyseQuery(queryParams);          
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            base.AddSummaryItems(items);
            // artotal and aptotal are added as summary columns next to those of the base class.
            items.Add("artotal");
            items.Add("aptotal");           
        }
    }

    /// <summary>
    /// Holds one DbHelper for all its methods; parameters that getcodition adds stay on that helper
    /// for the statement executed right after.
    /// </summary>
    public class BtypeAnalysePageHelper
    {
        private DbHelper dbHelper;

        public BtypeAnalysePageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// Returns a WHERE clause and registers its parameters on dbHelper. With isUpdate it
        /// filters the btype rows of the UPDATE directly; otherwise it joins alias a (every row)
        /// with b (leaf rows, sonnum 0) by typeid prefix, so each a row collects its leaf
        /// descendants.
        /// </summary>
        private string getcodition(BtypeAnalyseParameter queryParams,bool isUpdate )
        {
            string condition = string.Empty;
            if( isUpdate )
                condition = " where deleted = 0 and profileid = @profileid and typeid<>'00000' and arTotal between @recbegin and @recend and apTotal between @paybegin and @payend";
            else 
            {
                // Example: a row with typeid 00001 matches leaf rows whose typeid starts with
                // 00001, including itself when it is a leaf.
                condition = " WHERE b.typeid LIKE CONCAT(a.typeid,'%') AND a.deleted = 0  AND a.profileid =@profileid\r\n                         and a.arTotal between @recbegin and @recend and a.apTotal between @paybegin and @payend ";
                if( queryParams.parid == 0 )
                    condition += " and a.partypeid = '00000'";
                else
                 {
                    condition += " and a.parid = @parid ";
                    dbHelper.AddParameter("@parid", queryParams.parid.ToString());
                 }
            }                

            // In query mode this removes zero leaf rows before grouping, so a row whose leaves are
            // all zero drops out of the result.
            if( !queryParams.showzero )
                condition += " and (b.arTotal<>0 or b.apTotal<>0) ";
            // 1 keeps ids present in dlybuy, 2 those in dlysale, 3 those in both and 4 those in
            // neither, each within the current profile.
            if (queryParams.showtype == 1)
            {
                condition += " and id in (select distinct btypeid from dlybuy where profileid=@profileid  ) ";
            }
            else if (queryParams.showtype == 2)
            {
                condition += " and id in (select distinct btypeid from dlysale where profileid=@profileid ) ";
            }
            else if (queryParams.showtype == 3)
            {
                condition += " and id in (select distinct btypeid from dlysale where profileid=@profileid ) and id in(select distinct btypeid from dlybuy where profileid=@profileid  ) ";
            }
            else if (queryParams.showtype == 4)
            {
                condition += " and id not in (select distinct btypeid from dlysale where profileid=@profileid  ) and id not in(select distinct btypeid from dlybuy where profileid=@profileid  ) ";
            }
            // Each non-empty text filter becomes a LIKE on a value from AppUtils.GetLikeStr;
            // telandaddress is matched against the phone column only.
            if (queryParams.fullname != String.Empty)
            {
                condition += " and fullname like @fullname";
                dbHelper.AddParameter("@fullname", AppUtils.GetLikeStr(queryParams.fullname));
            }
            if (queryParams.name != String.Empty)
            {
                condition += " and name like @name";
                dbHelper.AddParameter("@name", AppUtils.GetLikeStr(queryParams.name));
            }
            if (queryParams.area != String.Empty)
            {
                condition += " and area like @area";
                dbHelper.AddParameter("@area", AppUtils.GetLikeStr(queryParams.area));
            }
            if (queryParams.bankandacount != String.Empty)
            {
                condition += " and bankandacount like @bankandacount";
                dbHelper.AddParameter("@bankandacount", AppUtils.GetLikeStr(queryParams.bankandacount));
            }
            if (queryParams.comment != String.Empty)
            {
                condition += " and comment like @comment";
                dbHelper.AddParameter("@comment", AppUtils.GetLikeStr(queryParams.comment));
            }
            if (queryParams.person != String.Empty)
            {
                condition += " and person like @person";
                dbHelper.AddParameter("@person", AppUtils.GetLikeStr(queryParams.person));
            }
            if (queryParams.telandaddress != String.Empty)
            {
                condition += " and phone like @telandaddress";
                dbHelper.AddParameter("@telandaddress", AppUtils.GetLikeStr(queryParams.telandaddress));
            }
            if (queryParams.usercode != String.Empty)
            {
                condition += " and usercode like @usercode";
                dbHelper.AddParameter("@usercode", AppUtils.GetLikeStr(queryParams.usercode));
            }
            // filterid passes through ToIdList, so only numeric parts reach the SQL text.
            if( queryParams.filterid != String.Empty )
                condition += " and id in (" + ToIdList(queryParams.filterid) + ")";
            // Adds an exists check (not exists when relation is 0) on dlyndx rows of this btype
            // between begin and end. The correlated id is b.id in update mode and a.id in query
            // mode. For example, gathering and buybill alone give the vchtype list "0,4,66,34,6".
            if (queryParams.relation != -1)
            {
                string realtion = "";
                string strId = "0";
                if (queryParams.gathering)
                    strId += ",4,66";
                if (queryParams.salebill)
                    strId += ",11,45";
                if (queryParams.buybill)
                    strId += ",34,6";
                if (queryParams.relation == 0)
                    realtion = " not ";
                realtion += " exists ";
                condition += " and " + realtion +"(select * from dlyndx where btypeid = " + (isUpdate ? "b.id" : "a.id");
                condition += " and date between @begin and @end";
                condition += " and profileid = @profileid";
                if (strId != "0")
                    condition += " and vchtype in (" + strId + ")";
                condition += ") ";
                // Dates are passed as short date strings in the current culture's format.
                dbHelper.AddParameter("@begin", queryParams.begin.ToShortDateString());
                dbHelper.AddParameter("@end", queryParams.end.ToShortDateString());
            }
            // These five parameters are added on every call because both branches of the clause
            // use them.
            dbHelper.AddParameter("@profileid",AppUtils.GetProfileId() );
            dbHelper.AddParameter("@recbegin", queryParams.recbegin.ToString());
            dbHelper.AddParameter("@recend", queryParams.recend.ToString());
            dbHelper.AddParameter("@paybegin", queryParams.paybegin.ToString());
            dbHelper.AddParameter("@payend", queryParams.payend.ToString());
            return condition;
        }

        /// <summary>
        /// Keeps only the parts that parse as ulong, after a leading 0: " 7, x,12" gives "0,7,12",
        /// and an empty string gives "0".
        /// </summary>
        private string ToIdList(string ids)
        {
            StringBuilder result = new StringBuilder("0");
            foreach (string part in ids.Split(','))
            {
                ulong id;
                if (ulong.TryParse(part.Trim(), out id))
                    result.Append(",").Append(id.ToString());
            }
            return result.ToString();
        }

        /// <summary>
        /// Checks that the profile may be modified, then sets both limits either on one id in the
        /// current profile or, when id is 0, on every row matching getcodition in update mode.
        /// </summary>
        public void SetWarnUP(ulong id, decimal R_WarnUP, decimal P_WarnUP,BtypeAnalyseParameter queryParams)
        {
            AppUtils.CheckProfileCanModify(this.dbHelper);
            string sqlSentence = "update btype b set R_WarnUP=" + R_WarnUP.ToString() + ",P_WarnUP=" + P_WarnUP.ToString();
            if (id != 0)
                sqlSentence += " where profileid = " + AppUtils.GetProfileId().ToString() + " and id =" + id.ToString();
            else
            {
                sqlSentence += getcodition(queryParams, true);
            }
            this.dbHelper.ExecuteNonQuerySQL(sqlSentence);
        }

        /// <summary>
        /// Groups the a rows and sums their leaf values from b. R_UP is how far the arTotal sum
        /// exceeds a positive r_warnup sum, otherwise NULL: arTotal 1500 with r_warnup 1000 gives
        /// 500, and r_warnup 0 gives NULL.
        /// </summary>
        public DataTable BtypeAnalyseQuery(BtypeAnalyseParameter queryParams)
        {
            string sqlSentence = "SELECT a.id,a.typeId, a.usercode,  a.fullname fullname,\r\n                            a.leveal, a.sonnum,SUM(b.artotal)  AS artotal,SUM(b.aptotal) aptotal, \r\n                            SUM(b.r_warnup) r_warnup, SUM(b.p_warnup) p_warnup,\r\n                            CASE WHEN (SUM(b.arTotal)>SUM(b.r_warnup)) AND (SUM(b.r_warnup) > 0) THEN (SUM(b.arTotal)-SUM(b.r_warnup)) ELSE NULL END R_UP, \r\n                            CASE WHEN (SUM(b.apTotal)>SUM(b.p_warnup)) AND SUM((b.p_warnup) > 0) THEN (SUM(b.apTotal)- SUM(b.p_warnup)) ELSE NULL END P_UP\r\n                            FROM (SELECT * FROM Btype WHERE deleted<>1 AND profileid=@profileid) a,    \r\n                            (SELECT parid,typeid,artotal,aptotal,r_warnup,p_warnup FROM btype \r\n                                        WHERE deleted<>1 AND sonnum=0 AND profileid =@profileid) b ";
            sqlSentence += getcodition(queryParams, false);
            sqlSentence += " GROUP BY a.typeId, a.usercode, a.fullname, a.leveal, a.sonnum ";
            DataTable temp = dbHelper.ExecuteSQL(sqlSentence);
            // The sort is set on DefaultView only; the rows themselves keep the order the SQL
            // returned.
            temp.DefaultView.Sort = queryParams.orderstr;
            return temp;
        }
        /// <summary>
        /// The row whose typeid is '0000100005' becomes recid and the other row payid, in whatever
        /// order the rows come back. Both rows 0 and 1 are read, so both atype rows must exist for
        /// the profile.
        /// </summary>
        public void GetRecivePayment(out ulong recid,out ulong payid)
        {
            string sqlSentence = "select id,typeid from atype where typeid in ('0000100005','0000200001') and profileid="+AppUtils.GetProfileId().ToString();
            DataTable dt = this.dbHelper.ExecuteSQL(sqlSentence);
            string  code = dt.Rows[0]["typeid"].ToString();
            if (code == "0000100005")
            {
                recid = ulong.Parse(dt.Rows[0]["id"].ToString());    
                payid = ulong.Parse(dt.Rows[1]["id"].ToString());
            }
            else
            {
                recid = ulong.Parse(dt.Rows[1]["id"].ToString());                
                payid = ulong.Parse(dt.Rows[0]["id"].ToString());                
            }
        }
    }
}
