/*
 * Consignment stock report. The page checks permissions and picks the consign or commission
 * variant from the "type" request value. It then stores a CommissionStockListDataSource built from
 * the request. On each query the source hands its CommissionStockListParma to
 * CommissionStockListHelper. The helper adds the parameters to the pager's DbHelper and groups
 * commission rows per product with quantity, amount and cost sums. It then passes the table
 * through AppUtils.FormatCostPrice.
 */
using System;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using System.Data;

namespace Narnia.Report
{
    [NeedLogin]
    public class CommissionStockList : Carpa.Web.Script.Page 
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
           
            base.Initialize();
            // These values are read with ToString, so type, btypeid, btypename, listtype and
            // partypeid must all be present; a missing one throws NullReferenceException.
            string initype = Request["type"].ToString();
            string btypeid = Request["btypeid"].ToString();
            Context["btype"] = "往来单位:" + Request["btypename"].ToString();

            // Type "1" checks view and reads print on ConsignStockQuery; any other value uses
            // CommissionStockQuery.
            if (initype == "1")
            {
                UserLimitPower.CheckLoginUserPower(LimitName.ConsignStockQuery, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.ConsignStockQuery, LimitAction.Print);
            }
            else
            {
                UserLimitPower.CheckLoginUserPower(LimitName.CommissionStockQuery, LimitAction.View);
                Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.CommissionStockQuery, LimitAction.Print);
            }
            Context["list"] = new CommissionStockListDataSource(initype, btypeid, Request["listtype"].ToString(), Request["partypeid"].ToString());
            Context["initype"] = initype;
            var isconsign = initype == "1";
            Context["title"] = isconsign ? "委托库存查询列表" : "受托库存查询列表";
            Context["propEnabled"] = AppUtils.PTypePropInfos.GetPropEnabled();
            Context["isCommission"] = isconsign;
            Context["lookCostPrice"] = Narnia.UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
        }
    }

    [Serializable]
    public class CommissionStockListParma
    {
        public string btypeid;
        public string initype;
        /// <summary>
        /// listtype defaults to "0", which adds no product-class condition; only "1" does.
        /// </summary>
        public string listtype = "0";
        public string partypeid;

        public CommissionStockListParma()
        {
        }
    }

    [Serializable]
    public class CommissionStockListDataSource : DbPagerDataSource<CommissionStockListParma>
    {
        public CommissionStockListDataSource(string type, string btypeid, string listtype, string partypeid)
            : base(AppUtils.ConnectionString)
        {
            queryParams.initype = type;
            queryParams.btypeid = btypeid;
            queryParams.listtype = listtype;
            queryParams.partypeid = partypeid;
        }

        /// <summary>
        /// Totals for these three result columns are added to the pager summary.
        /// </summary>
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            items.Add("qty");
            items.Add("costtotal");
            items.Add("total");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            CommissionStockListHelper commissionStockListHelper = new CommissionStockListHelper(dbHelper);
            return commissionStockListHelper.QueryInitGoods(queryParams);
        }
    }

    public class CommissionStockListHelper
    {
        private DbHelper dbHelper;

        public CommissionStockListHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable QueryInitGoods(CommissionStockListParma queryParam)
        {
            string where = string.Empty;
            // A null, empty or "0" btypeid means all units, so no unit condition or parameter is
            // added.
            if (!string.IsNullOrEmpty(queryParam.btypeid) && queryParam.btypeid != "0")
            {
                where = " and  commission.btypeid=@btypeid ";
                dbHelper.AddParameter("@btypeid", queryParam.btypeid);
            }
            var listTypeWhere = string.Empty;
            // With listtype "1", products are limited to those whose partypeid starts with the
            // given value, e.g. "00001" becomes the pattern "00001%".
            if (queryParam.listtype == "1")
            {
                listTypeWhere = " and  ptype.partypeid like @partypeid ";
                dbHelper.AddParameter("@partypeid", queryParam.partypeid + "%");
            }

            // Price is the summed tax total divided by the summed quantity, truncated to 4
            // decimals, e.g. 100 over 3 gives 33.3333. When the quantity sum is 0 the division
            // yields NULL, which IFNULL turns into 0. Only the optional condition texts go through
            // string.Format; values are bound as parameters.
            string query = string.Format(@"select IFNULL(TRUNCATE(sum(commission.taxtotal)/sum(commission.qty),4),0) price, ptype.id,commission.btypeid,ptype.typeid,ptype.UserCode,ptype.FullName,ptype.Standard,ptype.Type,ptype.Area,ptype.Unit1,
                                                        sum(commission.QTY) qty,sum(commission.taxtotal) total,sum(commission.COSTTOTAL) costtotal from commission left join 
                                                        ptype on commission.PTYPEID=ptype.id
                                                        where commission.profileid=@profileid and commission.TYPE=@initype and ptype.profileid=@profileid
                                                          {0} {1}
                                                        group by commission.ptypeid",
                where, listTypeWhere);
            this.dbHelper.AddParameter("@initype", queryParam.initype);
            this.dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var dt=this.dbHelper.ExecuteSQL(query);

            #region 转换头文成本金额
            // For type "5", total and price are formatted along with costtotal; other types format
            // only costtotal.
            if (queryParam.initype == "5")
                return AppUtils.FormatCostPrice(dt, new string[] { "costtotal", "total","price" });
            else
                return AppUtils.FormatCostPrice(dt, new string[] { "costtotal" });
            #endregion
        }
    }
}
