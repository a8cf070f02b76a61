/*
 * Downloads products from a Taobao shop into local product records and links each shop product or
 * SKU to the local product it maps to. GetListData lists remote product digests for one shop,
 * filtered by outer id and optionally by existing links. Download_PTypes and DownloadPTypes both
 * run the same pipeline: fetch the products and SKUs, flatten them into local rows with
 * BuildLocalData, assign parent classes, and drop rows whose Taobao category is not configured.
 * WritePTypeInfos then matches or inserts a local product for each row, writes its sales property
 * values and records the ptype_relation link. Every query binds its parameters on the shared
 * dbHelper just before it runs. Property mappings and configured categories are cached on the
 * instance after their first load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using Carpa.Logging;
using Carpa.Web.Script;
using Narnia.BaseInfo;
using Narnia.EShop.TaoBaoEshop;
using System.Linq;

namespace Narnia.EShop.TaobaoPtypeDownLoad
{
  /// <summary>
  /// Holds one DbHelper for all its queries, so one instance serves one profile and one connection;
  /// the caches below live as long as the instance.
  /// </summary>
  public class DownLoadTaobaoPtypesHelper
  {
    /// <summary>
    /// Shared by every query here; each query adds its parameters to it immediately before
    /// executing.
    /// </summary>
    private DbHelper dbHelper;
    private ulong profielId;

    public DownLoadTaobaoPtypesHelper(DbHelper dbHelper) {
      this.dbHelper = dbHelper;
      this.profielId = AppUtils.GetProfileId();
    }

    /// <summary>
    /// Builds a gateway authenticated with the shop account and session key stored for
    /// queryParams.eshopId.
    /// </summary>
    private TaobaoGateway BuildTaobaoGateway(TaobaoPtypesParams queryParams) {
      TaobaoGateway taobaoGateway = new TaobaoGateway();
      var taobaoInfo = EShopUtils.GetTaobaoSessionInfo(this.dbHelper, queryParams.eshopId);
      taobaoGateway.TaobaoAccount = taobaoInfo.GetValue<string>("shopaccount");
      taobaoGateway.TaobaoSessionKey = taobaoInfo.GetValue<string>("taobao_sessionkey");
      return taobaoGateway;
    }

    /// <summary>
    /// Derives the local row for one SKU: each item whose property has no local mapping adds "_"
    /// plus its alias, or its value name when there is no alias, to the product name, and its pid
    /// and vid to comma lists. isManage is true if any item maps to a local property. Example:
    /// product "Shirt" with items color Red (pid 1, vid 10, unmapped) and size L (mapped) gives
    /// name "Shirt_Red", pids "1", vids "10", isManage true.
    /// </summary>
    private void BuildPTypeRelationInfo(EShopPType eshopPType, List<EShopPTypeSkuItem> skuItems, out string name, out string pids, out string vids, out bool isManage) {
      name = eshopPType.Name;
      isManage = false;
      StringBuilder pidBuilder = new StringBuilder();
      StringBuilder vidBuilder = new StringBuilder();
      foreach (var item in skuItems) {
        var p = item;
        ulong propId = this.GetSysPropId(p.PID, eshopPType.CID);
        if (propId == 0) {
          string tag = string.IsNullOrEmpty(p.VAlias) ? p.VName : p.VAlias;
          name += "_" + tag;
          // The comma goes before every entry except the first, keeping pids and vids aligned
          // position by position.
          if (pidBuilder.Length > 0) {
            pidBuilder.Append(',');
            vidBuilder.Append(',');
          }

          pidBuilder.Append(p.PID);
          vidBuilder.Append(p.VID);
        }
      }

      // A separate pass, so isManage reflects every item, including those that come after unmapped
      // ones.
      foreach (var item in skuItems) {
        var p = item;
        ulong propId = this.GetSysPropId(p.PID, eshopPType.CID);
        if (propId != 0) {
          isManage = true;
          break;
        }
      }

      pids = pidBuilder.ToString();
      vids = vidBuilder.ToString();
    }
    /// <summary>
    /// Cache of Taobao category and property to local property mappings, loaded once by
    /// GetSysPropId.
    /// </summary>
    IHashObjectList taobaoProps;
    /// <summary>
    /// Cache of configured Taobao categories, loaded once by WriteTaobaoCName.
    /// </summary>
    IHashObjectList taobaoClasses;
    /// <summary>
    /// Returns the local property slot (1 to 3 as used by the prop{n}values keys) mapped to a
    /// Taobao property in a category, or 0 when unmapped. If the profile has no mapping rows at all
    /// it returns 0 without filling the cache, so the probe query runs again on the next call.
    /// </summary>
    private ulong GetSysPropId(string pid, string cid) {
      if (taobaoProps == null) {
        string sql = "select propid from ptype_taobaovalue where profileid=@profileid limit 1";
        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
        object objId = this.dbHelper.ExecuteScalerSQL(sql);
        // A probe row whose propid is 0 triggers SetPropId, which rebuilds the category and
        // property configuration before the mappings are loaded.
        if (objId == null)
          return 0;
        else if ((ulong)objId == 0)
          this.SetPropId();
        sql = "select taobao_cid, taobao_pid, propid from ptype_taobaovalue where profileid=@profileid";
        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
        taobaoProps = dbHelper.Select(sql);
        foreach (var item in taobaoProps) {
          item["findkey"] = string.Format("{0}:{1}", item["taobao_cid"], item["taobao_pid"]);
        }
      }

      string key = string.Format("{0}:{1}", cid, pid);
      var prop = taobaoProps.Find("findkey", key);
      if (prop == null) return 0;
      return (ulong)prop["propid"];
    }

    /// <summary>
    /// Rebuilds the configuration: reads the Taobao class list, gets its properties, then saves the
    /// classes with only the checked properties. It uses its own DbHelper, separate from the shared
    /// one.
    /// </summary>
    private void SetPropId() {
      var helper1 = new TaobaoPtypeClassAndPropHelper(AppUtils.CreateDbHelper());
      HashObjectList table = helper1.GetTaobaoClassList() as HashObjectList;
      TaobaoProp result = this.GetResult(table);
      this.Save(table, result, helper1);
    }

    /// <summary>
    /// 获取所有网店
    /// </summary>
    /// <returns></returns>
    public IHashObjectList GetEShops() {
      // Lists the profile's shops that are not deleted and have shoptype 0, with name and id
      // aliased for the caller.
      string sql = "select fullname as name ,id as eshopid from eshop where profileid=@profileid and deleted=0 and shoptype=0";
      dbHelper.AddParameter("@profileid", this.profielId);
      IHashObjectList list = this.dbHelper.Select(sql);
      // An empty result is replaced by a new empty list, so callers never get the query's own
      // empty list object.
      if (list.Count == 0) return new HashObjectList();
      return list;
    }

    /// <summary>
    /// 将网店商品关系数据插入到网店数据库表中。
    /// </summary>
    /// <param name="dbHelper"></param>
    /// <param name="data"></param>
    public void InsertPtype_Relation(DbHelper dbHelper, IHashObject data, ulong eshopId) {
      // Copies the download row into ptype_relation columns; an empty seller category id becomes 0
      // and a missing pids or vids becomes an empty string.
      IHashObject insertData = new HashObject();

      insertData["taobao_iid"] = data["iid"];
      insertData["taobao_cid"] = data["taobao_cid"];
      insertData["taobao_cname"] = data["taobao_cname"];
      insertData["taobao_sellercid"] = data["sellercid"].ToString() == "" ? 0 : data["sellercid"];
      insertData["taobao_sellercname"] = data["sellercname"].ToString() == "" ? "" : data["sellercname"];
      insertData["taobao_title"] = data["name"];
      insertData["taobao_pids"] = data.ContainsKey("pids") ? data["pids"] : ""; //用于存储销售属性关系
      insertData["taobao_vids"] = data.ContainsKey("vids") ? data["vids"] : ""; //用于存储对应的销售属性关系
      insertData["ucode"] = data.GetValue<int>("ucode", 1);
      insertData["eshopid"] = eshopId;
      insertData["have_qtyfactor"] = data["have_qtyfactor"];
      // linktype defaults to "1", which links to a single product through ptypeid; any other value
      // links to a suite through ptype_suiter_id and stores ptypeid 0.
      string linktype = AppUtils.FetchValue<string>(data, "linktype", "1");
      insertData["ptypeid"] = linktype == "1" ? data["ptypeid"] : 0;
      insertData["suiteid"] = linktype == "1" ? 0 : data["ptype_suiter_id"];

      insertData["profileid"] = AppUtils.GetProfileId();
      // Uses the dbHelper parameter, not the field; the existing-row check matches profile, iid,
      // pids and vids, so the same SKU combination is linked only once.
      dbHelper.AddParameter("@taobao_iid", insertData["taobao_iid"]);
      dbHelper.AddParameter("@taobao_pids", insertData["taobao_pids"]);
      dbHelper.AddParameter("@taobao_vids", insertData["taobao_vids"]);
      dbHelper.AddParameter("@profileid", this.profielId);
      IHashObject relat = dbHelper.SelectFirstRow(@"select 1 from ptype_relation where profileid=@profileid and taobao_iid = @taobao_iid 
                                            and taobao_pids = @taobao_pids and taobao_vids=@taobao_vids ");
      if (relat == null)
        dbHelper.Insert("ptype_relation", insertData);
    }

    /// <summary>
    /// 查询下载网店类目淘宝商品
    /// </summary>
    /// <param name="queryParams"></param>
    /// <returns></returns>
    public IHashObjectList GetListData(TaobaoPtypesParams queryParams) {
      // A null query returns an empty list rather than calling Taobao.
      if (queryParams == null) return new HashObjectList();
      // Existing links are read before the download so ExcludeDownloadedPType can compare against
      // them.
      var relationList = this.GetRelationInfo(queryParams.eshopId);

      var taobaoGateway = this.BuildTaobaoGateway(queryParams);
      var eshopPtypesList = taobaoGateway.DownloadPTypeDigests(queryParams.status, queryParams.sellerCName, queryParams.name);

      // The outer id filter runs first, then the downloaded-product filter, both removing entries
      // from the downloaded list in place.
      FilterPTypeByOuterId(queryParams, eshopPtypesList);
      if (queryParams.filterDownloaded)
        ExcludeDownloadedPType(relationList, eshopPtypesList);
      return BuildPTypeDataList(queryParams, eshopPtypesList);
    }

    /// <summary>
    /// Flattens downloaded digests into list rows; the keys written here (iid, name, sellername,
    /// cid, outerId, pic_url, price and so on) are the ones AddPropToPtype reads back when the rows
    /// are sent for download.
    /// </summary>
    private static IHashObjectList BuildPTypeDataList(TaobaoPtypesParams queryParams, List<EShopPType> eshopPtypesList) {
      var dataList = new HashObjectList();
      // Any status other than "onsale" gets the second label.
      string pstatus = queryParams.status == "onsale" ? "出售中的.." : "仓库中的..";
      foreach (EShopPType eshopPType in eshopPtypesList) {
        var item = new HashObject();
        item["iid"] = eshopPType.IID;
        item["name"] = eshopPType.Name;
        item["sellername"] = eshopPType.SellerCName;
        item["taobaopstatus"] = pstatus;
        item["eshopname"] = queryParams.eshopName;
        item["sellercid"] = eshopPType.SellerCID;
        item["cid"] = eshopPType.CID;
        item["cname"] = eshopPType.Cname;
        item["outerId"] = eshopPType.OutId;
        item["pic_url"] = eshopPType.Pic_Url;
        item["props_name"] = eshopPType.Props_Name;
        item["property_alias"] = eshopPType.Property_Alias;
        item["price"] = eshopPType.Price;
        dataList.Add(item);
      }
      return dataList;
    }

    /// <summary>
    /// Removes every product whose IID already appears as taobao_iid in the shop's links. The IID
    /// is parsed to a long for the lookup, so a non-numeric IID throws FormatException.
    /// </summary>
    private static void ExcludeDownloadedPType(IHashObjectList relationList, List<EShopPType> eshopPtypesList) {
      for (int i = 0; i < eshopPtypesList.Count; i++) {
        var eshopPType = eshopPtypesList[i];
        var item = relationList.Find("taobao_iid", long.Parse(eshopPType.IID.ToString()));
        if (item != null) {
          // After RemoveAt the next item shifts into index i, so i is decremented to recheck that
          // index.
          eshopPtypesList.RemoveAt(i);
          i--;
        }
      }
    }

    /// <summary>
    /// With an empty outer id filter all products stay; otherwise only products whose OutId
    /// contains the filter text (ordinal, case-sensitive) stay, so "A1" keeps "XA12" and drops
    /// products without an outer id.
    /// </summary>
    private static void FilterPTypeByOuterId(TaobaoPtypesParams queryParams, List<EShopPType> eshopPtypesList) {
      int i = 0;
      while (i < eshopPtypesList.Count) {
        var eshopPType = eshopPtypesList[i];
        if (!string.IsNullOrEmpty(queryParams.outerId)) {
          if (eshopPType.OutId == null || !eshopPType.OutId.Contains(queryParams.outerId)) {
            eshopPtypesList.RemoveAt(i);
            i--;
          }
        }
        i++;
      }
    }

    /// <summary>
    /// Collects the iid of every selected row and downloads full product details through a gateway
    /// for the given shop; nick is passed through to the gateway, and errorMsg receives the
    /// gateway's per-product failures.
    /// </summary>
    public List<EShopPType> DownloadEShopPTypeList(IHashObjectList list, ulong eshopId, string nick, out ArrayList errorMsg) {
      List<string> list_iid = new List<string>();
      foreach (IHashObject item in list) {
        list_iid.Add(item["iid"].ToString());
      }

      string[] iids = list_iid.ToArray();
      TaobaoGateway gateWay = new TaobaoGateway();
      var tinfo = EShopUtils.GetTaobaoSessionInfo(this.dbHelper, eshopId);
      gateWay.TaobaoAccount = tinfo.GetValue<string>("shopaccount");
      gateWay.TaobaoSessionKey = tinfo.GetValue<string>("taobao_sessionkey");
      return gateWay.DownloadPTypes(iids, nick, out errorMsg);
    }

    /// <summary>
    /// Same download without a nick; the failures list from the gateway is received and then
    /// ignored.
    /// </summary>
    public List<EShopPType> DownloadEShopPTypeList(IHashObjectList list, ulong eshopId) {
      ArrayList err = ArrayList.Synchronized(new ArrayList());
      return this.DownloadEShopPTypeList(list, eshopId, null, out err);
    }

    /// <summary>
    /// 构造本地商品信息
    /// </summary>
    /// <param name="eshopPTypeList"></param>
    /// <returns></returns>
    public IHashObjectList BuildLocalData(List<EShopPType> eshopPTypeList) {
      // taobaoQtyFactorPids is a comma-separated list of property ids treated as quantity-factor
      // properties; a missing setting makes ToString throw before any product is processed.
      string[] ids = ConfigurationManager.AppSettings["taobaoQtyFactorPids"].ToString().Split(',');
      IHashObjectList local_ptypeList = new HashObjectList();
      short have_qtyfactor = 0;
      foreach (EShopPType pTypeInfo in eshopPTypeList) {
        // Reset per product, so the flag only reflects that product's own SKUs.
        have_qtyfactor = 0;

        var skus = pTypeInfo.Skus;
        if (skus != null) {
          for (int i = 0; i < skus.Count; i++) {
            var items = skus[i].Items;
            for (int j = 0; j < items.Count; j++) {
              for (int a = 0; a < ids.Length; a++) {
                // An item counts as a quantity factor if its property name contains either listed
                // phrase or its pid is in the configured list; such items are removed from the
                // SKU, and a SKU left empty is removed too.
                if (items[j].PName.Contains("买的多，价更低") || items[j].PName.Contains("买的多，便宜多") || items[j].PID.Equals(ids[a].ToString())) {
                  have_qtyfactor = 1;
                  items.RemoveAt(j);
                  if (items.Count == 0) {
                    skus.RemoveAt(i);
                    i--;
                  }
                  break;
                }
              }
            }
          }

          // A product whose SKUs were all removed is treated as having no SKUs and goes to the
          // single-row branch below.
          if (skus.Count == 0)
            skus = null;
        }

        if (skus != null) {

          foreach (var sku in skus) {
            var items = sku.Items;
            string name, pids, vids;
            bool isManage;
            this.BuildPTypeRelationInfo(pTypeInfo, items, out name, out pids, out vids, out isManage);
            // Rows are keyed by iid plus unmapped pids and vids, so SKUs that differ only in
            // mapped properties share one row. Example: SKUs (Red, S) and (Red, M) with size
            // mapped and color unmapped both give key "iid_1_10" and one row.
            string findKey = string.Format("{0}_{1}_{2}", pTypeInfo.IID, pids, vids);
            IHashObject item = local_ptypeList.Find("findkey", findKey);

            if (item == null) {
              item = new HashObject();
              item["taobao_cid"] = pTypeInfo.CID;
              item["iid"] = pTypeInfo.IID;
              item["name"] = name;
              item["efullname"] = pTypeInfo.Name;
              item["have_qtyfactor"] = have_qtyfactor;
              item["outerid"] = pTypeInfo.OutId;
              item["pic_url"] = pTypeInfo.Pic_Url;
              item["sellercid"] = pTypeInfo.SellerCID;
              item["sellercname"] = pTypeInfo.SellerCName;
              item["pids"] = pids;
              // Product price is used when any property is mapped or the SKU has no items, because
              // then one row stands for several SKUs; otherwise the row takes the first item's
              // price.
              if (isManage || items.Count == 0)
                item["price"] = pTypeInfo.Price;
              else
                item["price"] = items[0].Price;
              item["vids"] = vids;
              item["findkey"] = findKey;
              local_ptypeList.Add(item);
            }

            // For mapped properties, each distinct vid is added once to the row's prop{n}values
            // list, which InsertPtypeValues later writes; in the example above the row collects S
            // and M under its size slot.
            foreach (var pSku in items) {
              ulong propId = this.GetSysPropId(pSku.PID, pTypeInfo.CID);
              if (propId != 0) {
                string key = string.Format("prop{0}values", propId);
                if (!item.ContainsKey(key))
                  item[key] = new HashObjectList();
                IHashObjectList list = (IHashObjectList)item[key];
                if (list.Find("vid", pSku.VID) == null) {
                  IHashObject hobj = new HashObject();
                  hobj["pid"] = pSku.PID;
                  hobj["vid"] = pSku.VID;
                  hobj["pname"] = pSku.PName;
                  hobj["valias"] = pSku.VAlias;
                  hobj["vname"] = pSku.VName;
                  list.Add(hobj);
                }
              }
            }
          }
        } else {

          // Without SKUs one row stands for the whole product, with empty pids and vids, the
          // product name as both name and efullname, and the product price.
          IHashObject item = new HashObject();
          item["taobao_cid"] = pTypeInfo.CID;
          item["iid"] = pTypeInfo.IID;
          string name = pTypeInfo.Name;
          item["name"] = name;
          item["efullname"] = name;
          item["have_qtyfactor"] = have_qtyfactor;
          item["outerid"] = pTypeInfo.OutId;
          item["pic_url"] = pTypeInfo.Pic_Url;
          item["sellercid"] = pTypeInfo.SellerCID;
          item["sellercname"] = pTypeInfo.SellerCName;
          item["pids"] = "";
          item["vids"] = "";
          item["price"] = pTypeInfo.Price;
          local_ptypeList.Add(item);
        }
      }

      return local_ptypeList;
    }


    /// <summary>
    /// 检查商品属性是否已经是管理属性,如果是不能使用上移和下移
    /// </summary>
    /// <param name="pids"></param>
    /// <returns></returns>
    private bool CheckPtypePropIsManage(string pids) {
      // Semicolons become commas before the text is bound as @pids; the result is true when any
      // matching row exists.
      pids = pids.Replace(';', ',');
      string sql = @"SELECT 1 FROM ptype_propvalue WHERE taobao_pid IN (@pids) AND profileid=@profileid LIMIT 1";

      dbHelper.AddParameter("@profileid", AppUtils.GetProfileId().ToString());

      dbHelper.AddParameter("@pids", pids);
      IHashObject obj = dbHelper.SelectFirstRow(sql);
      return obj != null;
    }

    /// <summary>
    /// Copies the selected class columns from each class row and keeps only the properties whose
    /// checked flag is true before handing both to SaveConfig.
    /// </summary>
    private void Save(HashObjectList table, TaobaoProp result, TaobaoPtypeClassAndPropHelper pageHelper) {
      IHashObjectList list = new HashObjectList();
      foreach (HashObject item in table) {
        IHashObject data = new HashObject();
        data["taobao_cid"] = item["taobao_cid"];
        data["taobao_cname"] = item["taobao_cname"];
        data["prop1_enabled"] = item["prop1_enabled"];
        data["prop2_enabled"] = item["prop2_enabled"];
        data["prop3_enabled"] = item["prop3_enabled"];
        data["profileid"] = item["profileid"];
        data["is_used"] = item["is_used"];
        data["checked"] = item["checked"];
        list.Add(data);
      }
      IHashObjectList props = new HashObjectList();
      IHashObjectList localProps = result.Props;
      foreach (var prop in localProps) {
        if (Convert.ToBoolean(prop["checked"]))
          props.Add(prop);
      }
      pageHelper.SaveConfig(list, props);

    }

    /// <summary>
    /// Collects every class's taobao_cid and asks a helper on a new DbHelper for those categories'
    /// properties.
    /// </summary>
    private TaobaoProp GetResult(HashObjectList table) {
      List<string> cids = new List<string>();
      foreach (HashObject item in table) {
        {
          cids.Add(item["taobao_cid"].ToString());
        }
      }
      string[] ids = cids.ToArray();
      TaobaoPtypeClassAndPropHelper pageHelper = new TaobaoPtypeClassAndPropHelper(AppUtils.CreateDbHelper());
      return pageHelper.GetTaobaoClassProps(ids);
    }

    /// <summary>
    /// Returns the existing links of one shop in this profile, used to exclude already downloaded
    /// products.
    /// </summary>
    private IHashObjectList GetRelationInfo(ulong eshopId) {

      string sql = "select taobao_iid,taobao_cid,taobao_pids,taobao_vids from ptype_relation where profileid=@profileid and eshopid=@eshopid";
      dbHelper.AddParameter("@profileid", this.profielId);
      dbHelper.AddParameter("@eshopid", eshopId);
      return dbHelper.Select(sql);
    }

    /// <summary>
    /// 下载网店商品
    /// </summary>
    /// <param name="ptypeParam"></param>
    /// <param name="ptypeList">淘宝类目</param>
    /// <param name="combineOuterId">是否合并商家编码</param>
    /// <param name="eshopId">网店ID</param>
    /// <returns></returns>
    public string Download_PTypes(IHashObject ptypeParam/*本地商品分类*/, IHashObjectList ptypeList, bool combineOuterId, ulong eshopId) {
      // The profile check comes first, so a read-only profile fails before any Taobao call or
      // write.
      AppUtils.CheckProfileCanModify(dbHelper);
      List<string> list_iids = new List<string>();
      // Duplicate iids are skipped, so each product's SKU data is requested once even when several
      // rows share an iid.
      foreach (HashObject HashObject in ptypeList) {
        if (list_iids.Contains(HashObject["iid"].ToString())) {
          continue;
        }
        list_iids.Add(HashObject["iid"].ToString());
      }
      var eshopProp = this.DownloadEShopPTypeProp(list_iids.ToArray(), eshopId);
      // Rebuilds products from the selected list rows and attaches the downloaded SKUs, instead of
      // downloading full product details as DownloadPTypes does.
      var eshopPTypeList = this.AddPropToPtype(ptypeList, eshopProp);
      IHashObjectList local_ptypeList = this.BuildLocalData(eshopPTypeList);//获取数据


      // Parents are assigned before WriteTaobaoCName removes rows, so seller categories are
      // created from every selected product, even ones later rejected.
      this.WriteParentPTypeInfo(ptypeParam, eshopPTypeList, local_ptypeList);//插入父商品类目信息

      // Rows with an unconfigured Taobao category are removed here and their names returned; the
      // remaining rows are still written.
      StringBuilder errInfo = this.WriteTaobaoCName(local_ptypeList);

      this.WritePTypeInfos(combineOuterId, eshopId, local_ptypeList);
      // The trailing instruction is added only when at least one product was rejected, and the
      // text is returned rather than thrown.
      if (errInfo.Length > 0) errInfo.AppendLine("以上网店商品未下载成功,请先在系统中设置其所属淘宝类目属性后,重新下载商品.");
      return errInfo.ToString();
    }

    /// <summary>
    /// Maps each list row back to an EShopPType; Skus stays null unless SKUs were downloaded for
    /// that iid, and a missing props_name or property_alias becomes an empty string.
    /// </summary>
    private List<EShopPType> AddPropToPtype(IHashObjectList ptypeList, Dictionary<string, List<global::Taobao.Top.Api.Domain.Sku>> eshopPTypeProps) {
      List<EShopPType> newPtypes = new List<EShopPType>();
      foreach (HashObject Ptype in ptypeList) {
        EShopPType PInfo = new EShopPType();
        PInfo.IID = Ptype.GetValue<string>("iid");
        PInfo.Name = Ptype.GetValue<string>("name");
        PInfo.CID = Ptype.GetValue<string>("cid");
        PInfo.Price = Ptype.GetValue<decimal>("price");
        PInfo.SellerCID = Ptype.GetValue<string>("sellercid");
        PInfo.SellerCName = Ptype.GetValue<string>("sellername");
        PInfo.OutId = Ptype.GetValue<string>("outerId");
        PInfo.Pic_Url = Ptype.GetValue<string>("pic_url");
        PInfo.Property_Alias = Ptype.GetValue<string>("property_alias") == null ? "" : Ptype.GetValue<string>("property_alias");
        PInfo.Props_Name = Ptype.GetValue<string>("props_name") == null ? "" : Ptype.GetValue<string>("props_name");

        PInfo.Skus = null;
        if (eshopPTypeProps.ContainsKey(PInfo.IID)) {
          var props = eshopPTypeProps[PInfo.IID];
          List<EShopPTypeSku> eshopTypeSkuList = new List<EShopPTypeSku>();
          EShopPTypeSku eshopPSku = new EShopPTypeSku();
          foreach (global::Taobao.Top.Api.Domain.Sku prop in props) {
            // Each downloaded SKU's Properties string is resolved against the product's property
            // names and aliases.
            var Sku = this.GetValidSkuInfos(PInfo.Props_Name, prop.Properties, PInfo.Property_Alias);
            eshopTypeSkuList.Add(Sku);
          }
          PInfo.Skus = eshopTypeSkuList;
        }
        newPtypes.Add(PInfo);
      }
      return newPtypes;
    }

    /// <summary>
    /// Builds one SKU from "pid:vid;..." text. Aliases come from "pid:vid:alias" entries and names
    /// from "pid:vid:pname:vname" entries; only name entries whose pid:vid appears in propStr are
    /// kept. Example: propsNameStr "1:10:Color:Red;2:20:Size:L", propStr "1:10" and alias
    /// "1:10:Crimson" give one item, Color Red, alias Crimson.
    /// </summary>
    public EShopPTypeSku GetValidSkuInfos(string propsNameStr, string propStr, string propAlias) {
      try {
        IDictionary<string, string> d = new Dictionary<string, string>();
        if (!string.IsNullOrEmpty(propAlias)) {
          string[] aliasG = propAlias.Split(';');
          foreach (string item in aliasG) {
            string[] g = item.Split(':');
            // Each alias entry must have at least three colon-separated parts; fewer raise
            // IndexOutOfRangeException, which is logged and rethrown.
            string pid = g[0], vid = g[1], valias = g[2];
            string findKey = this.BuildFindKey(pid, vid);
            d[findKey] = valias;
          }
        }


        EShopPTypeSku propSku = new EShopPTypeSku(true);
        // An empty propStr returns the SKU with no items before propsNameStr is split.
        if (string.IsNullOrEmpty(propStr)) return propSku;

        string[] propG = propsNameStr.Split(';');
        //强制替换
        propStr = string.Format(";{0};", propStr);
        foreach (string item in propG) {
          string[] g = item.Split(':');
          string pid = g[0], vid = g[1], pname = g[2], vname = g[3];
          string key = string.Format("{0}:{1}", pid, vid);
          if (!propStr.Contains(";" + key + ";"))
            continue;
          EShopPTypeSkuItem item1 = new EShopPTypeSkuItem();
          item1.PID = pid;
          item1.VID = vid;
          item1.PName = pname;
          item1.VName = vname;
          string findKey = this.BuildFindKey(pid, vid);
          if (d.ContainsKey(findKey))
            item1.VAlias = d[findKey];
          propSku.Items.Add(item1);
        }

        return propSku;
      }
      catch (Exception ex) {
        Log.Debug("sss", ex);
        throw ex;
      }
    }

    /// <summary>
    /// Builds the "pid:vid" key shared by the alias dictionary and the name lookup.
    /// </summary>
    private string BuildFindKey(string pid, string vid) {
      return string.Format("{0}:{1}", pid, vid);
    }

    /// <summary>
    /// Returns the downloaded SKUs keyed by iid, for the shop's stored account and session key.
    /// </summary>
    private Dictionary<string, List<global::Taobao.Top.Api.Domain.Sku>> DownloadEShopPTypeProp(string[] iids, ulong eshopId) {
      TaobaoGateway gateWay = new TaobaoGateway();
      var tinfo = EShopUtils.GetTaobaoSessionInfo(this.dbHelper, eshopId);
      gateWay.TaobaoAccount = tinfo.GetValue<string>("shopaccount");
      gateWay.TaobaoSessionKey = tinfo.GetValue<string>("taobao_sessionkey");
      return gateWay.DownloadPTypesProp(iids);
    }

    /// <summary>
    /// 下载主商品及其对应的组合套装.
    /// </summary>
    /// <param name="ptypeParam"></param>
    /// <param name="list_iids"></param>
    /// <param name="combineOuterId"></param>
    /// <param name="eshopId"></param>
    /// <param name="nick"></param>
    /// <returns></returns>
    public string DownloadPTypes(IHashObject ptypeParam/*本地商品分类*/, IHashObjectList list_iids, bool combineOuterId, ulong eshopId, string nick) {
      AppUtils.CheckProfileCanModify(dbHelper);
      // Receives the per-product download failures from the gateway; only their count is reported.
      ArrayList warn = ArrayList.Synchronized(new ArrayList());
      List<EShopPType> eshopPTypeList = this.DownloadEShopPTypeList(list_iids, eshopId, nick, out warn);
      IHashObjectList local_ptypeList = this.BuildLocalData(eshopPTypeList);
      this.WriteParentPTypeInfo(ptypeParam, eshopPTypeList, local_ptypeList);
      StringBuilder errInfo = this.WriteTaobaoCName(local_ptypeList);
      this.WritePTypeInfos(combineOuterId, eshopId, local_ptypeList);
      if (errInfo.Length > 0) errInfo.AppendLine("以上网店商品未下载成功,请先在系统中设置其所属淘宝类目属性后,重新下载商品.");
      // The failed-download count is reported only when no product was rejected for its category.
      if (errInfo.Length == 0 && warn.Count > 0) errInfo.AppendLine(string.Format("有{0}条商品没有下载成功，请重新进行查询，了解未下载商品明细详情.", warn.Count.ToString()));
      return errInfo.ToString();
    }

    /// <summary>
    /// Same download with no nick.
    /// </summary>
    public string DownloadPTypes(IHashObject ptypeParam/*本地商品分类*/, IHashObjectList list_iids, bool combineOuterId, ulong eshopId) {
      return this.DownloadPTypes(ptypeParam, list_iids, combineOuterId, eshopId, null);
    }

    public void WriteParentPTypeInfo(IHashObject ptypeParam, List<EShopPType> eshopPTypeList, IHashObjectList localPTypeList) {
      //判断是否选中根节点.
      if (!ptypeParam["typeid"].ToString().Equals("00000")) {
        PTypeListHelper plHelper = new PTypeListHelper(dbHelper, AppUtils.GetProfileId());
        plHelper.CheckCanBeClassed(ulong.Parse(ptypeParam["id"].ToString()));
        this.SetParentPTypeInfo(localPTypeList, ptypeParam);
      } else {
        // At the root, each distinct seller category becomes or reuses a top-level class product,
        // and rows get the class matching their seller category id.
        IHashObjectList sellerCList = GetSellercatList(eshopPTypeList);
        //插入卖家自定义目录,返回所有卖家自定义目录商品.
        var sellercat_ptypeList = this.InserClass(sellerCList);
        //给网店商品设置父商品
        this.SetParentPTypeInfo(localPTypeList, sellercat_ptypeList);
      }
    }
    /// <summary>
    /// 设置网店商品的父商品信息
    /// </summary>
    /// <param name="localPTypeList"></param>
    /// <param name="sellercat_ptypeList"></param>
    private void SetParentPTypeInfo(IHashObjectList localPTypeList, Dictionary<string, IHashObject> sellercat_ptypeList) {

      // Rows with an empty or unmatched seller category id get no parid or partypeid, so
      // InsertPtype places them under root "00000" with parid 0.
      foreach (IHashObject item in localPTypeList) {
        string sellercId = item.GetValue<string>("sellercid");

        if (string.IsNullOrEmpty(sellercId)) {
          continue;
        }

        if (sellercat_ptypeList.ContainsKey(sellercId)) {
          IHashObject parentPtypeInfo = sellercat_ptypeList[sellercId];
          item["parid"] = parentPtypeInfo["id"];
          item["partypeid"] = parentPtypeInfo["typeid"];
        }
      }
    }

    /// <summary>
    /// 插入父商品信息(卖家自定义商品)
    /// </summary>
    /// <param name="sellerCList"></param>
    private Dictionary<string, IHashObject> InserClass(IHashObjectList sellerCList) {
      // Returns the class product for each seller category, keyed by seller category id.
      Dictionary<string, IHashObject> sellercat_ptypeList = new Dictionary<string, IHashObject>();
      foreach (IHashObject item in sellerCList) {
        //根据父商品名称进行查询。如果已经存在，则使用当前ptypeid，否则插入。
        dbHelper.AddParameter("@name", item["cname"]);
        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
        // An existing, not deleted product with the category's name is reused, after
        // CheckPTypeUsed with a message saying the name is already used as an ordinary product and
        // must be renamed.
        IHashObject hobj = dbHelper.SelectFirstRow("select * from ptype where fullname = @name and profileid=@profileid and deleted=0 ");
        if (hobj != null) {
          var ptypeId = hobj.GetValue<ulong>("id");
          var errMsg = string.Format("卖家类目【{0}】在商品信息中已经存在，并且已被当做普通商品使用，下载失败！请重命名该商品再下载。", item["cname"]);
          var pListHelper = new Narnia.BaseInfo.PTypeListHelper(this.dbHelper, AppUtils.GetProfileId());
          pListHelper.CheckPTypeUsed(ptypeId, errMsg);
          sellercat_ptypeList.Add(item["sellercid"].ToString(), hobj);
          continue;
        }

        HashObject HashObject = new HashObject();
        HashObject["name"] = item["cname"];
        HashObject["pic_url"] = AppUtils.FetchValue<string>(item, "pic_url");
        HashObject["partypeid"] = "00000";
        HashObject["parid"] = 0;
        // A new category becomes a class product under the root with no Taobao category check
        // (isClass true) and a generated user code.
        hobj = InsertPtype(dbHelper, HashObject, true, false);
        sellercat_ptypeList.Add(item["sellercid"].ToString(), hobj);
      }
      return sellercat_ptypeList;
    }

    /// <summary>
    /// Increments the "p"-prefixed counter kept in system data, for example "p41" becomes "p42";
    /// with no stored value the default "p0" gives "p1". The new value is written through a
    /// separate DbHelper that is disposed straight after.
    /// </summary>
    private string GetNextUserCode() {

      long i = Convert.ToInt64(AppUtils.GetSysData("ptypeUserCode", "p0").Replace("p", "")) + 1;
      using (DbHelper dbHelper = AppUtils.CreateDbHelper()) {
        AppUtils.SetSysData(dbHelper, "ptypeUserCode", "p" + i);
      }
      return "p" + i;
    }

    /// <summary>
    /// 插入本地商品
    /// </summary>
    /// <param name="dbHelper"></param>
    /// <param name="data"></param>
    /// <param name="isClass"></param>
    /// <param name="combineOuterId"></param>
    /// <returns></returns>
    private HashObject InsertPtype(DbHelper dbHelper, IHashObject data/*完整的淘宝商品信息或者淘宝卖家信息*/, bool isClass, bool combineOuterId) {
      // Builds and inserts a local product from a download row or seller category row; returns the
      // inserted data, or null when the name or outer id code already exists.
      HashObject insertData = new HashObject();
      string name = (string)data["name"];//商品的名称。

      insertData["fullname"] = name;
      // With combineOuterId the outer id becomes the user code, so products sharing an outer id
      // collide on it; otherwise a new "p" code is generated.
      insertData["usercode"] = combineOuterId ? AppUtils.FetchValue<string>(data, "outerid") : this.GetNextUserCode();//商家编码
      insertData["pic_url"] = AppUtils.FetchValue<string>(data, "pic_url");
      // The short name is the first four characters of the full name, for example "ABCDEFG" gives
      // "ABCD"; the pinyin code is capped at 30 characters.
      insertData["name"] = name.Substring(0, Math.Min(4, name.Length));
      string pyCode = AppUtils.GetPinyinCode((string)data["name"]);
      insertData["namepy"] = pyCode.Substring(0, Math.Min(30, pyCode.Length));
      insertData["unit1"] = "";
      insertData["standard"] = "";  //规格
      insertData["type"] = ""; //型号
      insertData["area"] = ""; //产地     
      insertData["supplyinfo"] = ""; //供应商
      insertData["comment"] = "";
      insertData["preprice"] = 0;
      HashObjectList units = new HashObjectList();
      HashObject item = new HashObject();
      item["ucode"] = 1;
      item["urate"] = 1;
      item["uname"] = "";
      item["barcode"] = "";
      item["preprice"] = 0;
      item["preprice2"] = 0;
      item["preprice3"] = 0;
      // The single base unit (ucode 1, rate 1) takes the downloaded price as its fourth preset
      // price; every other preset price is 0.
      item["preprice4"] = data.GetValue<decimal>("price", 0m);
      item["weight"] = 0;
      units.Add(item);
      insertData["units"] = units;

      //销售属性
      insertData["prop1_enabled"] = 0;
      insertData["prop2_enabled"] = 0;
      insertData["prop3_enabled"] = 0;

      //淘宝类目
      insertData["taobao_cid"] = 0;
      insertData["taobao_cid1"] = 0;
      insertData["taobao_cid2"] = 0;
      insertData["taobao_cid3"] = 0;
      insertData["createtype"] = 1;

      #region 如果是具体的商品，则检查淘宝类目.
      // Real products must have a row in ptype_taobaoclass for their category; CheckError raises
      // the failure message when it is missing, and the row's prop enabled flags and cid are
      // copied.
      if (!isClass) {
        IHashObject cateHash = new HashObject();//淘宝类目
        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
        dbHelper.AddParameter("@cid", data["taobao_cid"].ToString());
        cateHash = dbHelper.SelectFirstRow("select * from ptype_taobaoclass where profileid=@profileid and taobao_cid=@cid");
        AppUtils.CheckError((cateHash == null), string.Format("网店商品【{0}】对应淘宝类目未在指定范围中，下载失败！", name, "taobao_cname"));
        insertData["prop1_enabled"] = cateHash["prop1_enabled"];
        insertData["prop2_enabled"] = cateHash["prop2_enabled"];
        insertData["prop3_enabled"] = cateHash["prop3_enabled"];
        insertData["taobao_cid"] = cateHash["taobao_cid"];
      }
      #endregion

      PTypeEditHelper pEditHelper = new PTypeEditHelper(dbHelper);
      // Missing parent keys default to the root class "00000" with parid 0.
      string partypeId = data.Keys.Contains("partypeid") ? data["partypeid"].ToString() : "00000";
      ulong parid = data.Keys.Contains("parid") ? data.GetValue<ulong>("parid") : 0;

      try {
        pEditHelper.InsertPType(insertData, partypeId, parid, partypeId);
      }
      catch (Exception ex) {
        // A duplicate full name, or a duplicate outer id used as the code, returns null instead of
        // throwing. WritePTypeInfos then looks up the existing product by full name, then by user code.
        if (ex.Message.Contains("商品全名不能重复") || (combineOuterId && ex.Message.Contains("编号不能完全相同"))) return null;
        throw;
      }


      return insertData;
    }

    /// <summary>
    /// 获取淘宝卖家管理目录信息．网店商品的所属分类.
    /// </summary>
    /// <param name="PList"></param>
    /// <returns></returns>
    private static IHashObjectList GetSellercatList(List<EShopPType> PList) {
      IHashObjectList sellerCList = new HashObjectList();
      IHashObject existsCatIds = new HashObject();
      foreach (EShopPType eshopPType in PList) {
        if (string.IsNullOrEmpty(eshopPType.SellerCName)) continue;
        if (!existsCatIds.Keys.Contains(eshopPType.SellerCName) && !string.IsNullOrEmpty(eshopPType.SellerCName)) {
          existsCatIds.Add(eshopPType.SellerCName, null);
          IHashObject item = new HashObject();
          item["sellercid"] = eshopPType.SellerCID;
          item["cname"] = eshopPType.SellerCName;
          item["pic_url"] = eshopPType.Pic_Url;
          sellerCList.Add(item);
        }
      }
      return sellerCList;
    }

    /// <summary>
    /// 网店商品对应的本地淘宝类目
    /// </summary>
    /// <returns></returns>
    private IHashObjectList GetTaobaoClasses() {
      dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
      string sql = "select taobao_cid,taobao_cname from ptype_taobaoclass where profileid=@profileid";
      return dbHelper.Select(sql);
    }

    /// <summary>
    /// 将淘宝类目的Name插入到本地商品列表中，用于给用户查看是哪个类目。用户可以根据这个来修改，无论对错都禁止导入。
    /// </summary>
    /// <param name="localPTypeList"></param>
    /// <returns></returns>
    private StringBuilder WriteTaobaoCName(IHashObjectList localPTypeList) {
      if (this.taobaoClasses == null) {
        this.taobaoClasses = this.GetTaobaoClasses();
      }
      StringBuilder errorPTypeInfo = new StringBuilder();
      //迭代所有类目
      int i = 0;
      while (i < localPTypeList.Count) {
        var item = localPTypeList[i];
        var cid = Convert.ToInt64(item["taobao_cid"]);
        IHashObject ptype = taobaoClasses.Find("taobao_cid", cid);
        if (ptype == null) {
          if (!errorPTypeInfo.ToString().Contains(item["efullname"].ToString()))
            errorPTypeInfo.AppendLine(string.Format("【{0}】", item["efullname"].ToString()));
          localPTypeList.RemoveAt(i);
          i--;
        } else {
          item["taobao_cname"] = ptype["taobao_cname"];
        }
        i++;
      }
      return errorPTypeInfo;
    }

    /// <summary>
    /// Finds the local product already linked to this row's iid, pids and vids. A link with a
    /// ptypeid returns that product; a suite link returns the suite's main product (ismain 1). No
    /// link returns null.
    /// </summary>
    private IHashObject GetPTypeLoaded(IHashObject localPType) {
      string sql = @"select ptypeid,suiteid from ptype_relation where profileid=@profileid 
                  and taobao_iid=@iid and taobao_pids=@pids and taobao_vids=@vids ";

      dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
      dbHelper.AddParameter("@iid", localPType["iid"]);
      dbHelper.AddParameter("@pids", localPType["pids"]);
      dbHelper.AddParameter("@vids", localPType["vids"]);
      var r = dbHelper.SelectFirstRow(sql);
      if (r == null) return null;
      var ptypeId = r.GetValue<ulong>("ptypeid");
      var suiteId = r.GetValue<ulong>("suiteid");
      if (ptypeId != 0) {
        sql = "select * from ptype where profileid=@profileid and id=@id";
        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
        dbHelper.AddParameter("@id", ptypeId);
        return dbHelper.SelectFirstRow(sql);
      } else {
        sql = "select p.* from ptype p left join ptype_suitedetail d on p.id=d.ptypeid where p.profileid=@profileid and d.profileid=@profileid and ismain=1 and suiteid=@suiteid";
        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
        dbHelper.AddParameter("@suiteid", suiteId);
        return dbHelper.SelectFirstRow(sql);
      }
    }

    /// <summary>
    /// Formats the message for a local and a shop product that share the named field but belong to
    /// different Taobao categories.
    /// </summary>
    private string GetError(string ename, string name, string type) {
      return string.Format("本地商品【{0}】与 网店商品【{1}】设置了相同的【{2}】,但却属于不同的淘宝类目,请修改后重新下载!", ename, name, type);
    }

    /// <summary>
    /// 将整理出的网店商品列表插入到本地数据库．
    /// </summary>
    /// <param name="combineOuterId"></param>
    /// <param name="eshopId"></param>
    /// <param name="local_ptypeList"></param>
    private void WritePTypeInfos(bool combineOuterId, ulong eshopId, IHashObjectList local_ptypeList) {
      // With combineOuterId, maps each outer id to the local product of its first row in this run,
      // so later rows with the same outer id attach to that same product.
      IHashObject bindOuterIds = new HashObject();
      foreach (IHashObject ptypeInfo in local_ptypeList) {
        IHashObject hobj = this.GetPTypeLoaded(ptypeInfo);
        bool isCombined = false;
        string outerId = AppUtils.FetchValue<string>(ptypeInfo, "outerid");
        bool exists = bindOuterIds.ContainsKey(outerId);
        // A row whose outer id was already bound reuses that product, and must have the same
        // Taobao category.
        if (combineOuterId && !string.IsNullOrEmpty(outerId) && exists) {
          isCombined = true;
          hobj = (IHashObject)bindOuterIds[outerId];
          if (!hobj["taobao_cid"].ToString().Equals(ptypeInfo["taobao_cid"])) throw new Exception(GetError(hobj["fullname"].ToString(), ptypeInfo["name"].ToString(), "商家编码"));
        }

        if (hobj == null) {

          // No linked or combined product exists, so one is inserted; a null result means the name
          // or code already exists.
          hobj = InsertPtype(this.dbHelper, ptypeInfo, false, combineOuterId);

          if (hobj == null) {
            // The existing product is found by full name first, then by user code, and its Taobao
            // category must match the row's.
            hobj = GetPtypeInfoByFullname(ptypeInfo["name"].ToString());
            if (hobj != null) {
              if (!hobj["taobao_cid"].ToString().Equals(ptypeInfo["taobao_cid"])) {
                StringBuilder builder = new StringBuilder();
                builder.AppendLine("下载失败,请确认:网店商品【{0}】");
                builder.AppendLine(" 1.是否有与该网店商品同名的本地商品,且属于不同的淘宝类目.");
                builder.AppendLine("   请修改类目使其一致,或修改商品名称使其不同名.");
                builder.AppendLine("");
                builder.AppendLine(" 2.当前下载的商品列表中,是否存在与该网店商品同名的多个商品,且属于不同类目.");
                builder.AppendLine("    请修改类目使其一致,或修改商品名称使其不同名.");
                builder.AppendLine("");
                builder.AppendLine(" 3.该网店商品,是否有与其相同的卖家自定义类目.");
                builder.AppendLine("    请勿将商品名称与卖家自定义类目设成同名.");
                throw new Exception(string.Format(builder.ToString(), ptypeInfo["name"]));
              }
            } else {
              hobj = GetPtypeInfoByUsercode(ptypeInfo["outerid"].ToString());
              if (!hobj["taobao_cid"].ToString().Equals(ptypeInfo["taobao_cid"])) throw new Exception(GetError(hobj["fullname"].ToString(), ptypeInfo["name"].ToString(), "商家编码"));
            }
          }
        } else {
          // A linked or combined product in a different category stops the whole download by
          // throwing; rows already written before it stay written.
          bool diff = !hobj["taobao_cid"].ToString().Equals(ptypeInfo["taobao_cid"].ToString());
          if (isCombined && diff)
            throw new Exception(string.Format("下载的商品列表中,不同网店商品设置了相同的商家编码【{0}】,却属于不同的淘宝类目,请修改后重新下载!", ptypeInfo["outerid"].ToString()));
          if (!isCombined && diff)
            throw new Exception(string.Format("网店商品【{0}】修改了淘宝类目,与其本地对应商品的淘宝类目不匹配,请删除对应关系后重新下载!", ptypeInfo["name"].ToString()));
        }

        // Property values are written before the link, so the link only records rows whose product
        // and values were processed.
        this.InsertPtypeValues(this.dbHelper, hobj, ptypeInfo);

        // Only the first row with a given outer id is bound.
        if (combineOuterId && !string.IsNullOrEmpty(outerId) && !exists)
          bindOuterIds.Add(outerId, hobj);

        //将从网店下载的数据与本地对应的存起来.
        ptypeInfo["ptypeid"] = hobj["id"];

        // The link uses hobj's id, which is either the matched or the newly inserted product.
        this.InsertPtype_Relation(this.dbHelper, ptypeInfo, eshopId);
      }
    }

    /// <summary>
    /// 插入本地商品的属性及属性值
    /// </summary>
    /// <param name="dbHelper"></param>
    /// <param name="ptype"></param>
    /// <param name="localPType"></param>
    private void InsertPtypeValues(DbHelper dbHelper, IHashObject ptype, IHashObject localPType) {
      // Collects, for each of slots 1 to 3 the row has no values for, the enabled column name to
      // clear, for example slot 2 gives "2" to "prop2_enabled".
      IHashObject enabledPropIds = new HashObject();
      for (ulong i = 1; i <= 3; i++) {
        string prop = string.Format("prop{0}values", i);
        if (!localPType.ContainsKey(prop)) {
          string key = string.Format("prop{0}_enabled", i);
          enabledPropIds.Add(i.ToString(), key);
          continue;
        }

        IHashObjectList vidnamePairs = (IHashObjectList)localPType[prop];

        foreach (IHashObject item in vidnamePairs) {
          string valias = (string)item["valias"];//销售属性值别名
          string vname = (string)item["vname"];//销售属性值名称
          string pid = (string)item["pid"];
          string vid = (string)item["vid"];
          ulong sharePropvalueId = 0;

          // Looks up the value already linked to this product for the pid, vid and slot; valueId
          // and ptypeId are 0 when there is none, where ptypeId 0 marks a shared value.
          IHashObject valueHash = this.GetTempValueId(pid, vid, ulong.Parse(ptype["id"].ToString()), i);
          ulong valueId = valueHash == null ? 0 : (ulong)valueHash["value"];
          ulong ptypeId = valueHash == null ? 0 : (ulong)valueHash["ptypeid"];
          if (string.IsNullOrEmpty(valias))
            sharePropvalueId = this.GetSharePropValueId(pid, vid);
          else {
            // A value with an alias uses a product-specific ptype_propvalue row named by the
            // alias, inserted when missing and renamed when present.
            dbHelper.AddParameter("@ptypeid", ptype["id"]);
            dbHelper.AddParameter("@taobao_pid", pid);
            dbHelper.AddParameter("@taobao_vid", vid);
            dbHelper.AddParameter("@profileid", this.profielId);
            IHashObject pvObj = dbHelper.SelectFirstRow(@"select id from ptype_propvalue where profileid=@profileid and taobao_pid=@taobao_pid and
                                                                                    taobao_vid = @taobao_vid and ptypeid=@ptypeid");
            if (pvObj == null) {
              IHashObject hobj = new HashObject();
              sharePropvalueId = DbHelper.NewCuid();
              hobj["id"] = sharePropvalueId;
              hobj["ptypeid"] = ptype["id"];
              hobj["propid"] = i;
              hobj["taobao_pid"] = pid;
              hobj["taobao_vid"] = vid;
              hobj["taobao_vname"] = vname;
              hobj["name"] = valias;
              hobj["profileid"] = AppUtils.GetProfileId();
              dbHelper.Insert("ptype_propvalue", hobj);
            } else {
              sharePropvalueId = ulong.Parse(pvObj["id"].ToString());
              dbHelper.AddParameter("@profileid", this.profielId);
              dbHelper.AddParameter("@id", sharePropvalueId);
              dbHelper.AddParameter("@valias", valias);
              dbHelper.ExecuteNonQuerySQL("update ptype_propvalue set name=@valias where profileid=@profileid and id=@id");
            }
          }

          //现存在的value并不是当前公用属性对应的属性值。存在还有其他的情况：此属性值值是特有属性，共有属性原有的值被删除了。
          if (valueHash != null && valueId != sharePropvalueId) {
            // When the linked value is not the chosen one and is still referenced, the old link is
            // deleted, along with the old value itself when it belonged to this product, and
            // PropValueDataUpdater moves this product's data from the old value to the new one.
            dbHelper.AddParameter("@profileid", this.profielId);
            dbHelper.AddParameter("@value", valueId);
            IHashObject pp2 = dbHelper.SelectFirstRow("select 1 from ptype_ptypepropvalues where profileid=@profileid and value=@value");
            if (pp2 != null) {
              //有两种情况.
              string sql = string.Empty;
              if (ptypeId != 0)
                sql = @"delete from ptype_propvalue where profileid=@profileid and ptypeid = @ptypeid and id=@value;
                                            delete from ptype_ptypepropvalues where profileid=@profileid and ptypeid=@ptypeid and value=@value;";
              else
                sql = @"delete from ptype_ptypepropvalues where profileid=@profileid and ptypeid=@ptypeid and value=@value;";
              dbHelper.AddParameter("@profileid", this.profielId);
              dbHelper.AddParameter("@ptypeid", ptype["id"]);
              dbHelper.AddParameter("@value", valueId);
              dbHelper.ExecuteNonQuerySQL(sql);
              PropValueDataUpdater p = new PropValueDataUpdater(dbHelper);
              p.UpdatePropValue(ulong.Parse(ptype["id"].ToString()), i, sharePropvalueId, valueId);
            }
          }

          // Links the chosen value to the product only when the link does not exist yet, so
          // repeated downloads add no duplicate links.
          dbHelper.AddParameter("@ptypeid", ptype["id"]);
          dbHelper.AddParameter("@value", sharePropvalueId);
          dbHelper.AddParameter("@profileid", this.profielId);
          IHashObject ptypePropIds = dbHelper.SelectFirstRow("select 1 from ptype_ptypepropvalues where profileid=@profileid and ptypeid=@ptypeid and value = @value");

          if (ptypePropIds == null) {
            var hobj = new HashObject();
            hobj["id"] = DbHelper.NewCuid();
            hobj["ptypeid"] = ptype["id"];
            hobj["propid"] = i;
            hobj["profileid"] = AppUtils.GetProfileId();
            hobj["value"] = sharePropvalueId;
            dbHelper.Insert("ptype_ptypepropvalues", hobj);
          }
        }
      }
      // Slots the row had no values for are disabled on the product after all values are written.
      this.DisableProp(enabledPropIds, ptype);
    }

    /// <summary>
    /// 获取销售属性，如果有，则表示之前已经下载过这个类目下的销售属性了。
    /// </summary>
    /// <param name="pid"></param>
    /// <param name="vid"></param>
    /// <param name="ptypeid"></param>
    /// <param name="propid"></param>
    /// <returns></returns>
    private IHashObject GetTempValueId(string pid, string vid, ulong ptypeid, ulong propid) {
      // Returns the linked value id and the owning ptypeid of the value row, or null when no such
      // link exists.
      try {
        string sql = @"SELECT a.value,b.ptypeid FROM ptype_ptypepropvalues a LEFT JOIN ptype_propvalue b ON a.value=b.id AND a.profileid=b.profileid WHERE a.profileid=@profileid AND 
                                    b.propid=@propid AND b.taobao_pid=@pid AND b.taobao_vid=@vid and a.ptypeid=@ptypeid";
        dbHelper.AddParameter("@vid", vid);
        dbHelper.AddParameter("@pid", pid);
        dbHelper.AddParameter("@propid", propid);
        dbHelper.AddParameter("@ptypeid", ptypeid);
        dbHelper.AddParameter("@profileid", this.profielId);
        return dbHelper.SelectFirstRow(sql);
      }
      catch {
        throw;
      }
    }

    /// <summary>
    /// Returns the id of the profile-wide value row (ptypeid 0) for this pid and vid, used when a
    /// value has no alias.
    /// </summary>
    private ulong GetSharePropValueId(string pid, string vid) {
      try {
        string sql = @"select id from ptype_propvalue 
                where profileid=@profileid and taobao_pid=@pid and taobao_vid=@vid and ptypeid=0 limit 1";
        dbHelper.AddParameter("@vid", vid);
        dbHelper.AddParameter("@pid", pid);
        dbHelper.AddParameter("@profileid", this.profielId);
        return (ulong)dbHelper.ExecuteScalerSQL(sql);
      }
      catch { throw; }
    }

    /// <summary>
    /// 禁用未在网店商品中出现的商品属性
    /// (网店商品 没有设置销售属性 1,2,3, 本地商品存在属性值s1,s2,s3),则禁用其本地商品属性。
    /// enabledPropIds存储的键为属性id，值为网店商品对应的本地属性的属性ID列名.
    /// </summary>
    /// <param name="enabledPropIds"></param>
    /// <param name="ptype"></param>
    private void DisableProp(IHashObject enabledPropIds, IHashObject ptype) {
      // Each entry's value is a column name built only by InsertPtypeValues as prop1_enabled to
      // prop3_enabled, and that column is set to 0 on the product.
      string ptypeId = ptype.GetValue<string>("id");
      foreach (KeyValuePair<string, object> pair in enabledPropIds) {
        string propId = pair.Value.ToString();
        string sql = string.Format("update ptype set {0}=0 where id=@id and profileid=@profileid", propId);
        dbHelper.AddParameter("@id", ptypeId);
        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
        dbHelper.ExecuteNonQuerySQL(sql);
      }
    }

    /// <summary>
    /// Returns the first non-deleted product in the profile with this full name, or null.
    /// </summary>
    public IHashObject GetPtypeInfoByFullname(string fullname) {
      string sql = @"select * from ptype where profileid=@profileid and fullname = @name and deleted=0";
      dbHelper.AddParameter("@profileid", this.profielId);
      dbHelper.AddParameter("@name", fullname);
      return dbHelper.SelectFirstRow(sql);
    }

    /// <summary>
    /// Returns the first non-deleted product in the profile with this user code, or null.
    /// </summary>
    public IHashObject GetPtypeInfoByUsercode(string usercode) {
      string sql = @"select * from ptype where profileid=@profileid and usercode = @usercode and deleted=0";
      dbHelper.AddParameter("@profileid", this.profielId);
      dbHelper.AddParameter("@usercode", usercode);
      return dbHelper.SelectFirstRow(sql);
    }

    /// <summary>
    /// Gives every row the chosen class as parent, used when a non-root class was selected.
    /// </summary>
    private void SetParentPTypeInfo(IHashObjectList localPTypeList, IHashObject ptypeParam) {
      foreach (IHashObject item in localPTypeList) {
        item["parid"] = ptypeParam["id"];
        item["partypeid"] = ptypeParam["typeid"];
      }
    }
  }
}
