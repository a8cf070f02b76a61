/*
 * Lets a user link shop item variants, identified by item id plus property ids and value ids, to
 * local products or product suites, and stores those links in the ptype_relation table. Initialize
 * picks one of three modes from the page parameters and puts a PtypeRelationDataSource into
 * Context. That source loads rows from stored relations or from freshly downloaded shop items and
 * keeps them in queryCache. The ajax methods then edit that cached list between requests, and
 * SaveSetting writes the chosen links through PtypeRelationHelper inside one transaction.
 */
using System;
using System.Data;
using System.Web;
using Carpa.Web.Script;
using System.Web.WebPages;
using Top4Net.Api;
using Top4Net.Api.Entity;
using Carpa.Web.Extensions.Script;
using Narnia.Common;
using System.Collections.Generic;
using System.Collections;
using Narnia.BaseInfo;
using System.Text;
using System.Transactions;

namespace Narnia.EShop.TaobaoPtypeDownLoad
{
	/// <summary>
	/// Page state lives in Context, while the per-pager PtypeRelationDataSource holds the working
	/// list that the ajax methods look up by pager id.
	/// </summary>
	public class TaobaoPtypeRelation : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();

            //获取所有未解绑的关联商铺
            DownLoadTaobaoPtypesHelper downLoadHelper = new DownLoadTaobaoPtypesHelper(DbHelper);
            IHashObjectList eshops = downLoadHelper.GetEShops();
            this.Context["eshops"] = eshops;
            // Index 0 selects the first shop; -1 means no shop is selected because the shop list
            // is empty.
            this.Context["selectedIndex"] = eshops.Count  > 0 ? 0 : -1;

            //下载参数
            if (pageParams != null
                 && ((IDictionary<string, object>)pageParams).ContainsKey("loadorder") 
                 && ((IDictionary<string, object>)pageParams)["loadorder"] != null)
            {
                // Mode 2: the caller passed a list of items together with eshopidrelation, so the
                // source is filled right away for that shop.
                Context["isPtypeDownLoad"] = 2;
                Context["eshopId"] = ((IDictionary<string, object>)pageParams)["eshopidrelation"].ToString();
                Context["isConfig"] = false;
                Context["pagerId"] = null;
                // The list arrives as object[] whose elements must be HashObject, or the cast in
                // the loop throws, and eshopidrelation must parse as ulong.
                object[] taobao_iid_list = (object[])((IDictionary<string, object>)pageParams)["list"];
                ulong eshopId = ulong.Parse(((IDictionary<string, object>)pageParams)["eshopidrelation"].ToString());
                HashObjectList taobaoiids = new HashObjectList();
                foreach (object obj in taobao_iid_list)
                {
                    taobaoiids.Add((HashObject)obj);
                }
                RelationParam relationParam = new RelationParam();
                relationParam.eshopId = eshopId;
                relationParam.taobao_iid = taobaoiids;
                PtypeRelationDataSource dataSource = new PtypeRelationDataSource();
                // SetDataSource queries stored relations limited to these item ids and appends
                // each passed item that has no relation yet, so linked and unlinked items both
                // appear.
                dataSource.SetDataSource(relationParam, taobaoiids);
                Context["ptypeRelationList"] = dataSource;
            }
            else if(pageParams != null)
            {
                // Mode 1: page parameters without loadorder must carry eshopId and pagerId, and
                // the data source starts empty.
                Context["isPtypeDownLoad"] = 1;
                Context["eshopId"] = ((IDictionary<string, object>)pageParams)["eshopId"].ToString();
                Context["isConfig"] = false;
                Context["pagerId"] = ((IDictionary<string, object>)pageParams)["pagerId"].ToString();
                Context["ptypeRelationList"] = new PtypeRelationDataSource();
            }
            else
            {
                // Mode 0: without page parameters the page opens in configuration mode with no
                // shop or pager preset.
                Context["isPtypeDownLoad"] = 0;
                Context["eshopId"] = null;
                Context["isConfig"] = true;
                Context["pagerId"] = null;
                Context["ptypeRelationList"] = new PtypeRelationDataSource();
            }
            
