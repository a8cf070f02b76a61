/*
 * Static helpers for the online-shop pages: they prepare order and sale lines for display, list
 * order numbers already billed, read and clear a shop's Taobao session credentials, list and count
 * registered shops, and copy login users' Taobao accounts to a master database. Most queries are
 * scoped to the current profile through a @profileid parameter. Database methods mostly use the
 * DbHelper the caller passes; GetAllFreightBtype and GetEShopCountAuthorized open and dispose
 * their own, and GetTaobaoEShops disposes the one it receives.
 */
namespace Narnia.EShop
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using Carpa.Web.Script;
    using Narnia.Bill;
    using Narnia.Common;
    using Top;
    using global::Top.Api.Response;

    public static class EShopUtils
    {
        /// <summary>
        /// Each item is cast to Dictionary&lt;string, object&gt;, so it must be one underneath. A
        /// null, empty or 0 sellerflag gives an empty image path; another number n gives
        /// Images/flag{n}.gif, e.g. 3 gives Images/flag3.gif; non-numeric text throws.
        /// </summary>
        public static void BuildSellerFlagImages(IHashObjectList details)
        {
            foreach (IHashObject item in details)
            {
                var item2 = (Dictionary<string, object>)item;
                if (item2["sellerflag"] == null || item2["sellerflag"].ToString() == "")
                {
                    item2["sellerflagimage"] = "";
                }
                else
                {
                    int sellerFalg = int.Parse(item2["sellerflag"].ToString());
                    if (sellerFalg == 0)
                        item2["sellerflagimage"] = "";
                    else
                        item2["sellerflagimage"] = string.Format("Images/flag{0}.gif", sellerFalg);
                }
            }
        }

        /// <summary>
        /// Returns the distinct non-empty eshoporderno values of sale lines whose bill has redold
        /// 0, as keys with empty values for lookups; distinct keeps each number once for Add.
        /// </summary>
        public static HashObject GetExistsSaleBills(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var bills = dbHelper.Select(
                @"select distinct eshoporderno from dlysale a,dlyndx b where a.profileid=@profileid and a.eshoporderno is not null and a.eshoporderno<>''
                                        and a.profileid = b.profileid and a.vchcode = b.vchcode and b.redold = 0");
            var ret = new HashObject();
            foreach (HashObject item in bills)
            {
                ret.Add(AppUtils.FetchValue<string>(item, "eshoporderno"), "");
            }
            return ret;
        }

        /// <summary>
        /// Takes the current shop from the session entry currentEshopInfo, stamps its fullname on
        /// every order, and returns that session object.
        /// </summary>
        public static IHashObject WriteEShopInfo(IHashObjectList resultList)
        {
            var session = (HashObject)AppUtils.CurrentSession["currentEshopInfo"];
            foreach (HashObject order in resultList)
            {
                order["eshopname"] = session["fullname"];
            }
            return session;
        }

        /// <summary>
        /// Lists freight units that are active, not deleted, leaf (sonnum 0) and with leveal not 0,
        /// then inserts an id 0 row named "全部" at the top as an all-units choice.
        /// </summary>
        public static DataTable GetAllFreightBtype()
        {
            var sql = @"select id,fullname as name from btype where isfreight = 1 and isstop = 0 and sonnum = 0 and leveal<>0 
                        and deleted = 0 and profileid=@profileid";

            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                var btypeTable = dbHelper.ExecuteSQL(sql);
                var drall = btypeTable.NewRow();
                drall["id"] = 0;
                drall["name"] = "全部";
                btypeTable.Rows.InsertAt(drall, 0);
                return btypeTable;
            }
        }

        /// <summary>
        /// Loads a sale bill and reshapes it for display: flag images and gift text per line
        /// (pstatus 1), stock columns only when bShowStock is set, an empty freight name while
        /// sendstatus is 0, a lock image only for a non-empty true locked value, and weight divided
        /// by 1000 and rounded to 4 places, e.g. 1500 becomes 1.5.
        /// </summary>
        public static IHashObject LoadSaleBill(DbHelper dbHelper, ulong vchcode, bool bShowStock)
        {
            var helper = new SaleBillHelper(dbHelper);
            var bill = (IHashObject)helper.DoLoad(vchcode, true);
            var details = (IHashObjectList)bill["details"];
            EShopUtils.BuildSellerFlagImages(details);
            var goHelper = new GoodsSendDesktopPageHelper(dbHelper);
            foreach (HashObject item in details)
            {
                if (item.GetValue<int>("pstatus") == 1)
                    item["pstatustext"] = "赠品";
                else
                    item["pstatustext"] = "";
            }

            if (bShowStock)
                bill["details"] = goHelper.GetStockInfo(bill["ktypeid"].ToString(), (HashObjectList)details);

            if (bill.GetValue<int>("sendstatus") == 0)
                bill["freightbfullname"] = "";

            if (bill["locked"].ToString() != "" && bill.GetValue<bool>("locked"))
                bill["lockedimage"] = "Images/billlocked.gif";
            else
                bill["lockedimage"] = "";

            bill["weight"] = AppUtils.Round(bill.GetValue<decimal>("weight") / 1000, 4);

            return bill;
        }

        /// <summary>
        /// Tests run in order and the first match wins, e.g. a title containing both "颜色" and "尺码"
        /// returns "颜色"; the last two need an exact match, and an unmatched title is returned
        /// unchanged. A null title throws.
        /// </summary>
        public static string FormatPropTitle(string title)
        {
            if (title.Contains("颜色")) return "颜色";
            else if (title.Contains("套餐")) return "套餐";
            else if (title.Contains("尺码")) return "尺码";
            else if (title.Contains("身高")) return "尺码";//特殊尺码为身高
            else if (title.Contains("鞋码")) return "尺码";
            else if (title.Contains("帽围")) return "尺码";
            else if (title == "适用年龄") return "尺码";
            else if (title == "适合体重") return "尺码";
            else return title;
        }

        /// <summary>
        /// Returns the first local value of propId whose Taobao pid/vid pair is mapped under
        /// category cid in ptype_taobaovalue.
        /// </summary>
        public static IHashObject GetDefaultValue(DbHelper dbHelper, string cid, ulong propId)
        {
            var sql = @"select v.* from ptype_propvalue v 
                           join ptype_taobaovalue p on v.taobao_pid=p.taobao_pid and v.taobao_vid=p.taobao_vid
                           where v.propid=@propid and v.profileid=@profileid and p.profileid=@profileid and p.taobao_cid=@cid
                           limit 1";
            dbHelper.AddParameter("@propid", propId);
            dbHelper.AddParameter("@cid", cid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectFirstRow(sql);
        }

        /// <summary>
        /// Loads the shop's credentials and fullname, failing with a shop-deleted error when no
        /// undeleted row matches.
        /// </summary>
        public static IHashObject GetTaobaoSessionInfo(DbHelper dbHelper, ulong eshopId)
        {
            dbHelper.AddParameter("@eshopid", eshopId);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var eshopResult = dbHelper.SelectSingleRow(
                @"select shopaccount,taobao_sessionkey,appkey,appsecret,fullname from eshop 
                  where profileid=@profileid and id=@eshopid and deleted=0");
            AppUtils.CheckError(eshopResult == null, "网店已经被删除！");

            string sessionKey = eshopResult.GetValue<string>("taobao_sessionkey");
            string appKey = eshopResult.GetValue<string>("appkey");
            string appSecret = eshopResult.GetValue<string>("appsecret");
            // A shop lacking its session key counts as unauthorized; in own-app mode, so does one
            // lacking its app key or app secret.
            if (string.IsNullOrEmpty(sessionKey) || (ProductController.IsT5Own && (string.IsNullOrEmpty(appKey)
                || string.IsNullOrEmpty(appSecret))))
            {
                throw new Exception(string.Format(
                    "网店【{0}】还没有授权或授权过期，无法访问淘宝网，请管理员进行授权后再进行操作！"
                    , eshopResult["fullname"]));
            }

            return eshopResult;
        }

        /// <summary>
        /// Clears the stored key only while it still equals sessionKey, so a key stored since then
        /// is kept. The lookup throws when the stored key is already empty, so a shop with no key
        /// raises the authorization error here.
        /// </summary>
        public static void DiscardSessionKey(DbHelper dbHelper, ulong eshopId, string sessionKey)
        {
            var eshopResult = GetTaobaoSessionInfo(dbHelper, eshopId);
            string dbSessionKey = eshopResult.GetValue<string>("taobao_sessionkey");

            if (sessionKey == dbSessionKey)
                EShopUtils.UpdateSessionKey(dbHelper, eshopId, string.Empty);
        }

        /// <summary>
        /// Has no deleted filter, so it also writes a deleted shop's row; DiscardSessionKey passes
        /// an empty string to clear the key.
        /// </summary>
        public static void UpdateSessionKey(DbHelper dbHelper, ulong eshopId, string sessinKey)
        {
            dbHelper.AddParameter("@id", eshopId);
            dbHelper.AddParameter("@sessionkey", sessinKey);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());

            dbHelper.ExecuteNonQuerySQL(
                @"update eshop set taobao_sessionkey=@sessionkey 
                  where profileid=@profileid and id=@id");
        }

        //取得所有的淘宝网店
        public static IHashObjectList GetTaobaoEShops(DbHelper dbHelper)
        {
            // The using disposes the caller's dbHelper on return, so callers cannot reuse it
            // afterwards; only shoptype 0 shops count, and an empty result raises an error.
            using (var eshopHelper = dbHelper)
            {
                var sql = @"select * from eshop where profileid=@profileid and deleted=0 and shoptype=0";
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                var eshopResult = dbHelper.Select(sql);
                AppUtils.CheckError(eshopResult.Count == 0, "没有淘宝类型的网店，请先进行网店注册！");

                return eshopResult;
            }
        }

        public static IHashObjectList GetEShops(DbHelper dbHelper)
        {
            var sql = @"select * from eshop where profileid=@profileid and deleted=0";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var eshops = dbHelper.Select(sql);
            AppUtils.CheckError(eshops.Count == 0, "没有注册网店，请先注册！");
            return eshops;
        }

        /// <summary>
        /// Does nothing in own-app mode; otherwise any exception from the gateway is logged and
        /// swallowed, so registration does not fail the caller.
        /// </summary>
        public static void SendRegisterInfo(string taobaoAccount)
        {
            if (ProductController.IsT5Own) return;

            TaobaoGateway taobaoGateWay = new TaobaoGateway();
            try
            {
                taobaoGateWay.SendShopRegisterInfo(taobaoAccount, DateTime.Now, AppUtils.GetInvalidateDate(), DbHelper.NewCuid().ToString());
            }
            catch (Exception ex)
            {
                //订购错误正式环境不能影响正常使用，用下面的log监视是否有错误
                Carpa.Logging.Log.Info("==========订购错误！");
                Carpa.Logging.Log.Info(ex);
            }
        }

        /// <summary>
        /// Replaces this company's rows in company_taobaoaccount: all are deleted, then one row
        /// with a new id is inserted per undeleted login user, so a user removed locally disappears
        /// from the master copy.
        /// </summary>
        public static void SyncLoginUserToMaster(DbHelper dbHelper, DbHelper masterDbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            var accounts = dbHelper.Select(@"select taobaoAccount from loginuser where profileid=@profileid and deleted=0");
            var compId = AppUtils.GetCompanyId();
            masterDbHelper.Delete("company_taobaoaccount", "companyid", compId);
            foreach (IHashObject item in accounts)
            {
                var row = new HashObject();
                row["id"] = DbHelper.NewCuid();
                row["taobaoAccount"] = item["taobaoaccount"];
                row["companyid"] = compId;
                masterDbHelper.Insert("company_taobaoaccount", row);
            }
        }

        public static int GetEShopsCount(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.ExecuteIntSQL("select count(*) from eshop where profileid=@profileid and deleted=0");
        }

        /// <summary>
        /// Counts undeleted shops with a non-empty session key other than eshopid, e.g. a shop
        /// checked against two other authorized shops gives 2.
        /// </summary>
        public static int GetEShopCountAuthorized(string eshopid)
        {
            int count = 0;
            using (var dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@eshopid", eshopid);
                count = dbHelper.ExecuteIntSQL("select count(*) from eshop where profileid=@profileid and deleted=0 and taobao_sessionKey<>'' and id<>@eshopid");
            }
            return count;
        }
    }
}
