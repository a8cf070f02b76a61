/*
 * Backs an order picker page and its data source. Initialize reads filter values from the page
 * parameters into an OrderSelectorParam, chooses the voucher type, and stores both the parameters
 * and an OrderSelectorPagerSource in Context for the page script. When the pager queries, the
 * source passes its saved parameters to OrderSelectorPageHelper, which runs one of two SQL
 * statements. With a nonzero ordercode it lists that order's product lines that still have
 * quantity left; otherwise it lists matching orders, with filter clauses appended by GetParams.
 * Both statements use @profileid, which is added just before execution, and GetVisiableProp
 * reports which product property columns are switched on.
 */
using System;
using System.Data;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Carpa.Web.Ajax;
using Page = Carpa.Web.Script.Page;
using Carpa.Web.Script;
using Narnia.Common;

namespace Narnia.Bill
{
    [NeedLogin]
    public class OrderSelector : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            
            OrderSelectorParam queryParams = new OrderSelectorParam();
            // Each filter is read from pageParams by key. A zero id, an empty string or a null
            // date later means GetParams adds no clause for that filter.
            queryParams.ordercode = AppUtils.FetchValue<ulong>(pageParams, "ordercode");
            queryParams.btypeid = AppUtils.FetchValue<ulong>(pageParams, "btypeid");
            queryParams.etypeid = AppUtils.FetchValue<ulong>(pageParams, "etypeid");
            queryParams.ktypeid = AppUtils.FetchValue<ulong>(pageParams, "ktypeid");
            queryParams.ptypeid = AppUtils.FetchValue<ulong>(pageParams, "ptypeid");
            queryParams.summary = AppUtils.FetchValue<string>(pageParams, "summary");
            queryParams.number = AppUtils.FetchValue<string>(pageParams, "number");
            queryParams.vcomment = AppUtils.FetchValue<string>(pageParams, "vcomment");
            queryParams.pcomment = AppUtils.FetchValue<string>(pageParams, "pcomment");
            queryParams.beginDate = AppUtils.FetchValue<object>(pageParams, "beginDate");
            queryParams.endDate = AppUtils.FetchValue<object>(pageParams, "endDate");
            queryParams.customershopaccount = AppUtils.FetchValue<object>(pageParams, "customershopaccount");
            queryParams.customerpayaccount = AppUtils.FetchValue<object>(pageParams, "customerpayaccount");
            queryParams.isBtypeEnable = AppUtils.FetchValue<bool>(pageParams, "isBtypeEnable");
            queryParams.isKtypeEnable = AppUtils.FetchValue<bool>(pageParams, "isKtypeEnable");
            queryParams.bfullname = AppUtils.FetchValue<string>(pageParams, "bfullname");
            queryParams.kfullname = AppUtils.FetchValue<string>(pageParams, "kfullname");
            //自己店的订单单还是有其他订货单
            string vchtype = AppUtils.FetchValue<string>(pageParams, "vchtype");
            // Only the exact string "stockorder" selects StockOrder. Any other value, including a
            // missing one, falls back to SaleOrder, and the chosen int becomes @vchtype in the
            // order list query.
            if (vchtype == "stockorder")
                queryParams.vchtype = (int)VchType.StockOrder;
            else
                queryParams.vchtype = (int)VchType.SaleOrder;

