/*
 * Links online-shop items to local product records through a paged grid whose rows are held in a
 * server-side cache. Initialize checks the login user's rights, exposes permission flags and the
 * current shop name to the page, and registers a PtypeRelationDataSourceTemp. Each web method
 * finds that data source by its pagerid and edits the cached rows in place: selection methods set
 * "checked", the build methods mark checked rows for generation, and Save hands the whole list to
 * PtypeRelationHelperTemp. The data source loads rows once, keeps them until new query parameters
 * arrive, sorts them on each access and serves pages by slicing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Carpa.Web.Script;
using Carpa.Web.Ajax;
using Narnia.EShop;
using Narnia.BaseInfo;
using Narnia.Common;

namespace Narnia.EShop
{
    [NeedLogin]
    public partial class PtypeRelation : DbPage
    {
        public override void Initialize()
        {
            // The view/execute check runs before any context value is filled in.
            base.Initialize();

            //校验权限
            UserLimitPower.CheckLoginUserPower(LimitName.PTypeRelation, LimitAction.ViewOrExecute);

            // These three flags are exposed to the page so it can enable the insert, modify and
            // print actions.
            Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeRelation, LimitAction.InsertOrCopy);
            Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeRelation, LimitAction.ModifyOrDelete);
            Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.PTypeRelation, LimitAction.Print);

            // The cast expects the session to hold a HashObject under "currentEshopInfo".
            HashObject curEshopInfo = (HashObject)AppUtils.CurrentSession["currentEshopInfo"];
            Context["eshop"] = curEshopInfo["fullname"];
            // Each page load gets a fresh data source, which the web methods later reach through
            // its pagerid.
            Context["ptypeList"] = new PtypeRelationDataSourceTemp();

            //Navigator不需要初始化显示，有权限人员初始化不要显示
            string runParams = (string)Context.RunParams;
            // Any run parameter containing "nav" hides the grid at first and gives it 210 instead
            // of 320 height.
            if (runParams != null && runParams.IndexOf("nav") >= 0)
            {
                Context["show"] = false;
                Context["gridHeight"] = 210;
            }
            else
            {
                Context["show"] = true;
                Context["gridHeight"] = 320;
            }
        }

        [WebMethod]
        public void BuildOneToOneRelation(string pagerid)
        {
            // Every selected row is validated before any row is marked, so if one row fails, none
            // is changed. For example, with two selected rows where the second has ptype_suiter_id
            // 5, the exception leaves the first row untouched.
            IHashObjectList list = GetCachedDataList(pagerid);
            IHashObjectList selitems = GetSelectedItems(list);
            AppUtils.CheckError(selitems.Count == 0, "请先选择要操作的数据！");
            PTypeEditHelper pmodeleditHelper = new PTypeEditHelper(DbHelper);
            foreach (HashObject item in selitems)
            {
                if (item.GetValue<ulong>("ptype_suiter_id") != 0)
                    throw new Exception("选择的网店商品已经指定有本地商品或套餐，不能再下载！");

                //检查重复商品名称
                string pname = item.GetValue<string>("pname");
                pmodeleditHelper.CheckPTypeName(0, pname);
            }

            foreach (HashObject item in list)
            {
                if (!item.GetValue<bool>("checked"))
                    continue;

                // Each row takes its own shop title as the product name; unchecking it keeps a
                // repeated call from marking it again.
                item["pname"] = item["taobao_title"];
                item["linktype"] = 1;
                item["download"] = true;
                item["status"] = "待生成";
                item["checked"] = false;
            }
        }

        [WebMethod]
        public void BuildMulitToOneRelation(string pagerid, string fullname)
        {
            PTypeEditHelper pmodeleditHelper = new PTypeEditHelper(DbHelper);
            // The one shared name is validated once, before any row is touched, and every checked
            // row then receives it.
            pmodeleditHelper.CheckPTypeName(0, fullname);
            IHashObjectList list = GetCachedDataList(pagerid);
            foreach (HashObject item in list)
            {
                if (!item.GetValue<bool>("checked"))
                    continue;

                item["linktype"] = 1;
                item["download"] = true;
                item["status"] = "待生成";
                item["pname"] = fullname;
                item["checked"] = false;
            }
        }


        [WebMethod]
        public IHashObjectList Save(string pagerid)
        {
            // The whole cached list is passed, marked and unmarked rows alike.
            IHashObjectList list = GetCachedDataList(pagerid);
            PtypeRelationHelperTemp helper = new PtypeRelationHelperTemp(DbHelper);
            return helper.Save(list);
        }

        [WebMethod]
        public void UpdateSelectOneState(string pagerid, string key, bool cheState)
        {
            IHashObjectList list = GetCachedDataList(pagerid);
            // The key must match a cached row's taobao_item_key for data to be set.
            IHashObject data = list.Find("taobao_item_key", key);
            data["checked"] = cheState;
        }

        [WebMethod]
        public void UpdateDataSouceCache(string pagerid, HashObject data)
        {
            IHashObjectList list = GetCachedDataList(pagerid);
            foreach (HashObject item in list)
            {
                // Keys are compared as strings; only the first match is overwritten, in place, so
                // that object stays in the cached list. With no match the list is unchanged.
                if (item["taobao_item_key"].ToString() == data["taobao_item_key"].ToString())
                {
                    item.Clear();
                    data.CopyTo(item);
                    break;
                }
            }
        }

        [WebMethod]
        public void SelectAll(string pagerid, bool selected)
        {
            IHashObjectList list = GetCachedDataList(pagerid);
            foreach (HashObject item in list)
            {
                // Rows without allowset set to true are skipped, so select-all never checks them.
                if (!item.GetValue<bool>("allowset"))
                    continue;

                item["checked"] = selected;
            }
        }

        private IHashObjectList GetCachedDataList(string pagerid)
        {
            // The cast relies on the pager having been registered with
            // PtypeRelationDataSourceTemp, as Initialize does.
            return ((PtypeRelationDataSourceTemp)GetPagerDataSource(pagerid)).GetDataSourece();
        }

        private IHashObjectList GetSelectedItems(IHashObjectList list)
        {
            IHashObjectList selectedItmes = new HashObjectList();
            foreach (HashObject item in list)
            {
                if (item.GetValue<bool>("checked"))
                    selectedItmes.Add(item);
            }

            return selectedItmes;
        }


    }

    [Serializable]
    public class RelationParams
    {
        /// <summary>
        /// Passed to the query helper when the rows are loaded.
        /// </summary>
        public bool loadTaoBao = false;
    }

    [Serializable]
    public class PtypeRelationDataSourceTemp : PagerDataSource<RelationParams>
    {
        /// <summary>
        /// Holds the loaded rows between page requests; null means they have not been queried yet.
        /// </summary>
        IHashObjectList queryCache = null;

        public PtypeRelationDataSourceTemp()
        {
        }

        public IHashObjectList GetDataSourece()
        {
            return this.QueryData;
        }

        public override void SetQueryParams(IHashObject queryParams)
        {
            // Clearing the cache makes the next access reload with the new parameters.
            queryCache = null;
            this.queryParams = ConvertToType<RelationParams>(queryParams);
        }

        private IHashObjectList GetQueryData()
        {
            //临时缓存设置顺序字段
            DataOrder[] orders = Orders;

            if (queryCache == null)
            {
                queryCache = GetListData();
            }

            //按设定的顺序字段排序，以防数据在点击下一页之间被修改，造成数据顺序变化
            if (Orders != null)
            {
                // Sorting the cached rows in place on each access keeps page boundaries stable
                // between requests.
                HashObjectListSorter sorter = new HashObjectListSorter((HashObjectList)queryCache);
                sorter.Sort(Order.DataField, Order.Ascending);
            }

            return queryCache;
        }

        public IHashObjectList QueryData
        {
            get { return GetQueryData(); }
        }

        public override int GetItemCount()
        {
            // Counting goes through QueryData, so it loads the cache if needed.
            return QueryData.Count;
        }

        private IHashObjectList GetResultList(IHashObjectList table, int first, int count)
        {
            IHashObjectList list = new HashObjectList();
            // With first 20, count 10 and 25 rows, len is 25 and rows 20 to 24 are returned. A
            // first at or past the end gives an empty list.
            int len = Math.Min(first + count, (table.Count));
            for (int i = first; i < len; i++)
            {
                list.Add(table[i]);
            }

            return list;
        }

        public override object GetItemList(int first, int count)
        {
            return GetResultList(QueryData, first, count);
        }

        private IHashObjectList GetListData()
        {
            // The query uses its own DbHelper, disposed once the rows are read.
            using (DbHelper helper = AppUtils.CreateDbHelper())
            {
                PtypeRelationHelperTemp phelper = new PtypeRelationHelperTemp(helper);
                return phelper.QueryData(queryParams.loadTaoBao);
            }
        }

    }


}
