/*
 * Posts goods stock movements for bills into the goodsstocks table, writes the matching dly
 * records, and reverses (Redword) bills that were already posted. The bill type given to the
 * constructor picks the path. Post handles single-direction bills, and PostOutIn and
 * Post_AdjustPriceBill handle two-leg ones. Each detail line goes through StockIn or StockOut,
 * which work out a cost price and total and call StockInWriteDb or StockOutWriteDb to insert,
 * update or delete the goodsstocks row for its ptypeid/ktypeid pair. Most paths then move prop
 * quantities through GoodsStocksDetailPoster and write dly rows through BillUtils. Redword loads a
 * posted bill by vchcode and replays its lines in the opposite direction under new_vchcode, using
 * the costs stored on them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Carpa.Web.Script;

namespace Narnia.Bill
{
    /// <summary>
    /// One instance is bound to a single bill type and one DbHelper, so a bill of the other kind
    /// needs its own poster.
    /// </summary>
    public class GoodsStocksPoster
    {
        /// <summary>
        /// Shared by every stock read and write and by every BillUtils call; parameters are added
        /// to it right before each SQL statement runs.
        /// </summary>
        DbHelper dbHelper;
        /// <summary>
        /// Used whole for loading bills and updating dly cost data; only its first '_' piece
        /// (DlyTableName) is used as the table name when new dly rows are written.
        /// </summary>
        private string dlyName;
        /// <summary>
        /// Picks between Post and the two-leg methods, which way Redword reverses stock, and which
        /// of ktypeid/ktypeid2 is the out side.
        /// </summary>
        private GoodsStocksBillType type;
        /// <summary>
        /// Fixed at construction, so a user-config change made afterwards does not affect an
        /// existing poster.
        /// </summary>
        private bool allowNegStock;
        /// <summary>
        /// When true, StockIn and StockOut also overwrite the line's price, total and assprice with
        /// the computed cost.
        /// </summary>
        private bool fillPriceAndTotal;
        /// <summary>
        /// When false, Post works on clones of the detail lines, so cost values it fills in do not
        /// reach the caller's bill.
        /// </summary>
        private bool modifyDetail;

        /// <summary>
        /// Passes forbidNegStock = false and modifyDetail = false, so negative stock follows the
        /// user config and Post clones the lines.
        /// </summary>
        public GoodsStocksPoster(DbHelper dbHelper, string dlyName, GoodsStocksBillType type, bool fillPriceAndTotal)
            : this(dbHelper, dlyName, type, fillPriceAndTotal, false, false) { }

        /// <summary>
        /// Like the shorter overload, except that the caller chooses whether Post edits the bill's
        /// detail lines in place.
        /// </summary>
        public GoodsStocksPoster(DbHelper dbHelper, string dlyName, GoodsStocksBillType type, bool fillPriceAndTotal, bool modifyDetail)
            : this(dbHelper, dlyName, type, fillPriceAndTotal, false, modifyDetail) { }

        /// <summary>
        /// forbidNegStock only narrows the rule: if it is true, negative stock is refused whatever
        /// the config says; if it is false, the config decides.
        /// </summary>
        public GoodsStocksPoster(DbHelper dbHelper, string dlyName, GoodsStocksBillType type, bool fillPriceAndTotal, bool forbidNegStock, bool modifyDetail)
        {
            this.dbHelper = dbHelper;
            this.dlyName = dlyName;
            this.type = type;

            // forbidNegStock表示禁止负库存，由业务代码自行指定
            allowNegStock = !forbidNegStock && AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AllowNegativeStock);
            this.fillPriceAndTotal = fillPriceAndTotal;
            this.modifyDetail = modifyDetail;
        }

        /// <summary>
        /// 出入库过帐
        /// </summary>
        /// <param name="bill"></param>
        /// <returns>返回成本金额汇总</returns>
        public Decimal Post(IHashObject bill)
        {
            // StockAndWriteDly is neither WriteDlyOnly nor StockAndUpdateDly, so this both changes
            // stock and writes new dly rows.
            return Post(bill, GoodsStocksPostType.StockAndWriteDly);
        }


        /// <summary>
        /// Returns the sum of costtotal over all lines. With WriteDlyOnly the stock steps are
        /// skipped and the result stays 0. StockAndUpdateDly changes stock but updates existing dly
        /// cost data instead of writing new dly rows.
        /// </summary>
        public Decimal Post(IHashObject bill, GoodsStocksPostType posttype)
        {
            //验证单据主键
            if (!bill.ContainsKey("vchcode"))
                throw new Exception("bill的vchcode不能为空！");
            // Post handles only single-direction bills. The two-leg types go through PostOutIn
            // and are rejected here.
            if (type == GoodsStocksBillType.StockOutIn || type == GoodsStocksBillType.StockInOut)
                throw new Exception("单据类型必须是出库类或入库类!！");

            // Sums the costtotal that StockIn/StockOut write onto each line; it is only added to
            // when stock is actually posted.
            Decimal totalForInOrder = 0;
            // A single id is read from the bill header and used for every line, because
            // single-direction bills touch one ktypeid.
            ulong ktypeid = DbHelper.ParseCuid(bill["ktypeid"]);
            // Set to true as soon as a StockOut line is handled, and passed to WriteDlyDetails so
            // the prop detail rows of out-going lines are marked negative; for StockIn bills it
            // stays false.
            Boolean negativeStock = false;
            //遍历所有明细行
            foreach (IHashObject detEntry in (IList)bill["details"])
            {
                // detEntry is cast to HashObject to be cloned, so the lines in "details" must be
                // HashObject instances when modifyDetail is false.
                IHashObject detail = detEntry;
                if (!modifyDetail)
                    detail = ((HashObject)detEntry).Clone();   // 清除上一个出库记录影响
                
                // Fills the line with data from the bill header before the cost work, since the
                // later steps read keys such as ptypeid, qty and pfullname from the line.
                BillUtils.FillDetailInfo(bill, detail);
                // The main stock row is changed first and the prop rows after it, so a
                // negative-stock failure in the main row stops the line before any prop quantity
                // moves.
                if (posttype != GoodsStocksPostType.WriteDlyOnly)
                {
                    if (type == GoodsStocksBillType.StockIn)
                    {
                        StockIn(detail, ktypeid);
                        StockInProp(detail, ktypeid);
                        totalForInOrder += Convert.ToDecimal(detail["costtotal"]);
                    }
                    else if (type == GoodsStocksBillType.StockOut)
                    {
                        StockOut(detail, ktypeid);
                        StockOutProp(detail, ktypeid);
                        totalForInOrder += Convert.ToDecimal(detail["costtotal"]);
                        negativeStock = true;
                    }
                }
                // Runs even for WriteDlyOnly, so an out-going line is prepared with NegGoodsDly
                // before it reaches either dly write below.
                if (type == GoodsStocksBillType.StockOut)
                {
                    BillUtils.NegGoodsDly(detail);
                    negativeStock = true;
                }

                // Both branches write the same detail, so the cost values set by StockIn/StockOut
                // above reach the dly data in either case.
                if (posttype == GoodsStocksPostType.StockAndUpdateDly)
                    BillUtils.UpdateDlyCostData(dbHelper, detail, dlyName);
                else
                {
                    //写出入库记录
                    BillUtils.WriteDly(dbHelper, detail, DlyTableName);
                    // The cast expects WriteDly to have left a UInt64 "dlyorder" on the detail; it
                    // links the prop detail rows to the dly row just written.
                    var dlyorder = (UInt64)detail["dlyorder"];
                    var propDetails = (IHashObjectList)detail["propdetails"];
                    WriteDlyDetails(dlyorder, propDetails, negativeStock);
                }

            }

            // For a two-line out bill with costtotals 12.50 and 7.50, this returns 20.00.
            return totalForInOrder;
        }


        /// <summary>
        /// 先出库再入库
        /// </summary>
        /// <param name="bill"></param>
        /// <returns></returns>
        public CostTotals PostOutIn(IHashObject bill)
        {
            //验证单据主键
            if (!bill.ContainsKey("vchcode"))
                throw new Exception("bill的vchcode不能为空！");
            // Only the two-leg types pass; single-direction bills must go through Post.
            if (type != GoodsStocksBillType.StockOutIn && type != GoodsStocksBillType.StockInOut)
                throw new Exception("单据类型不是先出库再入库类或先入库再出库类!");

            // For StockInOut the out side is ktypeid2 and the in side is ktypeid; for StockOutIn
            // it is the other way round.
            String outKTypeField = GetOutKTypeField();
            String inKTypeField = GetInKTypeField();

            //先出库
            ulong outKtypeid = DbHelper.ParseCuid(bill[outKTypeField]);

            // If the bill has no in-side field, both legs post against the same ktypeid.
            ulong inKtypeid = outKtypeid;
            if (bill.ContainsKey(inKTypeField))
                inKtypeid = DbHelper.ParseCuid(bill[inKTypeField]);

            // TotalOut collects the costtotal of the out-lines and TotalIn that of the in-lines,
            // so a caller can compare the two legs.
            CostTotals costTotals = new CostTotals();

            //遍历出库明细行
            foreach (IDictionary<string, Object> detail in (IList)bill["outDetails"])
            {
                // Unlike Post, the lines here are edited in place, so the computed costs stay on
                // the caller's bill.
                BillUtils.FillDetailInfo(bill, detail, outKTypeField);
                StockOut(detail, outKtypeid);
                StockOutProp(detail, outKtypeid);
                // Every out-line is posted before any in-line, so a stock shortage on the out side
                // stops the bill before anything is stocked in.
                costTotals.TotalOut += Convert.ToDecimal(detail["costtotal"]);

                //写出入库记录
                detail["usedtype"] = 0;
                // usedtype 0 marks the out leg and usedtype 1 the in leg on the dly rows of the
                // same bill.
                BillUtils.NegGoodsDly(detail);
                BillUtils.WriteDly(dbHelper, detail, DlyTableName);

                var dlyorder = (UInt64)detail["dlyorder"];
                // Here a line without propdetails is allowed and simply has no prop detail rows.
                if (detail.ContainsKey("propdetails"))
                {
                    var propDetails = (IHashObjectList)detail["propdetails"];
                    WriteDlyDetails(dlyorder, propDetails, true);
                }
            }

            //后入库
            foreach (IDictionary<string, Object> detail in (IList)bill["inDetails"])
            {
                // In-lines are costed by GetStockInCost against the in-side ktypeid, not from the
                // out leg's cost.
                BillUtils.FillDetailInfo(bill, detail, inKTypeField);
                StockIn(detail, inKtypeid);
                StockInProp(detail, inKtypeid);
                costTotals.TotalIn += Convert.ToDecimal(detail["costtotal"]);

                // NegGoodsDly is not applied to in-lines, so they are written with their own sign.
                detail["usedtype"] = 1;
                BillUtils.WriteDly(dbHelper, detail, DlyTableName);

                // WriteDlyDetails gets isNeg false here, matching the positive direction of the in
                // leg.
                var dlyorder = (UInt64)detail["dlyorder"];
                if (detail.ContainsKey("propdetails"))
                {
                    var propDetails = (IHashObjectList)detail["propdetails"];
                    WriteDlyDetails(dlyorder, propDetails, false);
                }
            }


            // The same detail dictionaries now also hold costprice, costtotal and dlyorder.
            return costTotals;
        }

        /// <summary>
        /// Same two-leg flow as PostOutIn, but only the main goodsstocks rows and dly rows are
        /// written; prop quantities and prop detail rows are left alone.
        /// </summary>
        public CostTotals Post_AdjustPriceBill(IHashObject bill)
        {
            //验证单据主键
            if (!bill.ContainsKey("vchcode"))
                throw new Exception("bill的vchcode不能为空！");
            if (type != GoodsStocksBillType.StockOutIn && type != GoodsStocksBillType.StockInOut)
                throw new Exception("单据类型不是先出库再入库类或先入库再出库类!");

            // The same field rule as PostOutIn: StockInOut takes ktypeid2 as the out side, and
            // StockOutIn takes ktypeid.
            String outKTypeField = GetOutKTypeField();
            String inKTypeField = GetInKTypeField();

            //先出库
            ulong outKtypeid = DbHelper.ParseCuid(bill[outKTypeField]);

            // Falls back to the out-side id when the bill has no in-side field.
            ulong inKtypeid = outKtypeid;
            if (bill.ContainsKey(inKTypeField))
                inKtypeid = DbHelper.ParseCuid(bill[inKTypeField]);

            // Totals are summed just as in PostOutIn.
            CostTotals costTotals = new CostTotals();

            //遍历出库明细行
            foreach (IDictionary<string, Object> detail in (IList)bill["outDetails"])
            {
                // Out-lines are handled in full before the in-lines, just as in PostOutIn.
                BillUtils.FillDetailInfo(bill, detail, outKTypeField);
                StockOut(detail, outKtypeid);
                // costtotal was just set by StockOut from the stock row's average cost or the
                // input cost.
                costTotals.TotalOut += Convert.ToDecimal(detail["costtotal"]);

                //写出入库记录
                detail["usedtype"] = 0;
                // The dly row is written without prop detail rows, unlike PostOutIn.
                BillUtils.NegGoodsDly(detail);
                BillUtils.WriteDly(dbHelper, detail, DlyTableName);
            }

            //后入库
            foreach (IDictionary<string, Object> detail in (IList)bill["inDetails"])
            {
                // Both legs of the same bill are handled within one call on the shared DbHelper.
                BillUtils.FillDetailInfo(bill, detail, inKTypeField);
                StockIn(detail, inKtypeid);
                // TotalIn sums the costs from GetStockInCost, not the out-leg costs.
                costTotals.TotalIn += Convert.ToDecimal(detail["costtotal"]);

                // Marks the in leg with usedtype 1, matching PostOutIn.
                detail["usedtype"] = 1;
                BillUtils.WriteDly(dbHelper, detail, DlyTableName);
            }

            // The returned totals cover only the main rows, since prop rows are not posted here.
            return costTotals;
        }

        /// <summary>
        /// A bill that stocked in is reversed by stocking out, a bill that stocked out by stocking
        /// in, and a two-leg bill by undoing both legs. A type outside these cases falls through
        /// the switch and nothing is done.
        /// </summary>
        public void Redword(ulong vchcode, ulong new_vchcode)
        {
            switch (type)
            {
                case GoodsStocksBillType.StockIn: StockInRedword(vchcode, new_vchcode, allowNegStock);
                    break;
                case GoodsStocksBillType.StockOut: StockOutRedword(vchcode, new_vchcode);
                    break;
                case GoodsStocksBillType.StockOutIn:
                case GoodsStocksBillType.StockInOut: StockOutInRedword(vchcode, new_vchcode, allowNegStock);
                    break;
            }
        }

        /// <summary>
        /// Reverses a bill posted with Post_AdjustPriceBill, so like that method it leaves prop
        /// quantities and prop detail rows alone.
        /// </summary>
        public void Redword_AdjustPriceBill(ulong vchcode, ulong new_vchcode)
        {
            DoRedwordAdjustPriceBill(vchcode, new_vchcode);
        }

        /// <summary>
        /// Always writes to the DlyTableName prefix, so prop detail rows land in the same table as
        /// their dly row.
        /// </summary>
        private void WriteDlyDetails(UInt64 dlyorder, IHashObjectList propDetails, bool isNeg)
        {
            BillUtils.WriteDlyDetails(dbHelper, dlyorder, propDetails, isNeg, DlyTableName);
        }

        /// <summary>
        /// Lines without propdetails are skipped. Otherwise each prop row's qty is stocked in under
        /// the line's ptypeid and the given ktypeid, keyed by prop1..prop3.
        /// </summary>
        private void StockInProp(IDictionary<String, Object> detail, ulong ktypeid)
        {
            if (!detail.ContainsKey("propdetails"))
                return;


            // ptypeid comes from the parent line, so every prop row of one line goes to the same
            // product.
            ulong ptypeid = AppUtils.FetchValue<ulong>(detail, "ptypeid");

            // One GoodsStocksDetailPoster is reused for all prop rows of this line on the same
            // DbHelper.
            var poster = new GoodsStocksDetailPoster(dbHelper);
            foreach (IDictionary<String, Object> propDetail in (IList)detail["propdetails"])
            {
                var hobj = (Carpa.Web.Script.IHashObject)propDetail;
                ulong prop1 = hobj.GetValue<ulong>("prop1");
                ulong prop2 = hobj.GetValue<ulong>("prop2");
                ulong prop3 = hobj.GetValue<ulong>("prop3");
                // Each prop row must be an IHashObject holding prop1, prop2, prop3 and qty for the
                // GetValue reads.
                decimal qty = hobj.GetValue<decimal>("qty");

                poster.StockIn(ktypeid, ptypeid, prop1, prop2, prop3, qty);
            }
        }
        /// <summary>
        /// The mirror of StockInProp: each prop row's qty is taken out under the line's ptypeid and
        /// the given ktypeid. No negative-stock check is made here.
        /// </summary>
        private void StockOutProp(IDictionary<String, Object> detail, ulong ktypeid)
        {
            if (!detail.ContainsKey("propdetails"))
                return;

            ulong ptypeid = AppUtils.FetchValue<ulong>(detail, "ptypeid");

            // A fresh poster per line, as in StockInProp, sharing the same DbHelper.
            var poster = new GoodsStocksDetailPoster(dbHelper);
            foreach (IDictionary<String, Object> propDetail in (IList)detail["propdetails"])
            {
                var hobj = (Carpa.Web.Script.IHashObject)propDetail;
                ulong prop1 = hobj.GetValue<ulong>("prop1");
                ulong prop2 = hobj.GetValue<ulong>("prop2");
                ulong prop3 = hobj.GetValue<ulong>("prop3");
                decimal qty = hobj.GetValue<decimal>("qty");

                poster.StockOut(ktypeid, ptypeid, prop1, prop2, prop3, qty);
            }
        }

        /// <summary>
        /// For StockInOut the out side reads ktypeid2, and for every other type ktypeid.
        /// </summary>
        private String GetOutKTypeField()
        {
            if (type == GoodsStocksBillType.StockInOut)
                return "ktypeid2";
            else
                return "ktypeid";
        }

        /// <summary>
        /// For StockInOut the in side reads ktypeid, and for every other type ktypeid2.
        /// </summary>
        private String GetInKTypeField()
        {
            if (type == GoodsStocksBillType.StockInOut)
                return "ktypeid";
            else
                return "ktypeid2";
        }

        /// <summary>
        /// The part of dlyName before the first '_'; for "x_y" this is "x", and a name without '_'
        /// is used whole.
        /// </summary>
        private String DlyTableName
        {
            get {
                var names = dlyName.Split('_');
                return names[0];
            }
        }

        /// <summary>
        /// The stored costprice and costtotal are passed with isRedWord true, so the same value
        /// leaves stock as came in. Each reversed line is written under new_vchcode with reverse
        /// true, and its prop detail rows are marked negative.
        /// </summary>
        private void StockInRedword(ulong vchcode, ulong new_vchcode, bool _allowNegStock)
        {
            //载入主单
            IHashObject bill = BillUtils.Load(dbHelper, vchcode, dlyName);

            //转换明细行的定义, 方便写入日志记录字段
            bill["details"] = BillDataConvertor.DetailToLevel((IList)bill["details"]);

            //遍历所有明细行
            foreach (IHashObject detail in (IList)bill["details"])
            {
                // The quantity check uses the stored qty from the original line, not one freshly
                // computed.
                decimal qty = (decimal)detail["qty"];
                // On a shortage that is not allowed, StockOutWriteDb returns before writing, so
                // the exception below leaves this line unchanged; lines reversed earlier in the
                // loop are already written.
                var stockOutRet = StockOutWriteDb((UInt64)detail["ptypeid"], (UInt64)detail["ktypeid"], qty,
                    (decimal)detail["costprice"], (decimal)detail["costtotal"], _allowNegStock, true);

                if (stockOutRet.IsNegStock && !_allowNegStock)
                {
                    throw new Exception(string.Format("商品【{0}】出现负库存，需求量{1}{3}, 实际库存量{2}{3}",
                                detail["pfullname"],
                                qty.ToString("0.####"),
                                stockOutRet.QtyStock.ToString("0.####"),
                                detail["ptypeunit"]));
                }


                //载入图样明细, 并出库
                ulong ktypeid = detail.GetValue<ulong>("ktypeid");
                // Prop rows use the line's own ktypeid, and the main stock row above uses it too.
                StockOutProp(detail, ktypeid);

                //写出入库记录
                var redDetail = WriteRedwordDly(new_vchcode, detail, true);
                // The dlyorder comes from the new red record, not from the original line, so the
                // prop detail rows attach to the reversal.
                var dlyorder = (UInt64)redDetail["dlyorder"];
                var propDetails = (IHashObjectList)detail["propdetails"];
                WriteDlyDetails(dlyorder, propDetails, true);
            }
        }

        private IHashObject WriteRedwordDly(ulong new_vchcode, Carpa.Web.Script.IHashObject detail, bool reverse)
        {
            return BillUtils.WriteRedwordDly(dbHelper, new_vchcode, detail, reverse, DlyTableName);
        }

        /// <summary>
        /// Puts every line's stored quantity and cost back into stock and writes a red record with
        /// reverse false. No negative check is needed because stock only grows here.
        /// </summary>
        private void StockOutRedword(ulong vchcode, ulong new_vchcode)
        {
            //载入出库记录
            IHashObject bill = BillUtils.Load(dbHelper, vchcode, dlyName);

            //转换明细行的定义, 方便写入日志记录字段
            bill["details"] = BillDataConvertor.DetailToLevel((IList)bill["details"]);

            // Collects the stored costtotal of each line.
            decimal costtotalFromOlderDly = 0;
            //遍历所有明细行
            foreach (IHashObject detail in (IList)bill["details"])
            {
                // The main row uses the bill header's ktypeid, while the prop rows below use the
                // line's ktypeid.
                StockInWriteDb((UInt64)detail["ptypeid"], (UInt64)bill["ktypeid"],
                    (decimal)detail["qty"], (decimal)detail["costprice"], (decimal)detail["costtotal"]);
                costtotalFromOlderDly += (decimal)detail["costtotal"];


                //载入图样明细, 并入库
                ulong ktypeid = detail.GetValue<ulong>("ktypeid");
                // Prop quantities go back in under the line's ktypeid.
                StockInProp(detail, ktypeid);


                //写出入库记录
                var redDetail = WriteRedwordDly(new_vchcode, detail, false);
                // Links the prop detail rows to the new red dly row.
                var dlyorder = (UInt64)redDetail["dlyorder"];
                var propDetails = (IHashObjectList)detail["propdetails"];
                WriteDlyDetails(dlyorder, propDetails, false);
            }
        }

        /// <summary>
        /// Undoes the in leg first by taking its quantity back out, with the usual negative-stock
        /// check, and then returns the out leg's quantity to stock. In-lines use the in-side id
        /// from the header and out-lines the out-side id, chosen as in GetOutKTypeField and
        /// GetInKTypeField.
        /// </summary>
        private void StockOutInRedword(ulong vchcode, ulong new_vchcode, bool _allowNegStock)
        {
            //载入明细行
            IHashObject bill = BillUtils.Load(dbHelper, vchcode, dlyName);

            //转换明细行的定义, 方便写入日志记录字段
            bill["outDetails"] = BillDataConvertor.DetailToLevel((IList)bill["outDetails"]);
            // Both line lists are converted before the loops so that WriteRedwordDly gets lines in
            // the same form as in the single-direction reversals.
            bill["inDetails"] = BillDataConvertor.DetailToLevel((IList)bill["inDetails"]);

            // The same field choice as GetOutKTypeField and GetInKTypeField, written out inline.
            String outKtypeIdField = "ktypeid";
            String inKtypeIdField = "ktypeid2";
            if (type == GoodsStocksBillType.StockInOut)
            {
                outKtypeIdField = "ktypeid2";
                inKtypeIdField = "ktypeid";
            }

            // Reversing the in leg first means a shortage is found before anything is put back on
            // the out side.
            foreach (IHashObject detail in (IList)bill["inDetails"])
            {
                // The stored qty is what was stocked in and must now come back out.
                decimal qty = (decimal)detail["qty"];
                // The main stock row uses the in-side id from the header, while the prop rows
                // below use the line's ktypeid.
                var stockOutRet = StockOutWriteDb((UInt64)detail["ptypeid"], (UInt64)bill[inKtypeIdField], qty,
                    (decimal)detail["costprice"], (decimal)detail["costtotal"], _allowNegStock, true);
                if (stockOutRet.IsNegStock && !_allowNegStock)
                {
                    // Both amounts are rounded and formatted with AppUtils for the message;
                    // StockInRedword formats with "0.####" instead.
                    var curStockQty = AppUtils.DecimalToStr(AppUtils.Round(stockOutRet.QtyStock));
                    var curQty = AppUtils.DecimalToStr(AppUtils.Round(qty));
                    throw new Exception(String.Format("商品【{0}】出现负库存，需求量{1}{3}, 实际库存量{2}{3}",
                        detail["pfullname"],
                        curQty,
                        curStockQty,
                        detail["ptypeunit"]));

                }

                //载入图样明细, 并出库
                ulong ktypeid = detail.GetValue<ulong>("ktypeid");
                // The in-line's prop quantities are taken back out under its own ktypeid.
                StockOutProp(detail, ktypeid);

                //写出入库记录
                var redDetail = WriteRedwordDly(new_vchcode, detail, true);
                // The dlyorder comes from the red row, so the prop detail rows are marked negative
                // against the reversal.
                var dlyorder = (UInt64)redDetail["dlyorder"];
                var propDetails = (IHashObjectList)detail["propdetails"];
                WriteDlyDetails(dlyorder, propDetails, true);
            }

            // Each out-line's stored quantity and cost go back into the out-side stock row.
            foreach (IHashObject detail in (IList)bill["outDetails"])
            {
                StockInWriteDb((UInt64)detail["ptypeid"], (UInt64)bill[outKtypeIdField],
                    (decimal)detail["qty"], (decimal)detail["costprice"], (decimal)detail["costtotal"]);

                ulong ktypeid = detail.GetValue<ulong>("ktypeid");
                // Prop quantities go back in under the line's ktypeid.
                StockInProp(detail, ktypeid);

                //写出入库记录
                var redDetail = WriteRedwordDly(new_vchcode, detail, false);
                var dlyorder = (UInt64)redDetail["dlyorder"];
                var propDetails = (IHashObjectList)detail["propdetails"];
                // Prop detail rows are written with isNeg false because this leg adds stock back.
                WriteDlyDetails(dlyorder, propDetails, false);
            }
        }

        /// <summary>
        /// Like StockOutInRedword, but the lines are not converted with DetailToLevel and no prop
        /// quantities or prop detail rows are handled, matching Post_AdjustPriceBill.
        /// </summary>
        private void DoRedwordAdjustPriceBill(ulong vchcode, ulong new_vchcode)
        {
            // Copies the field so both the stock write and the check below use the same setting.
            bool _allowNegStock = allowNegStock;

            //载入明细行
            IHashObject bill = BillUtils.Load(dbHelper, vchcode, dlyName);

            // Chooses the out and in fields inline, as in StockOutInRedword.
            String outKtypeIdField = "ktypeid";
            String inKtypeIdField = "ktypeid2";
            if (type == GoodsStocksBillType.StockInOut)
            {
                outKtypeIdField = "ktypeid2";
                inKtypeIdField = "ktypeid";
            }

            // The in leg is reversed first, so a shortage stops the reversal before the out-side
            // stock is restored.
            foreach (IHashObject detail in (IList)bill["inDetails"])
            {
                decimal qty = (decimal)detail["qty"];
                // isRedWord true keeps the stored costprice and costtotal as the outgoing cost.
                var stockOutRet = StockOutWriteDb((UInt64)detail["ptypeid"], (UInt64)bill[inKtypeIdField], qty,
                    (decimal)detail["costprice"], (decimal)detail["costtotal"], _allowNegStock, true);
                if (stockOutRet.IsNegStock && !_allowNegStock)
                {
                    var curStockQty = AppUtils.DecimalToStr(AppUtils.Round(stockOutRet.QtyStock));
                    var curQty = AppUtils.DecimalToStr(AppUtils.Round(qty));
                    throw new Exception(String.Format("商品【{0}】出现负库存，需求量{1}{3}, 实际库存量{2}{3}",
                        detail["pfullname"],
                        curQty,
                        curStockQty,
                        detail["ptypeunit"]));

                }


                ulong ktypeid = detail.GetValue<ulong>("ktypeid");


                //写出入库记录
                var redDetail = WriteRedwordDly(new_vchcode, detail, true);
            }


            // Returns each out-line's stored quantity and cost to the out-side stock row.
            foreach (IHashObject detail in (IList)bill["outDetails"])
            {
                StockInWriteDb((UInt64)detail["ptypeid"], (UInt64)bill[outKtypeIdField],
                    (decimal)detail["qty"], (decimal)detail["costprice"], (decimal)detail["costtotal"]);


                ulong ktypeid = detail.GetValue<ulong>("ktypeid");

                //写出入库记录
                var redDetail = WriteRedwordDly(new_vchcode, detail, false);
            }
        }

        /// <summary>
        /// Reads qty and the ids from the line, costs it with GetStockInCost, adds it to stock, and
        /// writes the cost back onto the line. With fillPriceAndTotal, price and total become the
        /// cost too, and assprice becomes total/assqty rounded to 2 places; for total 100 and
        /// assqty 8 that is 12.5.
        /// </summary>
        private void StockIn(IDictionary<String, Object> detail, ulong ktypeid)
        {
            ulong ptypeid = DbHelper.ParseCuid(detail["ptypeid"]);
            ulong btypeid = DbHelper.ParseCuid(detail["btypeid"]);
            decimal qty = Convert.ToDecimal(detail["qty"]);

            decimal price;
            decimal total;
            GetStockInCost(detail, ktypeid, ptypeid, qty, out price, out total);
            // Returns the quantity held before this stock-in, or 0 when the row is new.
            decimal qtyStock = StockInWriteDb(ptypeid, ktypeid, qty, price, total);
            // The condition holds when the new quantity is below zero; for a stored -5 and qty 3
            // the result is -2. The check runs after the row has already been written.
            AppUtils.CheckError(qtyStock + qty < 0 && !allowNegStock,
                                String.Format("商品{0}出现负库存，保存失败！", detail["pfullname"]));


            detail["costprice"] = price;
            detail["costtotal"] = total;
            if (fillPriceAndTotal)
            {
                detail["price"] = price;
                detail["total"] = total;

                decimal assQty = AppUtils.FetchValue<decimal>(detail, "assqty");
                detail["assprice"] = AppUtils.Round(total / assQty, 2);
            }
        }

        /// <summary>
        /// A nonzero inputcostprice is used as given. If it is 0, the price stays 0 for a line with
        /// needinputcostprice set and pstatus 1; otherwise it is loaded with LoadCostPrice. The
        /// total is the price times qty rounded to 2 places, unless a positive inputcosttotal
        /// replaces it. For price 3.333 and qty 3 that gives 9.999 rounded to 10.00, and an
        /// inputcosttotal of 9.9 would give 9.9, with the price left unchanged.
        /// </summary>
        private void GetStockInCost(IDictionary<String, Object> detail, ulong ktypeid, ulong ptypeid, decimal qty, out decimal costprice, out decimal costtotal)
        {
            costprice = AppUtils.FetchValue<decimal>(detail, "inputcostprice");
            if (costprice == 0)
            {
                var hasneedInputPrice = AppUtils.FetchValue<bool>(detail, "needinputcostprice");
                var isGift = detail.ContainsKey("pstatus") && Convert.ToInt32(detail["pstatus"]) == 1;
                if (hasneedInputPrice && isGift)
                    costprice = 0;
                else
                    costprice = BillUtils.LoadCostPrice(dbHelper, ptypeid, ktypeid);
            }
            costtotal = AppUtils.Round(costprice * qty, 2);
            if (detail.ContainsKey("inputcosttotal") && Convert.ToDecimal(detail["inputcosttotal"]) > 0)
            {
                costtotal = Convert.ToDecimal(detail["inputcosttotal"]);
            }
        }

        /// <summary>
        /// Takes qty out of the stock row, passing any input cost price and qty*price rounded with
        /// AppUtils.Round as the input total, and writes the resulting cost onto the line.
        /// </summary>
        private void StockOut(IDictionary<String, Object> detail, ulong ktypeid)
        {
            ulong ptypeid = DbHelper.ParseCuid(detail["ptypeid"]);
            decimal qty = Convert.ToDecimal(detail["qty"]);
            decimal inputCostPrice = AppUtils.FetchValue<decimal>(detail, "inputcostprice");

            // isRedWord false lets StockOutWriteDb work the cost out from the stored stock when no
            // input price is given.
            var stockOutRet = StockOutWriteDb(ptypeid, ktypeid, qty, 
                inputCostPrice, AppUtils.Round(qty * inputCostPrice), 
                allowNegStock, false);
            // The message shows the needed qty and the stock held before this line.
            AppUtils.CheckError(stockOutRet.IsNegStock && !allowNegStock,
                                String.Format("商品{0}出现负库存，需求量{1}{3}, 实际库存量{2}{3}", detail["pfullname"], qty,
                                              stockOutRet.QtyStock, detail["ptypeunit"]));

            // On a blocked shortage StockOutWriteDb returns early, and CostPrice and CostTotal
            // stay 0 in its result.
            detail["costprice"] = stockOutRet.CostPrice;
            detail["costtotal"] = stockOutRet.CostTotal;
            if (fillPriceAndTotal)
            {
                detail["price"] = stockOutRet.CostPrice;
                detail["total"] = stockOutRet.CostTotal;

                decimal assQty = AppUtils.FetchValue<decimal>(detail, "assqty");
                detail["assprice"] = AppUtils.Round(stockOutRet.CostTotal / assQty, 2);
            }
        }

        /// <summary>
        /// Works out the outgoing cost and writes the new stock state. If qty exceeds the stored
        /// quantity, IsNegStock and QtyStock are set, and when negative stock is not allowed it
        /// returns at once with nothing written. A missing row counts as quantity, price and total
        /// 0.
        /// </summary>
        private StockOutResult StockOutWriteDb(ulong ptypeid, ulong ktypeid, decimal qty,
           decimal inputcostprice, decimal inputcosttotal, bool allowNegStock, bool isRedWord)
        {
            var stockOutResult = new StockOutResult();

            IHashObject goodsStock = BillUtils.LoadGoodsStocks(dbHelper, ptypeid, ktypeid, true);
            decimal firstQtyInDb = 0;
            decimal firstPriceInDb = 0;
            decimal firstTotalInDb = 0;
            if (goodsStock != null)
            {
                firstQtyInDb = (decimal)goodsStock["qty"];
                firstPriceInDb = (decimal)goodsStock["price"];
                firstTotalInDb = (decimal)goodsStock["total"];
            }

            // A missing row holds 0, so any positive qty counts as a shortage there.
            if (qty > firstQtyInDb)
            {
                stockOutResult.IsNegStock = true;
                stockOutResult.QtyStock = firstQtyInDb;
                if (!allowNegStock)
                {
                    return stockOutResult;
                }
            }

            decimal costprice = 0;
            decimal costtotal = 0;
            // For reversals the given cost is used without rounding, so the stored values from the
            // original line come back out unchanged.
            if (isRedWord)
            {
                costprice = inputcostprice;
                costtotal = inputcosttotal;
            }
            else
            {
                // On a shortage the stock row can't give a cost, so the input price is used, or a
                // loaded cost price with total = price * qty when the input price is not positive.
                if (qty > firstQtyInDb)
                {
                    if (inputcostprice <= 0)
                    {
                        inputcostprice = BillUtils.LoadCostPrice(dbHelper, ptypeid, ktypeid);
                        inputcosttotal = inputcostprice * qty;
                    }
                    costprice = inputcostprice;
                    costtotal = inputcosttotal;
                }
                else
                {
                    // A nonzero input price is used together with the input total as given.
                    if (inputcostprice == 0)
                    {
                        //如果仓库之前的成本单价和成本金额都为0
                        if (firstPriceInDb == 0 && firstTotalInDb == 0)
                            costprice = 0;
                        //否则如果仓库之前成本单价为0, 就载入基准成本
                        else if (firstPriceInDb <= 0)
                        {
                            costprice = BillUtils.LoadCostPrice(dbHelper, ptypeid, ktypeid);
                        }
                        //否则就载入之前的成本单价
                        else
                        {
                            costprice = firstPriceInDb;
                        }

                        // With no positive stored quantity, there is no stored total to draw the
                        // cost from.
                        if (firstQtyInDb <= 0)
                            costtotal = costprice * qty;
                        else
                        {
                            // The goods left behind keep the stored price, and this line takes
                            // whatever part of the stored total remains. For stored qty 3, total
                            // 10.00 and price 3.3333, taking 1 leaves 2 * 3.3333 = 6.67, so
                            // costtotal = 3.33 and costprice = 3.33. Taking all 3 leaves 0, so
                            // costtotal = 10.00, which clears the stored total.
                            if (firstTotalInDb > 0)
                            {
                                costtotal = firstTotalInDb - AppUtils.Round((firstQtyInDb - qty) * costprice, 2);
                                costprice = costtotal / qty;
                            }
                            else
                                costtotal = costprice * qty;
                        }
                    }
                    else
                    {
                        costprice = inputcostprice;
                        costtotal = inputcosttotal;
                    }
                }
                // The price is rounded with AppUtils.Round's default precision, and the total to 2
                // places.
                costprice = AppUtils.Round(costprice);
                costtotal = AppUtils.Round(costtotal, 2);
            }

            // A line with a positive qty and price but a total that came out as 0 is refused.
            if (costtotal == 0)
            {
                if (qty > 0 && costprice > 0)
                    throw new Exception("商品出库成本金额太小，超出系统允许范围！");
            }

            // This point is reached without a row only when negative stock is allowed, so the new
            // row starts at -qty and -total.
            if (goodsStock == null)
            {
                dbHelper.AddParameter("@qty", qty);
                dbHelper.AddParameter("@price", costprice);
                dbHelper.AddParameter("@total", costtotal);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL("insert into goodsstocks (ptypeid,ktypeid,qty,price,total,profileid) values (@ptypeid, @ktypeid, -@qty, @price, -@total, @profileid) ");

            }
            else
            {
                // The new total and quantity are what remains after this line.
                decimal avgPrice = firstPriceInDb;
                decimal avgTotal = firstTotalInDb - costtotal;
                decimal oQtyStock = firstQtyInDb - qty;

                // A row left with zero quantity and zero total is deleted rather than kept empty.
                if (avgTotal == 0 && oQtyStock == 0)
                {
                    dbHelper.AddParameter("@ptypeid", ptypeid);
                    dbHelper.AddParameter("@ktypeid", ktypeid);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.ExecuteNonQuerySQL("delete from goodsstocks where profileid=@profileid and ptypeid=@ptypeid and ktypeid=@ktypeid");
                }
                else
                {
                    // The stored price is kept when this line was costed at it. Otherwise the
                    // average is taken again from what remains: for 6.67 over 2 that is 3.335.
                    // With a remaining quantity of 0, the stored price is kept.
                    if (avgPrice != costprice)
                    {
                        if (oQtyStock != 0)
                        {
                            avgPrice = avgTotal / oQtyStock;
                        }
                    }


                    dbHelper.AddParameter("@qty", oQtyStock);
                    dbHelper.AddParameter("@price", avgPrice);
                    dbHelper.AddParameter("@total", avgTotal);
                    dbHelper.AddParameter("@ptypeid", ptypeid);
                    dbHelper.AddParameter("@ktypeid", ktypeid);
                    dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                    dbHelper.ExecuteNonQuerySQL("update goodsstocks set qty=@qty, price=@price, total=@total where profileid=@profileid and ptypeid=@ptypeid and ktypeid=@ktypeid ");
                }
            }

            stockOutResult.CostPrice = costprice;
            stockOutResult.CostTotal = costtotal;
            return stockOutResult;
        }

        /// <summary>
        /// Checks for a zero total first, then adds qty and total to the stock row (or inserts one)
        /// and sets the price to the new total divided by the new quantity. Returns the quantity
        /// held before, or 0 for a new row.
        /// </summary>
        private decimal StockInWriteDb(ulong ptypeid, ulong ktypeid, decimal qty, decimal price, decimal total)
        {
            // The check runs before any read or write, so a refused line leaves the row untouched.
            if (total == 0)
            {
                if (qty > 0 && price > 0)
                    throw new Exception("商品入库成本金额太小，超出系统允许范围！");
            }

            IHashObject goodsStock = BillUtils.LoadGoodsStocks(dbHelper, ptypeid, ktypeid, true);

            if (goodsStock == null)
            {
                dbHelper.AddParameter("@qty", qty);
                dbHelper.AddParameter("@price", price);
                dbHelper.AddParameter("@total", total);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                dbHelper.AddParameter("@profileid", AppUtils.GetProfileId());
                dbHelper.ExecuteNonQuerySQL("insert into goodsstocks (ptypeid,ktypeid,qty,price,total, profileid) values (@ptypeid, @ktypeid, @qty, @price, @total, @profileid) ");
                return 0;
            }
            else
            {
                // For stored qty 2 and total 6.67 with 1 at 3.33 added, the result is qty 3 and
                // total 10.00, and the price is 10.00 / 3 rounded.
                qty += (decimal)goodsStock["qty"];
                total += (decimal)goodsStock["total"];
                // A quantity of 0 would make the division fail, so the price is set to 0 instead.
                if (qty == 0)
                    price = 0;
                else 
                    price = AppUtils.Round(total / qty);

                dbHelper.AddParameter("@qty", qty);
                dbHelper.AddParameter("@price", price);
                dbHelper.AddParameter("@total", total);
                dbHelper.AddParameter("@ptypeid", ptypeid);
                dbHelper.AddParameter("@ktypeid", ktypeid);
                // Both statements run in one call; the second deletes the row if the update left
                // quantity, total and price all at 0.
                dbHelper.ExecuteNonQuerySQL("update goodsstocks set qty=@qty, price=@price, total=@total where ptypeid=@ptypeid and ktypeid=@ktypeid;\r\n" + 
                              "delete from goodsstocks where  ptypeid=@ptypeid and ktypeid=@ktypeid and qty=0 and total=0 and price=0"
                );

                // goodsStock still holds the values read before the update, so this is the earlier
                // quantity.
                return (decimal)goodsStock["qty"];
            }
        }

        /// <summary>
        /// IsNegStock and QtyStock are set only when the quantity asked for exceeds stock;
        /// CostPrice and CostTotal are set only when the write went ahead.
        /// </summary>
        private class StockOutResult
        {
            public bool IsNegStock = false;
            public decimal QtyStock = 0;

            public decimal CostPrice = 0;
            public decimal CostTotal = 0;
        }
    }


    /// <summary>
    /// Filled by PostOutIn and Post_AdjustPriceBill: TotalOut sums the out-lines' costtotal and
    /// TotalIn sums the in-lines'.
    /// </summary>
    public class CostTotals
    {
        public decimal TotalOut = 0;
        public decimal TotalIn = 0;
    }
}
