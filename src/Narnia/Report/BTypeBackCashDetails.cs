/*
 * Shows, for one customer and date range passed in the query string, the summed dlya amounts per
 * employee. Initialize puts permissions, the range caption and a configured
 * BTypeBackCashDetailsPagerDataSource into Context. The pager base later calls DoQuery, which runs
 * one grouped query and appends the grid's sort order.
 */
using System;
using System.Linq;
using System.Web;
using Carpa.Web.Script;
using Narnia;

namespace Narnia.Report
{
    [NeedLogin]
    public class BTypeBackCashDetails : Page
    {
        public override void Initialize()
        {
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeBackCashReport, LimitAction.Print);
            base.Initialize();

            object begindate = Request.QueryString["begindate"];
            object enddate = Request.QueryString["enddate"];
            // begindate and enddate must be present in the query string; both are also passed on
            // unchanged as SQL parameters.
            Context["daterange"] = "日期：" + begindate.ToString() + "至" + enddate.ToString();

            BTypeBackCashDetailsPagerDataSource pagerDataSource = new BTypeBackCashDetailsPagerDataSource();
            pagerDataSource.begindate = (string)begindate;
            pagerDataSource.enddate = (string)enddate;
            pagerDataSource.btypeid = Request.QueryString["btypeid"];

            Context["datasource"] = pagerDataSource;
            Context["companyname"] = Request.QueryString["companyname"];     

        }
    }

    [Serializable]
    public class BTypeBackCashDetailsPagerDataSource : DbPagerDataSource<BTypeQueryParams>
    {
        public string begindate;
        public string enddate;
        public string btypeid;
        public BTypeBackCashDetailsPagerDataSource()
            : base(AppUtils.ConnectionString)
        { }
        /// <summary>
        /// Keeps the base summary items and adds a sum over the total column.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            base.AddSummaryItems(items);
            items.Add("total");
        }

        protected override System.Data.DataTable DoQuery(DbHelper dbHelper)
        {
            String orderClause = GetOrderClause();
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@begindate", begindate);
            dbHelper.AddParameter("@enddate", enddate);
            dbHelper.AddParameter("@btypeid", btypeid);
            // The inner query sums dlya.total per employee and counts rows without an employee
            // under 0. The outer join then fills code and name from employee, or empty strings
            // when no employee row matches, including the 0 group. etypeid is returned as text.
            string selectSql = "select cast(ifnull(a.etypeid,0) as char(25)) etypeid,ifnull(b.usercode,'') usercode,ifnull(b.fullname,'') fullname,a.total "+
            "from ( "+
            "select ifnull(a.etypeid,0) etypeid,sum(a.total) total "+
            "from dlya a left join atype b on a.atypeid=b.id "+
            " where a.profileid=@profileid and a.`date` between @begindate and @enddate " +
            " and btypeid =@btypeid and a.vchtype in (11,4,45,142) and " +
            " (b.typeId like '0000100003%' or b.typeId like '0000100004%') " +
            " group by  ifnull(a.etypeid,0) " +
            " ) a left join employee b on a.etypeid=b.id";
            return dbHelper.ExecuteSQL(selectSql + orderClause);        
        }
    }
}
