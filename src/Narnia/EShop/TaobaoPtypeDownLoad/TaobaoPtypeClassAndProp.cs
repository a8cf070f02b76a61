/*
 * Backs a page for downloading Taobao products into local records, where each Taobao seller
 * category is first mapped to local settings. Initialize reads the run and page parameters into
 * Context and, when a pager id is passed, records it in this["pagerId"] and the download type in
 * this["isSelected"]. GetTaobaoClass then uses those values to merge categories from the cached
 * product pager into the local category list for the page. The web methods expose the cached
 * products, category properties, config saving and the actual download, which saves the category
 * mapping before running the product download in a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using Carpa.Web.Ajax;

namespace Narnia.EShop.TaobaoPtypeDownLoad
{
    public class TaobaoPtypeClassAndProp : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            Context["offset"] = 0;
            Context["gridoffset"] = 0;
            // A non-empty run-parameter string marks navigator mode, where the client size is
            // passed in as comma-separated width and height pairs and the layout offsets grow from
            // 0 to 120 and 140.
            string extraParams = (string)Context.RunParams;
            bool isNav = !string.IsNullOrEmpty(extraParams);
            Context["isNav"] = isNav;
            if (isNav)
            {
                IDictionary<string, string> _exp = AppUtils.ParseCustomParamsText(extraParams, ',');
                Context["clientWidth"] = Convert.ToInt32(_exp["width"]);
                Context["clientHeight"] = Convert.ToInt32(_exp["height"]);
                Context["offset"] = 120;
                Context["gridoffset"] = 140;
            }
            Context["pagerId"] = null;
            Context["combinOuterId"] = null;
            Context["eshopId"] = null;
            Context["selectedIndex"] = 0;
            Context["isSelected"] = false;
            Context["ptypeStatus"] = null;
            Context["name"] = null;
            Context["outerId"] = null;
            Context["sellerCName"] = null;
            Context["filterDownloaded"] = null;
            Context["isDownLoadOrder"] = false;
            this["pagerId"] = null;
            // Without page parameters the page opens standalone with every filter left null and no
            // pager, so GetTaobaoClass lists only local categories.
            if (pageParams != null)
            {
                Context["isPtypeDownLoad"] = true;
                if (pageParams.Keys.Contains("selectedIndex"))
                {
                    // Any selectedIndex key switches to the second tab (index 1), and the product
                    // filters are then read unconditionally, so ptypeStatus, name, outerId,
                    // sellerCName and a parseable filterDownloaded must all be present.
                    Context["selectedIndex"] = 1;
                    Context["ptypeStatus"] = pageParams["ptypeStatus"];
                    Context["name"] = pageParams["name"].ToString();
                    Context["outerId"] = pageParams["outerId"].ToString();
                    Context["sellerCName"] = pageParams["sellerCName"].ToString();
                    Context["filterDownloaded"] = bool.Parse(pageParams["filterDownloaded"].ToString());
                }
                if (pageParams.Keys.Contains("isDownLoadOrder"))
                {
                    Context["isDownLoadOrder"] = bool.Parse(pageParams["isDownLoadOrder"].ToString());
                }
                if (pageParams.Keys.Contains("pagerId"))
                {
                    Context["combinOuterId"] = bool.Parse(pageParams["combinOuterId"].ToString());
                    Context["eshopId"] = pageParams["eshopId"].ToString();
                    Context["pagerId"] = pageParams["pagerId"].ToString();
                    //1=下载商品，0=选择商品
                    this["isSelected"] = int.Parse(pageParams["downLoadType"].ToString());
                    Context["isSelected"] = this["isSelected"];
                    this["pagerId"] = pageParams["pagerId"].ToString();
                }
            }
            else
            {
                Context["isPtypeDownLoad"] = false;
            }

            // Runs last because GetTaobaoClass depends on this["pagerId"] and this["isSelected"]
            // being set above.
            IHashObjectList catList = GetTaobaoClass();
            Context["catList"] = catList;
        }
        /// <summary>
        /// 获取淘宝卖家类目
        /// </summary>
        /// <returns></returns>
        private IHashObjectList GetTaobaoClass()
        {
            IHashObjectList outData = new HashObjectList();
            TaobaoPtypeClassAndPropHelper helper = new TaobaoPtypeClassAndPropHelper(DbHelper);
            // With a pager id, the products in that pager contribute their categories; otherwise
            // an empty list is merged, which leaves the local list unchanged.
            if (this["pagerId"] != null)
            {
                IHashObjectList downLoadClass = GetTaobaoPtype(this["pagerId"].ToString());
                outData = BuildTaobaoClass(helper.GetTaobaoClassList(), downLoadClass);
            }
            else
                outData = BuildTaobaoClass(helper.GetTaobaoClassList(), new HashObjectList());
            return outData as HashObjectList;
        }
        /// <summary>
        /// 获取下载商品
        /// </summary>
        /// <param name="pagerId"></param>
        /// <returns></returns>
        [WebMethod]
        public IHashObjectList GetTaobaoPtype(string pagerId)
        {
            var pagerInfo = (DownLoadTaobaoPtypesPagerSource)GetPagerDataSource(pagerId);
            // A downLoadType of 1 returns every cached row; any other value keeps only rows whose
            // "checked" value parses as true, so each row must carry a parseable "checked" entry.
            IHashObjectList data = pagerInfo.GetDataSourece();
            //所有商品
            if ((int)this["isSelected"] == 1)
                return data;
            IHashObjectList retData = new HashObjectList();
            //选中的商品
            foreach (HashObject dr in data)
            {
                if (bool.Parse(dr["checked"].ToString()))
                    retData.Add(dr);
            }
            return retData;
        }
        /// <summary>
        /// 获取缓存的商品
        /// </summary>
        /// <param name="pagerId"></param>
        /// <returns></returns>
        [WebMethod]
        public IHashObjectList GetCachePtype(string pagerId)
        {
            // Unlike GetTaobaoPtype, this ignores the download type and the checked flags.
            var pagerInfo = (DownLoadTaobaoPtypesPagerSource)GetPagerDataSource(pagerId);
            return pagerInfo.GetDataSourece();
        }
        /// <summary>
        /// 删除卖家分类
        /// </summary>
        /// <param name="cid"></param>
        [WebMethod]
        public void DeleteClass(HashObject cid)
        {
            TaobaoClassHelper.DeleteClass(cid);
        }
        /// <summary>
        /// 获取卖家分类对应的属性
        /// </summary>
        /// <param name="cids"></param>
        [WebMethod]
        public TaobaoProp GetTaobaoClassProps(string[] cids)
        {
            TaobaoPtypeClassAndPropHelper helper = new TaobaoPtypeClassAndPropHelper(DbHelper);
            return helper.GetTaobaoClassProps(cids);
        }
        /// <summary>
        /// 保存配置
        /// </summary>
        /// <param name="taobao_cdataList"></param>
        [WebMethod]
        public void SaveConfig(HashObjectList taobao_cdataList, HashObjectList propDataList)
        {
            TaobaoPtypeClassAndPropHelper helper = new TaobaoPtypeClassAndPropHelper(DbHelper);
            helper.SaveConfig(taobao_cdataList, propDataList);
        }
        /// <summary>
        /// 下载
        /// </summary>
        /// <param name="list"></param>
        /// <param name="propList"></param>
        /// <param name="combinOuterId"></param>
        /// <returns></returns>
        [WebMethod]
        public string DownLoad(IHashObject ptypeParam, HashObjectList list, HashObjectList propList, bool combinOuterId, ulong eshopId)
        {
            TaobaoPtypeClassAndPropHelper helper = new TaobaoPtypeClassAndPropHelper(DbHelper);
            HashObjectList retList = new HashObjectList();
            // Each row is copied into retList unless retList already has a row whose "id" equals
            // this row's cid. The cid and cname are also written onto the row itself as taobao_cid
            // and taobao_cname, so the original list passed on to DownloadPTypes carries them too.
            foreach (HashObject dr in list)
            {
                if (retList.Find("id", dr["cid"]) != null)
                    continue;
                dr["taobao_cid"] = dr["cid"];
                dr["taobao_cname"] = dr["cname"];
                retList.Add(dr);
            }
            // The category mapping is saved before BeginTransaction, so it is not part of the
            // transaction opened below.
            helper.SaveConfig(retList, propList);
            DbHelper.BeginTransaction();
            try
            {
                DownLoadTaobaoPtypesHelper ptypeshelper = new DownLoadTaobaoPtypesHelper(DbHelper);
                bool useOuterId = AppUtils.GetUserConfig(UserConfigTypes.UseOuterId);
                // The user-level UseOuterId setting overrides the caller and forces outer-id
                // combining on; a false setting leaves the caller's flag as is.
                if (useOuterId)
                    combinOuterId = true;
                string shopaccount = EShopUtils.GetTaobaoSessionInfo(DbHelper, eshopId).GetValue<string>("shopaccount");
                string ret = ptypeshelper.DownloadPTypes(ptypeParam, list, combinOuterId, eshopId, shopaccount);
                DbHelper.CommitTransaction();
                return ret;
            }
            catch
            {
                // Any failure, including a missing session for the shop, rolls back the download
                // work and rethrows the original exception to the caller.
                DbHelper.RollbackTransaction();
                throw;
            }
        }
        /// <summary>
        /// 整合下载分类数据至本地
        /// </summary>
        /// <param name="localClass"></param>
        /// <param name="downLoadClass"></param>
        /// <returns></returns>
        private IHashObjectList BuildTaobaoClass(IHashObjectList localClass, IHashObjectList downLoadClass)
        {
            IHashObject dr;
            foreach (HashObject d in downLoadClass)
            {
                // Downloaded cids are parsed to long to match local taobao_cid values, so a
                // non-numeric cid throws. For example, downloaded cid "50010" with no local
                // taobao_cid 50010 and a non-empty cname adds a new row.
                dr = localClass.Find("taobao_cid", long.Parse(d["cid"].ToString()));
                if (dr == null)
                {
                    // Products with a blank category name add no row.
                    if (string.IsNullOrEmpty(d["cname"].ToString()))
                    {
                        continue;
                    }
                    HashObject row = new HashObject();
                    row["taobao_cid"] = d["cid"].ToString();
                    row["taobao_cname"] = d["cname"];
                    // New categories start with all three property slots disabled, unused and
                    // unchecked, tagged with the current profile.
                    row["prop1_enabled"] = 0;
                    row["prop2_enabled"] = 0;
                    row["prop3_enabled"] = 0;
                    row["profileid"] = AppUtils.GetProfileId();
                    row["is_used"] = false;
                    row["checked"] = false;
                    localClass.Add(row);
                }
            }
            return localClass;
        }
    }
}