            Context["params"] = queryParams;
            // The pager source keeps these parameters and reuses them on every DoQuery call it
            // makes.
            Context["datasource"] = new OrderSelectorPagerSource(AppUtils.ConnectionString, queryParams);
            PTypePropInfos propInfo = AppUtils.PTypePropInfos;
            // Titles for property columns 1 to 3 are exposed so the page can label the prop1 to
            // prop3 columns returned by the product-line query.
            Context["prop1Name"] = propInfo.GetPropTitle(1);
            Context["prop2Name"] = propInfo.GetPropTitle(2);
            Context["prop3Name"] = propInfo.GetPropTitle(3);

        }

        [WebMethod]
        public HashObject GetVisiableProp()
        {
            HashObject result = new HashObject();
            PTypePropInfos propsInfo = AppUtils.PTypePropInfos;
            result["propEnabled"] = propsInfo.GetPropEnabled();
            result["prop1Enabled"] = propsInfo.GetPropEnabled(1);
            result["prop2Enabled"] = propsInfo.GetPropEnabled(2);
            result["prop3Enabled"] = propsInfo.GetPropEnabled(3);
            return result;
        }

    }

    [Serializable]
    public class OrderSelectorParam
    {
        public ulong ordercode;
        public string number;
        public ulong btypeid;
        public ulong etypeid;
        public ulong ktypeid;
        public ulong ptypeid;
        public string summary;
        public string vcomment;
        public string pcomment;
        public object beginDate;
        public object endDate;
        public object customershopaccount;
        public object customerpayaccount;
        public bool isBtypeEnable;
        public bool isKtypeEnable;
        public string bfullname;
        public string kfullname;
        public int vchtype;
    }

    [Serializable]
    public class OrderSelectorPagerSource : DbPagerDataSource<OrderSelectorParam>
    {
        public OrderSelectorPagerSource(string connectionString, OrderSelectorParam queryParams)
            : base(connectionString)
        {
            this.queryParams = queryParams;
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            OrderSelectorPageHelper helper = new OrderSelectorPageHelper(dbHelper);
            return helper.DoQuery(queryParams);
        }
    }

    public class OrderSelectorPageHelper
    {
        private DbHelper dbHelper;

        public OrderSelectorPageHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        public DataTable DoQuery(OrderSelectorParam queryParams)
        {
            string condition = string.Empty;
            // The subquery e joins each line's detail rows with up to three property value names,
            // and only rows with qty > toqty remain. The remaining quantity qty - toqty drives
            // every amount. Example: qty 10, toqty 4, unitrate 2 and assprice 3.5 give assqty 3
            // and total 10.50; with tax 10, taxtotal is 1.05. A unit above 1 takes its name from
            // unitprice; otherwise unit1 is used. ischecked always starts false.
            if (queryParams.ordercode != 0)//载入商品
            {
                dbHelper.AddParameter("@ordercode", queryParams.ordercode);
                condition = @"SELECT
                          b.vchcode       AS ordercode,
                          b.dlyorder      AS orderdlycode,
                          b.ptypeid,
                          usercode        AS ptypecode,
                          FALSE           AS ischecked,
                          p.standard      AS ptypestandard,
                          p.type          AS ptypetype,
                          fullname        AS pfullname,
                          IFNULL(ROUND(((e.qty-e.toqty)/unitrate),4),0) AS assqty,
                          (CASE WHEN b.unit>1 THEN c.uname ELSE p.unit1 END) AS ptypeunit,
                          discount,
                          pstatus,
                          b.assprice,
                          IFNULL(ROUND(ROUND((e.qty-e.toqty)/unitrate, 4)*assprice,2),0) AS total,
                          b.assdpprice,
                          IFNULL(ROUND(ROUND((e.qty-e.toqty)/unitrate, 4)*assdpprice,2),0) AS dptotal,
                          b.asstpprice,
                          IFNULL(ROUND(ROUND((e.qty-e.toqty)/unitrate, 4)*asstpprice,2),0) AS tptotal,
                          b.tax,
                          IFNULL(ROUND(((e.qty-e.toqty)/unitrate)*asstpprice*tax/100,2),0) AS taxtotal,
                          IFNULL(e.qty-e.toqty,0) AS qty,
                          b.price,
                          b.dpprice,
                          b.tpprice,
                          b.unit,
                          b.unitrate,
                          CONCAT(d.number,';', b.comment) AS COMMENT,
                          e.prop1name,
                          e.prop2name,
                          e.prop3name,
                          e.prop1,
                          e.prop2,
                          e.prop3,
                          p.prop1_enabled,
                          p.prop2_enabled,
                          p.prop3_enabled
                        FROM ptype p
                          INNER JOIN bakdlyorder b
                            ON p.id = b.ptypeid
                              AND b.profileid = @profileid
                          INNER JOIN dlyndxorder d
                            ON b.vchcode = d.vchcode
                              AND d.profileid = @profileid
                          INNER JOIN (SELECT
                                        v1.name             prop1name,
                                        v2.name             prop2name,
                                        v3.name             prop3name,
                                        s.*
                                      FROM bakdlyorder_detail s
                                        INNER JOIN bakdlyorder bk
                                          ON bk.DlyOrder = s.dlyorder
                                        LEFT JOIN ptype_propvalue v1
                                          ON s.prop1 = v1.id
                                        LEFT JOIN ptype_propvalue v2
                                          ON s.prop2 = v2.id
                                        LEFT JOIN ptype_propvalue v3
                                          ON s.prop3 = v3.id
                                      WHERE bk.vchcode = @ordercode) e
                            ON e.dlyorder = b.dlyorder
                              AND e.profileid = @profileid
                          LEFT JOIN unitprice c
                            ON p.id = c.ptypeid
                              AND c.ucode = b.unit
                        WHERE b.vchcode = @ordercode
                            AND p.profileid = @profileid
                            AND e.qty > e.toqty
                        ";
            }
            else
            {
                // Lists orders that have at least one line with outstanding quantity and are not
                // flagged userover or orderover. DISTINCT collapses the one row per line that the
                // bakdlyorder join produces. Lines of another vchtype do not join, so their null
                // Qty fails the Qty - toQty > 0 test.
                dbHelper.AddParameter("@vchtype",queryParams.vchtype);
                condition = @"SELECT distinct d.vchcode as ordercode,
                                     d.number,d.DATE,ifnull(b.fullname,'') AS bfullname,b.id as btypeid,d.todate,
                                     e.id as etypeid, ifnull(e.fullname,'') AS efullname,
                                     k.id as ktypeid,ifnull(k.fullname,'') AS kfullname,d.comment,d.summary,ifnull(de.fullname,'') dfullname,deptid 
                            from dlyndxorder d 
                            left join bakdlyorder bak on d.vchcode = bak.vchcode and bak.profileid=@profileid and bak.vchtype = @vchtype 
                            left join ptype p on bak.ptypeid = p.id and p.profileid=@profileid
                            left join btype b on d.btypeid = b.id and b.profileid=@profileid
                            left join employee e on d.etypeid = e.id and e.profileid=@profileid
                            left join stock k on d.ktypeid = k.id and k.profileid=@profileid 
                            left join department de on e.deptid = de.id and de.profileid=@profileid 
                            where d.profileid=@profileid and bak.Qty-bak.toQty>0 and userover=0 and orderover=0 " + GetParams(queryParams,dbHelper);
            }
            // Added after both branches so it is present for either statement. All other
            // parameters were registered while the SQL was built.
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            DataTable result = dbHelper.ExecuteSQL(condition);
            return result;
        }

        /// <summary>
        /// Builds the optional filter tail for the order list query. Each field that is set adds an
        /// " and ..." clause and registers its matching parameter on the same dbHelper, so clause
        /// text and parameter always come as a pair. Text filters pass through AppUtils.GetLikeStr
        /// before they are used with LIKE. The clauses refer to aliases d and bak from the outer
        /// statement.
        /// </summary>
        private string GetParams(OrderSelectorParam queryParams, DbHelper dbHelper)
        {
            string condition = string.Empty;
            if (!string.IsNullOrEmpty(queryParams.number))
            {
                condition += " and d.number like  @number";
                dbHelper.AddParameter("@number", AppUtils.GetLikeStr(queryParams.number));
            }
            if (queryParams.btypeid != 0)
            {
                condition += " and d.btypeid=@btypeid ";
                dbHelper.AddParameter("@btypeid", queryParams.btypeid);

            }
            if (queryParams.etypeid != 0)
            {
                condition += " and d.etypeid=@etypeid ";
                dbHelper.AddParameter("@etypeid", queryParams.etypeid);
            }
            if (queryParams.ktypeid != 0)
            {

                condition += " and d.ktypeid=@ktypeid ";
                dbHelper.AddParameter("@ktypeid", queryParams.ktypeid);

            }
            if (queryParams.ptypeid != 0)
            {
                // Filters on the joined order line, so an order is listed when any of its lines of
                // this voucher type is for the product.
                condition += " and bak.ptypeid=@ptypeid ";
                dbHelper.AddParameter("@ptypeid", queryParams.ptypeid);

            }
            if (!string.IsNullOrEmpty(queryParams.summary))
            {
                condition += " and d.summary like @summary ";
                dbHelper.AddParameter("@summary", AppUtils.GetLikeStr(queryParams.summary));

            }
            if (!string.IsNullOrEmpty(queryParams.vcomment))
            {
                // vcomment matches the order header comment, while pcomment below matches the line
                // comment.
                condition += " and d.comment like @vcomment ";
                dbHelper.AddParameter("@vcomment", AppUtils.GetLikeStr(queryParams.vcomment));
            }
            if (!string.IsNullOrEmpty(queryParams.pcomment))
            {
                condition += " and bak.comment like @pcomment ";
                dbHelper.AddParameter("@pcomment", AppUtils.GetLikeStr(queryParams.pcomment));
            }
            // The date range applies only when both ends are given; a single end is ignored.
            // BETWEEN includes both dates.
            if (queryParams.beginDate != null && queryParams.endDate != null)
            {
                dbHelper.AddParameter("@begindate", queryParams.beginDate);
                dbHelper.AddParameter("@enddate", queryParams.endDate);
                condition += " and d.date between @begindate and @enddate ";
            }
            return condition;
        }

    }


}
