/*
 * Finds goods that an outgoing bill would take below stock in its warehouse, and lists goods whose
 * cost price must be supplied. Bill details are merged into one digest per ptypeid with summed
 * quantities; an incoming bill for the same ktypeid has its quantities subtracted, so only the net
 * outflow is checked against BillUtils.LoadGoodsStocks. CheckInputCostPrice then appends the
 * remaining bill goods whose stock price is not positive, falling back to the recorded purchase
 * price.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    /// <summary>
    /// 负库存相关判断的辅助类
    /// 这里的负库存指所有会出库的单据
    /// </summary>
    public class NegStockHelper
    {
        private DbHelper dbHelper;

        public NegStockHelper(DbHelper dbHelper)
        {
            this.dbHelper = dbHelper;
        }

        /// <summary>
        /// 计算出出库商品信息，并判断哪些商品不足
        /// </summary>
        /// <param name="outBill"></param>
        /// <param name="inBill"></param>
        /// <returns></returns>
        public IHashObjectList CheckNegStock(IHashObject outBill, IHashObject inBill)
        {
            // No outgoing bill means nothing leaves stock, so an empty list is returned.
            if (outBill == null)
                return new HashObjectList();

            // An incoming bill for a different warehouse does not offset this one, so it is
            // dropped and the full outgoing quantities are checked.
            if (inBill != null && DbHelper.ParseCuid(inBill["ktypeid"]) != DbHelper.ParseCuid(outBill["ktypeid"]))
            {
                inBill = null;
            }

            IDictionary<ulong, BillDetailDigest> inBillDetails = GetDetails(inBill);
            IDictionary<ulong, BillDetailDigest> outBillDetails = GetDetails(outBill);

            // Details are replaced on a clone rather than on outBill, because DoCheckNegStock
            // reads a list of BillDetailDigest there instead of JSON rows.
            IHashObject outBillClone = outBill.Clone();

            outBillClone["details"] = GetStockOutDelta(outBillDetails, inBillDetails);
            
            return DoCheckNegStock(outBillClone);
        }

        /// <summary>
        /// 获得需要填写最近进价的信息
        /// </summary>
        /// <param name="bill"></param>
        /// <param name="negStockList"></param>
        /// <returns></returns>
        public IHashObjectList CheckInputCostPrice(IHashObject bill, IHashObjectList negStockList)
        {
            return CheckInputCostPrice(bill, negStockList, "details");
        }

        /// <summary>
        /// Adds entries to negStockList for goods on the bill that are not already in it and whose
        /// warehouse price is zero or less, marked isnegstock false. The same list is changed and
        /// returned. A price still zero after the fallback sets needinputcostprice.
        /// </summary>
        public IHashObjectList CheckInputCostPrice(IHashObject bill, IHashObjectList negStockList, string detailFieldName)
        {
            // negStockList must not repeat a ptypeid, or Add throws.
            IDictionary<ulong, object> negStockPTypeIds = new Dictionary<ulong, object>(); //用Dict主要是为了快速查找
            foreach (IHashObject negStockDetail in negStockList)
            {
                negStockPTypeIds.Add(DbHelper.ParseCuid(negStockDetail["ptypeid"]), null);
            }

            ulong outbillktypeid = DbHelper.ParseCuid(bill["ktypeid"]);
            foreach (IDictionary<string, object> detail in (IList)bill[detailFieldName])
            {
                ulong detailptypeid = DbHelper.ParseCuid(detail["ptypeid"]);
                // Details are not merged here, so a ptypeid on several lines is checked, and may
                // be added, once per line with that line's qty.
                if (!negStockPTypeIds.ContainsKey(detailptypeid))
                {
                    IHashObject stock = BillUtils.LoadGoodsStocks(dbHelper, detailptypeid, outbillktypeid);

                    decimal qty = Convert.ToDecimal(detail["qty"]);
                    // A missing stock row counts as zero quantity and zero price.
                    decimal ktypeqty = stock == null ? 0 : (decimal)stock["qty"];
                    decimal ktypePrice = stock == null ? 0 : (decimal)stock["price"];
                    if (ktypePrice <= 0)
                    {
                        ktypePrice = BillUtils.ReadPTypeRecpriceBase(dbHelper, detailptypeid);
                        // A negative recorded price aborts with an exception naming the good; zero
                        // passes and is flagged for manual input.
                        if (ktypePrice < 0)
                            throw new Exception(string.Format("商品【{0}】的最近进价【{1}】小于0，请与示例软件公司联系！", detail["pfullname"],ktypePrice));

                        IHashObject recPriceDetail = new HashObject();
                        recPriceDetail["ptypeid"] = detailptypeid;
                        recPriceDetail["pfullname"] = detail["pfullname"];
                        recPriceDetail["qty"] = qty;
                        recPriceDetail["qtystock"] = ktypeqty;
                        recPriceDetail["needinputcostprice"] = ktypePrice == 0;
                        recPriceDetail["inputcostprice"] = ktypePrice;
                        recPriceDetail["isnegstock"] = false;
                        negStockList.Add(recPriceDetail);
                    }
                }
            }

            return negStockList;
        }

        private IDictionary<ulong, BillDetailDigest> GetDetails(IHashObject bill)
        {
            if (bill == null)
                return new Dictionary<ulong, BillDetailDigest>();

            // details must be a list of dictionaries with ptypeid, qty and pfullname keys.
            return MergeBillDetail((IList) bill["details"]);
        }

        /// <summary>
        /// 检查出现负库存的商品
        /// </summary>
        private IHashObjectList DoCheckNegStock(IHashObject bill)
        {
            IHashObjectList result = new HashObjectList();
            ulong outbillktypeid = DbHelper.ParseCuid(bill["ktypeid"]);
            ulong outbillbtypeid = DbHelper.ParseCuid(bill["btypeid"]);

            foreach (BillDetailDigest billdetail in (IList<BillDetailDigest>) bill["details"])
            {
                // A negative net quantity means more comes in than goes out for that good, so it
                // cannot push stock negative.
                if (billdetail.qty < 0) //不能想当然的根据一张单子中有相同的ptypeid合并明细，之前就因此出现了bug 0<0-35你猜怎么着，跳过了这个判断
                    continue;
                IHashObject stock = BillUtils.LoadGoodsStocks(dbHelper, billdetail.ptypeid, outbillktypeid);
                decimal qty = billdetail.qty;
                decimal ktypeqty = stock == null ? 0 : (decimal)stock["qty"];
                decimal ktypePrice = stock == null ? 0 : (decimal)stock["price"];
                // A good is reported only when stock is below the net outgoing qty; e.g. stock 5
                // and qty 8 is listed with qtystock 5, while equal amounts pass.
                if (ktypeqty < qty)
                {
                    IHashObject detail = new HashObject();
                    detail["ptypeid"] = billdetail.ptypeid;
                    detail["pfullname"] = billdetail.pfullname;
                    detail["qty"] = qty;
                    detail["qtystock"] = ktypeqty;
                    // A non-positive stock price falls back to the recorded purchase price; unlike
                    // CheckInputCostPrice, a negative result is not rejected here.
                    if (ktypePrice <= 0)
                        ktypePrice = BillUtils.ReadPTypeRecpriceBase(dbHelper, billdetail.ptypeid);
                    detail["needinputcostprice"] = (ktypePrice == 0);
                    detail["inputcostprice"] = ktypePrice;
                    detail["isnegstock"] = true;
                    result.Add(detail);
                }
            }
            return result;
        }

        #region 单据明细信息合并到一起
        /// <summary>
        /// 单据的明细信息摘要，只包需要判断是否负库存和最近进价的字段
        /// </summary>
        private class BillDetailDigest
        {
            public ulong ptypeid;
            public string pfullname;
            public decimal qty;

            public BillDetailDigest(ulong ptypeid, string pfullname, decimal qty)
            {
                this.ptypeid = ptypeid;
                this.pfullname = pfullname;
                this.qty = qty;
            }
        }

        /// <summary>
        /// 转化json的对象集合为单据明细的列表
        /// </summary>
        private IDictionary<ulong, BillDetailDigest> MergeBillDetail(IList billDetails)
        {
            Dictionary<ulong, BillDetailDigest> transformed = new Dictionary<ulong, BillDetailDigest>();
            foreach (IDictionary<string, object> billDetail in billDetails)
            {
                ulong ptypeId = DbHelper.ParseCuid(billDetail["ptypeid"]);

                decimal qty = Convert.ToDecimal(billDetail["qty"]);
                string pFullName = (string)billDetail["pfullname"];
                // Repeated ptypeid lines are summed, keeping the first line's pfullname; e.g.
                // lines of 3 and 4 give one digest with qty 7.
                if (transformed.ContainsKey(ptypeId))
                {
                    BillDetailDigest digest = transformed[ptypeId];
                    digest.qty += qty;
                }
                else
                {
                    transformed.Add(ptypeId, new BillDetailDigest(ptypeId, pFullName, qty));
                }
            }
            return transformed;
        }

        /// <summary>
        /// Subtracts incoming from outgoing quantity per good, changing the out digests in place.
        /// Goods netting to exactly zero are dropped, and goods only on the incoming bill are
        /// ignored. For example, out 10 and in 4 gives 6; out 3 and in 5 gives -2, which
        /// DoCheckNegStock then skips.
        /// </summary>
        private IList<BillDetailDigest> GetStockOutDelta(IDictionary<ulong, BillDetailDigest> outBillDetails, IDictionary<ulong, BillDetailDigest> inBillDetails)
        {
            IList<BillDetailDigest> results = new List<BillDetailDigest>();
            foreach (BillDetailDigest outDetail in outBillDetails.Values)
            {
                if (!inBillDetails.ContainsKey(outDetail.ptypeid))
                {
                    results.Add(outDetail);
                    continue;
                }

                BillDetailDigest inDetail = inBillDetails[outDetail.ptypeid];
                outDetail.qty = outDetail.qty - inDetail.qty;
                if (outDetail.qty != 0)
                {
                    results.Add(outDetail);
                }
            }
            return results;
        }
        #endregion 单据明细信息合并到一起
    }
}
