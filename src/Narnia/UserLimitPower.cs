/*
 * Maps named permission items onto four-character flag groups inside one permission string, and
 * answers or updates access checks against that string. A static constructor registers every
 * definition once, keyed by name, with positions checked for reuse within each type. An item's
 * type picks one of three regions: bills start at slot 0, reports at slot 200 and others at slot
 * 350, with four characters per slot. Its BuildIndex then picks the slot inside that region.
 * Instances clone the definitions and fill them from a user's loginuser row, while the static
 * GetLoginUserPower and CheckLoginUserPower overloads fill a clone from the session's UserPowers
 * string instead. GetLimitTable turns an instance's items into a DataTable for editing, and
 * UpdateLimit writes such a table back by splicing each row's flags into the stored string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using Carpa.Web.Script;


namespace Narnia
{
    /// <summary>
    /// Only LimitCollection and tempLimitType belong to an instance; the definitions, lookup tables
    /// and action lists are static, so they are built once for the type and shared by every caller.
    /// </summary>
    public class UserLimitPower
    {
        /// <summary>
        /// Region offsets counted in four-character slots. Multiplied by 4 they give character
        /// offsets 0, 800 and 1400, which leaves 200 bill slots and 150 slots each for reports and
        /// others in a 2000-character string.
        /// </summary>
        private const int BillStartIndex = 0, ReportStartIndex = 200, OtherStartIndex = 350;
        /// <summary>
        /// Master definitions in registration order. Every method here works on clones of these
        /// objects, so values read from the session or the database never land in the shared list.
        /// </summary>
        private static List<LimitItem> LimitDefs;
        /// <summary>
        /// Lookup from LimitName to the same objects held in LimitDefs, used by the static checks.
        /// Its indexer throws KeyNotFoundException for a name that was never registered.
        /// </summary>
        private static Dictionary<LimitName, LimitItem> LimitNameIndexMap;
        /// <summary>
        /// One set of used BuildIndex values per type. Only the keys matter and the values stay
        /// null; InitLimit uses them to detect a slot registered twice within one type.
        /// </summary>
        private static IDictionary<int, object> BillIndexs, ReportIndexs, OtherIndexs;
        /// <summary>
        /// The actions a bill item answers to. GetLoginUserPower(name) reports exactly these for
        /// bills, and they match the bill branch of GetLimitItemValue.
        /// </summary>
        private static LimitAction[] BillLimitActions = new LimitAction[]
        {
            LimitAction.View, LimitAction.Input ,LimitAction.Post, LimitAction.Print
        };
        /// <summary>
        /// Reports support only View and Print, matching the report branch of GetLimitItemValue.
        /// </summary>
        private static LimitAction[] ReportLimitActions = new LimitAction[]
        {
            LimitAction.View, LimitAction.Print
        };
        /// <summary>
        /// Other items use their own action names, which GetLimitItemValue maps onto the same four
        /// flags that bills use.
        /// </summary>
        private static LimitAction[] OtherLimitActions = new LimitAction[]
        {
            LimitAction.ViewOrExecute ,LimitAction.InsertOrCopy,LimitAction.ModifyOrDelete,LimitAction.Print
        };
        /// <summary>
        /// The collections must exist before InitLimits runs, because each InitLimit call adds to
        /// all of them. The runtime runs this once, before the type is first used.
        /// </summary>
        static UserLimitPower()
        {
            LimitDefs = new List<LimitItem>();
            LimitNameIndexMap = new Dictionary<LimitName, LimitItem>();
            BillIndexs = new Dictionary<int, object>();
            ReportIndexs = new Dictionary<int, object>();
            OtherIndexs = new Dictionary<int, object>();
            InitLimits();
        }
        /// <summary>
        /// This user's own clones of the definitions, filled from the database by LoadLimits. Only
        /// the instance methods read it.
        /// </summary>
        private List<LimitItem> LimitCollection = new List<LimitItem>();

        /// <summary>
        /// The copy must come first so LoadLimits has items to fill. If the stored string is too
        /// short, the items keep the default values of their clones.
        /// </summary>
        public UserLimitPower(ulong userid)
        {            
            CopyLimitsFromDefs();
            LoadLimits(userid);
        }

        /// <summary>
        /// Finds the first item with a matching name by linear search. The name must be registered;
        /// with no match, null is passed on, and reading its Type throws NullReferenceException.
        /// The action must also suit the item's type, or GetLimitItemValue throws.
        /// </summary>
        public bool GetUserPower(LimitName name, LimitAction action)
        {
            LimitItem tempItem = null;
            for (int i = 0; i < LimitCollection.Count; i++)
            {
                if (LimitCollection[i].LimitName == name)
                {
                    tempItem = LimitCollection[i];
                    break;
                }
            }
            return GetLimitItemValue(tempItem, action);
        }

        /// <summary>
        /// Answers from whatever string the session holds under UserPowers, not from the database,
        /// so edits saved through UpdateLimit show here only once that session string changes.
        /// </summary>
        public static bool GetLoginUserPower(LimitName name, LimitAction action)
        {
            LimitItem item = GetLimitItem(name);
            return GetLimitItemValue(item, action);
        }

        /// <summary>
        /// Builds one entry per action valid for the item's type, keyed by the action's enum name.
        /// A report item, for example, yields exactly the keys View and Print. If the type were
        /// none of the three, GetLimitActions returns null and the foreach throws.
        /// </summary>
        public static IDictionary<string, bool> GetLoginUserPower(LimitName name)
        {
            LimitItem item = GetLimitItem(name);
            LimitAction[] actions = GetLimitActions(item.Type);
            IDictionary<string, bool> dict = new Dictionary<string, bool>();
            foreach (LimitAction tempAction in actions)
            {
                dict.Add(Enum.GetName(typeof(LimitAction), tempAction), GetLimitItemValue(item, tempAction));
            }
            return dict;
        }

        /// <summary>
        /// Returns one entry per registered definition of the given type, keyed by the LimitName
        /// enum name and holding that item's flag for the action. The action must suit the type, or
        /// the first item throws inside GetLimitItemValue.
        /// </summary>
        public static IHashObject GetLoginUserPower(LimitType type, LimitAction action)
        {
            LimitItem[] items = GetLimitItems(type);

            IHashObject hash = new HashObject();
            foreach (LimitItem item in items)
            {
                ((IDictionary<string, object>)hash).Add(Enum.GetName(typeof(LimitName), item.LimitName), GetLimitItemValue(item, action));
            }
            return hash;
        }

        /// <summary>
        /// The switch only picks the message text; any denied action throws. An action that doesn't
        /// fit the item's type throws earlier, inside GetLoginUserPower, with that method's own
        /// message.
        /// </summary>
        public static void CheckLoginUserPower(LimitName name, LimitAction action)
        {
            if (!GetLoginUserPower(name, action))
            {
                switch (action)
                {
                    case LimitAction.View:
                        throw new Exception("对不起，您没有该单据的查看权限！");
                    case LimitAction.Input:
                        throw new Exception("对不起，您没有该单据的录入权限！");
                    case LimitAction.InsertOrCopy:
                        throw new Exception("对不起，您没有新增复制权限！");
                    case LimitAction.Post:
                        throw new Exception("对不起，您没有该单据的过账权限！");
                    case LimitAction.ModifyOrDelete:
                        throw new Exception("对不起，您没有修改删除权限！");
                    case LimitAction.Print:
                        throw new Exception("对不起，您没有该功能的打印权限！");
                    case LimitAction.ViewOrExecute:
                        throw new Exception("对不起，您没有该功能的查看执行权限！");
                    default:
                        throw new Exception("对不起，您没有使用此项功能的权限！");
                }
            }
        }

        /// <summary>
        /// Same check as above, but the caller supplies the message instead of the one chosen by
        /// action.
        /// </summary>
        public static void CheckLoginUserPower(LimitName name, LimitAction action, string exceptionStr)
        {
            if (!GetLoginUserPower(name, action))
            {
                throw new Exception(exceptionStr);
            }
        }
               
        #region 实例方法
        /// <summary>
        /// Requests the items unsorted, so rows follow registration order rather than BuildIndex. A
        /// limitClass of 100 keeps every subtype; any other value keeps only items whose
        /// LimitSubType has that integer value. A type outside the three branches returns the
        /// columns with no rows. UpdateLimit reads back the name-independent columns buildindex,
        /// view, insert, edit and print.
        /// </summary>
        public DataTable GetLimitTable(LimitType type, int limitClass)
        {
            List<LimitItem> limitItems = GetLimitByType(type, false);
            DataTable tempTable = new DataTable();
            tempTable.Columns.Add("name");
            tempTable.Columns.Add("view", typeof(bool));
            tempTable.Columns.Add("insert", typeof(bool));
            tempTable.Columns.Add("edit", typeof(bool));
            tempTable.Columns.Add("print", typeof(bool));

            tempTable.Columns.Add("viewenable", typeof(bool));
            tempTable.Columns.Add("insertenable", typeof(bool));
            tempTable.Columns.Add("editenable", typeof(bool));
            tempTable.Columns.Add("printenable", typeof(bool));
            // The buildindex column is what UpdateLimit uses to find each row's four-character
            // group, so it has to survive any editing of the table.
            tempTable.Columns.Add("buildindex", typeof(int));
            tempTable.Columns.Add("limitclass", typeof(int));
            if (type == LimitType.Bill)
            {
                foreach (LimitItem tempItem in limitItems)
                {
                    DataRow tempRow = tempTable.NewRow();
                    tempRow["name"] = tempItem.Name;
                    tempRow["view"] = tempItem.View;
                    tempRow["insert"] = tempItem.InsertExecute;
                    // For bills the edit column carries the Post flag, while editenable carries
                    // EditDeleteEnable. UpdateLimit writes this column back as the third character
                    // of the group.
                    tempRow["edit"] = tempItem.Post;
                    tempRow["print"] = tempItem.Print;

                    tempRow["viewenable"] = tempItem.ViewEnable;
                    tempRow["insertenable"] = tempItem.InsertExecuteEnable;
                    tempRow["editenable"] = tempItem.EditDeleteEnable;
                    tempRow["printenable"] = tempItem.PrintEnable;
                    tempRow["buildindex"] = tempItem.BuildIndex;
                    tempRow["limitclass"] = (int)(tempItem.SubType);
                    // Rows are built for every item but added only when they pass the filter.
                    // Convert.ToInt32 on the enum gives its underlying value, the same number as
                    // the cast one line up.
                    if (limitClass == 100 || limitClass == Convert.ToInt32(tempItem.SubType))
                        tempTable.Rows.Add(tempRow);
                }
            }
            else if (type == LimitType.Report)
            {
                foreach (LimitItem tempItem in limitItems)
                {
                    DataRow tempRow = tempTable.NewRow();
                    tempRow["name"] = tempItem.Name;
                    tempRow["view"] = tempItem.View;
                    // Report groups have no insert or edit flags, so both the values and their
                    // enable columns are fixed at false. UpdateLimit writes '0' into those
                    // positions regardless of what the table holds.
                    tempRow["insert"] = false;
                    tempRow["edit"] = false;
                    tempRow["print"] = tempItem.Print;

                    tempRow["viewenable"] = tempItem.ViewEnable;
                    tempRow["insertenable"] = false;
                    tempRow["editenable"] = false;
                    tempRow["printenable"] = tempItem.PrintEnable;
                    tempRow["buildindex"] = tempItem.BuildIndex;
                    tempRow["limitclass"] = (int)(tempItem.SubType);
                    if (limitClass == 100 || limitClass == Convert.ToInt32(tempItem.SubType))
                        tempTable.Rows.Add(tempRow);
                }
            }
            else if (type == LimitType.Other)
            {
                foreach (LimitItem tempItem in limitItems)
                {
                    DataRow tempRow = tempTable.NewRow();
                    tempRow["name"] = tempItem.Name;
                    tempRow["view"] = tempItem.View;
                    tempRow["insert"] = tempItem.InsertExecute;
                    // Unlike bills, other items show EditDelete in the edit column.
                    tempRow["edit"] = tempItem.EditDelete;
                    tempRow["print"] = tempItem.Print;

                    tempRow["viewenable"] = tempItem.ViewEnable;
                    tempRow["insertenable"] = tempItem.InsertExecuteEnable;
                    tempRow["editenable"] = tempItem.EditDeleteEnable;
                    tempRow["printenable"] = tempItem.PrintEnable;
                    tempRow["buildindex"] = tempItem.BuildIndex;
                    tempRow["limitclass"] = (int)(tempItem.SubType);
                    if (limitClass == 100 || limitClass == Convert.ToInt32(tempItem.SubType))
                        tempTable.Rows.Add(tempRow);
                }
            }

            return tempTable;
        }

        /// <summary>
        /// Reads the user's stored string, rewrites only the region of the given type and saves the
        /// whole string back. Each row's buildindex must lie between 1 and the region's slot count
        /// (200 for bills, 150 otherwise), or the Substring calls throw.
        /// </summary>
        public static void UpdateLimit(DataTable dt, string uid, LimitType type)
        {
            dt.DefaultView.Sort = "buildindex";
            string strSql = "select * from loginuser where etypeid=@id";
            StringBuilder limitbuild = new StringBuilder();
            using (DbHelper dataHelper = AppUtils.CreateDbHelper())
            {
                dataHelper.AddParameter("@id", uid);
                // Unlike LoadLimits, this lookup doesn't filter on the deleted column.
                IHashObject limithash = dataHelper.SelectFirstRow(strSql);
                string limit = limithash["limit"].ToString();

                string temp = string.Empty;
                // A stored string of any other length is replaced by 2000 zeros. All three regions
                // then start with every flag off, and only the region written below gets values.
                if (limit.Length != 2000) limit = new string('0', 2000);

                if (type == LimitType.Bill)
                {
                    temp = limit.Substring(0, 800);//nama size 200

                    // Rows are read from dt.Rows, and each row rewrites only its own four
                    // characters, so row order doesn't change the result.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {

                        // Splices one group in place. For buildindex 16, characters 0 to 59 are
                        // kept, four digits are appended, and the rest from character 64 onward is
                        // kept, so the region stays 800 characters long.
                        limitbuild.Append(temp.Substring(0, (Convert.ToInt32(dt.Rows[i]["buildindex"]) - 1) * 4));
                        // Convert.ToInt16 on a bool gives 1 or 0, so each flag appends exactly one
                        // digit.
                        limitbuild.Append(Convert.ToInt16(dt.Rows[i]["view"]));
                        limitbuild.Append(Convert.ToInt16(dt.Rows[i]["insert"]));
                        limitbuild.Append(Convert.ToInt16(dt.Rows[i]["edit"]));
                        limitbuild.Append(Convert.ToInt16(dt.Rows[i]["print"]));
                        limitbuild.Append(temp.Substring(Convert.ToInt32(dt.Rows[i]["buildindex"]) * 4));
                        temp = limitbuild.ToString();
                        limitbuild.Remove(0, limitbuild.Length);
                    }
                    // The new bill region is joined with the untouched report and other regions
                    // that start at character 800.
                    limit = temp + limit.Substring(800);
                }
                else if (type == LimitType.Report)
                {
                    limitbuild.Remove(0, limitbuild.Length);
                    // The report region is the 600 characters starting at offset 800, which is 150
                    // four-character slots.
                    temp = limit.Substring(800, 600);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        limitbuild.Append(temp.Substring(0, (Convert.ToInt32(dt.Rows[i]["buildindex"]) - 1) * 4));
                        limitbuild.Append(Convert.ToInt16(dt.Rows[i]["view"]));
                        // The second and third characters of a report group are always written as
                        // '0'.
                        limitbuild.Append("0");
                        limitbuild.Append("0");
                        limitbuild.Append(Convert.ToInt16(dt.Rows[i]["print"]));
                        limitbuild.Append(temp.Substring(Convert.ToInt32(dt.Rows[i]["buildindex"]) * 4));
                        temp = limitbuild.ToString();
                        limitbuild.Remove(0, limitbuild.Length);
                    }
                    // Reassembles the string: bills unchanged, new report region, then others from
                    // character 1400.
                    limit = limit.Substring(0, 800) + temp + limit.Substring(1400);

                }
                else if (type == LimitType.Other)
                {
                    limitbuild.Remove(0, limitbuild.Length);
                    // Takes everything from character 1400 on. Since the string is 2000 characters
                    // here, that is the 600-character region for other items.
                    temp = limit.Substring(1400);
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        limitbuild.Append(temp.Substring(0, (Convert.ToInt32(dt.Rows[i]["buildindex"]) - 1) * 4));
                        limitbuild.Append(Convert.ToInt16(dt.Rows[i]["view"]));
                        limitbuild.Append(Convert.ToInt16(dt.Rows[i]["insert"]));
                        limitbuild.Append(Convert.ToInt16(dt.Rows[i]["edit"]));
                        limitbuild.Append(Convert.ToInt16(dt.Rows[i]["print"]));
                        limitbuild.Append(temp.Substring(Convert.ToInt32(dt.Rows[i]["buildindex"]) * 4));
                        temp = limitbuild.ToString();
                        limitbuild.Remove(0, limitbuild.Length);
                    }
                    // The bill and report regions stay as read; only the tail is replaced.
                    limit = limit.Substring(0, 1400) + temp;
                    limitbuild.Remove(0, limitbuild.Length);

                }
                // The backticks quote the column name, which is a reserved word in MySQL-style
                // SQL.
                dataHelper.AddParameter("@id", uid);
                dataHelper.AddParameter("@limit", limit);
                dataHelper.ExecuteNonQuerySQL("update loginuser set `limit`=@limit where etypeid=@id");
            }
        }
        #endregion

        
        #region Private Methods

        /// <summary>
        /// Converts an item's slot into a character offset in the full string. Examples: bill
        /// BuildIndex 1 gives 0; report BuildIndex 1 gives (200 + 0) * 4 = 800; other BuildIndex 86
        /// gives (350 + 85) * 4 = 1740. Any other type gives -1.
        /// </summary>
        public static int GetLimitAbsoluteStartIndex(LimitItem item)
        {
            switch (item.Type)
            {
                case LimitType.Bill:
                    return (item.BuildIndex - 1) * 4;
                case LimitType.Report:
                    return (ReportStartIndex + item.BuildIndex - 1) * 4;
                case LimitType.Other:
                    return (OtherStartIndex + item.BuildIndex - 1) * 4;
            }
            return -1;
        }


        /// <summary>
        /// Shared state between GetLimitByType and the findLimitByType predicate. It must be set
        /// before FindAll runs, and concurrent calls on one instance would share it.
        /// </summary>
        private LimitType tempLimitType;
        /// <summary>
        /// FindAll returns a new list that holds the same item objects, so filling items from this
        /// list also fills LimitCollection. With sort set, the list is ordered by ascending
        /// BuildIndex.
        /// </summary>
        private List<LimitItem> GetLimitByType(LimitType LimitType, bool sort)
        {
            tempLimitType = LimitType;
            List<LimitItem> datas = LimitCollection.FindAll(findLimitByType);
            if (sort)
                datas.Sort(orderbyIndex);
            return datas;
        }
        /// <summary>
        /// Registers every definition with its display name, enable key, type, subtype, BuildIndex
        /// slot and LimitName. BuildIndex values need not be contiguous or in call order; for
        /// example, bill slot 65 follows slot 1, and other slot 17 comes before slot 4. Each type
        /// numbers its slots independently.
        /// </summary>
        private static void InitLimits()
        {

            InitLimit("订单处理", "1011", LimitType.Bill, LimitSubType.EShopBill, 1, LimitName.EShopSale);
            InitLimit("退补处理", "1010", LimitType.Bill, LimitSubType.EShopBill, 65, LimitName.BackEShopOrder);
            InitLimit("订单发货—待配货", "1011", LimitType.Bill, LimitSubType.EShopBill, 2, LimitName.EShopGoodsSend_FetchGoods);
            InitLimit("订单发货—待验货", "1010", LimitType.Bill, LimitSubType.EShopBill, 3, LimitName.EShopGoodsSend_CheckGoods);
            InitLimit("订单发货—待发货", "1011", LimitType.Bill, LimitSubType.EShopBill, 4, LimitName.EShopGoodsSend_PackWeigh);
            InitLimit("订单发货—已发货", "1011", LimitType.Bill, LimitSubType.EShopBill, 5, LimitName.EShopGoodsSend_SendGoods);
            InitLimit("订单收款", "1000", LimitType.Bill, LimitSubType.EShopBill, 6, LimitName.EShopGathering);
            InitLimit("运费结算", "1001", LimitType.Bill, LimitSubType.EShopBill, 7, LimitName.EShopFreightFeeSettle);
            InitLimit("宝贝数量更新及下架", "1000", LimitType.Bill, LimitSubType.EShopBill, 8, LimitName.EShopPTypeListing);
            InitLimit("评价管理", "1100", LimitType.Bill, LimitSubType.EShopBill, 63, LimitName.EshopAppraiseEdit);
            InitLimit("批量评价", "1100", LimitType.Bill, LimitSubType.EShopBill, 64, LimitName.EshopBatchAppraise);
            InitLimit("订单结存", "1010", LimitType.Bill, LimitSubType.EShopBill, 66, LimitName.EShopOrderPost);
            InitLimit("订单商品明细", "0100", LimitType.Bill, LimitSubType.EShopBill, 67, LimitName.EShopOrderDetail);
            InitLimit("发货说明", "0100", LimitType.Bill, LimitSubType.EShopBill, 68, LimitName.EShopGoodsSendDescription);

            //业务单据
            InitLimit("进货订单", "1111", LimitType.Bill, LimitSubType.BuyGoodsBill, 10, LimitName.StockOrderBill);
            InitLimit("进货单", "1111", LimitType.Bill, LimitSubType.BuyGoodsBill, 11, LimitName.StockBill);
            InitLimit("进货退货单", "1111", LimitType.Bill, LimitSubType.BuyGoodsBill, 12, LimitName.StockBackBill);
            InitLimit("进货换货单", "1111", LimitType.Bill, LimitSubType.BuyGoodsBill, 13, LimitName.StockChangeBill);
            InitLimit("付款单", "1111", LimitType.Bill, LimitSubType.BuyGoodsBill, 14, LimitName.PaymentBill);

            InitLimit("销售订单", "1111", LimitType.Bill, LimitSubType.SaleGoodsBill, 15, LimitName.SaleOrderBill);
            InitLimit("销售单", "1111", LimitType.Bill, LimitSubType.SaleGoodsBill, 16, LimitName.SaleBill);
            InitLimit("销售退货单", "1111", LimitType.Bill, LimitSubType.SaleGoodsBill, 17, LimitName.SaleBackBill);
            InitLimit("销售换货单", "1111", LimitType.Bill, LimitSubType.SaleGoodsBill, 18, LimitName.SaleChangeBill);
            InitLimit("收款单", "1111", LimitType.Bill, LimitSubType.SaleGoodsBill, 19, LimitName.GatheringBill);

            InitLimit("调拨单", "1111", LimitType.Bill, LimitSubType.StockManageBill, 25, LimitName.GoodsTransBill);
            InitLimit("成本调价单", "1111", LimitType.Bill, LimitSubType.StockManageBill, 26, LimitName.AdjustPriceBill);
            InitLimit("报损单", "1111", LimitType.Bill, LimitSubType.StockManageBill, 27, LimitName.StockLossBill);
            InitLimit("报溢单", "1111", LimitType.Bill, LimitSubType.StockManageBill, 28, LimitName.StockOverflowBill);
            InitLimit("商品拆装单", "1111", LimitType.Bill, LimitSubType.StockManageBill, 31, LimitName.AssemblyBill);

            InitLimit("一般费用单", "1111", LimitType.Bill, LimitSubType.ATypeBill, 35, LimitName.ExpenseBill);
            InitLimit("现金费用单", "1111", LimitType.Bill, LimitSubType.ATypeBill, 36, LimitName.ExpenseCashBill);
            InitLimit("其它收入单", "1111", LimitType.Bill, LimitSubType.ATypeBill, 37, LimitName.OtherIncomeBill);
            InitLimit("提现存现转账", "1111", LimitType.Bill, LimitSubType.ATypeBill, 38, LimitName.TurnAccountBill);
            InitLimit("固定资产购置", "1111", LimitType.Bill, LimitSubType.ATypeBill, 39, LimitName.FixedAssets_Buy_Bill);
            InitLimit("固定资产变卖", "1111", LimitType.Bill, LimitSubType.ATypeBill, 40, LimitName.FixedAssets_Sale_Bill);
            InitLimit("固定资产折旧", "1111", LimitType.Bill, LimitSubType.ATypeBill, 41, LimitName.FixedAssets_Depreciation_Bill);
            InitLimit("调账:应收款增加", "1111", LimitType.Bill, LimitSubType.ATypeBill, 44, LimitName.AccountReceivable_Addition_Bill);
            InitLimit("调账:应收款减少", "1111", LimitType.Bill, LimitSubType.ATypeBill, 45, LimitName.AccountReceivable_Decrease_Bill);
            InitLimit("调账:应付款增加", "1111", LimitType.Bill, LimitSubType.ATypeBill, 46, LimitName.AccountPayable_Addition_Bill);
            InitLimit("调账:应付款减少", "1111", LimitType.Bill, LimitSubType.ATypeBill, 47, LimitName.AccountPayable_Decrease_Bill);
            InitLimit("调账:资金增加", "1111", LimitType.Bill, LimitSubType.ATypeBill, 48, LimitName.Bankroll_Addition_Bill);
            InitLimit("调账:资金减少", "1111", LimitType.Bill, LimitSubType.ATypeBill, 49, LimitName.Bankroll_Decrease_Bill);


            InitLimit("委托发货单", "1111", LimitType.Bill, LimitSubType.CommissionBill, 55, LimitName.ConsignBill);
            InitLimit("委托退货单", "1111", LimitType.Bill, LimitSubType.CommissionBill, 56, LimitName.ConsignBackBill);
            InitLimit("委托结算单", "1111", LimitType.Bill, LimitSubType.CommissionBill, 57, LimitName.ConsignBalanceBill);
            InitLimit("委托调价单", "1111", LimitType.Bill, LimitSubType.CommissionBill, 58, LimitName.ConsignChangePriceBill);
            InitLimit("受托发货单", "1111", LimitType.Bill, LimitSubType.CommissionBill, 59, LimitName.CommissionBill);
            InitLimit("受托退货单", "1111", LimitType.Bill, LimitSubType.CommissionBill, 60, LimitName.CommissionBackBill);
            InitLimit("受托结算单", "1111", LimitType.Bill, LimitSubType.CommissionBill, 61, LimitName.CommissionBalanceBill);
            InitLimit("受托调价单", "1111", LimitType.Bill, LimitSubType.CommissionBill, 62, LimitName.CommissionChangePriceBill);


            // 统计分析
            InitLimit("物流费用统计", "1111", LimitType.Report, LimitSubType.EShopReport, 1, LimitName.FreightFeeStat);
            InitLimit("网店业务统计", "1111", LimitType.Report, LimitSubType.EShopReport, 2, LimitName.EShopSaleStat);
            InitLimit("客户资料分析", "1111", LimitType.Report, LimitSubType.EShopReport, 3, LimitName.BuyerInfoAnalyse);
            InitLimit("网店退换货分析", "1110", LimitType.Report, LimitSubType.EShopReport, 4, LimitName.BackOrderAnalysis);
            //进货统计分析
            InitLimit("商品进货统计", "1111", LimitType.Report, LimitSubType.BuyGoodsReport, 10, LimitName.ProductsInReport);
            InitLimit("商品进货退货统计", "1111", LimitType.Report, LimitSubType.BuyGoodsReport, 11, LimitName.ProductsInAndOutReport);
            InitLimit("单位进货统计", "1111", LimitType.Report, LimitSubType.BuyGoodsReport, 12, LimitName.BTypeInReport);
            InitLimit("单位进货退货统计", "1111", LimitType.Report, LimitSubType.BuyGoodsReport, 13, LimitName.BTypeInAndOutReport);
            InitLimit("商品进货月分析", "1111", LimitType.Report, LimitSubType.BuyGoodsReport, 14, LimitName.ProductsInMonthReport);
            InitLimit("进货开票查询", "1111", LimitType.Report, LimitSubType.BuyGoodsReport, 15, LimitName.ProductsBuyInvoiceQuery);
            InitLimit("进货订单查询", "1111", LimitType.Report, LimitSubType.BuyGoodsReport, 16, LimitName.StockOrderQuery);
            InitLimit("进货订单统计", "1111", LimitType.Report, LimitSubType.BuyGoodsReport, 17, LimitName.StockOrderReport);
            //销售统计分析
            InitLimit("商品销售统计", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 26, LimitName.ProductsSaleReport);
            InitLimit("商品销售退货统计", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 27, LimitName.ProductsSaleAndOutReport);
            InitLimit("单位销售统计", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 28, LimitName.BTypeSaleReport);
            InitLimit("单位销售退货统计", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 29, LimitName.BTypeSaleAndOutReport);
            InitLimit("商品销售月分析", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 30, LimitName.ProductsSaleMonth);
            InitLimit("销售优惠统计", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 31, LimitName.SalePreferentialQuery);
            InitLimit("商品销售排行榜", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 32, LimitName.PTypeSaleTopQuery);
            InitLimit("客户销售排行榜", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 33, LimitName.BTypeSaleTopQuery);
            InitLimit("职员销售排行榜", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 34, LimitName.ETypeSaleTopQuery);
            InitLimit("仓库销售排行榜", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 35, LimitName.KTypeSaleTopQuery);
            InitLimit("商品销售成本表", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 36, LimitName.ProductsSaleCostQuery);
            InitLimit("销售年月日报表", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 37, LimitName.SaleYearMonthDayReport);
            InitLimit("销售开票查询", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 38, LimitName.ProductsSaleInvoiceQuery);
            InitLimit("销售订单查询", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 39, LimitName.SaleOrderQuery);
            InitLimit("销售订单统计", "1111", LimitType.Report, LimitSubType.SaleGoodsReport, 40, LimitName.SaleOrderReport);
            //库存统计分析
            InitLimit("库存状况", "1111", LimitType.Report, LimitSubType.StockManageReport, 51, LimitName.StockStateReport);
            InitLimit("库存状况分布", "1111", LimitType.Report, LimitSubType.StockManageReport, 52, LimitName.GoodsStocksDistReport);
            InitLimit("商品上下限报警设置", "1111", LimitType.Report, LimitSubType.StockManageReport, 53, LimitName.StockAlarmConfig);
            InitLimit("库存商品数量上限报警", "1111", LimitType.Report, LimitSubType.StockManageReport, 54, LimitName.StockAlarmUpReport);
            InitLimit("库存商品数量下限报警", "1111", LimitType.Report, LimitSubType.StockManageReport, 55, LimitName.StockAlarmDownReport);
            InitLimit("负库存报警", "1111", LimitType.Report, LimitSubType.StockManageReport, 56, LimitName.NegStockQuery);
            InitLimit("自动盘盈盘亏", "1111", LimitType.Report, LimitSubType.StockManageReport, 57, LimitName.AutoCheckStockQty);
            //往来统计
            InitLimit("单位应收应付", "1111", LimitType.Report, LimitSubType.BTypeReport, 66, LimitName.BTypeReceivableQuery);
            InitLimit("职员应收应付", "1111", LimitType.Report, LimitSubType.BTypeReport, 67, LimitName.ETypeReceivableQuery);
            InitLimit("部门应收应付", "1111", LimitType.Report, LimitSubType.BTypeReport, 68, LimitName.DepartmentReceivableQuery);
            InitLimit("往来分析", "1111", LimitType.Report, LimitSubType.BTypeReport, 69, LimitName.BtypeAnalyse);
            InitLimit("往来对账", "1111", LimitType.Report, LimitSubType.BTypeReport, 70, LimitName.CurrentAccountQuery);
            InitLimit("经手人回款统计", "1111", LimitType.Report, LimitSubType.BTypeReport, 71, LimitName.EmployeeBackMoney);
            InitLimit("制单人收款统计", "1111", LimitType.Report, LimitSubType.BTypeReport, 72, LimitName.BillerBackMoney);
            InitLimit("往来单位业务统计", "1111", LimitType.Report, LimitSubType.BTypeReport, 73, LimitName.BTypeSale);
            InitLimit("往来单位回款统计", "1111", LimitType.Report, LimitSubType.BTypeReport, 74, LimitName.BTypeBackCashReport);
            InitLimit("部门业务统计", "1111", LimitType.Report, LimitSubType.BTypeReport, 75, LimitName.DepartmentSale);
            InitLimit("职员现金收款日报", "1111", LimitType.Report, LimitSubType.BTypeReport, 76, LimitName.EmployeeRecvedCash);
            InitLimit("职员现金收款月报", "1111", LimitType.Report, LimitSubType.BTypeReport, 77, LimitName.EmployeeCashMonth);
            InitLimit("职员业务统计", "1111", LimitType.Report, LimitSubType.BTypeReport, 78, LimitName.EmployeeSale);
            InitLimit("按单结算统计", "1111", LimitType.Report, LimitSubType.BTypeReport, 79, LimitName.BalanceByBillQuery);
            //往来结算统计
            InitLimit("现金银行", "1111", LimitType.Report, LimitSubType.ATypeReport, 91, LimitName.MoneyAccountQuery);
            InitLimit("费用支出", "1111", LimitType.Report, LimitSubType.ATypeReport, 92, LimitName.FeeAccountQuery);
            InitLimit("其它收入", "1111", LimitType.Report, LimitSubType.ATypeReport, 93, LimitName.OtherIncomeAccountQuery);
            InitLimit("固定资产", "1111", LimitType.Report, LimitSubType.ATypeReport, 94, LimitName.FixedAssetsAccountQuery);
            InitLimit("职员费用分布", "1111", LimitType.Report, LimitSubType.ATypeReport, 95, LimitName.ETypeFeeLayoutQuery);
            InitLimit("部门费用分布", "1111", LimitType.Report, LimitSubType.ATypeReport, 96, LimitName.DepartmentFeeLayQuery);
            InitLimit("单位费用分布", "1111", LimitType.Report, LimitSubType.ATypeReport, 97, LimitName.BTypeFeeLayoutQuery);
            InitLimit("利润表", "1111", LimitType.Report, LimitSubType.ATypeReport, 98, LimitName.ProfitReport);
            InitLimit("资产负债表", "1111", LimitType.Report, LimitSubType.ATypeReport, 99, LimitName.AssertsDebtReport);
            //其它往来统计
            InitLimit("受托库存查询", "1111", LimitType.Report, LimitSubType.CommissionReport, 106, LimitName.CommissionStockQuery);
            InitLimit("受托结算查询", "1111", LimitType.Report, LimitSubType.CommissionReport, 107, LimitName.CommissionBalanceQuery);
            InitLimit("受托供应商查询", "1111", LimitType.Report, LimitSubType.CommissionReport, 108, LimitName.CommissionBTypeQuery);
            InitLimit("受托供应商商品查询", "1111", LimitType.Report, LimitSubType.CommissionReport, 109, LimitName.CommissionBTypeAndPTypeQuery);
            InitLimit("委托库存查询", "1111", LimitType.Report, LimitSubType.CommissionReport, 110, LimitName.ConsignStockQuery);
            InitLimit("委托结算查询", "1111", LimitType.Report, LimitSubType.CommissionReport, 111, LimitName.ConsignBalanceQuery);
            InitLimit("委托客户查询", "1111", LimitType.Report, LimitSubType.CommissionReport, 112, LimitName.ConsignBTypeQuery);
            InitLimit("委托客户商品查询", "1111", LimitType.Report, LimitSubType.CommissionReport, 113, LimitName.ConsignBTypeAndPTypeQuery);
            //其它统计报表
            InitLimit("进销存日报表", "1111", LimitType.Report, LimitSubType.OtherReport, 120, LimitName.ProductsInSaleStockDayReport);
            InitLimit("明细账本", "1111", LimitType.Report, LimitSubType.OtherReport, 121, LimitName.DetailReport);
            InitLimit("每月比较", "1111", LimitType.Report, LimitSubType.OtherReport, 122, LimitName.MonthCompareReport);
            InitLimit("图形分析", "1111", LimitType.Report, LimitSubType.OtherReport, 123, LimitName.ChartReport);
            InitLimit("经营报告", "1000", LimitType.Report, LimitSubType.OtherReport, 124, LimitName.NavigatorBizReport);


            //基础资料
            InitLimit("网店注册", "1110", LimitType.Other, LimitSubType.BaseInfo, 1, LimitName.EShopBaseInfo);
            InitLimit("商品配置", "1000", LimitType.Other, LimitSubType.BaseInfo, 2, LimitName.PTypeConfig);
            InitLimit("下载淘宝商品", "1000", LimitType.Other, LimitSubType.BaseInfo, 3, LimitName.PTypeDownload);
            InitLimit("商品对应关系", "1000", LimitType.Other, LimitSubType.BaseInfo, 17, LimitName.PTypeRelation);
            InitLimit("商品信息", "1111", LimitType.Other, LimitSubType.BaseInfo, 4, LimitName.PTypeBaseInfo);
            InitLimit("商品套餐", "1111", LimitType.Other, LimitSubType.BaseInfo, 5, LimitName.PTypeSuite);
            InitLimit("商城扣点设置", "1010", LimitType.Other, LimitSubType.BaseInfo, 15, LimitName.ServiceRateConfig);
            InitLimit("商品条码表", "1010", LimitType.Other, LimitSubType.BaseInfo, 18, LimitName.PTypeBarcodeList);
            InitLimit("商品属性初始配置", "1000", LimitType.Other, LimitSubType.BaseInfo, 20, LimitName.PTypePropConfig);
            InitLimit("单位信息", "1111", LimitType.Other, LimitSubType.BaseInfo, 6, LimitName.BTypeBaseInfo);
            InitLimit("物流公司", "1111", LimitType.Other, LimitSubType.BaseInfo, 16, LimitName.FreightBTypeBaseInfo);
            InitLimit("职员信息", "1111", LimitType.Other, LimitSubType.BaseInfo, 7, LimitName.ETypeBaseInfo);
            InitLimit("仓库信息", "1111", LimitType.Other, LimitSubType.BaseInfo, 8, LimitName.KTypeBaseInfo);
            InitLimit("部门信息", "1111", LimitType.Other, LimitSubType.BaseInfo, 9, LimitName.DeparmentBaseInfo);
            InitLimit("地区信息", "1111", LimitType.Other, LimitSubType.BaseInfo, 10, LimitName.AreaBaseInfo);
            InitLimit("费用类型", "1111", LimitType.Other, LimitSubType.BaseInfo, 11, LimitName.FeeBaseInfo);
            InitLimit("其它收入", "1111", LimitType.Other, LimitSubType.BaseInfo, 12, LimitName.OtherIncomeBaseInfo);
            InitLimit("固定资产", "1111", LimitType.Other, LimitSubType.BaseInfo, 13, LimitName.FixedAssetsBaseInfo);
            InitLimit("银行账户", "1111", LimitType.Other, LimitSubType.BaseInfo, 14, LimitName.BankAccountBaseInfo);
            InitLimit("基本信息批量导入", "1000", LimitType.Other, LimitSubType.BaseInfo, 19, LimitName.BaseInfoBatchImport);
            //初始化
            InitLimit("期初库存商品", "1011", LimitType.Other, LimitSubType.IniPeriod, 21, LimitName.IniStockStateReport);
            InitLimit("期初应收应付", "1011", LimitType.Other, LimitSubType.IniPeriod, 22, LimitName.IniAccountReceivable);
            InitLimit("期初固定资产", "1011", LimitType.Other, LimitSubType.IniPeriod, 23, LimitName.IniAccountFixedAssets);
            InitLimit("期初现金银行", "1011", LimitType.Other, LimitSubType.IniPeriod, 24, LimitName.IniAccountMoney);
            InitLimit("期初委托商品", "1011", LimitType.Other, LimitSubType.IniPeriod, 28, LimitName.IniConsign);
            InitLimit("期初受托商品", "1011", LimitType.Other, LimitSubType.IniPeriod, 29, LimitName.IniCommission);
            InitLimit("期初库存商品调整", "1000", LimitType.Other, LimitSubType.IniPeriod, 25, LimitName.IniStockAdjustment);
            InitLimit("期初资产负债表", "1001", LimitType.Other, LimitSubType.IniPeriod, 30, LimitName.IniAssetsDebtReport);
            InitLimit("开账", "1000", LimitType.Other, LimitSubType.IniPeriod, 31, LimitName.IniOver);

            InitLimit("物价管理", "1011", LimitType.Other, LimitSubType.Assistant, 35, LimitName.PriceManage);
            InitLimit("价格折扣跟踪", "1111", LimitType.Other, LimitSubType.Assistant, 36, LimitName.PriceTrackQuery);
            InitLimit("VIP发卡", "1001", LimitType.Other, LimitSubType.Assistant, 38, LimitName.VIPCardEmit);
            InitLimit("VIP卡管理", "1111", LimitType.Other, LimitSubType.Assistant, 39, LimitName.VIPCardManage);
            InitLimit("VIP卡类型设置", "1111", LimitType.Other, LimitSubType.Assistant, 40, LimitName.VIPCardType);
            InitLimit("VIP卡自动折扣设置", "1111", LimitType.Other, LimitSubType.Assistant, 41, LimitName.VIPCardAutoDiscount);
            InitLimit("VIP卡消费查询", "1001", LimitType.Other, LimitSubType.Assistant, 42, LimitName.VIPCardConsumeQuery);
            InitLimit("VIP卡消费分析", "1001", LimitType.Other, LimitSubType.Assistant, 43, LimitName.VIPCardConsumeAnalyse);
            InitLimit("VIP积分管理", "1011", LimitType.Other, LimitSubType.Assistant, 44, LimitName.VIPIntegralManage);
            InitLimit("启动报警", "1000", LimitType.Other, LimitSubType.Assistant, 45, LimitName.StartAlert);

            InitLimit("月结存", "1000", LimitType.Other, LimitSubType.SystemMaintain, 50, LimitName.MonthProc);
            InitLimit("月结存信息表", "1001", LimitType.Other, LimitSubType.SystemMaintain, 51, LimitName.MonthProcInfo);
            InitLimit("年结存", "1000", LimitType.Other, LimitSubType.SystemMaintain, 52, LimitName.YearProc);
            InitLimit("年结存信息表", "1001", LimitType.Other, LimitSubType.SystemMaintain, 53, LimitName.YearProcInfo);

            InitLimit("成本查看权限", "1000", LimitType.Other, LimitSubType.BillOther, 60, LimitName.LookCostPrice);
            InitLimit("单据红冲权限", "1000", LimitType.Other, LimitSubType.BillOther, 61, LimitName.RedwordBill);
            InitLimit("销售单中修改价格折扣", "1000", LimitType.Other, LimitSubType.BillOther, 62, LimitName.ModifyPriceDiscountInSaleBill);
            InitLimit("修改他人草稿", "1000", LimitType.Other, LimitSubType.BillOther, 63, LimitName.ModifyOthersBillDraft);
            InitLimit("查看他人业务草稿", "1000", LimitType.Other, LimitSubType.BillOther, 64, LimitName.LookOthersBillDraft);
            InitLimit("查看他人经营历程单据", "1000", LimitType.Other, LimitSubType.BillOther, 65, LimitName.LookOthersBill);
            InitLimit("F9(赠品)标记权限", "1000", LimitType.Other, LimitSubType.BillOther, 66, LimitName.F9Gift);
            InitLimit("经营历程", "1001", LimitType.Other, LimitSubType.BillOther, 67, LimitName.BusinessHistory);
            InitLimit("业务草稿", "1011", LimitType.Other, LimitSubType.BillOther, 68, LimitName.BusinessDraft);


            InitLimit("时段促销管理", "1111", LimitType.Other, LimitSubType.Promotion, 70, LimitName.PromotionBillManage);
            InitLimit("促销单明细查询", "1001", LimitType.Other, LimitSubType.Promotion, 71, LimitName.PromotionBillDetailQuery);
            InitLimit("商品促销统计", "1001", LimitType.Other, LimitSubType.Promotion, 72, LimitName.PromotionGoodsSaleReport);
            InitLimit("时段促销单终止", "1000", LimitType.Other, LimitSubType.Promotion, 73, LimitName.PromotionBillStop);
            InitLimit("时段促销单审核", "1000", LimitType.Other, LimitSubType.Promotion, 74, LimitName.PromotionBillAudit);
            InitLimit("时段促销单", "1001", LimitType.Other, LimitSubType.Promotion, 75, LimitName.PromotionBill);


            InitLimit("发送短信", "1000", LimitType.Other, LimitSubType.SMS, 80, LimitName.SmsSend);
            InitLimit("短信通讯录", "1111", LimitType.Other, LimitSubType.SMS, 82, LimitName.SmsContactor);
            InitLimit("修改优惠", "0010", LimitType.Other, LimitSubType.BillOther, 83, LimitName.DiscountModify);
            InitLimit("销售订单修改权限", "0010", LimitType.Other, LimitSubType.BillOther, 84, LimitName.SaleBillModify);
            InitLimit("进货订单修改权限", "0010", LimitType.Other, LimitSubType.BillOther, 85, LimitName.BuyGoodsBillModify);
            // The highest other slot registered is 86, at character offset (350 + 85) * 4 = 1740,
            // which still fits inside a 2000-character string.
            InitLimit("录单日期修改权限", "0010", LimitType.Other, LimitSubType.BillOther, 86, LimitName.ModfyBillDate);
        }

        /// <summary>
        /// Adds the definition to the list, then to the name map, then records its slot in the set
        /// for its type. The empty catch discards any exception, including the repeated-slot one
        /// thrown here, so that call ends quietly and the remaining registrations still run.
        /// </summary>
        private static void InitLimit(string name, string enablekey, LimitType type, LimitSubType limitclass, int index, LimitName limitname)
        {
            try
            {
                LimitItem item = new LimitItem(name, enablekey, type, limitclass, index, limitname);
                LimitDefs.Add(item);

                // Dictionary.Add throws ArgumentException when a LimitName is registered a second
                // time; the catch below absorbs it.
                LimitNameIndexMap.Add(limitname, item);

                bool find = false;
                IDictionary<int, object> dict = null;
                if (type == LimitType.Bill) dict = BillIndexs;
                else if (type == LimitType.Report) dict = ReportIndexs;
                else dict = OtherIndexs;

                // Each type has its own set, so the same number can appear in different types;
                // slot 1, for example, is used by a bill, a report and an other item.
                find = dict.ContainsKey(index);
                if (find) throw new Exception(string.Format("【{0}】权限分类index重复:{1}", Enum.GetName(typeof(LimitType), type), index));
                dict.Add(index, null);
            }
            catch
            {
            }
            
        }

        /// <summary>
        /// Clone is needed because SetLimit later writes this user's values into the items, and the
        /// shared definitions must keep their defaults.
        /// </summary>
        private void CopyLimitsFromDefs()
        {
            foreach (LimitItem item in LimitDefs)
            {
                LimitCollection.Add(item.Clone());
            }
        }

        /// <summary>
        /// Loads only a row whose deleted column is 0. If the stored string is shorter than four
        /// characters per registered item, the method returns and the items keep their cloned
        /// defaults.
        /// </summary>
        private void LoadLimits(ulong userid)
        {
            string strSql = "select * from loginuser where etypeid=@id and deleted=0";
            using (DbHelper dataHelper = AppUtils.CreateDbHelper())
            {
                dataHelper.AddParameter("@id", userid);
                IHashObject limithash = dataHelper.SelectFirstRow(strSql);
                string limit = limithash["limit"].ToString();
                if (limit.Length < LimitCollection.Count * 4) return;

                // Each type reads its own slice: 800 characters for bills, 600 from offset 800 for
                // reports and 600 from offset 1400 for others. These match the three regions that
                // UpdateLimit writes.
                List<LimitItem> list = GetLimitByType(LimitType.Bill, true);
                SetStrToLimitItem(limit.Substring(0, 800), list);

                list = GetLimitByType(LimitType.Report, true);
                SetStrToLimitItem(limit.Substring(800, 600), list);

                list = GetLimitByType(LimitType.Other, true);
                SetStrToLimitItem(limit.Substring(1400, 600), list);
            }
        }

        /// <summary>
        /// Ascending comparison for List.Sort; slots 10 and 65, for example, give -55, so slot 10
        /// sorts first.
        /// </summary>
        private int orderbyIndex(LimitItem item1, LimitItem item2)
        {
            return item1.BuildIndex - item2.BuildIndex;
        }
        /// <summary>
        /// Predicate for FindAll. It reads tempLimitType, so it only gives the intended answer
        /// right after GetLimitByType has set that field.
        /// </summary>
        public bool findLimitByType(LimitItem item)
        {
            if (item.Type == tempLimitType)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The key is one region's slice, so offsets are relative to it. Bill slot 65 reads
        /// characters 256 to 259 of the bill slice. An empty list returns without touching the key.
        /// </summary>
        private void SetStrToLimitItem(string key, List<LimitItem> list)
        {
            if (list.Count == 0) return;
            foreach (LimitItem item in list)
            {
                item.SetLimit(key.Substring((item.BuildIndex - 1) * 4, 4));
            }
        }

        /// <summary>
        /// Clones each definition of the type and fills the clone from the session string. The
        /// array keeps registration order.
        /// </summary>
        private static LimitItem[] GetLimitItems(LimitType type)
        {
            List<LimitItem> items = new List<LimitItem>();
            foreach (LimitItem item in LimitDefs)
            {
                if (item.Type != type) continue;
                LimitItem itemCopy = item.Clone();
                FillLimitItemValue(itemCopy);
                items.Add(itemCopy);
            }
            return items.ToArray();
        }

        /// <summary>
        /// Maps an action onto one of the item's four flags, depending on its type. Other items
        /// answer ViewOrExecute from the View flag and InsertOrCopy from InsertExecute. A
        /// combination that doesn't fit, such as a report asked for Input, throws with the type,
        /// subtype and action names.
        /// </summary>
        private static bool GetLimitItemValue(LimitItem item, LimitAction action)
        {
            switch (item.Type)
            {
                case LimitType.Bill:
                    if (action == LimitAction.View) return item.View;
                    if (action == LimitAction.Input) return item.InsertExecute;
                    if (action == LimitAction.Post) return item.Post;
                    if (action == LimitAction.Print) return item.Print;
                    break;
                case LimitType.Report:
                    if (action == LimitAction.View) return item.View;
                    if (action == LimitAction.Print) return item.Print;
                    break;
                case LimitType.Other:
                    if (action == LimitAction.ViewOrExecute) return item.View;
                    if (action == LimitAction.InsertOrCopy) return item.InsertExecute;
                    if (action == LimitAction.ModifyOrDelete) return item.EditDelete;
                    if (action == LimitAction.Print) return item.Print;
                    break;
            }
            throw new Exception(string.Format("该权限项目【{0}.{1}】不支持指定的LimitAction【{2}】!",
                Enum.GetName(typeof(LimitType), item.Type), Enum.GetName(typeof(LimitSubType), item.SubType), Enum.GetName(typeof(LimitAction), action)));
        }

        /// <summary>
        /// The returned arrays are the shared static ones, so callers must not change them. Any
        /// type other than the three gives null.
        /// </summary>
        private static LimitAction[] GetLimitActions(LimitType type)
        {
            switch (type)
            {
                case LimitType.Bill:
                    return BillLimitActions;
                case LimitType.Report:
                    return ReportLimitActions;
                case LimitType.Other:
                    return OtherLimitActions;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The indexer throws for an unregistered name. The clone keeps the session values out of
        /// the shared definition.
        /// </summary>
        private static LimitItem GetLimitItem(LimitName name)
        {
            LimitItem item = LimitNameIndexMap[name].Clone();
            FillLimitItemValue(item);
            return item;
        }

        /// <summary>
        /// The session must hold a string under UserPowers; the cast yields null otherwise, and
        /// reading Length would then throw. If the string doesn't reach the item's offset, the item
        /// gets all zeros, and a string that ends partway through the group is padded with '0'.
        /// </summary>
        private static void FillLimitItemValue(LimitItem item)
        {
            int startIndex = GetLimitAbsoluteStartIndex(item);
            string userPower = (string)AppUtils.CurrentSession["UserPowers"];
            string limitValue = "0000";
            // Traces for offset 800: a 2000-character string passes the first test (2000 > 805)
            // and yields characters 800 to 803. A 700-character string fails both tests and yields
            // "0000". An 802-character string reaches the else branch and yields its last two
            // characters padded to four.
            if (userPower.Length > (startIndex + 4) + 1) limitValue = userPower.Substring(startIndex, 4);
            else if (userPower.Length < (startIndex + 1)) limitValue = "0000";
            else
            {
                limitValue = userPower.Substring(startIndex, userPower.Length - startIndex);
                limitValue = limitValue.PadRight(4, '0');
            }
            item.SetLimit(limitValue);
        }
        #endregion
    }
}
