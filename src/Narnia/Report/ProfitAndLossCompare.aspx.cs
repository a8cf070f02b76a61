/*
 * Builds either the profit report or the balance sheet from the profile's atype account tree.
 * Initialize picks the title and the rights by the "mode" request value and hands the page a pager
 * source with month 0. Each query first refreshes one account's total through updateProfit. It
 * then sums the leaf accounts under every account of the chosen prefixes, up to level 5, into a
 * total and a current-month figure. Which columns feed those sums depends on AppUtils.Iniover and
 * on the month.
 */
using System;

using Carpa.Web.Script;
using Carpa.Web.Ajax;


using System.Data;

namespace Narnia.Report
{
    [NeedLogin]
    public class ProfitAndLoss: Page
    {
        public override void Initialize()
        {
            string reporttilte = "";
            // Only "profit" and "asset" set a title; any other mode gets an empty title and is
            // checked against the balance sheet right, since it returns balance sheet figures.
            string mode=Request["mode"];
            if (mode == "profit")
            {
                reporttilte = "经营情况表(利润表)";
                UserLimitPower.CheckLoginUserPower(LimitName.ProfitReport, LimitAction.View);
                // canPrint is set only in the "profit" and "asset" branches; other modes leave it
                // unset.
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ProfitReport, LimitAction.Print);
            }
            else if (mode == "asset")
            {
                reporttilte = "资产负债表(树形表)";
                UserLimitPower.CheckLoginUserPower(LimitName.AssertsDebtReport, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.AssertsDebtReport, LimitAction.Print);
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.AssertsDebtReport, LimitAction.View);
            }
                
            // detailReport and monthCompareReport are only flags for the page; CheckUserPower
            // re-runs the detail check as a web method.
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            
            Context["mode"] = mode;
            Context["ReprotName"] = reporttilte;

            // Fixed at 0 here, so this page always takes the month-0 column choice in
            // ProfitAndLossQuery.
            int pmonth = 0;
            
            Context["datasource"] = new ProfitAndLossPagerSource(AppUtils.ConnectionString,mode,pmonth);
            
