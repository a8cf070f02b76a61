/*
 * Reports stock quantity, cost and sale value per product at one level of the product tree,
 * optionally for one warehouse and one product branch. Initialize checks the view right and sets
 * the rights flags. When the user's warehouse access is restricted, it seeds the pager source with
 * the first allowed warehouse and the list of allowed ids. DoQuery unions leaf products with
 * parent products at the requested level, where a parent's stock is summed over everything beneath
 * it. It then passes the table through AssQtyBuilder and AppUtils.FormatCostPrice. CheckProperty
 * reuses the same source to decide whether the two-feature table can be opened.
 */
using System;
using System.Data;

using Carpa.Web.Script;
using Carpa.Web.Ajax;
using RalrarixUtils;

using Narnia.BaseInfo;
using Narnia.Common;


namespace Narnia.Report
{
    [NeedLogin]
    public class StockStateReport : Page
    {
        public override void Initialize()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.StockStateReport, LimitAction.View);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockStateReport, LimitAction.Print);
            Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);
            base.Initialize();
            Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            BaseInfoLimitPower limitPower = new BaseInfoLimitPower();
            // "-1" means no default warehouse; DoQuery seeds ktypeid from this value only when it
            // differs from "-1".
            string allowfirstid = "-1";
            string stockName = string.Empty;
            string allowIds = string.Empty;
            bool limitstockhave = limitPower.HaveLimitForbidden(BaseInfoType.Stock);
            if (limitstockhave)
            {
                allowfirstid = limitPower.GetAllowFirstId(BaseInfoType.Stock).ToString();
                allowIds = limitPower.GetAllowIds(BaseInfoType.Stock);
                stockName = BaseInfoLimitPower.GetStockNameByID(allowfirstid);
            }
            Context["allowId"] = allowfirstid;
            Context["datasource"] = new StockStatePagerSource(allowfirstid, allowIds);
            Context["propEnabled"] = AppUtils.PTypePropInfos.GetPropEnabled();
            Context["Op_IsShow"] = ProductController.SupportOp(ProductOp.MultUnits);
            // When restricted, the page shows the first allowed warehouse's name; otherwise it
            // shows a fixed all-warehouses label.
            Context["defaultStock"] = limitstockhave ? stockName : "全部仓库";
            Context["isT5"] = ProductController.SupportOp(ProductOp.EShopOp);
            // Both feature names come from system data with fixed fallbacks; the title is their
            // concatenation.
            string customfeature1 = AppUtils.GetSysData("customfeature1", "颜色");
            string customfeature2 = AppUtils.GetSysData("customfeature2", "尺码");
            Context["title2DShow"] = customfeature1 + customfeature2;
        }


        [WebMethod]
        public void CheckUserPower()
        {
            UserLimitPower.CheckLoginUserPower(LimitName.DetailReport, LimitAction.View);
        }

        [WebMethod]
        public IHashObject CheckProperty(StockStateQueryParam pare)
        {
            string customfeature1 = AppUtils.GetSysData("customfeature1", "颜色");
            string customfeature2 = AppUtils.GetSysData("customfeature2", "尺码");
            IHashObject result = new HashObject();
            // Both flags start false, with a message saying the features are missing. They change
            // only in the row loop below.
            result["result"] = false;
            result["feature"] = false;
            result["message"] = string.Format("没有填写{0}{1}属性，不能查看{0}{1}表", customfeature1, customfeature2);

            BaseInfoLimitPower limitPower = new BaseInfoLimitPower();
            string allowIds = limitPower.HaveLimitForbidden(BaseInfoType.Stock) ? limitPower.GetAllowIds(BaseInfoType.Stock) : string.Empty;
            // This source has no default warehouse, so only pare.ktypeid and allowIds limit the
            // rows.
            DataTable dt = (new StockStatePagerSource(pare, allowIds)).QueryData;

            foreach (DataRow dr in dt.Rows)
            {
                // The first row with sonnum > 0 returns at once with result true and no
                // datasource, even if earlier rows had both features set.
                if (Convert.ToInt32(dr["sonnum"]) > 0)
                {
                    result["result"] = true;
                    result["message"] = string.Format("该分类下面存在父类商品，请进入商品末级{0}{1}层查询{0}{1}表。", customfeature1, customfeature2);
                    return result;
                }
                // The query turns '' into a fixed text, so only NULL features, whose DBNull
                // ToString gives "", count as empty here. One row with both features is enough to
                // set feature.
                if (!string.IsNullOrEmpty(dr["feature2"].ToString()) && !string.IsNullOrEmpty(dr["feature1"].ToString()))
                {
                    result["feature"] = true;
                }
            }
            result["datasource"] = DbHelper.DataTableToObjectList(dt);
            return result;
        }
    }

    #region StockStateQueryParam
    [Serializable]
    public class StockStateQueryParam
    {
        //仓库ID
        public string ktypeid;
        public string pid;
        //卡片层级
        public int level = 1;
        //0: 全部; 1: 只显示非0; 2: 仅显示0
        public int zeroshowtype = 0;
    }
    #endregion

    #region BtorderPagerSource

    [Serializable]
    public class StockStatePagerSource : DbPagerDataSource<StockStateQueryParam>
    {
        //分页实体类构造函数
        public StockStatePagerSource(string allowStockId, string allowIds)
            : base(AppUtils.ConnectionString)
        {
            _allowStockId = allowStockId;
            _allowIds = allowIds;
        }
        /// <summary>
        /// Neither a default warehouse nor an allowed-id restriction applies to this source.
        /// </summary>
        public StockStatePagerSource(StockStateQueryParam sparams)
            : this("", "")
        {
            this.queryParams = sparams;
        }

        /// <summary>
        /// No default warehouse; allowIds limits the rows to the allowed warehouses when not empty.
        /// </summary>
        public StockStatePagerSource(StockStateQueryParam sparams, string allowIds)
            : this("", allowIds)
        {
            this.queryParams = sparams;
        }

        private string _allowStockId;
        private string _allowIds;
        /// <summary>
        /// The default warehouse is applied only on the first query whose ktypeid is empty. It is
        /// written into queryParams, so later queries keep it until it is cleared; an empty ktypeid
        /// after that means all allowed warehouses. Example: allowStockId "7" filters the first
        /// query to "7".
        /// </summary>
        private Boolean _isFirst = true;

        // 覆盖DbPagerDataSource的相关方法
        public override void AddSummaryItems(SummaryItemCollection items)
        {
            // These summary columns replace the base ones, since base.AddSummaryItems is not
            // called.
            items.Add("qty");
            items.Add("total");
            items.Add("saletotal");
        }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            string ptypeIdStr = "";
            // The same prefix condition goes into both halves of the union; in the parent half, p
            // is the subquery of parent products, so the branch filter applies to the parent
            // itself.
            if (!string.IsNullOrEmpty(queryParams.pid))
            {
                dbHelper.AddParameter("@pid", queryParams.pid);
                ptypeIdStr = " and p.typeid like concat(@pid,'%') ";
            }

            string ktypeStr = "";
            if (string.IsNullOrEmpty(queryParams.ktypeid))
            {
                if (_allowStockId != "-1" && _isFirst)
                {
                    queryParams.ktypeid = _allowStockId;
                    _isFirst = false;
                }
            }
            // ktypeStr lands in the ON clause of each left join to goodsstocks, so products with
            // no matching stock still appear with qty 0. With both a warehouse and an allowed
            // list, both must hold, and a warehouse outside the list gives 0 for every row.
            if (!string.IsNullOrEmpty(queryParams.ktypeid))
            {
                dbHelper.AddParameter("@ktypeid", queryParams.ktypeid);
                ktypeStr = " and c.ktypeid=@ktypeid ";
                if (!string.IsNullOrEmpty(_allowIds))
                {
                    ktypeStr += " and c.ktypeid in ( " + _allowIds + " )";
                }
            }
            else
            {
                if (!string.IsNullOrEmpty(_allowIds))
                {
                    ktypeStr = " and c.ktypeid in ( " + _allowIds + " )";
                }
            }

            string zeroshowSql = "";
            // Applied to the outer query after the union; any value other than 1 or 2 keeps all
            // rows.
            if (queryParams.zeroshowtype == 1) //只显示非0
                zeroshowSql = " where a.qty<>0 ";
            else if (queryParams.zeroshowtype == 2) //只显示0
                zeroshowSql = " where a.qty=0 ";


            dbHelper.AddParameter("@level", queryParams.level);

            // The first half sums each leaf product's own stock; the second joins each parent with
            // every product whose typeid starts with its typeid and sums all of them. Example: qty
            // 10, total 60, preprice 8 gives price 6, saletotal 80 and revenuerate (1 - 60/80) *
            // 100 = 25. urate1 is always 1; urate2 and urate3 come from unitprice rows with ucode
            // 2 and 3, or 0 when absent.
            string s = string.Concat(
                "select a.id,a.qty, a.total as total,b.fullname,b.standard,b.type,b.area,round(ifnull(b.preprice,0),4) as preprice,b.usercode,b.typeid pid,b.id ptypeid, ",
                "b.unit1 as uname1, ifnull(u2.uname,'') as uname2, ifnull(u3.uname,'') as uname3, ",
                "(CASE b.feature2 WHEN '' THEN CONVERT('无' USING gbk) ELSE b.feature2 END) feature2,",
                "(CASE b.feature1 WHEN '' THEN CONVERT('无' USING gbk) ELSE b.feature1 END) feature1, ",
                "1 as urate1, ifnull(u2.urate, 0) as urate2, ifnull(u3.urate,0) as urate3,  ",
                "b.leveal,b.sonnum,round(ifnull(a.total / a.qty, 0), 4) price,  round(ifnull(b.preprice * a.qty, 0) ,2) saletotal,  ",
                "round(ifnull((1 - a.total / (a.qty * b.preprice)),0) * 100, 2) revenuerate from  ",
                "( select p.id,p.name,IFNULL(SUM(c.qty),0) qty,IFNULL(SUM(c.total),0) total From ptype p  ",
                "left join goodsstocks c on c.ptypeid = p.id",
                ktypeStr,
                " where p.profileId = @profileid ",
                " and p.leveal = @level and p.deleted = 0 and p.sonnum = 0 ",
                ptypeIdStr,
                " group by p.id ",
                " union ",
                "select p.id,p.name,ifnull(sum(c.qty),0) qty, ifnull(sum(c.total),0) total from ",
                " ( select * from ptype where profileId = @profileid and leveal = @level and sonnum > 0 ) as p ",
                "LEFT JOIN ptype AS p2 ON p2.typeId LIKE CONCAT(p.typeId,'%') ",
                " LEFT JOIN goodsstocks c ON c.ptypeid = p2.id ",
                ktypeStr,
                " where p.deleted = 0 and p2.deleted = 0 ",
                " and p2.profileId = @profileid ",
                ptypeIdStr,
                " GROUP BY p.typeId ) a  ",
                "left join ptype b on a.id=b.id  left join unitprice u2 on b.id=u2.ptypeid and u2.ucode=2  ",
                "left join unitprice u3 on b.id=u3.ptypeid and u3.ucode=3 ",
                zeroshowSql,
                " order by b.rowindex");
            

            // AssQtyBuilder.Build runs on the raw table before FormatCostPrice, which receives the
            // names of the three columns derived from cost.
            DataTable orgTable = dbHelper.ExecuteSQL(s);
            AssQtyBuilder.Build(orgTable);
            return AppUtils.FormatCostPrice(orgTable, "price", "total", "revenuerate");
        }
    }


    #endregion
}
