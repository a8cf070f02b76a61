/*
 * Drives a product picker page. Initialize reads the query string and saved state into context
 * flags and builds a paged data source. That source's DoPrepare and DoPrepareCount pass the stored
 * filter settings to PTypeSelectorPageHelper for the row query and the count query. The last
 * chosen category is read back through the page indexer under the two keys below, but only when
 * neither a filter string nor a Taobao category is given. LoadPTypePropsData answers an Ajax call
 * for product property data.
 */
using System;
using System.Linq;
using System.Web;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.Selector
{
    [NeedLogin]
    public class PTypeSelector : FilterSupportedSelector
    {
        /// <summary>
        /// 会话中记录上次选取位置ParId的键.
        /// </summary>
        protected override string LastSelectedParId_Key
        {
            get
            {
                return "LastSelectedPTypeParId";
            }
        }

        /// <summary>
        /// 会话中记录上次选取位置ParTypeId的键.
        /// </summary>
        protected override string LastSelectedParTypeId_Key
        {
            get
            {
                return "LastSelectedPTypeParTypeId";
            }
        }

        public override void Initialize()
        {
            this.Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeBaseInfo, LimitAction.InsertOrCopy);

            base.Initialize();

            // -1 stands for no Taobao category filter. A non-empty Taobao_cid must parse as a
            // 64-bit integer, or Convert.ToInt64 throws.
            long taobao_cid = -1;
            // 查询商品时限淘宝的类目列表.
            string cidString = this.Request["Taobao_cid"];
            string title = "";
            if (!string.IsNullOrEmpty(cidString))
            {
                taobao_cid = Convert.ToInt64(cidString);
                title = string.Format(" -- 只列出与淘宝类目【{0}】相关联的商品", this.Request["taobao_cname"]);
            }
            this.Context["title"] = title;

            ulong ktypeId = DbHelper.ParseCuid(Request.QueryString["KTypeId"]);
            ulong btypeId = DbHelper.ParseCuid(Request.QueryString["BTypeId"]);
            int vchType = 0;
            // vchType defaults to 0 when absent, and a non-numeric value makes int.Parse throw.
            if (Request.QueryString["vchType"] != null) vchType = int.Parse(Request.QueryString["vchType"].ToString());

            // 取得上次选择的商品分类，第一步或者有查询条件的情况下均不取上一次的值.
            ulong ParId = 0;
            string partypeid = "00000";
            string filterStr = Request.QueryString["FilterStr"];
            string filterMode = Request.QueryString["FilterMode"];
            if (string.IsNullOrEmpty(filterMode)) filterMode = "quickquery";
            bool isFilter = false;
            // A filter string or a Taobao category counts as filtering. In that case the saved
            // category is not restored.
            if (!string.IsNullOrEmpty(filterStr) || !string.IsNullOrEmpty(cidString))
            {
                isFilter = true;
            }
            else if (this[LastSelectedParId_Key] != null)
            {
                // Both keys are read together, and the casts require a ulong and a string to be
                // stored under them.
                ParId = (ulong)this[LastSelectedParId_Key];
                partypeid = (string)this[LastSelectedParTypeId_Key];
            }

            //判断是否隐藏已停用商品
            string hideStopStr = Request["HideStoppedItem"];
            if (!string.IsNullOrEmpty(hideStopStr) && hideStopStr.Contains("?"))
            {
                // Drops anything after a question mark, so "true?x=1" becomes "true". A missing
                // value converts to false, and other non-boolean text throws.
                hideStopStr = hideStopStr.Split('?')[0].Trim();
            }
            bool hideStopItem = Convert.ToBoolean(hideStopStr);

            this.Context["filterMode"] = filterMode;
            this.Context["filterStr"] = filterStr;
            this.Context["isG3"] = (ProductController.Product == Product.G3);
            // Convert.ToBoolean returns false for a missing parameter, so multi-select, property
            // input and select-all stay off unless requested.
            bool multiSelect = Convert.ToBoolean(Request["MultiSelect"]);
            this.Context["multiSelect"] = multiSelect;
            //判断商品基础信息的属性是否可以输入
            this.Context["inputProps"] = Convert.ToBoolean(Request["InputProps"]);

            //参数控制是否显示全选按钮
            this.Context["showSelectAll"] = Convert.ToBoolean(this.Request.Params["SelectAll"]);
            // 查询商品时,此外仅对部份单据类型参照款号,其它单据类型一律参照商品名称,参考过滤器注释
            this.Context["xcodeRelationMode"] = AppUtils.IsXcodeRelationMode;
            // ktypeId, btypeId, vchType, hideStopItem and taobao_cid go to the data source as
            // separate fields. The filter values are grouped into PTypeSelectorParams.
            this.Context["dataSource"] = new PTypeSelectorPagerSource(AppUtils.ConnectionString, ktypeId, btypeId,
                vchType, isFilter, filterMode, filterStr, ParId, partypeid, hideStopItem, taobao_cid);
        }

        [WebMethod]
        public PTypePropsInputResult LoadPTypePropsData(IHashObject ptypedata)
        {
            // Uses the page's own DbHelper and returns PTypePropsInputHelper.Query's result
            // unchanged.
            PTypePropsInputHelper helper = new PTypePropsInputHelper(this.DbHelper);
            return helper.Query(ptypedata);
        }
    }

    [Serializable]
    public class PTypeSelectorParams
    {
        /// <summary>
        /// Holds the filter settings read by PTypeSelectorPageHelper. The pager source constructor
        /// sets every field, replacing these defaults.
        /// </summary>
        public string filtermode;
        public string filterstr;
        public ulong parid = 0;
        public string partypeid = "";
        public bool isfilter = false;

    }

    [Serializable]
    public class PTypeSelectorPagerSource : SqlPagerDataSource<PTypeSelectorParams>
    {
        /// <summary>
        /// These values are kept outside queryParams and are all primitive types, so the
        /// [Serializable] source can carry them.
        /// </summary>
        private bool hideStoppedItem;
        private ulong ktypeid;
        private ulong btypeid;
        private int vchtype;
        private long taobao_cid;

        public PTypeSelectorPagerSource(string connectionString, ulong ktypeid, ulong btypeid,
            int vchtype, bool isFilter, string filtermode, string filterstr, ulong parId, string parTypeId,
            bool hideStoppedItem, long taobao_cid)
            : base(connectionString)
        {
            this.queryParams = new PTypeSelectorParams();
            this.queryParams.isfilter = isFilter;
            this.queryParams.filtermode = filtermode;
            this.queryParams.filterstr = filterstr;
            this.queryParams.parid = parId;
            this.queryParams.partypeid = parTypeId;
            this.hideStoppedItem = hideStoppedItem;
            this.taobao_cid = taobao_cid;

            //商品基础信息-商品属性录入中-依据单据类型判断是否拿基础资料
            this.ktypeid = ktypeid;
            this.btypeid = btypeid;
            this.vchtype = vchtype;
        }


        protected override void DoPrepare(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            PTypeSelectorPageHelper helper = new PTypeSelectorPageHelper(dbHelper);
            // The row query receives vchtype, while the count query below does not.
            pagerParams.SelectClause = helper.QueryPTypeInfos(queryParams, hideStoppedItem, ktypeid, btypeid, vchtype, taobao_cid);
        }

        protected override void DoPrepareCount(DbHelper dbHelper, SqlPagerParams pagerParams)
        {
            PTypeSelectorPageHelper helper = new PTypeSelectorPageHelper(dbHelper);
            // Builds the count from the same queryParams, stop-item flag, ktypeid, btypeid and
            // taobao_cid as the row query.
            pagerParams.SelectClause = helper.QueryPTypeInfosCount(queryParams, hideStoppedItem, ktypeid, btypeid, taobao_cid);
        }
    }
}
