/*
 * Holds a static registry of bill types, each pairing a numeric vchtype with a display name, a
 * page name, a page helper Type and a LimitName. The static constructor fills it once through
 * RegisterBillTypes, which appends each entry to an ordered list and to a dictionary keyed by
 * vchtype. Some groups are registered only when ProductController reports the matching op. The
 * list feeds the two enumeration methods, and the dictionary serves the single-type lookups, which
 * throw for any vchtype that was not registered.
 */
using System;
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    public class BillTypeHelper
    {
        /// <summary>
        /// Keeps registration order; index holds the same objects keyed by vchtype.
        /// </summary>
        private static HashObjectList list = new HashObjectList();
        private static Dictionary<int, IHashObject> index = new Dictionary<int, IHashObject>();

        /// <summary>
        /// Runs once, before first use. The set of registered types depends on
        /// ProductController.SupportOp at that moment and is not rebuilt afterwards. A duplicate
        /// vchtype would make index.Add throw, and the type would then fail to initialize.
        /// </summary>
        static BillTypeHelper()
        {
            RegisterBillTypes();
        }

        public static IHashObjectList GetVchtypeAndNames()
        {
            // Copies only the two fields into new objects, so callers never receive the registry
            // entries themselves and cannot alter them through this list.
            IHashObjectList result = new HashObjectList();
            foreach (HashObject o in list) {
                IHashObject hash = new HashObject();
                hash["vchtype"] = o["vchtype"];
                hash["vchtypename"] = o["vchtypename"];
                result.Add(hash);
            }
            return result;
        }

        public static IDictionary<int, string> GetVchtypeAndPages()
        {
            // A new dictionary is built on each call. Add cannot meet a duplicate here, because
            // index.Add already rejects a repeated vchtype during registration.
            IDictionary<int, string> result = new Dictionary<int, string>();
            foreach (HashObject o in list) {
                result.Add((int)o["vchtype"], (string)o["pagename"]);
            }
            return result;
        }

        public static LimitName GetLimitName(int vchtype)
        {
            // The indexer throws KeyNotFoundException for an unregistered vchtype, including types
            // skipped because a product op is unsupported. For example, GetLimitName(143) throws
            // when BillChange is not supported.
            IHashObject o = index[vchtype];
            return (LimitName)o["limitname"];
        }

        /// <summary>
        /// Same lookup, and same exception for an unknown vchtype, as GetLimitName.
        /// </summary>
        public static string GetBillTypeName(int vchtype)
        {
            IHashObject o = index[vchtype];
            return (string)o["vchtypename"];
        }

        public static Type GetPageHelperClass(int vchtype)
        {
            IHashObject o = index[vchtype];
            // Returns only the Type; creating an instance is left to the caller.
            return (Type)o["pagehelperclass"];
        }

        private static void RegisterBillType(int vchtype, string vchtypeName, string pageName, Type pageHelperClass, LimitName limitName)
        {
            HashObject o = new HashObject();
            o["vchtype"] = vchtype;
            o["vchtypename"] = vchtypeName;
            o["pagename"] = pageName;
            o["pagehelperclass"] = pageHelperClass;
            o["limitname"] = limitName;
            // The list entry is added before the index entry, so a duplicate key fails after the
            // list already holds the new entry.
            list.Add(o);
            index.Add(vchtype, o);
        }

        private static void RegisterBillTypes()
        {
            RegisterBillType(34, "进货", "StockBill", typeof(StockBillPageHelper), LimitName.StockBill);
            RegisterBillType(6, "进货退货", "StockBackBill", typeof(StockBackBillPageHelper), LimitName.StockBackBill);
            // The change bills (143 and 142) exist only with BillChange support. The commission
            // group (27, 31, 28, 51) depends on Commission, and the consign group (25, 30, 26, 50)
            // depends on Consign.
            if (ProductController.SupportOp(ProductOp.BillChange))
            {
                RegisterBillType(143, "进货换货", "StockChangeBill", typeof(StockChangeBillPageHelper), LimitName.StockChangeBill);
            }
            RegisterBillType(11, "销售", "SaleBill", typeof(SaleBillHelper), LimitName.SaleBill);
            RegisterBillType(45, "销售退货", "SaleBackBill", typeof(SaleBackBillHelper), LimitName.SaleBackBill);
            if (ProductController.SupportOp(ProductOp.BillChange))
            {
                RegisterBillType(142, "销售换货", "SaleChangeBill", typeof(SaleChangeBillPageHelper), LimitName.SaleChangeBill);
            }

            RegisterBillType(9, "报损", "StockLossBill", typeof(StockLossBillHelper), LimitName.StockLossBill);
            RegisterBillType(14, "报溢", "StockOverflowBill", typeof(StockOverflowBillHelper), LimitName.StockOverflowBill);

            RegisterBillType(16, "生产组装", "AssemblyBill", typeof(AssemblyBillPageHelper), LimitName.AssemblyBill);

            RegisterBillType(4, "收款", "GatheringBill", typeof(GatheringBill_AccountBillHelper), LimitName.GatheringBill);
            RegisterBillType(66, "付款", "PaymentBill", typeof(PaymentBill_AccountBillHelper), LimitName.PaymentBill);
            RegisterBillType(57, "调价", "AdjustPriceBill", typeof(AdjustPriceBillPageHelper), LimitName.AdjustPriceBill);

            RegisterBillType(21, "调拨", "GoodsTransBill", typeof(GoodsTransBillPageHelper), LimitName.GoodsTransBill);

            if (ProductController.SupportOp(ProductOp.Commission))
            {
                RegisterBillType(27, "受托收货", "CommissionBill", typeof(CommissionBillHelper), LimitName.CommissionBill);
                RegisterBillType(31, "受托退货", "CommissionBackBill", typeof(CommissionBackBillHelper), LimitName.CommissionBackBill);
                RegisterBillType(28, "受托结算", "CommissionBalance", typeof(CommissionBalanceHelper), LimitName.CommissionBalanceBill);
                RegisterBillType(51, "受托调价", "CommissionChangePrice", typeof(CommissionChangePriceHelper), LimitName.CommissionChangePriceBill);
            }
            if (ProductController.SupportOp(ProductOp.Consign))
            {
                RegisterBillType(25, "委托发货", "ConsignBill", typeof(ConsignBillHelper), LimitName.ConsignBill);
                RegisterBillType(30, "委托退货", "ConsignBackBill", typeof(ConsignBackBillHelper), LimitName.ConsignBackBill);
                RegisterBillType(26, "委托结算", "ConsignBalance", typeof(ConsignBalanceHelper), LimitName.ConsignBalanceBill);
                RegisterBillType(50, "委托调价", "ConsignChangePrice", typeof(ConsignChangePriceHelper), LimitName.ConsignChangePriceBill);
            }


            // The remaining account bill types are registered unconditionally, whatever ops the
            // product supports.
            RegisterBillType(115, "应收减少", "AccountReceivable_Decrease_Bill", typeof(AccountReceivable_Decrease_AccountBillHelper), LimitName.AccountReceivable_Decrease_Bill);
            RegisterBillType(116, "应收增加", "AccountReceivable_Addition_Bill", typeof(AccountReceivable_Addition_AccountBillHelper), LimitName.AccountReceivable_Addition_Bill);
            RegisterBillType(128, "应付增加", "AccountPayable_Addition_Bill", typeof(Payable_Addition_AccountBillHelper), LimitName.AccountPayable_Addition_Bill);
            RegisterBillType(129, "应付减少","AccountPayable_Decrease_Bill", typeof(Payable_Decrease_AccountBillHelper), LimitName.AccountPayable_Decrease_Bill);
            RegisterBillType(131, "资金增加", "Bankroll_Addition_Bill", typeof(Bankroll_Addition_AccountBillHelper), LimitName.Bankroll_Addition_Bill);
            RegisterBillType(130, "资金减少", "Bankroll_Decrease_Bill", typeof(Bankroll_Decrease_AccountBillHelper), LimitName.Bankroll_Decrease_Bill);
            RegisterBillType(36, "一般费用", "ExpenseBill", typeof(Expense_AccountBillHelper), LimitName.ExpenseBill);
            RegisterBillType(35, "现金费用", "ExpenseCashBill", typeof(ExpenseCash_AccountBillHelper), LimitName.ExpenseCashBill);
            RegisterBillType(93, "其它收入", "OtherIncome", typeof(OtherIncome_AccountBillHelper), LimitName.OtherIncomeBill);

            RegisterBillType(77, "内部转款", "TurnAccountBill", typeof(TurnAccount_AccountBillHelper), LimitName.TurnAccountBill);
            RegisterBillType(84, "购置固资", "FixedAssets_Buy_Bill", typeof(FixedAssets_Buy_AccountBillHelper), LimitName.FixedAssets_Buy_Bill);
            RegisterBillType(85, "变卖固资", "FixedAssets_Sale_Bill", typeof(FixedAssets_Sale_AccountBillHelper), LimitName.FixedAssets_Sale_Bill);
            RegisterBillType(78, "资产折旧", "FixedAssets_Depreciation_Bill", typeof(FixedAssets_Depreciation_AccountBillHelper), LimitName.FixedAssets_Depreciation_Bill);
        }
    }
}
