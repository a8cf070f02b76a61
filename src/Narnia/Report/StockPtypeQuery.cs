/*
 * Prepares the stock status report page and its paged data. Initialize checks the report view
 * power and builds a PTypeQueryParams from the page parameters. It also publishes permission
 * flags, column visibility settings and product options into the context. The parameters go into a
 * PTypeQueryPagerSource. Whenever the pager queries, that source passes them with the profile id
 * to PTypeQueryHelper.QueryPTypes.
 */
using System;
using System.Data;
using Carpa.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Carpa.Entity;
using Narnia.Common;
using Narnia.BaseInfo;
using System.Data.SqlClient;


namespace Narnia.Report
{
    [NeedLogin]
    public class StockPtypeQuery : Page
    {
        public override void Initialize()
        {
            base.Initialize();
            //权限控制
            UserLimitPower.CheckLoginUserPower(LimitName.StockStateReport, LimitAction.View);
            this.Context["lookCostPrice"] = UserLimitPower.GetLoginUserPower(LimitName.LookCostPrice, LimitAction.ViewOrExecute);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.StockStateReport, LimitAction.Print);
            this.Context["usercodevisible"] = AppUtils.FetchValue<bool>(pageParams, "usercodevisible");
            this.Context["fullnamevisible"] = AppUtils.FetchValue<bool>(pageParams, "fullnamevisible");
            this.Context["standardvisible"] = AppUtils.FetchValue<bool>(pageParams, "standardvisible");
            this.Context["typevisible"] = AppUtils.FetchValue<bool>(pageParams, "typevisible");
            this.Context["areavisible"] = AppUtils.FetchValue<bool>(pageParams, "areavisible");
            this.Context["qtyvisible"] = AppUtils.FetchValue<bool>(pageParams, "qtyvisible");
            this.Context["pricevisible"] = AppUtils.FetchValue<bool>(pageParams, "pricevisible");
            this.Context["totalvisible"] = AppUtils.FetchValue<bool>(pageParams, "totalvisible");
            this.Context["prepricevisible"] = AppUtils.FetchValue<bool>(pageParams, "prepricevisible");
            this.Context["saletotalvisible"] = AppUtils.FetchValue<bool>(pageParams, "saletotalvisible");
            this.Context["revenueratevisible"] = AppUtils.FetchValue<bool>(pageParams, "revenueratevisible");
            this.Context["detailReport"] = UserLimitPower.GetLoginUserPower(LimitName.DetailReport, LimitAction.View);

            //是否记录选中页签状态
            string SelectedValue = Request["SelectedMode"];
            // A missing or empty SelectedMode falls back to "unitx", so the page always has a mode
            // value.
            if (string.IsNullOrEmpty(SelectedValue)) 
                SelectedValue = "unitx";
            this.Context["mode"] = SelectedValue;
            this.Context["propEnabled"] = AppUtils.PTypePropInfos.GetPropEnabled();

            //门店货品库存
            this.Context["Eshop"] = ProductController.SupportOp(ProductOp.EShopOp);
            this.Context["Op_IsShow"] = ProductController.SupportOp(ProductOp.MultUnits);
            // Absent page parameters give empty filter strings, warehouse id 0 and a null product
            // list.
            PTypeQueryParams queryParams = new PTypeQueryParams();
            queryParams.filtermode = AppUtils.FetchValue<string>(pageParams, "filtermode", "");
            queryParams.filterstr = AppUtils.FetchValue<string>(pageParams, "filterstr", "");
            queryParams.ktypeid = AppUtils.FetchValue<ulong>(pageParams, "ktypeid", 0);
            queryParams.ptypes = AppUtils.FetchValue<object[]>(pageParams, "ptypes", null);
            

            this.Context["dataSource"] = new PTypeQueryPagerSource(AppUtils.ConnectionString,
                AppUtils.GetProfileId(), queryParams);

            //表头显示关键字和仓库名称
            this.Context["ktypeid"] = queryParams.ktypeid;
            // The warehouse id is passed as text; for example, 0 becomes "0".
            this.Context["stockname"] = Narnia.BaseInfo.BaseInfoLimitPower.GetStockNameByID(queryParams.ktypeid.ToString());
        }
    }

    /// <summary>
    /// Serializable so it can be kept inside the serializable pager source that holds it.
    /// </summary>
    [Serializable]
    public class PTypeQueryParams
    {
        /// <summary>
        /// 货品查询过虑模式
        /// </summary>
        public string filtermode;
        public string filterstr;
        public ulong ktypeid;
        public object[] ptypes;
    }

    /// <summary>
    /// Holds only a connection string, profile id and parameters; the DbHelper that DoQuery
    /// receives comes from the base class.
    /// </summary>
    [Serializable]
    public class PTypeQueryPagerSource : DbPagerDataSource<PTypeQueryParams>
    {
        private ulong profileId;

        public PTypeQueryPagerSource(string connectionString, ulong profileId)
            : base(connectionString)
        {
            this.profileId = profileId;
        }
        /// <summary>
        /// Chains to the two-argument constructor, then sets the parameters that DoQuery will read.
        /// </summary>
        public PTypeQueryPagerSource(string connectionString, ulong profileId, PTypeQueryParams param)
            : this(connectionString, profileId)
        {
            this.queryParams = param;
        }

        /// <summary>
        /// Runs on each query with the stored parameters and profile id, and returns the helper's
        /// table as is.
        /// </summary>
        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            PTypeQueryHelper helper = new PTypeQueryHelper(dbHelper);
            return helper.QueryPTypes(queryParams, profileId);
        }
    }
}
