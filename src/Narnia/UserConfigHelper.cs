/*
 * Reads and writes per-profile user settings held in two tables: syscon rows keyed by an order
 * number with an integer stats flag, and sysdata rows of name/value strings. LoadUserConfigs
 * merges both into one dictionary for the client, filling absent syscon rows with defaults through
 * CreateBillConfig. SaveUserConfigs takes such a dictionary back, regroups the flattened flags
 * into a list and, in one transaction, routes editBillConfig and that list to SaveBillConfigs and
 * every other key to SaveSystem. Every query is scoped by AppUtils.GetProfileId, and each
 * statement adds its parameters again before it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;
using System.Data;

namespace Narnia
{
    public class UserConfigHelper
    {
        /// <summary>
        /// Reads one flag for the current profile: the enum value is the syscon order. No row means
        /// the flag's default decides, so for example ReadRecentPriceWhenBuy reads true until a row
        /// is saved.
        /// </summary>
        public static bool GetUserConfig(DbHelper dbHelper, UserConfigTypes billConfigType)
        {
            ulong profileid = AppUtils.GetProfileId();
            int order = (int) billConfigType;
            dbHelper.AddParameter("@order", (int) billConfigType);
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            IHashObject order_cs = dbHelper.SelectFirstRow("select stats from syscon where profileid=@profileid and `order`=@order");
            if (order_cs == null) return GetUserConfigDefaultValue(billConfigType) == 1;
            // Unboxes stats as int, so the column must come back as a boxed int; only the value 1
            // counts as true.
            return (int) order_cs["stats"] == 1;
        }

        /// <summary>
        /// Builds the dictionary the settings page loads: sysdata pairs as strings, a guaranteed
        /// balanceMode, the editBillConfig list, and nine booleans flattened from the type-3 group.
        /// </summary>
        public static IDictionary<string, object> LoadUserConfigs()
        {
            IDictionary<string, object> configs = new Dictionary<string, object>();
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                DataRowCollection rows = dbHelper.ExecuteSQL("select * from sysdata where profileid=@profileid").Rows;
                foreach (DataRow row in rows)
                {
                    // Dictionary.Add throws if two sysdata rows share a subname for this profile.
                    configs.Add(row["subname"].ToString(), row["subvalue"].ToString());
                }
                // A stored balanceMode wins. Without one it is 0 when the product supports
                // BanlanceByBill and 1 otherwise, stored as an int rather than a string.
                if (!configs.ContainsKey("balanceMode"))
                {
                    if (ProductController.SupportOp(ProductOp.BanlanceByBill))
                        configs["balanceMode"] = 0; else configs["balanceMode"] = 1;               
                }
                // One read serves both groups; CreateBillConfig filters this table per order.
                DataTable data = ReadBillConfigsFromDb(dbHelper);
                configs.Add("editBillConfig", GetBillConfigs(1, data));
                // The indexes 0 to 8 below rely on GetBillConfigs(3, ...) adding exactly nine
                // entries in this sequence: allowNegative is AllowNegativeStock, and
                // batchAlarmConfig is BatchAlarmConfig. Reordering either side shifts every key.
                IHashObjectList others = GetBillConfigs(3, data);
                configs.Add("allowNegative", others[0].GetValue<bool>("stats"));
                configs.Add("showStockAlarm", others[1].GetValue<bool>("stats"));
                configs.Add("packageWeight", others[2].GetValue<bool>("stats"));
                configs.Add("verfiySendQty", others[3].GetValue<bool>("stats"));
                configs.Add("deListing", others[4].GetValue<bool>("stats"));
                configs.Add("simplifyProcess", others[5].GetValue<bool>("stats"));
                configs.Add("useOuterId", others[6].GetValue<bool>("stats"));
                configs.Add("autoBalance", others[7].GetValue<bool>("stats"));
                configs.Add("batchAlarmConfig", others[8].GetValue<bool>("stats"));         
            }
            return configs;
        }

        /// <summary>
        /// Takes the dictionary shape LoadUserConfigs produces and mutates it: the nine flag keys
        /// are removed and replaced by otherConfig. Missing any of those nine keys throws
        /// KeyNotFoundException before anything is written.
        /// </summary>
        public static void SaveUserConfigs(Dictionary<string, object> configurations)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                // Turning verfiySendQty off is refused while any order of this profile has
                // sendStatus 5 or 15. This check runs outside the transaction, and it runs even
                // when the flag was already off.
                if (!Convert.ToBoolean(configurations["verfiySendQty"]))
                {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    int count = dbHelper.ExecuteIntSQL("select count(*) from dlyndx_eshoporder_send where profileid=@profileid and ( sendStatus=5 or sendStatus=15)");
                    if (count>0)
                        throw new Exception("有订单处于发货验货状态,不能取消发货验货!");
                }
                dbHelper.BeginTransaction();
                try
                {
                    // Runs inside the transaction, so a refusal there rolls back with nothing
                    // written.
                    AppUtils.CheckProfileCanModify(dbHelper);
                    // Rebuilds the type-3 group as a list of order/stats items that
                    // SaveBillConfigs can consume the same way as editBillConfig.
                    HashObjectList otherconfig = new HashObjectList();
                    otherconfig.Add(new string[] { "order", "stats" }, UserConfigTypes.AllowNegativeStock, configurations["allowNegative"]);
                    otherconfig.Add(new string[] { "order", "stats" }, UserConfigTypes.ShowStockAlarmRecvPayStateWhenStartup, configurations["showStockAlarm"]);
                    otherconfig.Add(new string[] { "order", "stats" }, UserConfigTypes.PackageWeight, configurations["packageWeight"]);
                    otherconfig.Add(new string[] { "order", "stats" }, UserConfigTypes.VerfiySendQty, configurations["verfiySendQty"]);
                    otherconfig.Add(new string[] { "order", "stats" }, UserConfigTypes.DeListing, configurations["deListing"]);
                    otherconfig.Add(new string[] { "order", "stats" }, UserConfigTypes.SimplifyProcess, configurations["simplifyProcess"]);
                    otherconfig.Add(new string[] { "order", "stats" }, UserConfigTypes.UseOuterId, configurations["useOuterId"]);
                    otherconfig.Add(new string[] { "order", "stats" }, UserConfigTypes.autoBalance, configurations["autoBalance"]);
                    otherconfig.Add(new string[] { "order", "stats" }, UserConfigTypes.BatchAlarmConfig, configurations["batchAlarmConfig"]);                   
                    configurations.Remove("allowNegative");
                    configurations.Remove("showStockAlarm");
                    configurations.Remove("packageWeight");
                    configurations.Remove("verfiySendQty");
                    configurations.Remove("deListing");
                    configurations.Remove("simplifyProcess");
                    configurations.Remove("useOuterId");
                    configurations.Remove("autoBalance");
                    configurations.Remove("batchAlarmConfig");
                    // The removals happen before the loop, because changing the dictionary during
                    // foreach would throw. Add also throws if the caller already sent an
                    // otherConfig key.
                    configurations.Add("otherConfig", otherconfig);
                    foreach (KeyValuePair<string, object> pair in configurations)
                    {
                        if (pair.Key == "editBillConfig")
                        {
                            SaveBillConfigs(dbHelper, pair.Value as System.Collections.IEnumerable, 1);
                        }
                        else if (pair.Key == "otherConfig")
                        {
                            SaveBillConfigs(dbHelper, pair.Value as System.Collections.IEnumerable, 3);

                        }
                        else
                        {
                            // Any other key, balanceMode included, becomes a sysdata name/value
                            // row.
                            SaveSystem(dbHelper, pair);
                        }
                    }
                    dbHelper.CommitTransaction();
                }
                catch
                {
                    // Undoes every row written so far for this save, then rethrows the original
                    // exception to the caller.
                    dbHelper.RollbackTransaction();
                    throw;
                }
            }
        }

        /// <summary>
        /// Saves one sysdata pair on its own connection, outside any transaction.
        /// </summary>
        public static void SaveSystemParam(KeyValuePair<string, object> pair)
        {
            using (DbHelper dbHelper = AppUtils.CreateDbHelper())
            {
                try
                {
                    SaveSystem(dbHelper, pair);
                }
                catch
                {
                    throw;
                }
            }
        }
        /// <summary>
        /// Maps an order number to the display name stored in syscon.name and shown in the lists.
        /// MustInputEType gets a shorter text when the product lacks EShopOp. An order with no case
        /// here throws, so a new UserConfigTypes member needs a case before it can be listed or
        /// inserted.
        /// </summary>
        private static string GetUserConfigName(int type)
        {
            switch ((UserConfigTypes)type)
            {
                case UserConfigTypes.ReadRecentPriceWhenBuy:
                    return "进货(退货)的单价从商品库中读最近进价";
                case UserConfigTypes.ReadPrePriceWhenSale:
                    return "销售(退货)的单价从商品库中读预设售价";
                case UserConfigTypes.AutoModifyPrePricceWhenSale:
                    return "销售单价自动修改商品的预设售价";
                case UserConfigTypes.MustInputEType:
                    string mustInputEType = "录入业务时必须录入经手人（或配货员、验货员等）";
                    if(!ProductController.SupportOp(ProductOp.EShopOp))
                    {
                        mustInputEType = "录入业务时必须录入经手人";
                    }
                    return mustInputEType;
                case UserConfigTypes.CustomerPriceTrack:
                    return "客户价格跟踪";
                case UserConfigTypes.AllowNegativeStock:
                    return "允许负库存";
                case UserConfigTypes.AutoCreateSummary:
                    return "自动生成摘要";
                case UserConfigTypes.ShowStockAlarmRecvPayStateWhenStartup:
                    return "启动时显示库存报警";
                case UserConfigTypes.BatchAlarmConfig:
                    return "启动批量库存报警设置";          
                case UserConfigTypes.BuyDiscountEnabled:
                    return "启用进货折扣功能";
                case UserConfigTypes.SaleDiscountEnabled:
                    return "启用销售折扣功能";
                case UserConfigTypes.CustomerDiscountTrack:
                    return "客户折扣跟踪";
                case UserConfigTypes.BuyTaxEnabled:
                    return "启用进货税率支持";
                case UserConfigTypes.SaleTaxEnabled:
                    return "启用销售税率支持";
                case UserConfigTypes.PackageWeight:
                    return "启用打包称重";
                case UserConfigTypes.VerfiySendQty:
                    return "启用发货验货";
                case UserConfigTypes.DeListing:
                    return "网店发货后商品为0时自动下架";
                case UserConfigTypes.SimplifyProcess:
                    return "流程简化与否";
                case UserConfigTypes.UseOuterId:
                    return "下载时将商家编码作为本地商品编号管理";                    
                case UserConfigTypes.autoBalance:
                    return "启用自动结存";
                case UserConfigTypes.MustSaveDataBeforePrintBill:
                    return "打印单据之前必须保存数据";
                default:
                    throw new Exception("无法识别的配置类型！");
            }
        }
        /// <summary>
        /// Defaults used when a profile has no syscon row. Eight types default to 1; autoBalance
        /// and every other type default to 0.
        /// </summary>
        private static int GetUserConfigDefaultValue(UserConfigTypes type)
        {
            if (type == UserConfigTypes.ReadRecentPriceWhenBuy) return 1;
            else if (type == UserConfigTypes.ReadPrePriceWhenSale) return 1;
            else if (type == UserConfigTypes.AutoCreateSummary) return 1;
            else if (type == UserConfigTypes.CustomerPriceTrack) return 1;
            else if (type == UserConfigTypes.CustomerDiscountTrack) return 1;
            else if (type == UserConfigTypes.PackageWeight) return 1;
            else if (type == UserConfigTypes.VerfiySendQty) return 1;
            else if (type == UserConfigTypes.SimplifyProcess) return 1;
            else if (type == UserConfigTypes.autoBalance) return 0;
            else return 0;
        }
        /// <summary>
        /// Group 1 holds the bill-entry settings: 10 entries, or 12 when SystemUserConfigTax adds
        /// the two tax flags after MustSaveDataBeforePrintBill. Group 3 holds the nine flags that
        /// LoadUserConfigs reads by position. Any other configType yields an empty list.
        /// </summary>
        private static IHashObjectList GetBillConfigs(int configType, DataTable dataList)
        {
            IHashObjectList ret = new HashObjectList();
            switch (configType)
            {
                case 1:
                    ret.Add(CreateBillConfig(UserConfigTypes.ReadRecentPriceWhenBuy, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.ReadPrePriceWhenSale, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.AutoModifyPrePricceWhenSale, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.MustInputEType, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.AutoCreateSummary, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.BuyDiscountEnabled, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.SaleDiscountEnabled, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.MustSaveDataBeforePrintBill, dataList));
                    if (ProductController.SupportOp(ProductOp.SystemUserConfigTax))
                    {
                        ret.Add(CreateBillConfig(UserConfigTypes.BuyTaxEnabled, dataList));
                        ret.Add(CreateBillConfig(UserConfigTypes.SaleTaxEnabled, dataList));
                    }
                    ret.Add(CreateBillConfig(UserConfigTypes.CustomerPriceTrack, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.CustomerDiscountTrack, dataList));
                    break;
                case 3:
                    ret.Add(CreateBillConfig(UserConfigTypes.AllowNegativeStock, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.ShowStockAlarmRecvPayStateWhenStartup, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.PackageWeight, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.VerfiySendQty, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.DeListing, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.SimplifyProcess, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.UseOuterId, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.autoBalance, dataList));
                    ret.Add(CreateBillConfig(UserConfigTypes.BatchAlarmConfig, dataList));
                    break;
            }
            return ret;

        }
        /// <summary>
        /// Produces one {order, name, stats} item. For example, PackageWeight with no matching row
        /// gets stats 1 from the defaults; with one row it gets that row's stats unchanged; with
        /// two rows it throws.
        /// </summary>
        private static IHashObject CreateBillConfig(UserConfigTypes type, DataTable dataList)
        {
            IHashObject config = new HashObject();
            config["order"] = (int)type;
            config["name"] = GetUserConfigName((int)type);
            // A DataTable filter expression over the order column read by ReadBillConfigsFromDb.
            DataRow[] rows = dataList.Select(string.Format("order={0}", (int)type));
            if (rows.Length == 0)
                config["stats"] = GetUserConfigDefaultValue(type);
            else
            {
                if (rows.Length > 1)
                    throw new Exception("配置数据重复！");
                config["stats"] = rows[0]["stats"];
            }
            return config;
        }
        private static DataTable ReadBillConfigsFromDb(DbHelper dbHelper)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            // Returns every syscon row of the profile, sorted by order; number holds the group (1
            // or 3) written on insert.
            return dbHelper.ExecuteSQL("select `order`,name,stats,`number` from syscon where  profileid=@profileid order by `order`");
        }
        /// <summary>
        /// Upserts one sysdata row keyed by subname and profile. Values are compared as strings, so
        /// a stored "1" and an incoming int 1 match and no update runs; a changed value triggers a
        /// single update.
        /// </summary>
        private static void SaveSystem(DbHelper dbHelper, KeyValuePair<string, object> pair)
        {
            dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
            dbHelper.AddParameter("@subname", pair.Key);
            object storedValue = dbHelper.ExecuteScalerSQL("select subvalue from sysdata where subname=@subname and profileid=@profileid");
            if (storedValue == null)// insert new Record
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@subname", pair.Key);
                dbHelper.AddParameter("@subvalue", pair.Value);
                dbHelper.ExecuteNonQuerySQL("insert into sysdata (subname, subvalue, profileid) " +
                    " values(@subname, @subvalue, @profileid)");

            }
            else if (storedValue.ToString() != pair.Value.ToString())
            {
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@subname", pair.Key);
                dbHelper.AddParameter("@subvalue", pair.Value);
                dbHelper.ExecuteNonQuerySQL("update sysdata set subvalue=@subvalue where subname=@subname and profileid=@profileid");
            }
        }
        /// <summary>
        /// Upserts each item's stats into syscon for the given group. Each item must cast to
        /// IDictionary&lt;string, object&gt;, and order must unbox as int. stats goes through
        /// Convert.ToInt32, so true becomes 1, false becomes 0, and "1" becomes 1.
        /// </summary>
        private static void SaveBillConfigs(DbHelper dbHelper, System.Collections.IEnumerable configurations, int configType)
        {
            foreach (IDictionary<string, object> item in configurations)
            {
                int order = (int)item["order"];
                int stats = Convert.ToInt32(item["stats"]);

                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@order", order);
                dbHelper.AddParameter("@stats", stats);
                // Fast path: an existing row goes straight to the update below.
                IHashObject p=dbHelper.SelectFirstRow("select 1 from syscon where `order`=@order and profileid=@profileid");
                if(p==null)
                {
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.AddParameter("@order", order);
                    dbHelper.AddParameter("@stats", stats);
                    // Checks again with FOR UPDATE. Inside the transaction opened by
                    // SaveUserConfigs, this locks the checked range until commit.
                    p = dbHelper.SelectFirstRow("select 1 from syscon where `order`=@order and profileid=@profileid for update;");
                    if (p == null)
                    {
                        dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                        dbHelper.AddParameter("@order", order);
                        dbHelper.AddParameter("@name", GetUserConfigName(order));
                        dbHelper.AddParameter("@number", configType);
                        dbHelper.AddParameter("@stats", stats);
                        // A new row records the name from GetUserConfigName and the group number;
                        // continue skips the update, since the inserted stats is already current.
                        dbHelper.ExecuteNonQuerySQL(
                        @"insert into syscon (`order`, name, stats, profileid, `number`) 
                            values(@order, @name, @stats, @profileid, @number);");
                        continue;
                    }
                }
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.AddParameter("@order", order);
                dbHelper.AddParameter("@stats", stats);
                // Reached when the row already existed, whether found by the first or the second
                // check.
                int rows= dbHelper.ExecuteNonQuerySQL("update syscon set stats = @stats where `order`=@order and profileid=@profileid;");
            }
        }
    }
}
