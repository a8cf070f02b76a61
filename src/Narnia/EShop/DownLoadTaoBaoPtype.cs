/*
 * Backs a page that lists the seller's shop products and imports the ones the user ticks into the
 * local ptype table. Initialize checks the user's permission and puts the seller's categories and
 * a DownLoadTaoBaoPtypeHelper pager into the page context. UpdateItemChecked flips the "checked"
 * flag on the pager's cached rows. DownLoadData then reads those same cached rows and imports the
 * ticked ones inside one transaction, collecting per-item failures instead of aborting. With root
 * type "00000", each shop category is first matched to, or created as, a local category, and the
 * products are re-parented under it.
 */
namespace Narnia.EShop
{
    using System;
    using System.Data;
    using System.Collections.Generic;
    using System.Web;
    using Carpa.Common;
    using Carpa.Web;
    using Carpa.Web.Ajax;
    using Carpa.Web.Script;
    using Narnia.TaoBaoApis;
    using Narnia.BaseInfo;

    /// <summary>
    /// 淘宝商品列表    
    /// </summary>
    public class DownLoadTaoBaoPtype : Page
    {

        public override void Initialize()
        {
            base.Initialize();
   
            // The page refuses to build at all without the EShopManage power, so none of the web
            // methods below are reached through a normal page load.
            if (!AppUtils.GetLoginUserPower(UserPowers.EShopManage))
                throw new Exception("您没有操作该页面的权限！");

            IEshopApi api = AppUtils.CurrentEShopApi;

            //淘宝店铺商品分类
            Context["CatList"] = api.GetSellerClass(api.VisitorNick);
            Context["eshop"] = api.VisitorNick;

            // This helper instance is the pager data source that the web methods later find again
            // through GetPagerDataSource by pager id.
            Context["ptypeList"] = new DownLoadTaoBaoPtypeHelper();
        }

