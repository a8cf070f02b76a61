/*
 * Saves and red-words consignment bills on top of the generic goods-bill flow. Saving checks post
 * power, negative stock and cost price, writes the index and posts stock out through
 * GoodsStocksPoster. Each detail is then rewritten as a receiving entry in dlyother with
 * commission stock in, the account entries are booked, and customer price and discount tracking is
 * updated. Red-wording reloads the dlyother rows, regroups them with BillDataConvertor and posts
 * the matching commission stock out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Carpa.Web.Script;

namespace Narnia.Bill {
    /// <summary>
    /// 商品代销_优化价格单
    /// </summary>
    public class ConsignBillHelper : GoodsBillHelper {
        public ConsignBillHelper(DbHelper dbHelper) : base(dbHelper, 25) {
        }

        protected override IHashObject DoLoad(ulong vchcode) {
            return BillUtils.LoadConsignBill(dbHelper, vchcode);
        }

        protected override GoodsStocksPoster DoCreateStockPoster() {
            return new GoodsStocksPoster(dbHelper, "dlyother_consign", GoodsStocksBillType.StockOut, false, true);
        }

        protected override void DoSave(IHashObject bill) {
            UserLimitPower.CheckLoginUserPower(LimitName.ConsignBill, LimitAction.Post);

            GoodsBillPostChecker checker = new GoodsBillPostChecker(dbHelper, this);
            checker.CheckNegStock(bill, 0);
            checker.CheckInputCostPrice(bill, 1);

            BillUtils.WriteDlyndx(dbHelper, bill, VCHTYPE);
            // 商品销售
            decimal costTotal_all = this.DoCreateStockPoster().Post(bill);
            CommissionPoster poster = new CommissionPoster(dbHelper);
            ulong ptypeid, btypeid;
            foreach (IDictionary<string, object> detail in (IList)bill["details"]) {
                // dlyorder is read again after WriteDly, so the property rows are written under
                // the order of the new dlyother record rather than the one from the stock-out
                // posting.
                detail.Remove("dlyorder");

                // The detail is reused as the receiving side: store 2, absolute quantities and
                // totals (qty -5 becomes 5), no tax, and price and total copied to asstpprice and
                // tptotal. These values stay on the detail, so the tracking loop below reads a
                // discount of 1.
                detail["ktypeid"] = "2"; // 收货方
                detail["qty"] = Math.Abs(Convert.ToDecimal(detail["qty"]));
                detail["costtotal"] = Math.Abs(Convert.ToDecimal(detail["costtotal"]));
                detail["total"] = Math.Abs(Convert.ToDecimal(detail["total"]));
                detail["discount"] = 1;
                detail["asstpprice"] = detail["price"];
                detail["tptotal"] = detail["total"];
                detail["tax"] = 0d;
                detail["taxtotal"] = 0d;

                BillUtils.WriteDly(dbHelper, detail, "dlyother");
                BillUtils.WriteDlyDetails(dbHelper, (ulong)detail["dlyorder"], (IHashObjectList)detail["propdetails"], false, "dlyother");

                // 修改出入库记录
                ptypeid = AppUtils.FetchValue<ulong>(detail, "ptypeid");
                btypeid = AppUtils.FetchValue<ulong>(detail, "btypeid");
                // Commission stock in is recorded once per product and customer, then once per
                // property combination with its own quantity.
                poster.StockIn(1, ptypeid, btypeid,
                    AppUtils.FetchValue<decimal>(detail, "qty"),
                    AppUtils.FetchValue<decimal>(detail, "costtotal"),
                    AppUtils.FetchValue<decimal>(detail, "total"));

                foreach(IHashObject row in (IList)detail["propdetails"]){
                    poster.PropDetailsStockIn(1, ptypeid, btypeid,
                        AppUtils.FetchValue<ulong>(row, "prop1"),
                        AppUtils.FetchValue<ulong>(row, "prop2"),
                        AppUtils.FetchValue<ulong>(row, "prop3"),
                        AppUtils.FetchValue<decimal>(row, "qty"));
                }
            }

            ModifyAccount(bill, costTotal_all);
            // 记录客户价格跟踪
            // 记录客户折扣跟踪
            bool canAdjustPrice = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.AutoModifyPrePricceWhenSale);
            bool customerPriceTrack = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerPriceTrack);
            bool customerDiscountTrack = AppUtils.GetUserConfig(dbHelper, UserConfigTypes.CustomerDiscountTrack);
            foreach (IDictionary<string, object> detail in (IList)bill["details"]) {
                ptypeid = DbHelper.ParseCuid(detail["ptypeid"]);
                btypeid = DbHelper.ParseCuid(bill["btypeid"]);
                decimal price = Convert.ToDecimal(detail["assprice"]);
                decimal discount = Convert.ToDecimal(detail["discount"]);
                int unit = AppUtils.FetchValue<int>(detail, "unit");

                // 当是赠送单，跳过
                bool isGift = Convert.ToBoolean(detail["pstatus"]);
                if (isGift) continue;

                if (customerPriceTrack) {
                    BillUtils.WriteSalePriceTrack(dbHelper, ptypeid, btypeid, price, unit);
                }

                if (canAdjustPrice) {
                    BillUtils.ModifyPrePrice(dbHelper, ptypeid, price, unit);
                }

                if (customerDiscountTrack) {
                    BillUtils.WriteSaleDiscountTrack(dbHelper, ptypeid, btypeid, discount, unit);
                }
            }

            // CheckPTypes runs over the details after everything else is written.
            CheckPTypes(Check_bill, "details");
        }

        protected override ulong DoRedword(ulong vchcode) {
            // The base red-words the main bill first and returns the new voucher code that the
            // reversing dlyother rows are written under.
            ulong redwordVchcode = base.DoRedword(vchcode);

            // The dlyother rows come back one per property combination, so they are regrouped per
            // dlyorder; each group is reversed and its properties written under the new row's
            // dlyorder.
            IHashObjectList details = BillUtils.LoadDlyConsignPriceOther(dbHelper, vchcode);
            details = BillDataConvertor.DetailToLevel((IList)details);
            CommissionPoster poster = new CommissionPoster(dbHelper);

            foreach (IHashObject detail in details) {
                IHashObject row = BillUtils.WriteRedwordDly(dbHelper, redwordVchcode, detail, true, "dlyother");
                BillUtils.WriteDlyDetails(dbHelper, row.GetValue<ulong>("dlyorder"), (IHashObjectList)detail["propdetails"], true, "dlyother");

                // 反写出入库记录
                ulong ptypeid = AppUtils.FetchValue<ulong>(detail, "ptypeid");
                ulong btypeid = AppUtils.FetchValue<ulong>(detail, "btypeid");
                // A stock out with the same quantity and totals reverses the StockIn made at save.
                poster.StockOut(1, ptypeid, btypeid,
                    AppUtils.FetchValue<decimal>(detail, "qty"),
                    AppUtils.FetchValue<decimal>(detail, "costtotal"),
                    AppUtils.FetchValue<decimal>(detail, "total"),
                    (string)detail["ptypecode"], (string)detail["pfullname"]);

                foreach (IHashObject prop in (IList)detail["propdetails"]) {
                    poster.PropDetailsStockOut(1, ptypeid, btypeid,
                        prop.GetValue<ulong>("prop1"), prop.GetValue<ulong>("prop2"), prop.GetValue<ulong>("prop3"),
                        prop.GetValue<string>("prop1name"), prop.GetValue<string>("prop2name"), prop.GetValue<string>("prop3name"),
                        detail.GetValue<string>("pfullname"),
                        prop.GetValue<decimal>("qty"));
                }
            }
            
            return redwordVchcode;
        }

        /// <summary>
        /// Books two lines of equal size and opposite sign from the stock cost. Example: a cost of
        /// 300 posts -300 to 0000100001 and +300 to 0000100008.
        /// </summary>
        private void ModifyAccount(IHashObject bill, decimal costTotal_all) {
            ulong atypeid = DbHelper.ParseCuid(bill["atypeid"]);
            string atypetypeid = (string)bill["atypetypeid"];
            decimal atypetotal = Convert.ToDecimal(bill["atypetotal"]);
            decimal total = Convert.ToDecimal(bill["total"]);
            // 表帐
            // 借 暂存借出
            // 贷 商品
            AccountPoster poster = new AccountPoster(dbHelper);
            poster.PrepareDlya(bill, "0000100001", -costTotal_all);
            poster.PrepareDlya(bill, "0000100008", costTotal_all);
            poster.Post();
        }

        /// <summary>
        /// A new bill starts with vchcode "0", the helper's voucher type, modifiable and with an
        /// empty detail list.
        /// </summary>
        protected override IHashObject DoNew() {
            IHashObject bill = base.DoNew();
            bill["vchcode"] = "0";
            bill["vchtype"] = VCHTYPE;
            bill["canmodify"] = true;
            bill["details"] = new ArrayList();
            return bill;
        }

        protected override string DoGetSummaryTemplate(IHashObject bill) {
            return "委托【@pfullname】等给【@bfullname】:@efullname";
        }

        /// <summary>
        /// Runs base validation first, then checks that quantity, price and total agree on each
        /// detail.
        /// </summary>
        protected override void DoValidate(IHashObject bill) {
            base.DoValidate(bill);

            CheckQtyPriceTotal(bill, "details");
        }
    }
}
