/*
 * Shows receivable and payable totals for the profile's btype rows that are not deleted and have
 * sonnum 0, optionally limited to one typeid branch taken from the request. Initialize checks the
 * view right, records the print right and builds a pager source seeded with that typeid. On each
 * query the source stores the grid's order clause in the params and hands them to the helper,
 * which adds one filter per non-empty field. The grid sums artotal and aptotal.
 */
using System;
using System.Data;

using Carpa.Web.Script;
using Carpa.Web.Ajax;
using RalrarixUtils;

namespace Narnia.Report
{

    #region BtypeCheckQueryParams

    /// <summary>
    /// 编辑器设置的实体
    /// </summary>
    [Serializable]
    public class BtypeCheckQueryParams
    {
        public string typeid;
        /// <summary>
        /// An empty string means no filter on that column, because the helper compares each field
        /// with "".
        /// </summary>
        public string fullname = "";
        public string usercode = "";
        public string orderstr = "";
    }
    #endregion

    [NeedLogin]
    public class BtypeCheck : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.BTypeReceivableQuery, LimitAction.View);
            string typeid = Request["typeid"];
            // A missing typeid becomes "", which the helper reads as "all branches".
            if (typeid == null) typeid = "";
            Context["typeid"] = typeid;

            //控制打印按钮是否显示
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.BTypeReceivableQuery, LimitAction.Print);

            // This DbHelper is disposed at the end of the block; the pager source keeps only the
            // connection string and queries through its own helper later.
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                BtypeCheckPageHelper pageHelper = new BtypeCheckPageHelper(dbHelper);
                Context["datasource"] = new BtypeCheckPagerSource(AppUtils.ConnectionString, typeid);
            }
            base.Initialize();
        }
    }


    #region BtorderPagerSource

    [Serializable]
    public class BtypeCheckPagerSource : DbPagerDataSource<BtypeCheckQueryParams>
    {
        //分页实体类构造函数
        public BtypeCheckPagerSource(string connectionString,string typeid)
            : base(connectionString)
        {
            queryParams = new BtypeCheckQueryParams();
            queryParams.typeid = typeid;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            BtypeCheckPageHelper helper = new BtypeCheckPageHelper(dbHelper);
            // Kept in the params so the helper can append it after all filters. It is concatenated
            // directly, so it carries its own leading space.
            queryParams.orderstr = GetOrderClause();
            return helper.AccountReceivableQuery(queryParams);
        }

        public override void AddSummaryItems(SummaryItemCollection items)
        {
            base.AddSummaryItems(items);
            items.Add("artotal");
            items.Add("aptotal");
        }
    }


    #endregion


    public class BtypeCheckPageHelper
    {
        DbHelper dbHelper = null;

        public BtypeCheckPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

      /// <summary>
        /// 应收应付列表
        /// </summary>
        /// <param name="queryParams"></param>
        /// <returns></returns>
        public DataTable AccountReceivableQuery(BtypeCheckQueryParams queryParams)
        {
            string sql = " select usercode,fullname,arTotal,apTotal from btype where deleted = 0 and sonnum = 0 and profileid = " + AppUtils.GetProfileId().ToString();
            // A prefix match keeps the branch and everything below it: typeid "0001" matches
            // "0001" and "00010002".
            if (queryParams.typeid != "")
            {
                sql += " and typeid like Concat(@typeid,'%')";
                dbHelper.AddParameter("@typeid", queryParams.typeid );
            }
            if (queryParams.fullname != "")
            {
                sql += " and fullname like @fullname";
                dbHelper.AddParameter("@fullname", AppUtils.GetLikeStr(queryParams.fullname));
            }
            if (queryParams.usercode != "")
            {
                sql += " and usercode like @usercode";
                dbHelper.AddParameter("@usercode", AppUtils.GetLikeStr(queryParams.usercode));
            }
            // Each non-empty filter adds exactly one parameter, so the parameters always match the
            // placeholders in the SQL.
            return dbHelper.ExecuteSQL(sql + queryParams.orderstr);
        }
    }
}