        //更新商品选中状态
        [WebMethod]
        public void UpdateItemChecked(string pagerid, bool selected, string id)
        {
            // Works on the pager's cached list, so the pager must already have loaded its rows. An
            // empty id sets every row, which is how select-all and clear-all work.
            IHashObjectList tmpPtypeList = ((DownLoadTaoBaoPtypeHelper)GetPagerDataSource(pagerid)).GetDataSourece();

            foreach (HashObject record in tmpPtypeList)
            {
                if (AppUtils.FetchValue<string>(record, "id") == id)
                    record["checked"] = selected;
                //如果ID为空，则为全选或都不选操作
                if (string.IsNullOrEmpty(id))
                    record["checked"] = selected;
            }
        }
        //下载选中商品
        [WebMethod]
        public IHashObjectList DownLoadData(string pagerId, IHashObject ptypeParam)
        {
            //店铺验证摘机是否已在系统中注册
            checkVisitorNick();

            // Collects one entry per product or category that failed to insert; an empty list
            // returned means everything was imported.
            IHashObjectList errorlist = new HashObjectList();

            //从缓存查选中的Ptype数据
            IHashObjectList tablelist = ((DownLoadTaoBaoPtypeHelper)GetPagerDataSource(pagerId)).GetDataSourece();
            //生成类ID临时表
            DataTable ptable = new DataTable();
            // Acts as a set of distinct shop category ids among the ticked products, later used to
            // map each category to a local one.
            ptable.Columns.Add("cid", typeof(UInt64));
            //选择下载ptype的数量
            int count=0;
            foreach (IHashObject obj in tablelist)
            {
                HashObject proptype=(HashObject)obj;
                //选中下载的商品
                if ((bool)proptype["checked"])
                {
                    count++;
                    // The filter expression embeds the cid text directly, so it relies on cid
                    // being numeric. For example, two ticked products with cid 123 add only one
                    // row.
                    DataRow[] rowArray= ptable.Select("cid="+proptype["cid"].ToString());
                    if (rowArray.Length == 0)
                    {//ptable中没有，生成类ID
                        DataRow dr = ptable.NewRow();
                        dr["cid"] = proptype["cid"];
                        ptable.Rows.Add(dr);
                    }
                }
                
            }

            // Stops before any database work when nothing is ticked.
            if (count == 0)
                throw new Exception("请先选择需要下载的商品");


            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                HashObject proptype;
                // Every insert below shares this transaction. Per-item errors are caught and
                // reported, and the work still commits; any other exception rolls everything back.
                dbHelper.BeginTransaction();
                try
                {
                    //判断下载的级别
                    if (ptypeParam["typeid"].ToString() == "00000")
                    {
                        // Root-level import: maps each shop category id (id) to a local category
                        // (newid, typeid), reusing an existing ptype of the same full name or
                        // creating one under the chosen parent.
                        IHashObjectList tmpTable = new HashObjectList();
                        //当类别为根级别的时候，按照类别分类下载

                        IEshopApi api = AppUtils.CurrentEShopApi;
                        //淘宝店铺商品分类
                        IHashObjectList catlist = api.GetSellerClass(api.VisitorNick);
                               
                        //循环找到下载类别在根下创建的类别
                        foreach(DataRow dr1 in ptable.Rows)
                        {
                            // Scans the seller's category list for the entry whose cid matches
                            // this distinct category id.
                            foreach(IHashObject hash in catlist)
                            {
                                //查找系统中是否存在该类别
                                if(hash["cid"].ToString().Equals(dr1["cid"].ToString()))
                                {
                                    HashObject cattype=new HashObject();
                                    dbHelper.AddParameter("@name", hash["name"]);
                                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                                    // Looks up a live local ptype whose full name equals the shop
                                    // category name, within the current profile.
                                    IHashObject tmpPtype = dbHelper.SelectFirstRow("select * from ptype where fullname = @name and profileid=@profileid and deleted=0 ");
                                    if (null != tmpPtype)
                                    {//系统中存在，找到该类别ID，newID，类别代码
                                        cattype["id"] = dr1["cid"];
                                        cattype["newid"] = tmpPtype["id"];
                                        cattype["typeid"] = tmpPtype["typeid"];
                                        tmpTable.Add(cattype);
                                        // An existing local category wins, and the scan stops for
                                        // this cid, so no new category is created.
                                        break;
                                    }
                                    //系统中不存在该类别，需新建相应类别产品
                                    proptype = new HashObject();
                                    proptype["name"] = hash["name"];
                                    proptype["outer_id"] = "";
                                    proptype["id"] = dr1["cid"];

                                    HashObject  newptype= new HashObject();
                                   
                                    // A failed category insert is reported in errorlist and
                                    // produces no mapping, so its products keep their shop cid and
                                    // parent to ptypeParam below.
                                    try
                                    {
                                        InsertPtype(proptype, ptypeParam, dbHelper, ref  newptype);
                                    }
                                    catch (Exception error)
                                    {
                                        // Error texts are rewritten into friendlier messages; the
                                        // same three substitutions are repeated for product
                                        // failures further down.
                                        newptype["msg"] = error.Message.Replace("商品全名不能重复", "商品名称已存在");
                                        newptype["msg"] = ((string)newptype["msg"]).Replace("商品编码不能重复", "商品编码已存在");
                                        newptype["msg"] = ((string)newptype["msg"]).Replace("Data too long for column 'Name' at row 1", "商品名称太长");
                                        errorlist.Add(newptype);
                                        continue;
                                    }
                                    // After a successful insert, newptype carries the id and
                                    // typeid that InsertPType filled in, and these become the
                                    // mapping target.
                                    cattype["id"] = dr1["cid"];
                                    cattype["newid"] = newptype["id"];
                                    cattype["typeid"] = newptype["typeid"];
                                    tmpTable.Add(cattype);
                                }
                            }
                        }

                        // Rewrites each ticked product of a mapped category in place: cid becomes
                        // the local category id and partypeid its typeid. These changes stay in
                        // the pager's cached list.
                        foreach (IHashObject astype in tmpTable)
                        {
                            foreach (IHashObject obj in tablelist)
                            {
                                proptype=(HashObject)obj;
                                if (proptype.ContainsKey("checked") && (bool)proptype["checked"])
                                {
                                    // Both sides are compared as strings, since the shop cid and
                                    // the DataTable UInt64 value have different types.
                                    if (proptype["cid"].ToString().Equals(((IDictionary<string, object>)astype)["id"].ToString()))
                                    {
                                        ((IDictionary<string, object>)proptype)["cid"] = ((IDictionary<string, object>)astype)["newid"];
                                        ((IDictionary<string, object>)proptype)["partypeid"] = ((IDictionary<string, object>)astype)["typeid"];
                                    }
                                }
                            }
                        }
                    }

                    HashObject ptype;

                    //逐条下载选中商品信息
                    foreach (IHashObject obj in tablelist)
                    {
                        proptype=(HashObject)obj;
                        // Only ticked products are inserted, one at a time. A failure records that
                        // product's partly filled ptype, plus msg, in errorlist and moves on to
                        // the next one.
                        if (proptype.ContainsKey("checked") && (bool)proptype["checked"])
                        {
                            ptype = new HashObject();
                            try
                            {
                                InsertPtype(proptype, ptypeParam, dbHelper,ref ptype);
                            }
                            catch (Exception error)
                            {
                                
                                ptype["msg"] = error.Message.Replace("商品全名不能重复", "商品名称已存在");
                                ptype["msg"] = ((string)ptype["msg"]).Replace("商品编码不能重复", "商品编码已存在");
                                ptype["msg"] = ((string)ptype["msg"]).Replace("Data too long for column 'Name' at row 1", "商品名称太长");
                                errorlist.Add(ptype);
                            }
                          
                        }

                        
                    } 
                  
                    // Commits even when errorlist is non-empty, so the successful inserts are kept
                    // while the failed ones are only reported.
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    // Any exception not caught per item undoes all inserts, including categories
                    // created above, and is passed on to the caller.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
            
            return errorlist;
          
        }
        /// <summary>
        ///  插入商品数据
        /// </summary>
        private void InsertPtype(IHashObject obj,IHashObject  ptypeParam, DbHelper dbHelper,ref HashObject ptype)
        {
            // Fills ptype in place. The caller keeps this reference, so on failure it still sees
            // the fields set before the exception.
            ptype["fullname"] = (string)obj["name"];
            ptype["usercode"] = (string)obj["outer_id"];
            ptype["unit1"] = "";
            ptype["standard"] = "";
            ptype["type"] = "";
            ptype["area"] = "";
            ptype["supplyinfo"] = "";
            ptype["comment"] = "";
            ptype["preprice"] = 0;
            ptype["name"] = (string)obj["name"];
            // The pinyin code is capped at 30 characters. For example, a 35-character code keeps
            // its first 30.
            if (StringUtils.GetPinyinCode((string)obj["name"]).Length > 30)
                ptype["namepy"] = StringUtils.GetPinyinCode((string)obj["name"]).Substring(0, 30);
            else
                ptype["namepy"] = StringUtils.GetPinyinCode((string)obj["name"]);
            PTypeEditHelper helper = new PTypeEditHelper(dbHelper);
            // Products re-parented by the category mapping pass their own partypeid and the local
            // cid. All others go under the page's chosen parent from ptypeParam.
            if (obj.ContainsKey("partypeid"))
                helper.InsertPType(ptype, obj["partypeid"].ToString(), Convert.ToUInt64(obj["cid"]), obj["partypeid"].ToString());
            else
                helper.InsertPType(ptype, ptypeParam["typeid"].ToString(), Convert.ToUInt64( ptypeParam["id"]), (string)ptypeParam["typeid"]);
        }
        /// <summary>
        /// 店铺验证摘机是否已在系统中注册
        /// </summary>
        private void checkVisitorNick()
        {
            // Uses its own connection, outside the import transaction, and runs before any insert.
            IEshopApi api = AppUtils.CurrentEShopApi;
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@account", api.VisitorNick);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                // The shop must already be registered under the current profile with the API's
                // visitor nick as account; otherwise the import is refused.
                IHashObject rst = dbHelper.SelectFirstRow("select * from eshop where shopAccount=@account and profileid=@profileid");
                if (rst == null)
                    throw new Exception("找不到网店数据，请先注册网店。");
            }
        }
    }
}