            Context["monthCompareReport"] = UserLimitPower.GetLoginUserPower(LimitName.MonthCompareReport, LimitAction.View);
            base.Initialize();
        }


        [WebMethod]
        public void CheckUserPower()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }
    }
    #region ProfitAndLossQueryParams
    [Serializable]
    public class ProfitAndLossQueryParams
    {
        //利润表(profit)还是资产负债表(asset)
        public string mode="";
        /// <summary>
        /// Upper bound on account level: the query keeps a.leveal &lt;= this value, so 5 includes
        /// levels 1 through 5.
        /// </summary>
        public int leveal = 5;
        public int month = 0;
    }
    #endregion

    #region BtorderPagerSource

    [Serializable]
    public class ProfitAndLossPagerSource : DbPagerDataSource<ProfitAndLossQueryParams>
    {
        //分页实体类构造函数
        public ProfitAndLossPagerSource(string connectionString,string mode,int month)
            : base(connectionString)
        {
            queryParams = new ProfitAndLossQueryParams();
            queryParams.mode = mode;
            queryParams.month = month;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            ProfitAndLossPageHelper helper = new ProfitAndLossPageHelper(dbHelper);
            return helper.ProfitAndLossQuery(queryParams);
        }

    }
    #endregion

    public class ProfitAndLossPageHelper
    {
        DbHelper dbHelper = null;

        public ProfitAndLossPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable ProfitAndLossQuery(ProfitAndLossQueryParams queryParams)
        {
            // 查询本月利润并更新到利润本期累计余额
            updateProfit();
            // updateProfit runs on every query, before the select, so the account it writes is
            // already refreshed when the leaf totals are summed.
            string TypeidWhere = "";
            string xFieldProName = string.Empty;
            string firstday = string.Empty;
            string prevTotalFieldName = string.Empty;
            string currTotalFieldName = string.Empty;
            string totalformat = "b.{0} - b.{1}";

            // {0} is the column summed into total, and currentmonthtotal sums {0} - {1}. Example
            // with Iniover true: month 3 gives ttl03 and ttl03 - ttl02; month 1 switches the
            // format to "b.{1}", so the current month is ttl01 itself; month 0 gives total minus
            // the field from GetPrevMonthATypeTTLField.
            if (AppUtils.Iniover(dbHelper))
            {
                xFieldProName = "xtotal";
                if (queryParams.month == 0)
                {
                    currTotalFieldName = "total";
                    prevTotalFieldName = AppUtils.GetPrevMonthATypeTTLField(dbHelper);
                }
                else
                {
                    currTotalFieldName = "ttl" + queryParams.month.ToString("00");
                    if (queryParams.month > 1)
                    {
                        prevTotalFieldName = "ttl" + (queryParams.month - 1).ToString("00");
                    }
                    else
                    {
                        totalformat = "b.{1}";
                        prevTotalFieldName = currTotalFieldName;
                    }
                }
            }
            else
            {
                prevTotalFieldName = "total";
                currTotalFieldName = "total";
                // Subquery b exposes only typeid, xtotal, total and total00 here, so the name
                // returned must be one of those for b.{0} to resolve.
                xFieldProName = AppUtils.GetPrevMonthATypeTTLField(dbHelper);
                firstday = ",total00";
            }
            
            // "profit" selects its two prefixes plus the single account that updateProfit writes.
            // Any other mode, null included, selects the three balance prefixes.
            if (queryParams.mode == "profit")
            {
                TypeidWhere = "typeid like '00003%' or typeId like '00004%' or typeid ='0000500002'";
            }
            else
            {
                TypeidWhere="typeid like '00001%' or typeId like '00002%' or typeId like '00005%'";
            }

            // a holds every account matching the prefixes; b holds every leaf account (sonnum=0)
            // of the profile. Each a row sums every b row whose typeid starts with a's typeid, so
            // a parent adds up all leaves below it. fullname is indented 5 spaces per level below
            // 1, so level 3 gets 10 spaces.
            string sql = string.Format(@" select a.id,a.typeId,a.usercode,concat(space(a.leveal*5-5),a.fullname) fullname,
                        a.leveal,a.sonnum,round(sum(b.{0}),2) as total, sum(" + totalformat + @") currentmonthtotal
                        from (select * from atype where deleted<>1 and  profileid = @profileid and ({2})) a, 
                        (select typeid,{4} as xtotal,{1}{3} from atype where deleted<>1 and sonnum=0 and profileid=@profileid) b
                        where b.typeid like concat(a.typeid,'%') and a.leveal <= @leveal
                        group by a.typeid,a.usercode,a.fullname,a.leveal,a.sonnum"
                    , xFieldProName, prevTotalFieldName, TypeidWhere, firstday, currTotalFieldName);
           
            // One @profileid value serves both subqueries.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@leveal", queryParams.leveal);

            //查询资产负债等报表
            return dbHelper.ExecuteSQL(sql);
        }
        /// <summary>
        /// 追加当前月利润
        /// </summary>
        public void updateProfit()
        {
            // Sets the total of account '0000500002' to the sum of the '00003' leaf totals minus
            // the '00004' leaf totals, rounded to 2 places. Example: '00003' leaves of 1000 and
            // 200 and a '00004' leaf of 700 give 500.
            string s = "update atype a,(select round(sum(case when typeid like '00003%' then total when typeid like '00004%' then -total else 0 end),2) total " +
                                                                "from atype where (typeid like '00003%' or typeId like '00004%') and deleted=0 and sonnum=0 and profileid=" +
                                                                AppUtils.GetProfileId() + ") b " +
                                                                " set a.total = b.total " +
                                                                " where typeid = '0000500002' and profileid =" + AppUtils.GetProfileId();
            dbHelper.ExecuteNonQuerySQL(s);
        }
    }
}