            //自动填充客户端
            string param = (string)Context.RunParams;
            // When present, RunParams is comma-separated custom parameter text that must hold
            // numeric width and height entries, or Convert.ToInt32 throws.
            bool isNav = !String.IsNullOrEmpty(param);
            Context["isNav"] = isNav;
            if (isNav)
            {
                IDictionary<string,string> paramsDic = AppUtils.ParseCustomParamsText(param,',');
                Context["clientWidth"] = Convert.ToInt32(paramsDic["width"]);
                Context["clientHeight"] = Convert.ToInt32(paramsDic["height"]);
                Context["offset"] = 350;
            }

           


        }

        /// <summary>
        /// Returns the whole list when isSelected is 1; for any other value it keeps only items
        /// whose selected field parses as true. For example, three items with selected True, False,
        /// True give two items.
        /// </summary>
        object GetTaobaoPtype(string pagerId, int isSelected)
        {
            IHashObjectList dataList = ((DownLoadTaobaoPtypesPagerSource)GetPagerDataSource(pagerId)).GetDataSourece();
            if (isSelected == 1)
                return dataList;
            else
            {
                IHashObjectList selectedList = new HashObjectList();
                foreach (HashObject item in dataList)
                {
                    if (bool.Parse(item["selected"].ToString()))
                        selectedList.Add(item);
                }
                return selectedList;
            }
        }



        /// <summary>
        /// Sets checked on the row of the cached list whose taobao_item_key, the iid_pids_vids
        /// composite, equals key.
        /// </summary>
        [Carpa.Web.Ajax.WebMethod]
        public void UpdateSelectOneState(string pagerid,string key,bool cheState)
        {
            IHashObjectList dataList = GetCachedDataList(pagerid);
            IHashObject item = dataList.Find("taobao_item_key",key);
            item["checked"] = cheState;
        }

       

        /// <summary>
        /// Only rows whose allowset reads true take the new checked value; other rows keep theirs.
        /// Rows from RebuildPtype and from the relation query both set allowset to 1.
        /// </summary>
        [Carpa.Web.Ajax.WebMethod]
        public void SelectAll(string pagerid, bool selected)
        {
            IHashObjectList dataList = GetCachedDataList(pagerid);
            foreach (IHashObject item in dataList)
            {
                if (!item.GetValue<bool>("allowset"))
                {
                }
                else
                {
                    item["checked"] = selected;
                }
            }
        }

        /// <summary>
        /// Saves all submitted rows as one unit: any exception from PtypeRelationHelper.SaveSetting
        /// rolls back every relation written so far and is rethrown to the caller.
        /// </summary>
        [Carpa.Web.Ajax.WebMethod]
        public void SaveSetting(HashObjectList list)
        {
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

      




        [Carpa.Web.Ajax.WebMethod]
        public IHashObjectList GetCachedDataPtypesList(string pagerid)
        {
            return ((DownLoadTaobaoPtypesPagerSource)GetPagerDataSource(pagerid)).GetDataSourece();
        }

        /// <summary>
        /// Removes each cached row whose taobao_item_key matches a submitted row. Submitted keys
        /// with no cached row are skipped.
        /// </summary>
        [Carpa.Web.Ajax.WebMethod]
        public void DeleteSalePtype(string pagerid,HashObjectList data)
        {
            IHashObjectList dataList = GetCachedDataList(pagerid);
            foreach (HashObject item in data)
            {
                if (dataList.Find("taobao_item_key", item["taobao_item_key"].ToString()) != null)
                {
                    dataList.Remove(dataList.Find("taobao_item_key", item["taobao_item_key"].ToString()));
                }
            }
        }

        /// <summary>
        /// Matches rows by taobao_item_key, then clears each matching cached object and refills it
        /// from the submitted row, so it keeps its place in the list. Unmatched cached rows stay
        /// unchanged, and submitted rows with no cached counterpart are not added.
        /// </summary>
        [Carpa.Web.Ajax.WebMethod]
        public void UpdateDataSouceCache(string pagerid, HashObjectList dataList)
        {
            IHashObjectList oldList = GetCachedDataList(pagerid);
            foreach (HashObject obj in oldList)
            {
                IHashObject newobj = dataList.Find("taobao_item_key", obj["taobao_item_key"].ToString());
                if (newobj != null)
                {
                    obj.Clear();
                    newobj.CopyTo(obj);
                }
            }

        }



        /// <summary>
        /// The four list-editing ajax methods all use this, so their pager id must name a
        /// PtypeRelationDataSource. The list returned is its queryCache.
        /// </summary>
        IHashObjectList GetCachedDataList(string pagerid)
        {
            return ((PtypeRelationDataSource)GetPagerDataSource(pagerid)).GetDataSourece();
        }
    }

   

    /// <summary>
    /// Keeps the whole result in queryCache and serves pages by slicing it in memory. GetListData
    /// chooses between stored relations and downloaded shop items according to isgettaobaoptype.
    /// </summary>
    [Serializable]
    public class PtypeRelationDataSource : PagerDataSource<RelationParam>
    {
        /// <summary>
        /// Null means not loaded yet: GetQueryData fills it on demand, SetDataSource replaces it,
        /// and SetQueryParams clears it when upDateDataSource is set.
        /// </summary>
        IHashObjectList queryCache = null;
        public IHashObjectList GetDataSourece()
        {
            return queryCache;
        }

        /// <summary>
        /// Example: passed items with taobao_iid 5 and 7, where the query finds a stored relation
        /// for 5, yield the query rows for 5 followed by the passed item for 7. Because matching
        /// compares taobao_iid as long, each passed taobao_iid must parse as a number.
        /// </summary>
        public void SetDataSource(RelationParam relationParam, HashObjectList list)
        {
            queryParams = relationParam;
            IHashObjectList pagerList = GetListData();
            foreach (HashObject obj in list)
            {
                IHashObject hObj = pagerList.Find("taobao_iid", long.Parse(obj["taobao_iid"].ToString()));
                if (hObj == null)
                    pagerList.Add(obj);

            }
            
            queryCache = pagerList;
        }

        /// <summary>
        /// Without upDateDataSource the cached list is reused, so new filter values take effect
        /// only when that flag is also set.
        /// </summary>
        public override void SetQueryParams(IHashObject queryParams)
        {
            this.queryParams = base.ConvertToType<RelationParam>(queryParams);
            if (this.queryParams.upDateDataSource)
                queryCache = null;
        }



        /// <summary>
        /// The sort runs on the cached list itself, so the new order carries over to later page
        /// requests until the cache is cleared.
        /// </summary>
        IHashObjectList GetQueryData()
        {
            DataOrder[] orders = Orders;
            if (queryCache == null)
            {
                queryCache = GetListData();
            }
            if (this.Orders != null)
            {
                HashObjectListSorter paramsSort = new HashObjectListSorter((HashObjectList)queryCache);
                paramsSort.Sort(Order.DataField, Order.Ascending);
            }
            return queryCache;

            
        }

        public IHashObjectList QueryData
        {
            get { return GetQueryData(); }
        }

        public override int GetItemCount()
        {
            return queryCache.Count;
        }

        /// <summary>
        /// Copies at most count rows starting at first. For example, 25 rows with first 20 and
        /// count 10 give last = Math.Min(30, 25) = 25, returning rows 20 to 24; a first at or past
        /// the end gives an empty list.
        /// </summary>
        IHashObjectList GetResultList(IHashObjectList table, int first, int count)
        {
            IHashObjectList result = new HashObjectList();
            for (int i = first, last = Math.Min(first + count, table.Count); i < last; i++)
            {
                result.Add(table[i]);
            }
            return result;
        }

        public override object GetItemList(int first, int count)
        {
            return GetResultList(QueryData, first, count);
        }

        /// <summary>
        /// With isgettaobaoptype set, fetches the shop's on-sale items, optionally filtered by
        /// title, and downloads them as EShopPType entries. It converts them to local rows, drops
        /// items that already have a relation, and renames fields for the grid. Otherwise it reads
        /// stored relations through PtypeRelationHelper.
        /// </summary>
        IHashObjectList GetListData()
        {
          
            if (queryParams.isgettaobaoptype)
            {
                TaobaoPtypesParams param = new TaobaoPtypesParams();
                param.eshopId = queryParams.eshopId;
                param.filterDownloaded = false;
                param.name = queryParams.taobao_title;
                param.status = "onsale";
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    DownLoadTaobaoPtypesHelper helper = new DownLoadTaobaoPtypesHelper(dbHelper);
                    IHashObjectList taobaoptypesList = helper.GetListData(param);

                    //0.产品类别
                    HashObject parentPtypeClass = new HashObject();
                    parentPtypeClass["typeid"] = "00000";
                    parentPtypeClass["parid"] = "0";
                    parentPtypeClass["id"] = 0;
                    parentPtypeClass["partypeid"] = "00000";


                    string shopaccount = EShopUtils.GetTaobaoSessionInfo(dbHelper, queryParams.eshopId).GetValue<string>("shopaccount");

                    //down taobao pytes
                    ArrayList erroTaobaoItem;
                    List<EShopPType> downLoadedlPTypesList = helper.DownloadEShopPTypeList(taobaoptypesList, ulong.Parse(queryParams.eshopId.ToString()), shopaccount, out erroTaobaoItem);


                    IHashObjectList localPTypeList = helper.BuildLocalData(downLoadedlPTypesList);

                    localPTypeList = FilterDownloaded(localPTypeList,queryParams.eshopId.ToString());

                   

                    return RebuildPtype(taobaoptypesList, localPTypeList);
                }
            }
            else
            {
                using (DbHelper dbHelper = AppUtils.CreateDbHelper())
                {
                    PtypeRelationHelper PtypeRelationhelper = new PtypeRelationHelper(dbHelper);
                    return PtypeRelationhelper.QueryData(queryParams);
                }

            }

        }

        /// <summary>
        /// Drops local rows that already have a relation for this profile and shop. Rows with
        /// findkey match the stored iid_pids_vids key, so findkey 100_1_2 matches taobao_iid 100,
        /// pids 1, vids 2. Rows without findkey match on taobao_iid alone, so any relation for that
        /// item excludes them.
        /// </summary>
        IHashObjectList FilterDownloaded(IHashObjectList localPTypeList ,string eshopId)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                string strSQL = "select taobao_iid,taobao_pids,taobao_vids " +
                            " from ptype_relation" +
                            " where profileid=@profileid and eshopid=@eshopid";

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());
                dbHelper.AddParameter("@eshopid", eshopId);
                IHashObjectList ptypeRelationList = dbHelper.Select(strSQL);

                foreach(HashObject item in ptypeRelationList)
                {
                    item["key"] = string.Format("{0}_{1}_{2}", item["taobao_iid"].ToString(), item["taobao_pids"].ToString(), item["taobao_vids"].ToString());
                }

                //过滤已关联产品
                HashObjectList newlocallist = new HashObjectList();

                foreach (HashObject item in localPTypeList)
                {
                    if (item.ContainsKey("findkey"))
                    {
                        if (ptypeRelationList.Find("key", item["findkey"].ToString()) != null)
                            continue;
                    }
                    else
                    {
                        if (ptypeRelationList.Find("taobao_iid", long.Parse(item["iid"].ToString())) != null)
                            continue;
                    }
                    
                    newlocallist.Add(item);
                }
                return newlocallist;
            }
        }

        /// <summary>
        /// Changes each local row in place: copies iid, name, sellercid, sellercname, pids and vids
        /// to their taobao_ names, takes the category name from the matching shop item, and adds
        /// taobao_item_key, allowset 1, a null pname and propnames.
        /// </summary>
        IHashObjectList RebuildPtype(IHashObjectList ptypeList, IHashObjectList localPTypeList)
        {
            string key = null;
            foreach (HashObject item in localPTypeList)
            {
                item["taobao_iid"] = item["iid"];
                item["taobao_title"] = item["name"];
                item["taobao_cid"] = item["taobao_cid"];

                item["taobao_cname"] = GetCidName(item["iid"].ToString(), ptypeList);
                item["taobao_sellercid"] = item["sellercid"];
                item["taobao_sellercname"] = item["sellercname"];
                item["taobao_pids"] = item["pids"];
                item["taobao_vids"] = item["vids"];
                key = GetTaobaoItemKey(item.GetValue<string>("taobao_iid"), item.GetValue<string>("taobao_pids"), item.GetValue<string>("taobao_vids"));
                item["taobao_item_key"] = key;
                item["allowset"] = 1;
                item["pname"] = null;
                item["propnames"] = GetPropName(item);
            }
            return localPTypeList;
        }

        /// <summary>
        /// Joins distinct pname values from prop1values and then prop2values with 、 in first-seen
        /// order. For example, Red, Blue and Red, L give Red、Blue、L. Trim removes the trailing
        /// separator, and a row with neither key gives an empty string.
        /// </summary>
        string GetPropName(HashObject obj)
        {
            List<string> names = new List<string>();
            if(obj.ContainsKey("prop1values"))
            {
                HashObjectList prop1values = obj["prop1values"] as HashObjectList;
                foreach (HashObject item in prop1values)
                {
                    if (names.Contains(item["pname"].ToString()))
                        continue;
                    else
                        names.Add(item["pname"].ToString());
                }
            }
            if (obj.ContainsKey("prop2values"))
            {
                HashObjectList prop2values = obj["prop2values"] as HashObjectList;
                foreach (HashObject item in prop2values)
                {
                    if (names.Contains(item["pname"].ToString()))
                        continue;
                    else
                        names.Add(item["pname"].ToString());
                }
            }
            string namesText = string.Empty;
            foreach(string name in names)
            {
                namesText += name + "、";
            }
            return namesText.Trim('、');
        }



        /// <summary>
        /// Composite key for one item variant: iid 100, pids 1, vids 2 give 100_1_2, the same
        /// format FilterDownloaded builds from stored relations.
        /// </summary>
        string GetTaobaoItemKey(string taobao_iid, string taobao_pids, string taobao_vids)
        {
            return string.Format("{0}_{1}_{2}", taobao_iid, taobao_pids, taobao_vids);
        }

        /// <summary>
        /// Finds the downloaded shop item with this iid and returns its cname, or an empty string
        /// when cname is absent.
        /// </summary>
        string GetCidName(string iid, IHashObjectList ptypeList)
        {
            IHashObject hObj = ptypeList.Find("iid", iid);
            return hObj.GetValue<string>("cname", "");
        }
    }

    /// <summary>
    /// Works on the DbHelper passed in, so the caller controls transactions, as the page's
    /// SaveSetting does.
    /// </summary>
    public class PtypeRelationHelper
    {
        DbHelper dbHelper;
        public PtypeRelationHelper(DbHelper DbHelper)
        {
            dbHelper = DbHelper;
        }

        /// <summary>
        /// Deletes one item variant's relation in the current profile; the shop id is not part of
        /// the filter.
        /// </summary>
        public void DelRelation(HashObject data)
        {
            string strSQL = " delete from ptype_relation " +
                                  "where taobao_iid=@iid and taobao_pids = @pids and taobao_vids = @vids and profileid=@profileid";
            dbHelper.AddParameter("@iid", data["taobao_iid"]);
            dbHelper.AddParameter("@pids", data["taobao_pids"]);
            dbHelper.AddParameter("@vids", data["taobao_vids"]);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(strSQL);
        }

        /// <summary>
        /// Tags each stored relation with taobao_item_key in the same iid_pids_vids format as
        /// downloaded rows, so rows from both sources are found by one key.
        /// </summary>
        public IHashObjectList QueryData(RelationParam queryParams)
        {
            IHashObjectList ptypeRelations = GetPTypeRelations(dbHelper, queryParams);
            HashObject TaobaoItemHobj = new HashObject();
            string key = null;
            foreach (IHashObject hobj in ptypeRelations)
            {
                key = GetTaobaoItemKey(hobj.GetValue<string>("taobao_iid"), hobj.GetValue<string>("taobao_pids"), hobj.GetValue<string>("taobao_vids"));
                hobj["taobao_item_key"] = key;
                TaobaoItemHobj[key] = null;
            }

            return ptypeRelations;
        }


        /// <summary>
        /// Joins the titles of enabled properties 1 to 3 with 、. If prop1_enabled and prop3_enabled
        /// are true, this gives the first and third titles; if none is enabled, it gives an empty
        /// string.
        /// </summary>
        string GetEnabledPropNames(IHashObject ptypeClass)
        {
            StringBuilder sb = new StringBuilder();
            for (ulong i = 1; i <= 3; i++)
            {
                string enableName = string.Format("prop{0}_enabled", i);
                bool enabled = ptypeClass.GetValue<bool>(enableName);
                if (enabled)
                {
                    if (sb.Length > 0)
                        sb.Append('、');
                    string caption = AppUtils.PTypePropInfos.GetPropTitle(i);
                    sb.Append(caption);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the filter from the optional title and category name (LIKE patterns from
        /// GetLikeStr), the optional item id list and the shop id. The eshopid clause is always
        /// appended, so Filter is never empty.
        /// </summary>
        public IHashObjectList GetPTypeRelations(DbHelper dbHelper, RelationParam queryParams)
        {
            string Filter = String.Empty;
            if (!String.IsNullOrEmpty(queryParams.taobao_title))
            {
                dbHelper.AddParameter("@taobao_title", AppUtils.GetLikeStr(queryParams.taobao_title));
                Filter += " and r.taobao_title like @taobao_title";
            }
            if (!String.IsNullOrEmpty(queryParams.taobao_cname))
            {
                dbHelper.AddParameter("@taobao_cname", AppUtils.GetLikeStr(queryParams.taobao_cname));
                Filter += " and r.taobao_cname like @taobao_cname";
            }
            if (queryParams.taobao_iid.Count > 0)
            {
                // The ids come from the iid field of each taobao_iid entry, joined by GetCommaText
                // into the IN clause.
                Filter += String.Format(" and r.taobao_iid in ({0})", AppUtils.GetCommaText(queryParams.taobao_iid, "iid", true));
            }
            Filter += " and r.eshopid = @eshopid ";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@eshopid", queryParams.eshopId);

            // linktype is 1 when ptypeid is nonzero (product) and 2 otherwise (suite). For
            // products, ucode 1 uses unit1 with rate 1; other ucodes take name and rate from
            // unitprice. Suites get an empty unit and rate 1.
            var strSQL = @"select 
                   r.*,es.fullname eshopname,
                   if(r.ptypeid != 0, 1, 2) as linktype,
                   if(r.ptypeid!=0, r.ptypeid, r.suiteid) as ptype_suiter_id, 
                   IFNULL(p.fullname, s.name) as pname,p.usercode,
                   if(r.ptypeid!=0, if(r.ucode=1, p.unit1, u.uname), '') as ptypeunit,
                   cast(if(r.ptypeid!=0, if(r.ucode=1, 1, u.urate), 1) as decimal(18,4)) as urate,
                   ifnull(p.prop1_enabled, 0) prop1_enabled, 
                   ifnull(p.prop2_enabled, 0) prop2_enabled,
                   ifnull(p.prop3_enabled, 0) prop3_enabled,
                   1 as allowset,
                   r.taobao_pids,r.taobao_vids
                 from ptype_relation r
                   left join ptype p on r.ptypeid=p.id
                   left join ptype_suite s on r.suiteid=s.id
                   left join unitprice u on u.ptypeid=r.ptypeid and r.ucode=u.ucode
                   left join eshop es on r.eshopid=es.id
                 where r.profileid=@profileid ";
            // Turns the single-quoted empty literal in the ptypeunit expression into a
            // double-quoted one; the query has no other single quotes.
            strSQL = strSQL.Replace('\'', '"');
            if (!String.IsNullOrEmpty(Filter))
                strSQL += Filter;



            IHashObjectList Ptypes = dbHelper.Select(strSQL);
            foreach (IHashObject ptypeClass in Ptypes)
            {
                ptypeClass["propnames"] = GetEnabledPropNames(ptypeClass);
            }
            return Ptypes;
        }

        string GetTaobaoItemKey(string taobao_iid, string taobao_pids, string taobao_vids)
        {
            return string.Format("{0}_{1}_{2}", taobao_iid, taobao_pids, taobao_vids);
        }




        void DeletePTypeRelations()
        {
            string strSQL = "delete from ptype_relation where profileid=@profileid";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(strSQL);
        }

        /// <summary>
        /// Keys are the numbers of the enabled properties as strings, such as "1" and "3", each
        /// mapped to null.
        /// </summary>
        public static IHashObject GetEnabledPropIds(IHashObject ptype)
        {
            IHashObject obj = new HashObject();
            for (ulong i = 1; i <= 3; i++)
            {
                string enableName = string.Format("prop{0}_enabled", i);
                if (ptype.GetValue<bool>(enableName))
                    obj.Add(i.ToString(), null);
            }
            return obj;
        }

        /// <summary>
        /// The existence check uses profile, ptypeid and value but not propId, so a value already
        /// stored under another property is not inserted again.
        /// </summary>
        public static void InsertPtypePropValues(DbHelper dbHelper, string ptypeid, ulong propId, ulong value)
        {
            dbHelper.AddParameter("@ptypeid", ptypeid);
            dbHelper.AddParameter("@value", value);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            IHashObject ptypepropvalue = dbHelper.SelectFirstRow("select 1 from ptype_ptypepropvalues where profileid=@profileid and ptypeid=@ptypeid and value = @value");

            if (ptypepropvalue == null)
            {
                HashObject proppropvalue = new HashObject();                
                proppropvalue["id"] = DbHelper.NewCuid();
                proppropvalue["ptypeid"] = ptypeid;
                proppropvalue["propid"] = propId;
                proppropvalue["profileid"] = AppUtils.GetProfileId();
                proppropvalue["value"] = value;
                dbHelper.Insert("ptype_ptypepropvalues", proppropvalue);
            }
        }

        /// <summary>
        /// Handles each row by linktype: 0 deletes the relation through ReNameHelper, 1 links the
        /// variant to a product, and 2 links it to a suite. A relation is inserted when none exists
        /// and updated otherwise. For any other linktype only the lookup runs.
        /// </summary>
        public void SaveSetting(HashObjectList list)
        {
            AppUtils.CheckProfileCanModify(dbHelper);    
            ulong profileId = AppUtils.GetProfileId(); 
            string strSQL = string.Empty;
            foreach (HashObject hobj in list)
            {
                if (hobj["linktype"].ToString() == "0")
                {
                    ReNameHelper reNameHelper = new ReNameHelper(dbHelper);
                    reNameHelper.DeleteRelation(hobj);
                }
                else
                {
                    dbHelper.AddParameter("@profileid", profileId);
                    dbHelper.AddParameter("@iid", hobj["taobao_iid"]);
                    dbHelper.AddParameter("@pids", hobj["taobao_pids"]);
                    dbHelper.AddParameter("@vids", hobj["taobao_vids"]);
                    // Looks up the existing relation by profile and item variant only, without the
                    // shop id.
                    IHashObject relationData = dbHelper.SelectFirstRow("select taobao_iid,ptypeid from ptype_relation where profileid=@profileid and taobao_iid=@iid and taobao_pids = @pids and taobao_vids = @vids limit 1");
                    //产品关联
                    if (hobj["linktype"].ToString() == "1")
                    {
                        if (relationData == null)
                        {
                            DownLoadTaobaoPtypesHelper downLoadPtypesHelper = new DownLoadTaobaoPtypesHelper(dbHelper);
                            downLoadPtypesHelper.InsertPtype_Relation(dbHelper,hobj, ulong.Parse(hobj["eshopid"].ToString()));
                        }
                        else
                        {
                            // Read before the update below overwrites ptypeid, so it keeps the
                            // previously linked product for DeleteOldPtype.
                            ulong relationPtypeId = relationData.GetValue<ulong>("ptypeid", 0);

                            strSQL = "update ptype_relation set ptypeid=@ptypeid,suiteid=0  " +
                                                                " where profileid=@profileid and taobao_iid=@iid and taobao_pids = @pids and taobao_vids = @vids";
                            dbHelper.AddParameter("@profileid", profileId);
                            dbHelper.AddParameter("@ptypeid", hobj["ptypeid"]);
                            dbHelper.AddParameter("@iid", hobj["taobao_iid"]);
                            dbHelper.AddParameter("@pids", hobj["taobao_pids"]);
                            dbHelper.AddParameter("@vids", hobj["taobao_vids"]);
                            dbHelper.ExecuteNonQuerySQL(strSQL);
                            //删除之前的关联产品
                            if (Boolean.Parse(hobj["isDelete"].ToString()))
                            {
                                // Runs after the update, so this relation no longer points to the
                                // old product and only other relations can keep that product.
                                // isDelete must parse as a boolean.
                                DeleteOldPtype(profileId, relationPtypeId);
                            }


                            strSQL = " update ptype_relation set ucode = @ucode where profileid=@profileid and taobao_iid=@iid and taobao_pids=@pids and taobao_vids=@vids";
                            dbHelper.AddParameter("@profileid", profileId);
                            dbHelper.AddParameter("@iid", hobj["taobao_iid"]);
                            dbHelper.AddParameter("@ucode", hobj["ucode"]);
                            dbHelper.AddParameter("@pids", hobj["taobao_pids"]);
                            dbHelper.AddParameter("@vids", hobj["taobao_vids"]);
                            dbHelper.ExecuteNonQuerySQL(strSQL);
                        }

                    }
                    if (hobj["linktype"].ToString() == "2")
                    {
                        if (relationData == null)
                        {
                            DownLoadTaobaoPtypesHelper downLoadPtypesHelper = new DownLoadTaobaoPtypesHelper(dbHelper);
                            downLoadPtypesHelper.InsertPtype_Relation(dbHelper,hobj, ulong.Parse(hobj["eshopid"].ToString()));
                        }
                        else
                        {
                            // Switching to a suite sets ptypeid to 0, so GetPTypeRelations reports
                            // the row as linktype 2.
                            strSQL = " update ptype_relation set suiteid=@setid ,ptypeid=0  " +
                                      "where profileid=@profileid and taobao_iid=@iid and taobao_pids=@pids and taobao_vids=@vids";
                            dbHelper.AddParameter("@profileid", profileId);
                            dbHelper.AddParameter("@iid", hobj["taobao_iid"]);
                            dbHelper.AddParameter("@setid", hobj["ptype_suiter_id"]);
                            dbHelper.AddParameter("@pids", hobj["taobao_pids"]);
                            dbHelper.AddParameter("@vids", hobj["taobao_vids"]);
                            dbHelper.ExecuteNonQuerySQL(strSQL);
                        }
                    }
                }


            }

        }

        /// <summary>
        /// Deletes the previously linked product only if no relation in the profile still refers to
        /// it and it exists undeleted. An exception from the deletion is swallowed, so SaveSetting
        /// continues.
        /// </summary>
        void DeleteOldPtype(ulong profileId,ulong ptypeId)
        {
            string strSQL = "select ptypeid from ptype_relation where profileid=@profileid and ptypeid=@ptypeid";
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@ptypeid", ptypeId);
            IHashObject obj = dbHelper.SelectFirstRow(strSQL);
            if (obj != null)
                return;
            strSQL = "select id,typeid from ptype where profileid=@profileid and id=@ptypeid and deleted=0";
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@ptypeid", ptypeId);
            IHashObject obj1 = dbHelper.SelectFirstRow(strSQL);
            if (obj1 != null)
            {
                try
                {
                    PTypeListHelper helper = new PTypeListHelper(dbHelper, profileId);
                    helper.DeletePType(Convert.ToUInt64(obj1["id"]), ptypeId.ToString());
                }
                catch
                {
                    
                }
               
            }
        }
    }
}
