/*
 * Backs a page that lists items from an online store, lets the user tick them, and either passes
 * them to a download helper or maps them to local products and suites. Initialize checks
 * permissions and fills the page context with the stores, two pager data sources and panel flags.
 * Later web methods take a pager id and reach back into that pager's cached list, so selections
 * and edits made by the client persist in that cache between calls. DownLoad and DownLoadAll first
 * save configuration for the distinct categories in the items, then run the download inside a
 * transaction. RelationParam carries the query into PtypeRelationDataSource, which loads rows
 * either from the store listing or from saved relations and serves every page from one cached
 * list.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using NarniaUtils;

namespace Narnia.EShop
{
    public class DownLoadTaobaoPtypes : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            // The page can only be opened with view permission on relations; the flags stored
            // below only tell the client which actions to enable.
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeRelation, LimitAction.ViewOrExecute);
            this.Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeRelation, LimitAction.InsertOrCopy);
            this.Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeRelation, LimitAction.ModifyOrDelete);
            // Unlike the neighbouring flags, this one reads the product configuration permission
            // rather than the relation permission.
            this.Context["ViewOrExecute"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeConfig, LimitAction.ViewOrExecute);   //当无建立对应关系权力时，只查看采集淘宝商品
            DownLoadTaobaoPtypesHelper helper = new DownLoadTaobaoPtypesHelper(DbHelper);
            var eshops = helper.GetEShops();
            this.Context["eshops"] = eshops;
            // Points at the first store, or -1 when the list is empty so that the client selects
            // nothing.
            this.Context["selectedIndex"] = (eshops.Count > 0) ? 0 : -1;
            this.Context["taobaoPtypeSource"] = new DownLoadTaobaoPtypesPagerSource(null);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeRelation, LimitAction.Print);
            // The relation pager reads queryParams in GetListData, so the client must set query
            // parameters through SetQueryParams before it loads any rows.
            this.Context["ptypeList"] = new PtypeRelationDataSource();
            // The isptypeinfo page parameter switches to relation-setting mode, where only the
            // relation panel shows. Without it, only the item-info panel shows, and the title
            // changes to match.
            if (pageParams != null && pageParams.Keys.Contains("isptypeinfo"))
            {
                this.Context["ptypeInfovisible"] = false;
                this.Context["ptypepropvisible"] = false; 
                this.Context["ptyperelationvisible"] = true;
                this.Context["title"] = "设置对应关系";
            }
            else
            {
                this.Context["ptypeInfovisible"] = true;
                this.Context["ptypepropvisible"] = false;
                this.Context["ptyperelationvisible"] = false;
                this.Context["title"] = "下载淘宝商品";
            }
            // Offset defaults to 0. When the page is opened with run parameters, the client size
            // comes from their width and height values, and the offset becomes 350.
            this.Context["offset"] = 0;
            string navParams = this.Context.RunParams;
            bool isNav = !string.IsNullOrEmpty(navParams);
            this.Context["isNav"] = isNav;
            if (isNav)
            {
                var paramData = AppUtils.ParseCustomParamsText(navParams, ',');
                this.Context["clientWidth"] = Convert.ToInt32(paramData["width"]);
                this.Context["clientHeight"] = Convert.ToInt32(paramData["height"]);
                this.Context["offset"] = 350;
            }
            //配置项中的属性设置（商品专属属性或商家编码组合）
            //1）当使用了商家编码组合时，则属性选择列不可操作
            bool useOuterId = AppUtils.GetUserConfig(UserConfigTypes.UseOuterId);
            // The two flags are opposites: combining configured means the box is checked and
            // disabled, and otherwise it is unchecked and editable.
            this.Context["combinCheck"] = (useOuterId ? true : false);
            this.Context["cominEnable"] = (useOuterId ? false : true);

        }

        #region 对应关系设置
        /// <summary>
        /// 通过分页提供的缓存获取商品信息
        /// </summary>
        [WebMethod]
        public IHashObjectList GetItemCats(string pagerId)
        {
            // Emits one cid/cname pair for each cached row with a non-empty cid, without removing
            // duplicates. Three items in one category therefore yield three entries.
            IHashObjectList list = GetCachedDataPtypesList(pagerId);
            IHashObjectList cats = new HashObjectList(); //代表查询结果中包含的商品
            foreach (HashObject item in list)
            {
                if (!string.IsNullOrEmpty(item["cid"].ToString()))
                {
                    HashObject cat = new HashObject();
                    cat["cid"] = item["cid"];
                    cat["cname"] = item["cname"];
                    cats.Add(cat);
                }
            }
            return cats;
        }

        
        /// <summary>
        ///获取全部淘宝类目所涉及的属性
        /// </summary>
        /// <remarks>
        ///1.通过淘宝商品查询出淘宝类目分类
        ///2.获取分类下的全部属性
        ///</remarks>
        [WebMethod]
        public GetTaobaoClassPropsResult GetAllTaobaoClassProps(string pagerId)
        {
            // The cast holds because GetItemCats always builds a HashObjectList.
            HashObjectList list = (HashObjectList)GetItemCats(pagerId);
            return GetTaobaoClassProps(list);
        }

        /// <summary>
        /// Copies client-supplied category objects into a list so that they take the same path as
        /// cached ones. Each object needs both cid and cname keys, because GetTaobaoClassProps
        /// reads both.
        /// </summary>
        [WebMethod]
        public GetTaobaoClassPropsResult GetTaobaoClassPropsByCids(HashObject[] cidList)
        {
            HashObjectList list = new HashObjectList();
            foreach (HashObject item in cidList)
            {
                list.Add(item);
            }
            return GetTaobaoClassProps(list);
        }

        /// <summary>
        /// Starts from the stored category table and appends an in-memory row for each requested
        /// category whose cid matches no stored id. It then asks for the properties of every id in
        /// the table. Categories with an empty name are skipped. Added rows get all three custom
        /// properties disabled and are not written back here. Example: stored ids 10 and 20, with
        /// requested cids 20 and 30 named x, query ids 10, 20 and 30.
        /// </summary>
        public GetTaobaoClassPropsResult GetTaobaoClassProps(HashObjectList cats)
        {
            PTypeConfigHelper ptcHelper = new PTypeConfigHelper(DbHelper);
            DataTable taobaoclass = ptcHelper.LoadTaobaoClass();  //行 TaobaoClass  
            if (cats != null)
            {
                bool isFound = false;
                foreach (HashObject cat in cats)  //查询结果中包含的全部商品
                {
                    isFound = false;
                    foreach (DataRow item in taobaoclass.Rows)
                    {
                        // Ids compare as strings, so 007 and 7 count as different categories.
                        if (item["id"].ToString().Equals((cat["cid"]).ToString())) //通过淘宝类目与产品类目相关联
                        {
                            isFound = true;
                            break;
                        }
                    }
                    if (!isFound)
                    {
                        //取消类目为空时默认增加
                        if (string.IsNullOrEmpty(cat["cname"].ToString()))
                        {
                            continue;
                        }
                        DataRow row = taobaoclass.NewRow();
                        row["taobao_cid"] = (cat["cid"]).ToString();
                        row["id"] = (cat["cid"]).ToString();
                        row["taobao_cname"] = cat["cname"];
                        //自定义属性都不启用
                        row["prop1_enabled"] = 0;
                        row["prop2_enabled"] = 0;
                        row["prop3_enabled"] = 0;
                        row["profileid"] = AppUtils.GetProfileId();
                        row["is_used"] = false;
                        row["checked"] = false;
                        taobaoclass.Rows.Add(row);
                    }
                }
            }
            //获取用户地（可能来自用户所有下载的全部淘宝类目、导出项、也可能是查询的）
            List<string> ids = new List<string>();
            // Stored and added rows both go in, so the property query covers every category the
            // user may click, not only the requested ones.
            foreach (DataRow row in taobaoclass.Rows)  //用户可能点击的全部类目
            {
                ids.Add((row["id"]).ToString());
            }
            string[] cids = ids.ToArray();
            PTypeConfigHelper pHelper = new PTypeConfigHelper(DbHelper);
            return pHelper.GetTaobaoClassProps(cids);
        }
        /// <summary>
        /// 保存对应关系
        /// </summary>
        [WebMethod]
        public void SaveSetting(HashObjectList list)
        {
            // Saving needs either insert or modify permission: when insert is missing, the modify
            // check decides.
            if (!UserLimitPower.GetLoginUserPower(LimitName.PTypeRelation, LimitAction.InsertOrCopy))
                UserLimitPower.CheckLoginUserPower(LimitName.PTypeRelation, LimitAction.ModifyOrDelete);
            // The whole list is saved in one transaction. Any exception rolls it back and is
            // rethrown to the client.
            try
            {
                PtypeRelationHelper helper = new PtypeRelationHelper(DbHelper);
                DbHelper.BeginTransaction();
                helper.SaveSetting(list);
                DbHelper.CommitTransaction();
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }

        [WebMethod]
        public void UpdateSelectOneState(string pagerid, string key, bool cheState)    //修改单项商品下载情况
        {
            // Rows are found by the composite key iid_pids_vids, so the key must be one that the
            // cached list holds.
            var dataSource = GetCachedDataList(pagerid);
            var nrow = dataSource.Find("taobao_item_key", key);
            nrow["checked"] = cheState;
        }

        [WebMethod]
        public void UpdateDataSouceCache(string pagerid, HashObjectList dataList)
        {
            // Matches cached rows to client rows by taobao_item_key, then clears each cached
            // object and refills it from the client row. The pager keeps the same object
            // references this way. Cached rows without a match stay untouched, and when keys
            // repeat in dataList the first match wins.
            var dataSource = GetCachedDataList(pagerid);
            foreach (HashObject item in dataSource)
            {
                foreach (HashObject dataitem in dataList)
                {
                    if (item["taobao_item_key"].ToString() == dataitem["taobao_item_key"].ToString())
                    {
                        item.Clear();
                        dataitem.CopyTo(item);
                        break;
                    }
                }
            }
        }

        [WebMethod]
        public void SelectAll(string pagerid, bool selected)
        {
            // Only rows flagged allowset change. Both the relation query and RebuildPtype set that
            // flag on every row they produce.
            var dataSource = GetCachedDataList(pagerid);
            foreach (HashObject item in dataSource)
            {
                if (!item.GetValue<bool>("allowset")) continue;
                item["checked"] = selected;
            }
        }

        private IHashObjectList GetCachedDataList(string pagerid)
        {
            // The cast ties this method to relation pagers; passing the id of a download pager
            // throws InvalidCastException.
            PtypeRelationDataSource dataSource = (PtypeRelationDataSource)GetPagerDataSource(pagerid);
            return dataSource.GetDataSourece();
        }

        //下载淘宝商品是的缓存数据

        [WebMethod]
        public IHashObjectList GetCachedDataPtypesList(string pagerid)
        {
            // Counterpart for the download pager, read by GetItemCats and DownLoadAll.
            DownLoadTaobaoPtypesPagerSource dataSource = (DownLoadTaobaoPtypesPagerSource)GetPagerDataSource(pagerid);
            return dataSource.GetDataSourece();
        }

        [WebMethod]
        public string DownLoad(IHashObject ptypeParam, HashObjectList list, HashObjectList propList, bool combinOuterId, ulong eshopId)  //下载商品信息
        {
            try
            {
                PTypeConfigHelper ptHelper = new PTypeConfigHelper(DbHelper);
                // Builds one configuration row per distinct cid, and the first item of each
                // category wins. Writing id and taobao_cname onto the item itself means the list
                // passed to DownloadPTypes carries those keys too. Example: items with cids 5, 5
                // and 8 give two configuration rows.
                HashObjectList newList = new HashObjectList();
                foreach (HashObject item in list)
                {
                    if (newList.Find("id", item["cid"]) != null) continue;
                    item["id"] = item["cid"];
                    item["taobao_cname"] = item["cname"];
                    newList.Add(item);
                }
                // Saved before the transaction below begins, so a failure in the download does not
                // undo this configuration.
                ptHelper.SaveConfig(newList, propList);
            }
            catch (Exception ex) { throw ex; }

            try
            {
                DownLoadTaobaoPtypesHelper helper = new DownLoadTaobaoPtypesHelper(DbHelper);
                DbHelper.BeginTransaction();
                //自动合并商家编码
                bool useOuterId = AppUtils.GetUserConfig(UserConfigTypes.UseOuterId);
                // The user setting overrides the client: when merchant-code combining is
                // configured, it is forced on; otherwise the client's combinOuterId stands.
                if (useOuterId) combinOuterId = true;

                // The helper's message string goes back to the client unchanged.
                string returnMessage = helper.DownloadPTypes(ptypeParam, list, combinOuterId, eshopId);
                DbHelper.CommitTransaction();
                return returnMessage;
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }

        [WebMethod]
        public string DownLoadAll(IHashObject ptypeParam, string pagerid, HashObjectList propList, bool combinOuterId, ulong eshopId)  //全部商品
        {
            // Same flow as DownLoad, but it takes every row cached by the download pager instead
            // of the client's selection. The id and taobao_cname keys are therefore written into
            // the cached rows themselves.
            DownLoadTaobaoPtypesHelper helpher = new DownLoadTaobaoPtypesHelper(DbHelper);
            var dataSource = GetCachedDataPtypesList(pagerid);

            try
            {
                PTypeConfigHelper ptHelper = new PTypeConfigHelper(DbHelper);
                HashObjectList newList = new HashObjectList();
                foreach (HashObject item in dataSource)
                {
                    if (newList.Find("id", item["cid"]) != null) continue;
                    item["id"] = item["cid"];
                    item["taobao_cname"] = item["cname"];
                    newList.Add(item);
                }
                ptHelper.SaveConfig(newList, propList);
            }
            catch (Exception ex) { throw ex; }

            try
            {
                DbHelper.BeginTransaction();
                //自动合并商家编码
                bool useOuterId = AppUtils.GetUserConfig(UserConfigTypes.UseOuterId);
                if (useOuterId) combinOuterId = true;
                string ret = helpher.DownloadPTypes(ptypeParam, dataSource, combinOuterId, eshopId);
                DbHelper.CommitTransaction();
                return ret;
            }
            catch
            {
                DbHelper.RollbackTransaction();
                throw;
            }
        }

        [WebMethod]
        public void DelRelation(HashObject data)
        {
            // Requires modify permission. The delete runs directly, without a transaction of its
            // own.
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeRelation, LimitAction.ModifyOrDelete);
            PtypeRelationHelper helper = new PtypeRelationHelper(DbHelper);
            helper.DelRelation(data);
        }

        #endregion

    }

    #region class 数据源定义
    //数据导出参数
    [Serializable]
    public class RelationParam
    {
        /// <summary>
        /// Filled from client query parameters by SetQueryParams. isgettaobaoptype chooses between
        /// listing store items and listing saved relations.
        /// </summary>
        public ulong eshopId;
        public string taobao_title = string.Empty;
        public string taobao_cname = string.Empty;
        /// <summary>
        /// Holds objects with an iid key; a non-empty list restricts the relation query to those
        /// items.
        /// </summary>
        public HashObjectList taobao_iid = new HashObjectList();
        public bool isgettaobaoptype = false;  //下载类目设置，默认是不需要取淘宝网商品
        public bool upDateDataSource = true; //更新数据源
    }

    //商品对应关系导出数据源

    [Serializable]
    public class PtypeRelationDataSource : PagerDataSource<RelationParam>
    {
        /// <summary>
        /// Holds the full result until SetQueryParams clears it. Every count, page and cache access
        /// reads this one list, so checked flags and edits survive paging.
        /// </summary>
        IHashObjectList queryCache = null;

        public IHashObjectList GetDataSourece()
        {
            return QueryData;
        }

        public override void SetQueryParams(IHashObject queryParams)
        {
            // Clearing the cache forces the next read to query again with the new parameters.
            queryCache = null;
            this.queryParams = ConvertToType<RelationParam>(queryParams);
        }

        private IHashObjectList GetQueryData()
        {
            var orders = this.Orders;  //表item排序信息
            if (queryCache == null)
            {
                queryCache = GetListData();
            }

            // Sorting reorders the cached list in place, so later pages and cache reads follow the
            // last sort.
            if (this.Orders != null) //排序功能
            {
                Common.HashObjectListSorter sorter = new Common.HashObjectListSorter((HashObjectList)queryCache);
                sorter.Sort(this.Order.DataField, this.Order.Ascending);
            }
            return queryCache;
        }
        public IHashObjectList QueryData
        {
            get
            {
                return GetQueryData();
            }
        }

        public override int GetItemCount()
        {
            return QueryData.Count;
        }

        private IHashObjectList GetResultList(IHashObjectList table, int first, int count)
        {
            IHashObjectList result = new HashObjectList();
            // Copies rows from first up to first+count, clipped at the list end. With 25 rows,
            // first 20 and count 10 return rows 20 to 24; a first past the end returns an empty
            // list.
            int allCount = Math.Min(first + count, table.Count);
            for (int i = first; i < allCount; i++)
            {
                result.Add(table[i]);
            }
            return result;
        }
        public override object GetItemList(int first, int count)
        {
            return GetResultList(QueryData, first, count);
        }

        private IHashObjectList GetListData()  //获得表中“获取商品”的Item
        {
            ////下载淘宝商品  
            if (queryParams.isgettaobaoptype)
            {
                // Store listing: on-sale items matching the title, with already-downloaded items
                // filtered out, read through a DbHelper that is created and disposed here.
                TaobaoPtypesParams p = new TaobaoPtypesParams();
                p.eshopId = queryParams.eshopId;
                p.filterDownloaded = true;
                p.name = queryParams.taobao_title;
                p.status = "onsale";
                //下载本地表 ptype_eshop
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    DownLoadTaobaoPtypesHelper helper = new DownLoadTaobaoPtypesHelper(dbHelper);
                    HashObjectList list = helper.GetListData(p) as HashObjectList;
                    //默认组合
                    DownLoadTaobaoPtypes obj = new DownLoadTaobaoPtypes();
                    HashObject hashobj = new HashObject();
                    hashobj["typeid"] = "00000"; //默认文件夹
                    hashobj["parid"] = "0";//默认父文件夹
                    hashobj["id"] = 0;
                    hashobj["partypeid"] = "00000";

                    // The raw listing feeds the detail fetch and local-row build; RebuildPtype
                    // then reshapes the resulting rows for the grid.
                    var items = helper.DownloadEShopPTypeList(list, queryParams.eshopId); //调用淘宝API方法
                    IHashObjectList ptypeSourceList = helper.BuildLocalData(items);  //获取表ptype
                    return RebuildPtype(list, ptypeSourceList);
                }
            }
            else //建立对应关系窗体
            {
                // Relation mode: saved relations filtered by the same parameters, through a
                // DbHelper disposed after the query.
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    PtypeRelationHelper helper = new PtypeRelationHelper(dbHelper);
                    return helper.QueryData(queryParams);
                }
            }
        }
        /// <summary>
        /// 组合DataSource
        /// </summary>
        /// <param name="ptypeList">淘宝类型数据</param>
        /// <param name="localPTypeList">尚传数据</param>
        private IHashObjectList RebuildPtype(IHashObjectList ptypeList, IHashObjectList localPTypeList)
        {
            // Copies store fields onto taobao_-prefixed keys of the local rows and adds the
            // composite key and allowset. Clearing pname means no product shows as linked. The
            // category name is looked up by iid in the raw listing rather than taken from the
            // local row.
            foreach (HashObject item in localPTypeList)
            {
                item["taobao_iid"] = item["iid"];
                item["taobao_title"] = item["name"];
                item["taobao_cid"] = item["taobao_cid"];  //商品分类
                item["taobao_cname"] = GetCidName(item["iid"].ToString(), ptypeList);
                item["taobao_sellercid"] = item["sellercid"];
                item["taobao_sellercname"] = item["sellercname"];
                item["taobao_pids"] = item["pids"];
                item["taobao_vids"] = item["vids"];
                // iid 123, pids 1 and vids 2 give 123_1_2. Empty pids and vids still keep both
                // underscores, giving 123__.
                var taobao_item_key = GetTaobaoItemKey(item.GetValue<string>("taobao_iid"), item.GetValue<string>("taobao_pids"), item.GetValue<string>("taobao_vids"));  //商品唯一标识(表item的ID)
                item["taobao_item_key"] = taobao_item_key;
                item["allowset"] = 1;
                item["pname"] = null;
            }
            return localPTypeList;
        }

        private string GetTaobaoItemKey(string taobao_iid, string taobao_pids, string taobao_vids)
        {
            // Same format as the key built in PtypeRelationHelper, so rows from either source
            // match the same key.
            return string.Format("{0}_{1}_{2}", taobao_iid, taobao_pids, taobao_vids);
        }

        //依据iid查找对应的淘宝类目名称
        private string GetCidName(string iid, IHashObjectList ptypeList)
        {
            var nextpage = ptypeList.Find("iid", iid);  //在表item搜索列iid对应的item
            // The item's iid must appear in the listing. A matched row without cname yields an
            // empty string.
            return nextpage.GetValue<string>("cname", "");  //返回表item里搜索的cname
        }
    }
    #endregion
}
