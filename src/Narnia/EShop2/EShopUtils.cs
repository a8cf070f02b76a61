/*
 * Shared shop helpers: building Taobao API gateways from a shop's stored credentials, reading and
 * clearing its session key, listing shops and freight units, and small formatting and
 * error-matching routines. Queries filter by profile id, taken from AppUtils.GetProfileId unless a
 * caller passes one. The gateway builders and DiscardSessionKey all go through
 * GetTaobaoSessionInfo, so a deleted or unauthorized shop fails before anything else runs.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using Carpa.Web.Script;

namespace Narnia.EShop2
{
    public static class EShopUtils
    {
        public static TaobaoGateway CreateTaobaoGateway(DbHelper dbHelper, ulong eshopId)
        {
            IHashObject eshopInfo = GetTaobaoSessionInfo(dbHelper, eshopId);
            return BuildGateway(eshopInfo);
        }

        public static TaobaoGateway CreateTaobaoGateway(DbHelper dbHelper, ulong eshopId, ulong profileid)
        {
            IHashObject eshopInfo = GetTaobaoSessionInfo(dbHelper, eshopId, profileid);
            return BuildGateway(eshopInfo);
        }

        /// <summary>
        /// App key and secret come from the shop row when IsT5Own is set and from application
        /// settings otherwise. The account and session key always come from the shop row.
        /// </summary>
        private static TaobaoGateway BuildGateway(IHashObject eshopInfo)
        {
            TaobaoGateway gateway = new TaobaoGateway();
            if (ProductController.IsT5Own)
            {
                gateway.taobaoAppKey = eshopInfo.GetValue<string>("appkey");
                gateway.taobaoAppSecret = eshopInfo.GetValue<string>("appsecret");
            }
            else
            {
                gateway.taobaoAppKey = ConfigurationManager.AppSettings["taobaoAppkey"];
                gateway.taobaoAppSecret = ConfigurationManager.AppSettings["taobaoAppSecret"];
            }
            gateway.TaobaoAccount = eshopInfo.GetValue<string>("shopaccount");
            gateway.TaobaoSessionKey = eshopInfo.GetValue<string>("taobao_sessionkey");
            return gateway;
        }

        public static void BuildSellerFlagImages(IHashObjectList details)
        {
            foreach (IHashObject detail in details)
            {
                Dictionary<string, object> item = (Dictionary<string, object>)detail;
                // A missing, empty or zero flag gives an empty image path, and "3" gives
                // "Images/flag3.gif". A non-numeric value makes int.Parse throw.
                if (item["sellerflag"] == null || item["sellerflag"].ToString() == "")
                {
                    item["sellerflagimage"] = "";
                }
                else
                {
                    int flag = int.Parse(item["sellerflag"].ToString());
                    if (flag == 0)
                        item["sellerflagimage"] = "";
                    else
                        item["sellerflagimage"] = string.Format("Images/flag{0}.gif", flag);
                }
            }
        }

        public static HashObject GetExistsSaleBills(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Only order numbers on sale bills whose index row has redold 0 are collected, and
            // distinct keeps each number once, so every Add below gets a new key.
            IHashObjectList list = dbHelper.Select(@"select distinct eshoporderno from dlysale a,dlyndx b where a.profileid=@profileid and a.eshoporderno is not null and a.eshoporderno<>''
                                        and a.profileid = b.profileid and a.vchcode = b.vchcode and b.redold = 0");
            HashObject result = new HashObject();
            foreach (HashObject row in list)
            {
                // Each order number becomes a key with an empty value, so callers test membership
                // by key.
                result.Add(AppUtils.FetchValue<string>(row, "eshoporderno"), "");
            }
            return result;
        }

        public static IHashObject WriteEShopInfo(IHashObjectList resultList)
        {
            // Reads the shop stored in the session, stamps its fullname as eshopname on each row
            // and returns that shop.
            HashObject eshopInfo = (HashObject)AppUtils.CurrentSession["currentEshopInfo"];
            foreach (HashObject row in resultList)
            {
                row["eshopname"] = eshopInfo["fullname"];
            }
            return eshopInfo;
        }

        public static DataTable GetAllFreightBtype()
        {
            // Lists leaf freight units (sonnum 0) that are neither stopped nor deleted, then puts
            // the id 0 "全部" row first.
            string sql = @"select id,fullname as name from btype where isfreight = 1 and isstop = 0 and sonnum = 0 and leveal<>0 
                        and deleted = 0 and profileid=@profileid";
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                DataTable tbl = dbHelper.ExecuteSQL(sql);
                DataRow allRow = tbl.NewRow();
                allRow["id"] = 0;
                allRow["name"] = "全部";
                tbl.Rows.InsertAt(allRow, 0);
                return tbl;
            }
        }

        public static string FormatPropTitle(string title)
        {
            // Tests run in order and the first match wins. "颜色分类" gives "颜色", and a title
            // containing both 颜色 and 尺码 also gives "颜色". The last two tests need an exact match,
            // and any other title is returned unchanged.
            if (title.Contains("颜色"))
                return "颜色";
            else if (title.Contains("套餐"))
                return "套餐";
            else if (title.Contains("尺码"))
                return "尺码";
            else if (title.Contains("身高"))
                return "尺码";
            else if (title.Contains("鞋码"))
                return "尺码";
            else if (title.Contains("帽围"))
                return "尺码";
            else if (title == "适用年龄")
                return "尺码";
            else if (title == "适合体重")
                return "尺码";
            else
                return title;
        }

        public static IHashObject GetDefaultValue(DbHelper dbHelper, string cid, ulong propId)
        {
            // Joins on both the Taobao property and value ids within the category and keeps at
            // most one row.
            string sql = @"select v.* from ptype_propvalue v 
                           join ptype_taobaovalue p on v.taobao_pid=p.taobao_pid and v.taobao_vid=p.taobao_vid
                           where v.propid=@propid and v.profileid=@profileid and p.profileid=@profileid and p.taobao_cid=@cid
                           limit 1";
            dbHelper.AddParameter("@propid", propId);
            dbHelper.AddParameter("@cid", cid);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            return dbHelper.SelectFirstRow(sql);
        }

        public static IHashObject GetTaobaoSessionInfo(DbHelper dbHelper, ulong eshopId)
        {
            return GetTaobaoSessionInfo(dbHelper, eshopId, AppUtils.GetProfileId());
        }

        public static IHashObject GetTaobaoSessionInfo(DbHelper dbHelper, ulong eshopId, ulong profileid)
        {
            dbHelper.AddParameter("@eshopid", eshopId);
            dbHelper.AddParameter("@profileid", profileid);
            // The deleted=0 condition makes a deleted shop return no row, which is reported as an
            // error.
            IHashObject eshopInfo = dbHelper.SelectSingleRow(@"select shopaccount,taobao_sessionkey,fullname,appkey,appsecret from eshop 
                  where profileid=@profileid and id=@eshopid and deleted=0");
            AppUtils.CheckError(eshopInfo == null, "网店已经被删除！");

            string sessionKey = eshopInfo.GetValue<string>("taobao_sessionkey");
            string appKey = eshopInfo.GetValue<string>("appkey");
            string appSecret = eshopInfo.GetValue<string>("appsecret");
            // An empty session key always fails. Under IsT5Own, an empty app key or secret also
            // fails because BuildGateway would use them.
            if (string.IsNullOrEmpty(sessionKey) || (ProductController.IsT5Own && (string.IsNullOrEmpty(appKey) || string.IsNullOrEmpty(appSecret))))
            {
                throw new Exception(string.Format("网店【{0}】还没有授权或授权过期，无法访问淘宝网，请进行授权后再进行操作！", eshopInfo["fullname"]));
            }
            return eshopInfo;
        }

        public static void DiscardSessionKey(DbHelper dbHelper, ulong eshopId, string sessionKey)
        {
            IHashObject eshopInfo = GetTaobaoSessionInfo(dbHelper, eshopId);
            string currentSessionKey = eshopInfo.GetValue<string>("taobao_sessionkey");
            // Clears only when the stored key still equals the one given, so a newer key saved
            // meanwhile is kept. If the stored key is already empty, GetTaobaoSessionInfo throws
            // first.
            if (sessionKey == currentSessionKey)
                UpdateSessionKey(dbHelper, eshopId, string.Empty);
        }

        public static void UpdateSessionKey(DbHelper dbHelper, ulong eshopId, string sessinKey)
        {
            dbHelper.AddParameter("@id", eshopId);
            dbHelper.AddParameter("@sessionkey", sessinKey);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.ExecuteNonQuerySQL(@"update eshop set taobao_sessionkey=@sessionkey 
                  where profileid=@profileid and id=@id");
        }

        public static IHashObjectList GetTaobaoEShops(DbHelper dbHelper)
        {
            // shoptype 0 rows are the ones the error message calls the Taobao type.
            string sql = "select * from eshop where profileid=@profileid and deleted=0 and shoptype=0";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);
            AppUtils.CheckError(list.Count == 0, "没有淘宝类型的网店，请先进行网店注册！");
            return list;
        }

        public static IHashObjectList GetEShops(DbHelper dbHelper)
        {
            string sql = "select * from eshop where profileid=@profileid and deleted=0";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);
            AppUtils.CheckError(list.Count == 0, "没有注册网店，请先注册！");
            return list;
        }

        public static IHashObjectList GetEShopsAndAll(DbHelper dbHelper)
        {
            string sql = "select * from eshop where profileid=@profileid and deleted=0";
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList list = dbHelper.Select(sql);
            // The empty check runs before the pseudo row is inserted, so "全部" cannot hide a
            // profile with no shops.
            AppUtils.CheckError(list.Count == 0, "没有注册网店，请先注册！");

            IHashObject all = new HashObject();
            all["id"] = 0;
            all["fullname"] = "全部";
            list.Insert(0, all);
            return list;
        }

        public static void SyncLoginUserToMaster(DbHelper dbHelper, DbHelper masterDbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObjectList users = dbHelper.Select("select taobaoAccount from loginuser where profileid=@profileid and deleted=0");
            ulong companyId = AppUtils.GetCompanyId();
            // Replaces the company's master rows wholesale: all are deleted, then one row with a
            // fresh id is inserted for each login user that is not deleted.
            masterDbHelper.Delete("company_taobaoaccount", "companyid", companyId);
            foreach (IHashObject user in users)
            {
                IHashObject account = new HashObject();
                account["id"] = DbHelper.NewCuid();
                account["taobaoAccount"] = user["taobaoaccount"];
                account["companyid"] = companyId;
                masterDbHelper.Insert("company_taobaoaccount", account);
            }
        }

        public static bool IsTaobaoApiRetryError(Exception ex)
        {
            // Substring matches on the message; any of the five phrases marks the error as worth
            // retrying.
            if (ex.Message.Contains("系统错误，请稍后再试"))
                return true;
            else if (ex.Message.Contains("无法连接到远程服务器"))
                return true;
            else if (ex.Message.Contains("无法解析"))
                return true;
            else if (ex.Message.Contains("错误的网关"))
                return true;
            else if (ex.Message.Contains("Remote service error"))
                return true;
            else
                return false;
        }
    }
}
