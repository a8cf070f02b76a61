/*
 * Shows a paged list of leaf business units (btype rows with sonnum 0) with the cost and tax
 * totals summed from their commission rows of one type. Initialize uses the type request value to
 * choose the permission to check, the print flag and the title, then builds the data source from
 * type, listtype and partypeid. DoQuery runs for each page, filtering on showtype and, when
 * listtype is "1", on a typeid prefix.
 */
using System;
using System.Data;
using Carpa.Web.Script;
using Carpa.Data.Schema;
using Carpa.Web;
using Carpa.Web.Ajax;
using Narnia.UtilClass;

namespace Narnia.Report
{
    [NeedLogin]
    public class CommissionBtypeList : Page
    {
        public override void Initialize()
        {
            base.Initialize();

            this.Context["canDetails"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);

            string type = Request["type"].ToString(); // type = 1委托代销，type = 2:受托代销
            this.Context["initype"] = type;
            // Any type other than "1", including "2", is checked against the commission query
            // permission and gets the second title.
            if (type == "1")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.ConsignBTypeQuery, LimitAction.View);

                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignBTypeQuery, LimitAction.Print);   
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.CommissionBTypeQuery, LimitAction.View);

                this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionBTypeQuery, LimitAction.Print);   
            }
            this.Context["title"] = ( type == "1" ? "委托客户查询" : "受托供货商查询");
            this.Context["list"] = new CommissionBtypeListDataSource(type, Request["listtype"].ToString(),Request["partypeid"].ToString());
            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);   
        }
    }

    [Serializable]
    public class CommissionBtypeListParam
    {
        public string type;
        /// <summary>
        /// The constructor never sets showtype, so DoQuery keeps its default of 1 and lists only
        /// nonzero totals. A value of 2 keeps only zero totals, and any other value applies no
        /// filter.
        /// </summary>
        public string showtype = "1";
        public string listtype = "0";
        public string partypeid;
    }

    [Serializable]
    public class CommissionBtypeListDataSource : DbPagerDataSource<CommissionBtypeListParam>
    {
        public CommissionBtypeListDataSource(string type,string listtype,string partypeid)
            : base(AppUtils.ConnectionString)
        {
            queryParams.type = type;
            queryParams.listtype = listtype;
            queryParams.partypeid = partypeid;
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("costtotal");
            items.Add("total");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            string strWhere = string.Empty;
            // The filter tests t.total from the join, not the ifnull result. A unit with no
            // commission rows has a NULL t.total, fails both comparisons, and is listed only when
            // showtype is neither 1 nor 2.
            if (queryParams.showtype == "1")
                strWhere = " and t.total !=0 ";
            else if (queryParams.showtype == "2")
                strWhere = " and t.total =0 ";
            
            
            string strWhere1 = string.Empty;

            if (queryParams.listtype == "1")
            {
                // The trailing % makes this a prefix match: partypeid 00002 keeps every unit whose
                // typeid starts with 00002.
                dbHelper.AddParameter("@partypeid", queryParams.partypeid + "%");
                strWhere1 = "and a.typeid like @partypeid";
            }
            
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@type", queryParams.type);
            // {2} puts the prefix filter inside the grouped subquery, and {0} puts the showtype
            // filter on the outer query. The left join keeps every leaf btype of the profile
            // except typeid 00000, and ifnull turns a missing subquery match into 0.
            string strSQL = string.Format(@"select btype.id,btype.usercode,btype.fullname,btype.typeid,btype.sonnum,ifnull(t.costtotal,0) costtotal,
                                                      ifnull(t.total,0) total from btype left join  ( select a.id,a.usercode,a.fullname,a.typeid,a.sonnum,ifnull(if(b.type=@type, sum(b.costtotal),0),0) costtotal,ifnull(if(b.type=@type,sum(b.taxtotal),0),0) total from commission b
                                                            left join  btype a   on a.id=b.btypeid
                                                            where  a.deleted=0 and  a.profileid=@profileid and b.profileid=@profileid and b.type=@type  {2}
                                                            group by b.btypeid) t   on btype.id=t.id where btype.profileid=@profileid and btype.typeid<>'00000' and btype.sonnum=0  {0} ", strWhere, queryParams.type,strWhere1);
          
            DataTable dat = dbHelper.ExecuteSQL(strSQL);

            return AppUtils.FormatCostPrice(dat, new string[] { "costtotal", "total" });
        }
    }
}
