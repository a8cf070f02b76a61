/*
 * Serves the web shop list page for the current profile. Initialize checks view rights and fills
 * the page context with permission flags, a pager source and the window size. Web methods delete a
 * shop, forward a Taobao subscription and enforce the shop count limit. EshopListPagerSource and
 * DeleteEShop both go through EshopListPageHelper, which scopes every query to one profile id.
 * Deleting only sets the shop's deleted flag, and the list query returns only rows where that flag
 * is 0.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Carpa.Logging;
using Carpa.Web.Ajax;
using Carpa.Web.Script;
using Narnia.Home;

namespace Narnia.EShop
{
    [NeedLogin]
    public class EShopList : DbPage
    {
        public override void Initialize()
        {
            base.Initialize();
            UserLimitPower.CheckLoginUserPower(LimitName.EShopBaseInfo, LimitAction.ViewOrExecute);
            this.Context["canInsertOrCopy"] = UserLimitPower.GetLoginUserPower(LimitName.EShopBaseInfo, LimitAction.InsertOrCopy);
            this.Context["canModifyOrDelete"] = UserLimitPower.GetLoginUserPower(LimitName.EShopBaseInfo, LimitAction.ModifyOrDelete);
            this.Context["canPrint"] = UserLimitPower.GetLoginUserPower(LimitName.EShopBaseInfo, LimitAction.Print);
            this.Context["dataSource"] = new EshopListPagerSource(AppUtils.ConnectionString);
            this.Context["ist5own"] = ProductController.IsT5Own;
            string strRunParams = (string)Context.RunParams;
            // A non-empty RunParams means the page was opened by navigation. Its comma-separated
            // text must then hold width and height, or the dictionary lookup throws.
            bool isNav = !string.IsNullOrEmpty(strRunParams);
            this.Context["isNav"] = isNav;
            if (isNav)
            {
                IDictionary<string, string> runParams = AppUtils.ParseCustomParamsText(strRunParams, ',');
                this.Context["clientWidth"] = Convert.ToInt32(runParams["width"]);
                this.Context["clientHeight"] = Convert.ToInt32(runParams["height"]);
            }
            GetProductVersionInfo();
        }

        [WebMethod]
        public void DeleteEShop(string pagerId, ulong id)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.BeginTransaction();
                try
                {
                    EshopListPageHelper helper = new EshopListPageHelper(dbHelper, AppUtils.GetProfileId());
                    helper.DeleteEShop(id);
                    dbHelper.CommitTransaction();
                    // The cached pager row is removed only after the commit succeeds, so a failed
                    // delete leaves the displayed list unchanged.
                    this.DeleteRowInPagerDataSourceCache(pagerId, "id", id);
                }
                catch
                {
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        [WebMethod]
        public void Subscibe(string taobaoAccount)
        {
            EShopUtils.SendRegisterInfo(taobaoAccount);
        }

        [WebMethod]
        public void CheckEShopsCount()
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Raises the error once the count has reached the maximum; e.g. with a maximum of
                // 3, a profile already holding 3 shops cannot register another.
                AppUtils.CheckError(EShopUtils.GetEShopsCount(dbHelper) >= AppUtils.GetMaxEshopCount(),
                    string.Format("当前帐套已达到最大的网店注册数量！"));
            }
        }

        public void GetProductVersionInfo()
        {
            this.Context["vname"] = this.Session["VName"];
            this.Context["shopmaxcount"] = AppUtils.GetMaxEshopCount();
        }
    }

    [Serializable]
    public class EshopListPagerSource : DbPagerDataSource
    {
        public EshopListPagerSource(string connectionString) : base(connectionString) { }

        protected override DataTable DoQuery(DbHelper dbHelper)
        {
            // The helper is rebuilt on every query with the profile id current at that moment.
            EshopListPageHelper helper = new EshopListPageHelper(dbHelper, AppUtils.GetProfileId());
            return helper.DoQuery();
        }
    }

    public class EshopListPageHelper
    {
        DbHelper dbHelper;
        ulong profileId;

        public EshopListPageHelper(DbHelper dbHelper, ulong profileId)
        {
            this.dbHelper = dbHelper;
            this.profileId = profileId;
        }

        public DataTable DoQuery()
        {
            //获取列表数据
            string sql = @" select shop.id,shop.name,shop.fullname,shop.usercode,shop.comment,shoptype,(case shop.shoptype when 0 then '淘宝' else '其他' end) as shoptypename,
                                shopaccount, shopatypeid,a.fullname as afullname,shopktypeid,shop.appkey,shop.appsecret,k.fullname as kfullname,shopbtypeid,
                                b.fullname as bfullname,shop.namePy,b2.fullname as freightbfullname,shop.shopfreightid,
                                (case shop.shoptype when 0 then '授权' else '' end) as authrize
                               from eshop shop  
                                left join atype a on shop.shopatypeid = a.id and a.profileid=@profileid
                                left join stock k on shop.shopktypeid = k.id and k.profileid=@profileid
                                left join btype b on shop.shopbtypeid = b.id and b.profileid=@profileid
                                left join btype b2 on shop.shopfreightid = b2.id and b2.profileid=@profileid
                               where shop.deleted=0 and shop.profileid=@profileid";
            // Left joins keep shops whose account, stock or partner rows are missing, and each
            // join is limited to the same profile. Shoptype 0 is labelled Taobao and gets the
            // authorize text; other types get an empty one.
            dbHelper.AddParameter("@profileid", profileId);
            return dbHelper.ExecuteSQL(sql);
        }

        private void DeleteEShopCheck(string tableName, ulong id)
        {
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@id", id);
            // The table name is formatted into the SQL, so it must come from the fixed names in
            // DeleteEShop. Any row in that table for this shop and profile blocks the delete.
            IHashObject ie = dbHelper.SelectFirstRow(string.Format("select * from `{0}` where profileid=@profileid and eshopid=@id", tableName));
            AppUtils.CheckError(ie != null, "此记录还有相关数据,不能删除");
        }

        public void DeleteEShop(ulong id)
        {
            // All four referencing tables are checked before the flag is set, so one failing check
            // leaves the shop untouched.
            DeleteEShopCheck("dlysale", id);
            DeleteEShopCheck("dlyndx", id);
            DeleteEShopCheck("dlyndx_eshoporder_send", id);
            DeleteEShopCheck("ptype_relation", id);
            dbHelper.AddParameter("@profileid", profileId);
            dbHelper.AddParameter("@id", id);
            dbHelper.ExecuteNonQuerySQL("update eshop set deleted=1 where profileid=@profileid and id=@id");
        }
    }
}
